/*
 * Reads and writes one distribution bill in u_fh_quota and its child tables, all keyed by code =
 * bill id: u_fh_quotadpt holds the receiving shops, u_fh_quotastyle the styles, and u_fh_quotasub
 * the quantity per shop and SKU, whose style_code points at a u_fh_quotastyle row id. Calc copies
 * the user's current shop and style picks into the first two tables, DelSub1 and DelSub2 drop
 * quantity rows those tables no longer cover, and AutoFHSave rebuilds the quantities by sharing
 * the issuing warehouse's allocatable stock over each shop's outstanding demand. The read methods
 * compare demand (view_fh_nums_xq), amounts already allocated (view_fh_nums_ph or confirmed
 * u_quota rows) and stock (view_b_stock). Several of them turn size rows into columns with dynamic
 * SQL run by EXEC. Every method takes its DbBase or DbFactory from the caller, and the class holds
 * no state.
 */
using System;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using DALTENIA.TelriNix.DataAccess;

namespace DALTENIA.TelriNix.DataAccess
{
    /// <summary>
    /// 清货通货单 （调货）
    /// 2015-09-27
    /// </summary>
    public class DASecondFHStyle
    {
        /// <summary>
        /// Returns at most one id from the named table where code equals id and nums is positive,
        /// so an empty result means no such row exists. The table name is written into the SQL text
        /// as given, so it must name a table that has code and nums columns.
        /// </summary>
        public DbArray GetBillSubs(DbBase db, string tablename, string id)
        {
            //判断本次供货单是否有库存可以生成
            string sql = string.Format(@"
select top 1 id from {0} where code=@id and nums>0; 
"
                , tablename 
                );
            return db.Query(sql
                , new { id }
                );
        }

        /// <summary>
        /// 获取区域仓允许分货店铺数据
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbArray GetRegionDpt(DbBase db)
        {
            StringBuilder sql = new StringBuilder();
            // The LEFT JOIN keeps region entries whose depot_id has no b_depot row, with depotid
            // and depotname NULL. states is cast to bit so it comes back as a bit value, and rows
            // follow showorder.
            sql.AppendLine(@"
SELECT a.id,cast(a.states as bit) as states,a.depot_id,a.showorder,
b.depotid,b.s_name as depotname
FROM u_fh_regiondpt a
LEFT JOIN b_depot b ON a.depot_id=b.id
ORDER BY a.showorder asc");
            return db.Query(sql.ToString()
                , new { }
                );
        }

        /// <summary>
        /// Synchronizes the bill's shop and style lists with the rows the user has marked (access =
        /// 1 and selection = 1) in powerdb.dbo.power_dpt{userid} and power_sty{userid}. Shops are
        /// further limited to those listed in u_fh_regiondptsub under the region entry whose
        /// depot_id is the given depot_id, and styles to those present in u_fh_fhstyle. Each MERGE
        /// inserts missing rows with ids from dbo.func_newid() and deletes the bill's rows that are
        /// absent from the source. For example, selected shops A and B against bill shops B and C
        /// insert A, delete C and keep B.
        /// </summary>
        public void Calc(DbBase db, string powerdb, string userid, string username,string id, string depot_id)
        {
            // Format puts the database name into {0} and the user id into {1}, which completes the
            // per-user table names. The bill id and depot id travel as @code and @depot_id. The
            // extra t.code=@code on each delete branch confines deletion to this bill, because the
            // source only describes this bill and every other bill's rows would otherwise count as
            // not matched by source.
            string sql = string.Format(@"
--更新已选择的分货店铺
merge into u_fh_quotadpt as t
using(
    select 
    power.id as depot_id
    from {0}.dbo.power_dpt{1} as power
    where power.access = 1 and power.selection=1
    and power.id in(select aa.depot_id from u_fh_regiondptsub aa left join u_fh_regiondpt bb on aa.code=bb.id where bb.depot_id=@depot_id)
) as s on(t.code=@code and t.depot_id=s.depot_id)
when not matched BY TARGET then insert(id,code,depot_id) values(dbo.func_newid(),@code,s.depot_id)
WHEN NOT MATCHED BY SOURCE AND t.code=@code THEN DELETE;

--更新已选择的分货款式
MERGE INTO u_fh_quotastyle AS t
USING
(
    select 
    power.id as style_id,
    @code as code,
    a.x_price
    from {0}.dbo.power_sty{1} as power
    left join b_style a on power.id=a.id
    where power.access = 1 and power.selection=1
    and exists
    (
        select 1 from u_fh_fhstyle aa
        where aa.style_id=a.id
    )
    --控制一个款只能一个帐号在分货
    --and not exists
    --(
        --select 1 from u_fh_quotastyle cc left join u_fh_quota dd on cc.code=dd.id
        --where cc.style_id=power.id 
        --and cc.code<>{3}
        --and dd.sure<1
        --and dd.dtype=3
    --)
) AS s ON (s.style_id=t.style_id and s.code=t.code)
WHEN NOT MATCHED BY TARGET THEN INSERT(id,code,style_id)VALUES(dbo.func_newid(),s.code,s.style_id)
WHEN NOT MATCHED BY SOURCE AND t.code=@code THEN DELETE;
"
                , powerdb
                , userid
                , username
                , id
                , depot_id
                );

            db.Execute(sql
                , new { code = id, depot_id }
                );
        }

        /// <summary>
        /// Removes from the bill every shop the user currently has selected (access = 1 and
        /// selection = 1) in powerdb.dbo.power_dpt{userid}. Shops on the bill that are not selected
        /// stay.
        /// </summary>
        public void DelSelectDpts(DbBase db, string id,string powerdb, string userid, string username)
        {
            string sql = string.Format(@"
delete from u_fh_quotadpt
where code=@id and depot_id in(
    select power.id as style_id from {0}.dbo.power_dpt{1} as power 
    where power.access = 1 and power.selection=1
)
"
                , powerdb
                , userid
                , username
                );
            db.Execute(sql
                , new { id }
                );
        }

        /// <summary>
        /// Same as DelSelectDpts, but removes from the bill's u_fh_quotastyle rows every style
        /// selected in powerdb.dbo.power_sty{userid}.
        /// </summary>
        public void DelSelectStyles(DbBase db, string id, string powerdb, string userid, string username)
        {
            string sql = string.Format(@"
delete from u_fh_quotastyle
where code=@id and style_id in(
    select power.id as style_id from {0}.dbo.power_sty{1} as power 
    where power.access = 1 and power.selection=1
)
"
                , powerdb
                , userid
                , username
                );
            db.Execute(sql
                , new { id }
                );
        }

        /// <summary>
        /// 移除分货款式
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public int DelSub1(DbFactory db, string code)
        {
            // Deletes the bill's quantity rows whose style_code no longer equals the id of any of
            // the bill's u_fh_quotastyle rows, for example after styles were removed by Calc or
            // DelSelectStyles.
            return db.Execute(string.Format(@"

delete from u_fh_quotasub
where code=@code 
and style_code not in
(
    select aa.id
    from u_fh_quotastyle aa
    where aa.code=@code
)
")
                , new { code }
                );
        }

        /// <summary>
        /// 调整分货店铺
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <param name="setdepot_id"></param>
        /// <returns></returns>
        public int DelSub2(DbFactory db, string code, string setdepot_id)
        {
            // Runs two deletes in order. The first removes the bill's shops that are not listed in
            // u_fh_regiondptsub under the region entry whose depot_id is setdepot_id. The second
            // removes the bill's quantity rows whose shop is no longer on the bill. The second
            // must follow the first, because it reads the shop list the first has just trimmed.
            return db.Execute(string.Format(@"

delete from u_fh_quotadpt
where code=@code
and depot_id not in
(
    select bb.depot_id
    from u_fh_regiondpt aa inner join u_fh_regiondptsub bb on aa.id=bb.code
    where aa.depot_id=@setdepot_id
)


delete from u_fh_quotasub
where code=@code 
and depot_id not in
(
    select aa.depot_id
    from u_fh_quotadpt aa
    where aa.code=@code
)
")
                , new { code, setdepot_id }
                );
        }

        /// <summary>
        /// 生成分货款式明细
        /// </summary>
        /// <param name="db"></param>
        public void AutoFHSave(DbBase db, string id, string depot_id)
        {
            // Rebuilds the bill's quantities in three steps. First, #tmp gets the shortage (demand
            // minus already allocated at warehouse @depot_id) for every SKU of each bill style
            // crossed with every bill shop, keeping only positive values. Next, for each SKU whose
            // total shortage exceeds the warehouse p_num, each shop gets FLOOR(shortage / total *
            // p_num). Shortages 6 and 4 with p_num 5 give 3 and 2, while shortages 2 and 1 with
            // p_num 2 give 1 and 0, leaving one unit unassigned. Finally, all old rows of the bill
            // are deleted and the rows with positive quantity are inserted.
            string sql = string.Format(@"

--DECLARE @code VARCHAR(50)=4744322296085225316
--DECLARE @depot_id VARCHAR(50)=5202484211320894807

IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
 [code] VARCHAR(50),
 [style_code] VARCHAR(50),
 [depot_id] VARCHAR(50),
 [clothing_id] VARCHAR(50),
 [nums] int,
)

--欠分数据
insert into #tmp(code,style_code,depot_id,clothing_id,nums)
select
main.code,
main.id AS style_code,
dpt.depot_id,
a.id as clothing_id,
ISNULL(c.nums, 0)-isnull(d.nums,0) AS nums
from u_fh_quotastyle main 
left join b_clothing a on main.style_id=a.style_id
left join b_size b on a.size_id = b.id
left join u_fh_quotadpt dpt on dpt.code=@code
left join 
(
    --需求
    select aa.setdepot_id,aa.depot_id,aa.clothing_id,sum(aa.nums) as nums
    from dbo.view_fh_nums_xq aa 
    where 1=1
    AND aa.setdepot_id=@depot_id
    AND EXISTS (SELECT 1 FROM u_fh_quotastyle m WHERE m.code=@code AND m.style_id=aa.style_id)
    GROUP BY aa.setdepot_id,aa.depot_id,aa.clothing_id
)
c on (c.depot_id=dpt.depot_id and a.id = c.clothing_id)
left join 
(
    --已分
    select aa.depot_id,aa.clothing_id,sum(aa.nums) as nums 
    from view_fh_nums_ph aa
    where aa.setdepot_id=@depot_id
    AND EXISTS(SELECT 1 FROM u_fh_quotastyle m WHERE m.code=@code AND m.style_id=aa.style_id)
    GROUP BY depot_id,clothing_id
)
d on ( d.depot_id=dpt.depot_id and a.id = d.clothing_id)
where main.code = @code AND ISNULL(c.nums, 0)-isnull(d.nums,0)>0;

--SELECT * FROM #tmp

--按欠分比例分配
update a
set a.nums=FLOOR((a.nums*1.00/b.sum_nums)*v.p_num)
from #tmp a
left join
(
select 
bb.clothing_id,
case when sum(bb.nums)=0 then NULL else sum(bb.nums) end as sum_nums
from #tmp bb
group by bb.clothing_id
) b on a.clothing_id=b.clothing_id
left join view_b_stock v on (v.depot_id=@depot_id and v.clothing_id=a.clothing_id)
where b.sum_nums>isnull(v.p_num,0)

--SELECT * FROM #tmp;
DELETE FROM u_fh_quotasub WHERE CODE=@CODE;

--插入更新数据
MERGE INTO u_fh_quotasub AS t
USING
(
select * from #tmp WHERE nums>0 and depot_id IS NOT null
) AS s ON (t.code=s.code and t.style_code=s.style_code and s.depot_id=t.depot_id and s.clothing_id=t.clothing_id)
WHEN NOT MATCHED THEN INSERT(id,code,style_code,depot_id,clothing_id,nums)VALUES(dbo.func_newid(),s.code,s.style_code,s.depot_id,s.clothing_id,s.nums)
WHEN MATCHED THEN UPDATE SET t.nums=s.nums;


"
                );
            // When a SKU has no view_b_stock row, p_num is NULL, so the scaled quantity becomes
            // NULL and the nums>0 filter drops the row; that SKU gets nothing. When the total
            // shortage fits within p_num, the full shortage is kept. The CASE that turns a zero
            // sum into NULL only guards the division.
            db.Execute(sql
                , new { code = id, depot_id }
                );
        }

        public DbArray GetKP(DbFactory db, string id, string depot_id)
        {
            // For every SKU of the bill's styles with a positive p_num at warehouse @depot_id,
            // returns p_num minus the bill's total over all shops: 10 in stock with 7 placed gives
            // 3. The condition v.p_num>0 drops SKUs without a stock row, which the LEFT JOIN would
            // otherwise keep.
            string sql = @"
select 
v.depot_id,
a.id as clothing_id,
isnull(v.p_num,0)-isnull(b.nums,0) as p_num
from b_clothing a 
left join view_b_stock v on(a.id=v.clothing_id and v.depot_id=@depot_id)
left join (
    select 
    aa.clothing_id,
    sum(aa.nums) as nums
    from u_fh_quotasub aa
    where aa.code=@code
    group by aa.clothing_id
) b on a.id=b.clothing_id
WHERE EXISTS (SELECT 1 FROM dbo.u_fh_quotastyle aa WHERE aa.code=@code AND aa.style_id=a.style_id )
and v.p_num>0
";
            return db.Query(sql
                , new { code = id, depot_id }
                );
        }

        /// <summary>
        /// 获取分货明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray GetFHDetail(DbBase db, string id, string setdepot_id)
        {
            // Collects two kinds of rows in #tmp. Rows with typename '分货' carry this bill's
            // quantity per shop and SKU. Rows with typename '欠分' carry demand minus allocated at
            // warehouse @depot_id for every pairing of a bill shop with a SKU of a bill style;
            // b_depot is crossed with b_clothing by ON 1=1 and then filtered. The dynamic part
            // builds one sum(case ...) column per distinct typename, so each result row is one
            // shop and SKU with columns 分货 and 欠分, keeping rows whose 欠分 is positive, sorted by
            // the shop's st_level.
            string sql = string.Format(@"

--DECLARE @code VARCHAR(50)=5436362882460697264
--DECLARE @depot_id VARCHAR(50)=5434594156817741739


IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
 [depot_id] VARCHAR(50),
 [depotid] VARCHAR(50),
 [depotname] VARCHAR(50),
 [clothing_id] VARCHAR(50),
 [size_id] VARCHAR(50),
 [sizeid] VARCHAR(50),
 [sizename] VARCHAR(50),
 [typename] VARCHAR(50),
 [nums] int,
)

--本单分货数据
insert into #tmp(depot_id,depotid,depotname,clothing_id,size_id,sizeid,sizename,typename,nums)
select 
a.depot_id,
b.depotid,
b.s_name as depotname,
c.id as clothing_id,
c.size_id,
d.sizeid,
d.sizename,
'分货',
a.nums
from u_fh_quotasub a 
left join b_depot b on a.depot_id=b.id
left join b_clothing c on a.clothing_id=c.id
left join b_size d on c.size_id=d.id
where a.code=@code

--欠分数据
insert into #tmp(depot_id,depotid,depotname,clothing_id,size_id,sizeid,sizename,typename,nums)
select 
f.id AS depot_id,
f.depotid,
f.s_name as depotname,
a.id as clothing_id,
a.size_id,
b.sizeid,
b.sizename,
'欠分',
ISNULL(c.x_nums,0)-ISNULL(d.nums,0) as nums
from 
b_depot f
left JOIN b_clothing a ON (1=1)
left join b_size b on a.size_id=b.id
left join (
    --需求数
    select
    aa.depot_id,
    aa.clothing_id,
    isnull(sum(aa.nums),0) as x_nums
    from 
    dbo.view_fh_nums_xq aa
    where 1=1 
    and aa.setdepot_id=@depot_id
    and EXISTS (SELECT 1 FROM dbo.u_fh_quotastyle m WHERE m.code=@code AND aa.style_id=m.style_id )
    group by aa.depot_id,aa.clothing_id
) c on (c.clothing_id = a.id and c.depot_id=f.id)
left join (
    --已分
    select aa.depot_id,aa.clothing_id,sum(aa.nums) as nums 
    from view_fh_nums_ph aa
    where aa.setdepot_id=@depot_id
    AND EXISTS(SELECT 1 FROM u_fh_quotastyle m WHERE m.code=@code AND m.style_id=aa.style_id)
    GROUP BY aa.depot_id,aa.clothing_id
) d on (d.clothing_id = a.id and d.depot_id=f.id)
WHERE EXISTS (SELECT 1 FROM dbo.u_fh_quotastyle aa WHERE aa.code=@code AND aa.style_id=a.style_id )
AND EXISTS(SELECT 1 FROM dbo.u_fh_quotadpt aa WHERE aa.code=@code and aa.depot_id=f.id )

--SELECT * FROM #tmp

declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when #tmp.[typename]='''+LTRIM(#tmp.[typename])+
''' then [nums] else 0 end) as '+QUOTENAME(#tmp.[typename]) 
FROM #tmp GROUP BY #tmp.[typename]
SELECT @sql='select * from(select [depot_id],[clothing_id],b.st_level,'+@sql+' from #tmp LEFT JOIN b_depot b ON #tmp.depot_id=b.id group by #tmp.[depot_id],#tmp.[clothing_id],b.st_level) a where a.欠分>0  order by a.st_level  '
--PRINT @sql
EXEC(@sql)

"
                );
            // setdepot_id is bound as @depot_id. The outer filter names the 欠分 column, which
            // exists in the generated list only when #tmp holds at least one '欠分' row. When #tmp
            // is empty, @sql stays NULL, and so does the whole statement passed to EXEC.
            return db.Query(sql
                , new { code = id, depot_id = setdepot_id }
                );
        }

        /// <summary>
        /// 查询款式中的每个颜色的尺码明细（添加欠分数据）
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="depot_id"></param>
        /// <param name="style_id"></param>
        /// <param name="color_id"></param>
        /// <returns></returns>
        public DbArray GetStyleSizeDetail(DbBase db, string id, string style_id, string depot_id, string color_id)
        {
            // Builds six rows per size for one style and color. Row 01 is demand from the bill's
            // shops at warehouse @depot_id; 02 is quantities on confirmed u_quota bills (sure>0)
            // for those shops; 03 = 01 − 02, matched on sizeid; 04 is this bill's quantity; 05 is
            // the warehouse p_num; 06 = 05 − 04, matched on size_id. For size M with demand 10,
            // allocated 4, stock 8 and 5 on this bill, rows 03 and 06 give 6 and 3. A size with no
            // confirmed allocation has no 02 row, so its 03 value equals its demand.
            string sql = string.Format(@"


IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
 [itemcode] VARCHAR(50),
 [itemname] VARCHAR(50),
 [size_id] VARCHAR(50),
 [sizeid] VARCHAR(50),
 [nums] INT,
 showorder INT
)

--尺码的需求明细 需求数(店铺向区域仓做的【订、补、铺、买断、代销】需求数量汇总。)
insert into #tmp(itemcode,itemname,size_id,sizeid,nums,showorder)
select
'01',
'需求明细' as itemname,
MAX(e.id),
e.sizeid,
SUM(k.nums) AS nums,
1
from b_clothing d 
LEFT JOIN 
(
    --需求数
    select
    aa.clothing_id,
    isnull(sum(aa.nums),0) as nums
    from 
    dbo.view_fh_nums_xq aa
    where 1=1 
    and aa.setdepot_id=@depot_id and aa.style_id=@style_id
    AND exists
    (
        select 1 from
        u_fh_quotadpt quotadpt
        where quotadpt.code=@code and quotadpt.depot_id=aa.depot_id
    )
    group by aa.clothing_id
) k ON d.id=k.clothing_id
left join b_size e on d.size_id=e.id
where d.style_id=@style_id and d.color_id=@color_id
GROUP BY e.sizeid
ORDER BY MAX(e.showorder)

--尺码的已分明细（已登账的配货单数量）
insert into #tmp(itemcode,itemname,size_id,sizeid,nums,showorder)
select
'02',
'已分明细' as itemname,
c.size_id,
c.sizeid,
sum(b.nums),
2
from 
b_clothing c 
left join u_quotasub b on b.clothing_id=c.id
left join u_quota a on a.id=b.code
where 
a.sure>0 
and a.setdepot_id=@depot_id
and a.depot_id in(select depot_id from u_fh_quotadpt qdpt where qdpt.code=@code)
and c.style_id=@style_id and c.color_id=@color_id
group by c.style_id,c.size_id,c.sizeid

--尺码的欠分明细
insert into #tmp(itemcode,itemname,size_id,sizeid,nums,showorder)
select 
'03',
'欠分明细' as itemname,
a.size_id,
a.sizeid,
isnull(a.nums,0)-isnull(b.nums,0),
3
from #tmp a LEFT JOIN #tmp b ON (a.sizeid=b.sizeid and b.itemname='已分明细')
where a.itemname='需求明细' 

--尺码的本次分货
insert into #tmp(itemcode,itemname,size_id,sizeid,nums,showorder)
select 
'04',
'本次分货' as itemname,
MAX(b.id),
b.sizeid,
SUM(sub.nums),
4
FROM b_clothing a 
LEFT JOIN u_fh_quotasub sub ON (a.id=sub.clothing_id AND sub.code=@code)
LEFT JOIN b_size b ON a.size_id=b.id
where a.style_id=@style_id and a.color_id=@color_id
GROUP BY b.sizeid

--尺码的可配库存
insert into #tmp(itemcode,itemname,size_id,sizeid,nums,showorder)
select 
'05',
'可配库存' as itemname,
MAX(b.id),
b.sizeid,
SUM(v.p_num) as nums,
5
from b_clothing a 
left join b_size b on a.size_id=b.id
left join view_b_stock v on (a.id=v.clothing_id and v.depot_id=@depot_id)
where a.style_id=@style_id and a.color_id=@color_id
GROUP BY b.sizeid

--尺码的可分库存
insert into #tmp(itemcode,itemname,size_id,sizeid,nums,showorder)
select 
'06',
'可分库存' as itemname,
aa.size_id,
aa.sizeid,
isnull(aa.nums,0)-isnull(bb.nums,0),
6
from #tmp aa 
left join #tmp bb on (aa.size_id=bb.size_id and bb.itemcode='04')
where aa.itemcode='05'

--SELECT * FROM #tmp

--行转列
declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when #tmp.[sizeid]='''+LTRIM(#tmp.[sizeid])+
''' then [nums] else 0 end) as '+QUOTENAME(#tmp.[sizeid]) 
FROM #tmp LEFT JOIN b_size b ON #tmp.size_id=b.id GROUP BY #tmp.[sizeid] ORDER BY MAX(b.showorder)
SELECT @sql='select [itemcode] as [类型编号], [itemname] as [类型名称],'+@sql+',sum([nums]) as [小计] from #tmp group by itemcode,itemname order by max(showorder)'
--PRINT @sql
EXEC(@sql)
"
                );
            // The pivot makes one column per sizeid, ordered by b_size.showorder, plus 小计, which
            // sums all sizes. The six rows come back in showorder. A size missing from a row type
            // shows 0, because the CASE falls back to 0.
            return db.Query(sql
                , new { code = id, depot_id, style_id, color_id }
                );
        }

        public DbArray GetStyleSize(DbBase db, string style_id, string color_id)
        {
            // Lists the sizes defined for the style in b_stylesubs, in showorder, each with the
            // SKU id for the given color. clothing_id is NULL where no SKU exists for that size
            // and color.
            string sql = @"
select 
b.id as size_id,
b.sizeid,
b.sizename,
c.id as clothing_id
from b_stylesubs a
left join b_size b on a.size_id=b.id 
left join b_clothing c on (c.style_id=a.style_id and c.color_id=@color_id and a.size_id=c.size_id)
where a.style_id=@style_id 
order by b.showorder asc
";
            return db.Query(sql, new { style_id, color_id });
        }

        /// <summary>
        /// 刷新订货加点
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void RefreshDHdis(DbBase db, string id)
        {
            // Reprices the u_quota bill id using the rate p_dh_dis that b_merchantdis holds for
            // the style's brand and for the merchant of the bill's depot. For each style row,
            // x_price and j_price are reset to the style's px_price and pj_price, discount is set
            // to the rate, and s_price to rate × px_price: px_price 200 at rate 0.6 gives 120.
            // Styles without a positive rate are left out of #tmp and keep their prices. The
            // second MERGE copies the same prices to the u_quotasub rows whose style_code is that
            // style row's id.
            string sql = @"
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
 id varchar(50),
 [style_id] VARCHAR(50),
 [x_price] DECIMAL(18,6),
 [j_price] DECIMAL(18,6),
 [s_price] DECIMAL(18,6),
 [discount]DECIMAL(18,6),
)

insert into #tmp(id,style_id,x_price,j_price,s_price,discount)
SELECT 
d.id,
b.id as style_id,
b.px_price AS x_price,
b.pj_price AS j_price,
a.p_dh_dis*b.px_price,
a.p_dh_dis
FROM 
u_quotastyle d left join b_style b on d.style_id=b.id
left join b_merchantdis a on a.brand_id=b.brand_id
left join b_depot c on c.merchant_id=a.code
left join u_quota e on (d.code=e.id)
WHERE 
d.code=@id
AND c.id=e.depot_id
and isnull(a.p_dh_dis,0)>0

--SELECT * FROM #tmp

merge into u_quotastyle as t
using
(
select * from #tmp
) as s on (t.style_id=s.style_id and t.code=@id)
when matched then update set t.x_price=s.x_price,t.j_price=s.j_price,t.s_price=s.s_price,t.discount=s.discount;

merge into u_quotasub as t
using
(
select * from #tmp
) as s on (t.style_code=s.id and t.code=@id)
when matched then update set t.x_price=s.x_price,t.j_price=s.j_price,t.s_price=s.s_price,t.discount=s.discount;


";
            // Only rows matched in #tmp are updated; neither MERGE inserts or deletes anything.
            db.Execute(sql, new { id });
        }

        /// <summary>
        /// 刷新补货加点
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void RefreshBHdis(DbBase db, string id)
        {
            // Same repricing as RefreshDHdis, driven by p_bh_dis instead: a rate of 0.5 on
            // px_price 180 sets s_price to 90 and discount to 0.5.
            string sql = @"
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
 id varchar(50),
 [style_id] VARCHAR(50),
 [x_price] DECIMAL(18,6),
 [j_price] DECIMAL(18,6),
 [s_price] DECIMAL(18,6),
 [discount]DECIMAL(18,6),
)

insert into #tmp(id,style_id,x_price,j_price,s_price,discount)
SELECT 
d.id,
b.id as style_id,
b.px_price AS x_price,
b.pj_price AS j_price,
a.p_bh_dis*b.px_price,
a.p_bh_dis
FROM 
u_quotastyle d left join b_style b on d.style_id=b.id
left join b_merchantdis a on a.brand_id=b.brand_id
left join b_depot c on c.merchant_id=a.code
left join u_quota e on (d.code=e.id)
WHERE 
d.code=@id
AND c.id=e.depot_id
and isnull(a.p_bh_dis,0)>0

--SELECT * FROM #tmp

merge into u_quotastyle as t
using
(
select * from #tmp
) as s on (t.style_id=s.style_id and t.code=@id)
when matched then update set t.x_price=s.x_price,t.j_price=s.j_price,t.s_price=s.s_price,t.discount=s.discount;

merge into u_quotasub as t
using
(
select * from #tmp
) as s on (t.style_code=s.id and t.code=@id)
when matched then update set t.x_price=s.x_price,t.j_price=s.j_price,t.s_price=s.s_price,t.discount=s.discount;

";
            db.Execute(sql, new { id });
        }

        /// <summary>
        /// 刷新盘货加点
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void RefreshPHdis(DbBase db, string id)
        {
            // Same repricing as RefreshDHdis with p_ph_dis as the rate. Styles whose p_ph_dis is
            // NULL or not positive keep their current prices.
            string sql = @"
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
 id varchar(50),
 [style_id] VARCHAR(50),
 [x_price] DECIMAL(18,6),
 [j_price] DECIMAL(18,6),
 [s_price] DECIMAL(18,6),
 [discount]DECIMAL(18,6),
)

insert into #tmp(id,style_id,x_price,j_price,s_price,discount)
SELECT 
d.id,
b.id as style_id,
b.px_price AS x_price,
b.pj_price AS j_price,
a.p_ph_dis*b.px_price,
a.p_ph_dis
FROM 
u_quotastyle d left join b_style b on d.style_id=b.id
left join b_merchantdis a on a.brand_id=b.brand_id
left join b_depot c on c.merchant_id=a.code
left join u_quota e on (d.code=e.id)
WHERE 
d.code=@id
AND c.id=e.depot_id
and isnull(a.p_ph_dis,0)>0

--SELECT * FROM #tmp

merge into u_quotastyle as t
using
(
select * from #tmp
) as s on (t.style_id=s.style_id and t.code=@id)
when matched then update set t.x_price=s.x_price,t.j_price=s.j_price,t.s_price=s.s_price,t.discount=s.discount;

merge into u_quotasub as t
using
(
select * from #tmp
) as s on (t.style_code=s.id and t.code=@id)
when matched then update set t.x_price=s.x_price,t.j_price=s.j_price,t.s_price=s.s_price,t.discount=s.discount;

";
            db.Execute(sql, new { id });
        }

        /// <summary>
        /// 登账单据列表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray QueryQuotaBillList(DbBase db, string id)
        {
            // Lists the u_quota bills whose cz_id is the given id, newest first by cr_date and
            // then by code. ye is the merchant account's yfsums minus yssums, with each NULL
            // counted as 0, so 500 and 320 give 180. A merchant with no s_merchant_account row
            // shows 0.
            string sql = @"
select 
a.id,
a.states,
a.code,
b.depotid,
b.s_name as depotname,
a.znums,
a.xpsums,
a.spsums,
c.s_name as merchantname,
isnull(d.yfsums,0)-isnull(d.yssums,0) as ye,
a.selltype,
a.comment
from u_quota a
left join b_depot b on a.depot_id=b.id
left join b_merchant c on a.merchant_id=c.id
left join s_merchant_account d on c.id=d.merchant_id
where a.cz_id=@id
order by a.cr_date desc,a.code desc 
";
            return db.Query(sql
                , new { id }
                );
        }

        /// <summary>
        /// 登账款式列表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray QueryQuotaBillSty(DbBase db, string id)
        {
            // spsums is computed per style row as nums × s_price, so 5 pieces at 120 give 600; it
            // is NULL if either value is NULL. Rows are sorted by styleid.
            string sql = @"
select 
a.id,
b.styleid,
b.s_name as stylename,
b.helpid,
a.nums,
a.x_price,
a.discount,
a.s_price,
(a.nums*a.s_price) as spsums
from u_quotastyle a
left join b_style b on a.style_id=b.id
where a.code=@id
order by b.styleid asc
";
            return db.Query(sql, new { id });
        }

        /// <summary>
        /// 修改单据款式折扣
        /// </summary>
        /// <param name="db"></param>
        /// <param name="sql"></param>
        public void EditQuotaBillStyleDiscount(DbBase db, string sql)
        {
            // Runs the caller's SQL text as is with no parameters bound, so the text must be a
            // complete statement with its values already in it.
            db.Execute(sql, new { });
        }

        //查看每个颜色的SKU可配数量
        public DbArray GetStyleColorSYKP(DbBase db, string id, string depot_id, string style_id, string color_id)
        {
            // For one style and color, gives per size the warehouse p_num minus what this bill
            // already places across all shops, counting missing values as 0. Stock 8 with 5 on the
            // bill leaves 3, and the value goes negative when the bill exceeds stock. The bill
            // totals are grouped by size_id within the same style and color, so they line up with
            // the SKUs by size.
            string sql = @"
select
a.size_id,
c.sizeid,
c.sizename,
(isnull(v.p_num,0)-isnull(b.nums,0)) as nums --剩余可配
from 
b_clothing a 
left join view_b_stock v on (a.id=v.clothing_id AND v.depot_id=@depot_id)
left join (
    select 
    sub2.size_id,
    sum(sub1.nums) as nums
    from u_fh_quotasub sub1
    left join b_clothing sub2 on sub1.clothing_id=sub2.id
    where sub1.code=@code and sub2.style_id=@style_id and sub2.color_id=@color_id
    group by sub2.size_id
) b on a.size_id=b.size_id
left join b_size c on a.size_id=c.id
where a.style_id=@style_id
and a.color_id=@color_id
ORDER BY c.showorder asc
";
            return db.Query(sql
                , new { code = id, style_id, color_id, depot_id }
                );
        }

        /// <summary>
        /// 获取店铺SKU的本次
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <param name="depot_id"></param>
        /// <param name="clothing_id"></param>
        /// <returns></returns>
        public DbObject GetClothingDRSL(DbBase db
            ,string code, string depot_id, string clothing_id)
        {
            // Returns the bill's quantity for one shop and SKU, with NULL read as 0. A shop with
            // no row for that SKU gives the query no row.
            string sql = string.Format(@"
--获取本次
select aa.depot_id,aa.clothing_id,isnull(aa.nums,0) as nums
from u_fh_quotasub aa 
where aa.code=@code 
and aa.depot_id=@depot_id
and aa.clothing_id=@clothing_id

");
            return db.Single(sql
                , new { code, depot_id, clothing_id }
                );
        }

        //查询每家店铺款式颜色的信息 “分货明细4”
        public DbArray GetSSDetail4(DbBase db, string id, string depot_id, string style_id, string color_id)
        {
            // Lists one '本次分货' row for each bill shop and each SKU of the style and color, holding
            // that shop's summed quantity on this bill. The ON 1=1 join crosses SKUs with shops,
            // and the WHERE keeps only this bill's shops. A pairing with no quantity row still
            // appears, with nums NULL. showorder 1 and flag 0 are constants on every row.
            string sql = string.Format(@"

--DECLARE @code VARCHAR(100)='5074430513095216989'
--DECLARE @depot_id VARCHAR(100)='5202484211320894807'
--DECLARE @style_id VARCHAR(100)='5365017869770063619'
--DECLARE @color_id VARCHAR(100)='5070407671488209984'

IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
 [depot_id] VARCHAR(50),
 [depotid] VARCHAR(50),
 [depotname] VARCHAR(50),
 [st_level] VARCHAR(50),
 [typename] VARCHAR(50),
 [clothing_id] VARCHAR(50),
 [color_id] VARCHAR(50),
 [size_id] VARCHAR(50),
 [nums] INT,
 showorder INT,
  flag int
)

--尺码的本次分货
insert into #tmp([depot_id],[depotid],[depotname],[st_level],typename,clothing_id,color_id,size_id,nums,showorder,flag)
select 
b.depot_id,
MAX(d.depotid),
MAX(d.s_name),
MAX(d.st_level),
'本次分货',
a.id,
a.color_id,
a.size_id,
SUM(sub.nums),
1,
0
FROM 
b_clothing a
LEFT JOIN u_fh_quotadpt b on(1=1)
LEFT JOIN u_fh_quotasub sub ON (b.depot_id=sub.depot_id and a.id=sub.clothing_id AND sub.code=@code)
LEFT JOIN b_depot d ON b.depot_id=d.id
where 
b.code=@code
and a.style_id=@style_id 
AND a.color_id=@color_id
GROUP BY b.depot_id,a.id,a.color_id,a.size_id

SELECT * FROM #tmp;
"
                );
            return db.Query(sql
                , new { code = id, depot_id, style_id, color_id }
                );
        }
        /// <summary>
        /// 分货明细4新增数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="depot_id"></param>
        /// <param name="style_id"></param>
        /// <param name="color_id"></param>
        /// <returns></returns>
        public DbArray GetSSDetail4_add(DbBase db, string id, string depot_id, string style_id, string color_id)
        {
            // For each bill shop, returns three figures for the style and color. retail_nums is
            // the pieces sold on confirmed (sure>0) retail bills whose sure_date lies at most 15
            // days before today by DateDiff. k_num and zt_num are summed over the SKUs from
            // view_b_stock. Shops without sales or stock rows get 0 through ISNULL, and NOLOCK
            // reads the retail tables without taking shared locks.
            string sql = string.Format(@"
select 
a.depot_id,
isnull(b.retail_nums,0) as retail_nums,
isnull(c.k_num,0) as k_num,
isnull(c.zt_num,0) as zt_num
from u_fh_quotadpt a
LEFT join
(
    select aa.depot_id,sum(cc.nums) as retail_nums
    from u_retailsub cc (NOLOCK) inner join u_retail aa (NOLOCK) on cc.code=aa.id
    inner join b_clothing bb on cc.clothing_id=bb.id
    where aa.sure>0 
    and DateDiff(dd, aa.sure_date, getdate()) <= 15
    and bb.style_id=@style_id and bb.color_id=@color_id
    group by aa.depot_id
)b on a.depot_id=b.depot_id
LEFT join 
(
    select aa.depot_id,sum(aa.k_num) as k_num,sum(aa.zt_num) as zt_num
    from view_b_stock aa 
    inner join b_clothing bb on aa.clothing_id=bb.id
    where bb.style_id=@style_id and bb.color_id=@color_id
    group by aa.depot_id
)c on c.depot_id=a.depot_id
where a.code=@code

"
                );
            return db.Query(sql
                , new { code = id, depot_id, style_id, color_id }
                );
        }

        public DbArray GetStyleClothings(DbBase db, string style_id)
        {
            // Lists every SKU of the style with its color and size ids, in no set order.
            string sql = @"
select 
a.id as clothing_id,
a.style_id,
a.color_id,
a.size_id
from b_clothing a 
where a.style_id=@style_id;
";
            return db.Query(sql, new { style_id });
        }

        public DbArray GetNumsInfo(DbBase db, string code, string style_id, string color_id, string depot_id)
        {
            // Builds four row types in #tmp for each bill shop and each SKU of one style and
            // color: 需求明细 is demand at warehouse @depot_id (showorder 2); 已分明细 is quantities on
            // confirmed u_quota bills from that warehouse (3); 欠分明细 is their difference (4); 库存明细
            // is the shop's own k_num (6). Demand 9 with 5 allocated gives a shortage of 4. The
            // pivot turns size_id values into columns ordered by b_size.showorder and adds sums.
            // It leaves out the showorder 3 rows and sorts by depot code and row type; flag is the
            // constant 8.
            string sql = string.Format(@"

IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
 [depot_id] VARCHAR(50),
 [depotid] VARCHAR(50),
 [depotname] VARCHAR(50),
 [st_level] VARCHAR(50),
 [typename] VARCHAR(50),
 [clothing_id] VARCHAR(50),
 [color_id] VARCHAR(50),
 [size_id] VARCHAR(50),
 [nums] INT,
 showorder INT
)

--尺码的需求明细 需求数(店铺向区域仓做的【订、补、铺、买断、代销】需求数量汇总。)
insert into #tmp([depot_id],[depotid],[depotname],[st_level],typename,clothing_id,color_id,size_id,nums,showorder)
SELECT
dpt.depot_id,
MAX(e.depotid),
MAX(e.s_name),
MAX(e.st_level),
'需求明细',
d.id,
d.color_id,
d.size_id,
SUM(k.nums) AS nums,
2
from 
b_clothing d 
LEFT JOIN u_fh_quotadpt dpt ON(dpt.code=@code)
LEFT JOIN 
(
    --需求数
    select
    aa.depot_id, 
    aa.clothing_id,
    isnull(sum(aa.nums),0) as nums
    from 
    dbo.view_fh_nums_xq aa
    where 1=1 
    and aa.setdepot_id=@depot_id and aa.style_id=@style_id
    and aa.depot_id in(select depot_id from u_fh_quotadpt qdpt where qdpt.code=@code)
    group by aa.depot_id, aa.clothing_id
) k ON (k.depot_id = dpt.depot_id AND d.id=k.clothing_id)
LEFT JOIN b_depot e ON dpt.depot_id=e.id
where d.style_id=@style_id AND d.color_id=@color_id
GROUP BY dpt.depot_id,d.id,d.color_id,d.size_id

--尺码的已分明细（已登账的配货单数量）
insert into #tmp([depot_id],[depotid],[depotname],[st_level],typename,clothing_id,color_id,size_id,nums,showorder)
SELECT
dpt.depot_id,
MAX(e.depotid),
MAX(e.s_name),
MAX(e.st_level),
'已分明细',
c.id,
c.color_id,
c.size_id,
sum(b.nums),
3
from 
b_clothing c 
LEFT JOIN u_fh_quotadpt dpt ON(dpt.code=@code)
LEFT JOIN
(
    select aa.depot_id,bb.clothing_id,sum(bb.nums) as nums
    from u_quotasub bb inner join u_quota aa on aa.id=bb.code
    inner join b_clothing cc on bb.clothing_id=cc.id
    where aa.sure>0 
    and aa.setdepot_id=@depot_id
    and cc.style_id=@style_id 
    and cc.color_id=@color_id
    group by aa.depot_id,bb.clothing_id
) b on dpt.depot_id=b.depot_id and c.id=b.clothing_id
LEFT JOIN b_depot e ON dpt.depot_id=e.id
where 
c.style_id=@style_id AND c.color_id=@color_id
group by dpt.depot_id,c.id,c.color_id,c.size_id

--尺码的欠分明细
insert into #tmp([depot_id],[depotid],[depotname],[st_level],typename,clothing_id,color_id,size_id,nums,showorder)
select 
a.depot_id,
a.depotid,
a.depotname,
a.st_level,
'欠分明细',
a.clothing_id,
a.color_id,
a.size_id,
isnull(a.nums,0)-isnull(b.nums,0),
4
from #tmp a LEFT JOIN #tmp b ON (b.typename='已分明细' and a.depot_id=b.depot_id AND a.clothing_id=b.clothing_id)
where a.typename='需求明细' 

--尺码的库存明细
insert into #tmp([depot_id],[depotid],[depotname],[st_level],typename,clothing_id,color_id,size_id,nums,showorder)
select 
e.id,
e.depotid,
e.s_name,
e.st_level,
'库存明细',
a.id,
a.color_id,
a.size_id,
v.k_num as nums,
6
from 
b_clothing a
LEFT JOIN u_fh_quotadpt dpt ON(dpt.code=@code)
left join view_b_stock v on (a.id=v.clothing_id and v.depot_id=dpt.depot_id)
LEFT JOIN b_depot e ON dpt.depot_id=e.id
where a.style_id=@style_id AND a.color_id=@color_id

--SELECT * FROM #tmp

--行转列
declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when #tmp.[size_id]='''+LTRIM(#tmp.size_id)+
''' then [nums] else 0 end) as '+QUOTENAME(#tmp.size_id) 
FROM #tmp 
LEFT JOIN b_size b ON #tmp.size_id=b.id 
GROUP BY #tmp.[size_id],b.id ORDER BY MAX(b.showorder)
SELECT @sql='select 8 as flag,[depot_id],dpt.[depotid] as [depotid],dpt.[s_name] as [depotname],dpt.[st_level] as [st_level],[typename],'+@sql+',sum([nums]) as [sums] from #tmp left join b_depot dpt on #tmp.depot_id=dpt.id WHERE #tmp.showorder<>3 group by [depot_id],dpt.[depotid],dpt.s_name,dpt.st_level,typename order by dpt.depotid, max(showorder)'
--PRINT @sql
EXEC(@sql)

"
                );
            DbArray data = db.Query(sql
                , new { code, depot_id, style_id, color_id }
                );

            // Each shop's sales of the last 15 days, stock and in-transit come from GetSSDetail4_add,
            // matched on depot_id; a shop with no row there gets 0.
            DbArray add = GetSSDetail4_add(db, code, depot_id, style_id, color_id);
            // Each row is one shop and one row type, so the same three figures are copied onto
            // every row type of a shop.
            foreach (DbObject item in data)
            {
                // A new object per row keeps a shop without a match from reusing the figures found
                // for the previous row.
                DbObject shop = new DbObject();
                // Scans all add rows for each data row; if two add rows shared a depot_id, the
                // later one would win.
                foreach (DbObject a in add)
                    if (a.GetString("depot_id") == item.GetString("depot_id")) shop = a;
                item.Set("retail_nums", shop.GetInt32("retail_nums"));
                item.Set("k_num", shop.GetInt32("k_num"));
                item.Set("zt_num", shop.GetInt32("zt_num"));
            }
            return data;
        }

        /// <summary>
        /// 查询款式中颜色维度
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="depot_id"></param>
        /// <param name="style_id"></param>
        /// <param name="color_id"></param>
        /// <param name="retaildays"></param>
        /// <returns></returns>
        public DbArray QueryQuotaStylec2(DbFactory db
                , string id
                , string depot_id
                , string style_id
                , string color_id
                , int retaildays=7)
        {
            // Fills #tmp1 with one row per bill shop and per SKU of the given color, only when the
            // style is on the bill. It then sets per row: k_num as stock plus in-transit; bc_nums
            // as this bill's quantity; retail_nums as sales whose sure_date is at most retaildays
            // days back (7 by default); and ypwf_nums as confirmed u_quota minus confirmed u_sell
            // quantities, so 10 allocated and 6 sent give 4. The four figures are then unpivoted
            // into #tmp under itemname '0_' to '3_', in that order.
            string sql = @"
IF OBJECT_ID('tempdb..#tmp1')<>0 DROP TABLE #tmp1;
CREATE TABLE #tmp1
(
    depot_id BIGINT,
    clothing_id BIGINT,
    style_id BIGINT,
    color_id BIGINT,
    size_id BIGINT,
    sizeid VARCHAR(33),
    bc_nums INT,--本次调入
    retail_nums INT,--销售数量
    ypwf_nums int,--已配未发
    k_num INT,--库存(包含在途)
)

IF OBJECT_ID('tempdb..#tmp')<>0 DROP TABLE #tmp;
CREATE TABLE #tmp
(
    itemname VARCHAR(10),
    depot_id BIGINT,
    clothing_id BIGINT,
    style_id BIGINT,
    color_id BIGINT,
    size_id BIGINT,
    sizeid VARCHAR(33),
    nums INT,
)

--插入基础数据 店铺+SKU
INSERT INTO #tmp1(depot_id,clothing_id,style_id,color_id,size_id,sizeid)
SELECT a.depot_id,c.id,c.style_id,c.color_id,c.size_id,c.sizeid
FROM u_fh_quotadpt a 
LEFT JOIN u_fh_quotastyle b ON(a.code=b.code)
LEFT JOIN b_clothing c on (b.style_id=c.style_id)
WHERE 1=1
AND a.code=@code
AND b.style_id=@style_id
AND c.color_id=@color_id
AND c.id IS NOT NULL

--更新库存数量
UPDATE a
SET a.k_num=ISNULL(b.k_num,0)+ISNULL(b.zt_num,0)
FROM #tmp1 a LEFT JOIN VIEW_B_STOCK b on (a.depot_id=b.depot_id and a.clothing_id=b.clothing_id)

--更新本次调入
UPDATE a
SET a.bc_nums=b.nums
FROM #tmp1 a LEFT JOIN 
(
    SELECT aa.depot_id,aa.clothing_id,sum(aa.nums) as nums
    FROM u_fh_quotasub aa
    WHERE aa.code=@code
    GROUP BY aa.depot_id,aa.clothing_id
)b on (a.depot_id=b.depot_id and a.clothing_id=b.clothing_id)

--更新销售数量
UPDATE a
SET a.retail_nums=b.nums
FROM #tmp1 a LEFT JOIN 
(
    SELECT aa.depot_id,bb.clothing_id,SUM(bb.nums) as nums
    FROM U_RETAIL aa (NOLOCK) LEFT JOIN u_retailsub bb (NOLOCK) on aa.id=bb.code
    WHERE DateDiff(dd, aa.sure_date, getdate()) <= @retaildays
    GROUP BY aa.depot_id,bb.clothing_id
) b on a.depot_id=b.depot_id and a.clothing_id=b.clothing_id

--更新已配未发=已配-已发
UPDATE a
SET a.ypwf_nums=ISNULL(b.nums,0)-ISNULL(c.nums,0)
FROM #tmp1 a LEFT JOIN 
(
    --已配
    SELECT aa.depot_id,bb.clothing_id,SUM(bb.nums) as nums
    FROM u_quota aa LEFT JOIN u_quotasub bb on aa.id=bb.code
    LEFT JOIN b_clothing cc on bb.clothing_id=cc.id
    WHERE aa.sure>0
    and cc.style_id=@style_id and cc.color_id=@color_id
    GROUP BY aa.depot_id,bb.clothing_id
) b on a.depot_id=b.depot_id and a.clothing_id=b.clothing_id
LEFT JOIN 
(
    --已发
    SELECT aa.depot_id,bb.clothing_id,SUM(bb.nums) as nums
    FROM u_sell aa LEFT JOIN u_sellsub bb on aa.id=bb.code
    LEFT JOIN b_clothing cc on bb.clothing_id=cc.id
    WHERE aa.sure>0
    and cc.style_id=@style_id and cc.color_id=@color_id
    GROUP BY aa.depot_id,bb.clothing_id
) c on a.depot_id=c.depot_id and a.clothing_id=c.clothing_id

--列转行
INSERT INTO #tmp(itemname,depot_id,clothing_id,style_id,color_id,size_id,sizeid,nums)
SELECT * FROM
(
 SELECT itemname='0_',depot_id,clothing_id,style_id,color_id,size_id,sizeid,nums=bc_nums FROM #tmp1
 UNION ALL
 SELECT itemname='1_',depot_id,clothing_id,style_id,color_id,size_id,sizeid,nums=retail_nums FROM #tmp1
 UNION ALL
 SELECT itemname='2_',depot_id,clothing_id,style_id,color_id,size_id,sizeid,nums=k_num FROM #tmp1
 UNION ALL
 SELECT itemname='3_',depot_id,clothing_id,style_id,color_id,size_id,sizeid,nums=ypwf_nums FROM #tmp1
) t
";

            // Builds one column per itemname and sizeid, named by joining the two, so this bill's
            // size M becomes [0_M]. Columns follow b_size.showorder and are NULL rather than 0
            // when nothing matches. The IF handles an empty #tmp, where @sql is NULL and the first
            // total column must come without a leading comma. The totals 0_Z1nums onward sum each
            // item over all sizes. The result adds style, color and depot details, with depottype
            // '仓' for the listed d_type values and '店' otherwise.
            sql += @"
declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when a.[itemname]='''+ltrim(a.[itemname])+''' and a.[sizeid]='''+LTRIM(a.[sizeid])+
''' then [nums] else NULL end) as '+QUOTENAME(a.[itemname]+a.[sizeid]) 
FROM #tmp a LEFT JOIN b_size b on a.sizeid=b.sizeid GROUP BY a.[itemname],a.[sizeid],b.showorder ORDER BY b.showorder ASC 

IF @sql IS NULL
BEGIN
SELECT @sql=''
select @sql=@sql+CHAR(13)+'sum(case when [itemname]=''0_'' then [nums] else NULL end) as '+QUOTENAME('0_Z1nums') 
END
ELSE
BEGIN
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''0_'' then [nums] else NULL end) as '+QUOTENAME('0_Z1nums') 
END
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''1_'' then [nums] else NULL end) as '+QUOTENAME('1_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''2_'' then [nums] else NULL end) as '+QUOTENAME('2_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''3_'' then [nums] else NULL end) as '+QUOTENAME('3_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''4_'' then [nums] else NULL end) as '+QUOTENAME('4_Z1nums') 

SELECT @sql='
SELECT a.*,
c.styleid,c.s_name as stylename,c.[st_bd],c.[x_price],
d.colorid,d.colorname,
e.depotid,e.s_name as depotname,e.st_level,
CASE WHEN e.d_type IN(0,1,10,80,81,90,91) THEN ''仓'' ELSE ''店'' END AS depottype
FROM(
    select [depot_id],[style_id],[color_id],
    '+@sql+' 
    from #tmp a
    group by [depot_id],[style_id],[color_id]
) a 
LEFT JOIN b_style c on a.style_id=c.id
LEFT JOIN b_color d on a.color_id=d.id
LEFT JOIN b_depot e on a.depot_id=e.id
ORDER BY e.depotid,c.styleid,d.colorid;
'
EXEC(@sql)
";
            // Rows come back one per shop, style and color, ordered by depot code, then style
            // code, then color code.
            return db.Query(sql
                , new { code = id, style_id, color_id, retaildays }
                );
        }

        /// <summary>
        /// 查询明细表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="depot_id"></param>
        /// <returns></returns>
        public DbArray QueryQuotaStylecMXB(DbFactory db
                , string id
                , string depot_id
                )
        {
            // Same layout as QueryQuotaStylec2, but over every style and SKU on the bill. Per shop
            // and SKU, bc_nums is this bill's quantity, xq_nums is demand at warehouse @depot_id,
            // yf_nums is the amount already allocated from it, and qf_nums is their difference
            // with NULL as 0, so demand 10 and allocated 3 give 7. The shortage update must run
            // after both the demand and allocation updates, because it reads their results.
            string sql = @"
IF OBJECT_ID('tempdb..#tmp1')<>0 DROP TABLE #tmp1;
CREATE TABLE #tmp1
(
    depot_id BIGINT,
    clothing_id BIGINT,
    style_id BIGINT,
    color_id BIGINT,
    size_id BIGINT,
    sizeid VARCHAR(33),
    bc_nums INT,--本次分货
    qf_nums INT,--欠分明细
    yf_nums int,--已分明细
    xq_nums INT,--需求明细
)

IF OBJECT_ID('tempdb..#tmp')<>0 DROP TABLE #tmp;
CREATE TABLE #tmp
(
    itemname VARCHAR(10),
    depot_id BIGINT,
    clothing_id BIGINT,
    style_id BIGINT,
    color_id BIGINT,
    size_id BIGINT,
    sizeid VARCHAR(33),
    nums INT,
)

--插入基础数据 店铺+SKU
INSERT INTO #tmp1(depot_id,clothing_id,style_id,color_id,size_id,sizeid)
SELECT a.depot_id,c.id,c.style_id,c.color_id,c.size_id,c.sizeid
FROM u_fh_quotadpt a 
LEFT JOIN u_fh_quotastyle b ON(a.code=b.code)
LEFT JOIN b_clothing c on (b.style_id=c.style_id)
WHERE 1=1
AND a.code=@code
AND c.id IS NOT NULL

--更新本次分货
UPDATE a
SET a.bc_nums=b.nums
FROM #tmp1 a LEFT JOIN 
(
    SELECT aa.depot_id,aa.clothing_id,sum(aa.nums) as nums
    FROM u_fh_quotasub aa
    WHERE aa.code=@code
    GROUP BY aa.depot_id,aa.clothing_id
)b on (a.depot_id=b.depot_id and a.clothing_id=b.clothing_id)

--更新需求明细
UPDATE a
SET a.xq_nums=b.nums
FROM #tmp1 a LEFT JOIN 
(
    select aa.depot_id,aa.clothing_id,sum(aa.nums) nums
    from dbo.view_fh_nums_xq aa
    where 1=1
    AND EXISTS (SELECT 1 FROM u_fh_quotastyle m WHERE m.code=@code AND m.style_id=aa.style_id)
    AND aa.setdepot_id=@depot_id
    AND exists
    (
        select 1 from
        u_fh_quotadpt quotadpt
        where quotadpt.code=@code and quotadpt.depot_id=aa.depot_id
    )
    GROUP BY aa.depot_id,aa.clothing_id
)b on (a.depot_id=b.depot_id and a.clothing_id=b.clothing_id)

--更新已分明细
UPDATE a
SET a.yf_nums=b.nums
FROM #tmp1 a LEFT JOIN 
(
    select aa.depot_id,aa.clothing_id,sum(aa.nums) nums
    from dbo.view_fh_nums_ph aa
    where 1=1
    AND EXISTS (SELECT 1 FROM u_fh_quotastyle m WHERE m.code=@code AND m.style_id=aa.style_id)
    AND aa.setdepot_id=@depot_id
    AND exists
    (
        select 1 from
        u_fh_quotadpt quotadpt
        where quotadpt.code=@code and quotadpt.depot_id=aa.depot_id
    )
    GROUP BY aa.depot_id,aa.clothing_id
)b on (a.depot_id=b.depot_id and a.clothing_id=b.clothing_id)

--更新欠分
UPDATE a
SET a.qf_nums=ISNULL(a.xq_nums,0)-ISNULL(a.yf_nums,0)
FROM #tmp1 a 

--列转行
INSERT INTO #tmp(itemname,depot_id,clothing_id,style_id,color_id,size_id,sizeid,nums)
SELECT * FROM
(
 SELECT itemname='0_',depot_id,clothing_id,style_id,color_id,size_id,sizeid,nums=bc_nums FROM #tmp1
 UNION ALL
 SELECT itemname='1_',depot_id,clothing_id,style_id,color_id,size_id,sizeid,nums=qf_nums FROM #tmp1
 UNION ALL
 SELECT itemname='2_',depot_id,clothing_id,style_id,color_id,size_id,sizeid,nums=yf_nums FROM #tmp1
 UNION ALL
 SELECT itemname='3_',depot_id,clothing_id,style_id,color_id,size_id,sizeid,nums=xq_nums FROM #tmp1
) t
";

            // The pivot is the same as in QueryQuotaStylec2, here with '0_' for this bill, '1_'
            // for shortage, '2_' for allocated and '3_' for demand.
            sql += @"
declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when a.[itemname]='''+ltrim(a.[itemname])+''' and a.[sizeid]='''+LTRIM(a.[sizeid])+
''' then [nums] else NULL end) as '+QUOTENAME(a.[itemname]+a.[sizeid]) 
FROM #tmp a LEFT JOIN b_size b on a.sizeid=b.sizeid GROUP BY a.[itemname],a.[sizeid],b.showorder ORDER BY b.showorder ASC 

IF @sql IS NULL
BEGIN
SELECT @sql=''
select @sql=@sql+CHAR(13)+'sum(case when [itemname]=''0_'' then [nums] else NULL end) as '+QUOTENAME('0_Z1nums') 
END
ELSE
BEGIN
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''0_'' then [nums] else NULL end) as '+QUOTENAME('0_Z1nums') 
END
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''1_'' then [nums] else NULL end) as '+QUOTENAME('1_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''2_'' then [nums] else NULL end) as '+QUOTENAME('2_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''3_'' then [nums] else NULL end) as '+QUOTENAME('3_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''4_'' then [nums] else NULL end) as '+QUOTENAME('4_Z1nums') 

SELECT @sql='
SELECT a.*,
c.styleid,c.s_name as stylename,c.[st_bd],c.[x_price],
d.colorid,d.colorname,
e.depotid,e.s_name as depotname,e.st_level,
CASE WHEN e.d_type IN(0,1,10,80,81,90,91) THEN ''仓'' ELSE ''店'' END AS depottype
FROM(
    select [depot_id],[style_id],[color_id],
    '+@sql+' 
    from #tmp a
    group by [depot_id],[style_id],[color_id]
) a 
LEFT JOIN b_style c on a.style_id=c.id
LEFT JOIN b_color d on a.color_id=d.id
LEFT JOIN b_depot e on a.depot_id=e.id
ORDER BY e.depotid,c.styleid,d.colorid;
'
EXEC(@sql)
";
            return db.Query(sql
                , new { code = id, depot_id }
                );
        }

        public DbArray GetRegionDptSizeDetail(DbBase db, string id, string depot_id, string style_id, string color_id)
        {
            // Lists each SKU of the style and color with the warehouse p_num. depot_id is taken
            // from b_depot through the stock row, so both depot_id and nums are NULL for a SKU
            // that has no stock row at the warehouse.
            string sql = string.Format(@"
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
 [depot_id] VARCHAR(50),
 [styleid] VARCHAR(50),
 [colorid] VARCHAR(50),
 [sizeid] VARCHAR(50),
 [clothing_id] VARCHAR(50),
 [nums] int,
)

--可配数据
insert into #tmp(depot_id,styleid,colorid,sizeid,clothing_id,nums)
select 
b.id,
a.styleid,
a.colorid,
a.sizeid,
a.id as clothing_id,
v.p_num
from b_clothing a 
left join view_b_stock v on(a.id=v.clothing_id and v.depot_id=@depot_id)
left join b_depot b on v.depot_id=b.id
left join b_size d on a.size_id=d.id
where a.style_id=@style_id and a.color_id=@color_id

select * from #tmp;
"
                );
            return db.Query(sql
                , new { code = id, depot_id, style_id, color_id }
                );

        }

        public DbArray GetDepotQFDetail(DbBase db, string setdepot_id, string depot_id, string style_id)
        {
            // For one shop, one issuing warehouse and one style, returns each demand row's
            // quantity minus what is already allocated for that SKU between the same warehouse and
            // shop, with NULL counted as 0: demand 5 with 2 allocated gives 3. The allocation
            // subquery covers all styles and joins only on clothing_id, which suffices because
            // both sides already share the warehouse and the shop.
            string sql = @"
select a.clothing_id,
isnull(a.nums,0)-isnull(d.nums,0) as nums,
c.styleid,
c.colorid,
c.sizeid
from dbo.view_fh_nums_xq a
left join b_clothing c on a.clothing_id=c.id
left join 
(
    --已分
    select aa.depot_id,aa.clothing_id,sum(aa.nums) as nums 
    from view_fh_nums_ph aa
    where 1=1
    and aa.setdepot_id=@setdepot_id
    and aa.depot_id=@depot_id
    GROUP BY aa.setdepot_id,aa.depot_id,aa.clothing_id
) d on a.clothing_id=d.clothing_id
where 1=1
and a.setdepot_id=@setdepot_id
and a.depot_id=@depot_id
and a.style_id=@style_id
";
            return db.Query(sql
                , new { setdepot_id, depot_id, style_id }
                );
        }

        public DbObject GetYF(DbBase db, string code, string depot_id, string clothing_id)
        {
            // Sums the SKU's quantity over every other shop on the bill, leaving out depot_id:
            // shops A 3, B 2 and C 1 give 3 when asked for A. As a plain aggregate it always
            // returns one row, with 0 when nothing matches.
            string sql = "select isnull(sum(a.nums),0) as nums from u_fh_quotasub a where a.code=@code and a.depot_id<>@depot_id and a.clothing_id=@clothing_id";
            return db.Single(sql, new { code, depot_id, clothing_id }
                );
        }

        /// <summary>
        /// 款式合计
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <param name="style_id"></param>
        /// <returns></returns>
        public DbObject GetBCNUMS(DbFactory db, string code, string style_id)
        {
            // Totals the bill's quantity over all shops and SKUs of the style, returning one row
            // with 0 when there is none.
            string sql = @"
--本次回收
select isnull(sum(aa.nums),0) as nums
from u_fh_quotasub aa 
left join b_clothing cc on aa.clothing_id=cc.id
where aa.code=@code and cc.style_id=@style_id
";
            return db.Single(sql
                , new { code, style_id }
                );
        }

        /// <summary>
        /// 调货款式列表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DbArray GetSSStyle(DbBase db, string code, string depot_id)
        {
            // Returns one row per bill style. k_num, p_num and zt_num are stock totals at
            // warehouse @depot_id over the style's SKUs, and b_nums is this bill's quantity.
            // x_nums is demand and m_nums is the amount already allocated, both limited to the
            // bill's shops. q_nums = x_nums − m_nums, so 20 and 8 give 12. id and code are taken
            // with MAX because rows are grouped by style_id.
            string sql = string.Format(@"
select 
a.*,
ISNULL(d.nums,0) as b_nums,
ISNULL(b.nums,0) as x_nums,
ISNULL(c.nums,0) as m_nums,--已分
ISNULL(b.nums,0)-ISNULL(c.nums,0) as q_nums--欠分
from(
    select 
    max(a.id) as id,
    max(a.code) as code,
    sum(d.k_num) as k_num,
    sum(d.p_num) as p_num,
    sum(d.zt_num) as zt_num,
    max(b.image_url) as image_url,
    a.style_id,
    max(b.styleid) as styleid,
    max(b.s_name) as stylename,
    max(b.st_bd) as st_bd,
    max(b.x_price) as x_price
    from u_fh_quotastyle a 
    left join b_style b on a.style_id=b.id
    left join b_clothing c on c.style_id=a.style_id
    left join view_b_stock d on (c.id=d.clothing_id and d.depot_id=@depot_id)
    where a.code=@code
    group by a.style_id
) a
LEFT JOIN (
    --需求数
    select aa.style_id,sum(aa.nums) nums
    from dbo.view_fh_nums_xq aa
    where 1=1
    AND EXISTS (SELECT 1 FROM u_fh_quotastyle m WHERE m.code=@code AND m.style_id=aa.style_id)
    AND aa.setdepot_id=@depot_id
    AND exists
    (
        select 1 from
        u_fh_quotadpt quotadpt
        where quotadpt.code=@code and quotadpt.depot_id=aa.depot_id
    )
    GROUP BY aa.style_id
) b on a.style_id=b.style_id
LEFT JOIN
(
    --已分数量
    select aa.style_id,sum(aa.nums) as nums 
    from view_fh_nums_ph aa
    where 1=1
    and aa.setdepot_id=@depot_id
    and exists
    (
        select 1 from
        u_fh_quotadpt quotadpt
        where quotadpt.code=@code and quotadpt.depot_id=aa.depot_id
    )
    GROUP BY aa.style_id
) c on a.style_id=c.style_id
LEFT JOIN
(
    --本次
    select cc.style_id,sum(aa.nums) as nums
    from u_fh_quotasub aa left join u_fh_quota bb on aa.code=bb.id
    left join b_clothing cc on aa.clothing_id=cc.id
    where aa.code=@code
    GROUP BY cc.style_id
) d on a.style_id=d.style_id
");
            return db.Query(sql
                , new { code, depot_id }
                );
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public int Del(DbBase db, string id)
        {
            // Deletes the bill row and all of its shop, style and quantity rows in one batch.
            return db.Execute(@"
delete from u_fh_quota where id=@id;
delete from u_fh_quotadpt where code=@id;
delete from u_fh_quotastyle where code=@id;
delete from u_fh_quotasub where code=@id;
"
                , new { id }
                );
        }

        /// <summary>
        /// 查询出货单列表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbPageTable GetBillsPager(DbBase db, DbPageTable pt, CloudParamEntity p)
        {

            // Builds a paged list of bills with dtype 3, joined to their issuing depot. Each
            // optional filter is appended only when p.CheckParameter reports it, while all the
            // bound values below are always supplied.
            StringBuilder sql = new StringBuilder();
            sql.AppendLine(@"SELECT 
a.id,
a.states,
a.code,
b.depotid as setdepotid,
b.s_name as setdepotname,
a.comment,
a.cr_name,
a.chk_name,
a.sure_name,
a.cr_date,
a.chk_date,
a.sure_date

FROM u_fh_quota a left join b_depot b on a.setdepot_id=b.id
");
            // The trailing 1=1 lets every later filter start with and.
            sql.AppendLine(@" WHERE a.dtype=3 and 1=1 ");

            //状态（0 制单、1 审核、2 执行）
            if (p.CheckParameter("filter_states"))
                sql.AppendLine("and a.states=@filter_states");
            //制单人
            if (p.CheckParameter("filter_cr_user"))
                sql.AppendLine("and a.cr_name = @filter_username");

            //维度：0制单日期 1审核日期 2确认日期
            if (p.CheckParameter("filter_date"))
            {
                // filter_date picks the column for the inclusive BETWEEN range: 0 uses cr_date, 1
                // chk_date and 2 sure_date. Any other value adds no date condition.
                if (p.Get("filter_date").Value == "0")
                    sql.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
                if (p.Get("filter_date").Value == "1")
                    sql.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                if (p.Get("filter_date").Value == "2")
                    sql.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
            }

            // Provider users can narrow the list by issuing depot, using an EXISTS clause that
            // p.GetSetdpt builds on a.setdepot_id.
            if (p.UserType == EnumUserType.Provider)
            {
                if (p.CheckParameter("filter_setdpt"))//收货店铺匹配定义
                    sql.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
                p.CheckParameter("filter_getdpt");
            }

            //款式关键字过滤
            if (p.CheckParameter("filter_style"))
            {
                // Keeps bills that have at least one style row accepted by the condition from
                // p.GetStyle. Inside the derived table, a is u_fh_quotastyle, while code=a.id
                // compares against the outer bill.
                sql.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_fh_quotastyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }

            //关键词
            if (p.CheckParameter("filter_search_text"))
            {
                // Matches the search text anywhere inside the depot code, the depot name, the bill
                // code or the comment.
                sql.AppendLine(@" and (b.depotid like '%'+@filter_search_text+'%' 
            or b.s_name like '%'+@filter_search_text+'%' 
            or a.code like '%'+@filter_search_text+'%'
            or a.comment like '%'+@filter_search_text+'%')");
            }

            pt.Sql = sql.ToString();
            pt.PrimaryKey = "cr_date desc";
            // filter_username is the current user's name, so filter_cr_user lists only bills whose
            // cr_name equals the logged-in user, whatever value that parameter carries.
            return db.PageQuery(pt
                , new
                {
                    filter_states = p.Get("filter_states").ToInt32(),
                    filter_begdate = p.Get("filter_begdate").Value,
                    filter_enddate = p.Get("filter_enddate").Value,
                    filter_search_text = p.Get("filter_search_text").Value,
                    filter_username = p.UserName
                }
                );
        }

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void SaveSSBill(DbBase db, object data)
        {
            db.Insert("u_fh_quota", data);
        }

        /// <summary>
        /// 获取供货主体
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetBillInfo(DbBase db, string id)
        {
            // Returns the bill row with the issuing depot's code and name added.
            string sql = string.Format(@"
select a.*,
b.depotid as setdepotid,
b.s_name as setdepotname
from u_fh_quota a left join b_depot b on a.setdepot_id=b.id
where a.id=@id
"
                );
            return db.Single(sql
                , new { id }
                );
        }

        /// <summary>
        /// 保存子表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="sql"></param>
        /// <param name="code"></param>
        /// <param name="style_id"></param>
        /// <param name="style_code"></param>
        /// <param name="depot_id"></param>
        /// <param name="color_id"></param>
        public void SaveSub(DbBase db, string sql, string code, string style_id, string style_code, string depot_id, string color_id)
        {
            // Runs the caller's statement with @code, @style_id, @style_code, @depot_id and
            // @color_id bound, so the text may refer to any of them.
            db.Execute(sql, new { code, style_id, style_code, depot_id, color_id }
                );
        }

        /// <summary>
        /// 修改买断单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="id"></param>
        public void UpdateSSBill(DbBase db, object data, string id)
        {
            // Writes the values in data to the u_fh_quota row whose id is the given id.
            db.Update("u_fh_quota", data, new { id });
        }

        /// <summary>
        /// 修改主表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="values"></param>
        /// <param name="where"></param>
        /// <returns></returns>
        public int edit(DbBase db, object values, object where)
        {
            return db.Update("u_fh_quota", values, where);
        }

        /// <summary>
        /// 检查款式SKU实配 
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray checkpnum(DbBase db, string id)
        {
            // Lists the SKUs where the shops' total quantity on this bill exceeds the issuing
            // warehouse's allocatable stock (p_num, or 0 when absent).
            string sql = @"
select a.clothing_id ,max(c.styleid) AS styleid
from u_fh_quotasub a
LEFT JOIN u_fh_quota b ON a.code=b.id
left join view_b_stock v on(a.clothing_id=v.clothing_id and v.depot_id=b.setdepot_id)
LEFT JOIN b_clothing c ON a.clothing_id=c.id
where a.code=@code
group by a.clothing_id
HAVING sum(a.nums)>isnull(MAX(v.p_num),0)

";
            return db.Query(sql, new { code = id });
        }

        /// <summary>
        /// 检查款式SKU欠分
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray checkqfnum(DbBase db, string id)
        {
            // Lists, per shop and SKU on the bill, the SKUs whose bill quantity exceeds demand
            // minus allocated between the bill's issuing warehouse and that shop, with NULL
            // counted as 0. Demand 5, allocated 3 and 4 on the bill is listed, since 4 > 2. A SKU
            // can appear once for each shop where it exceeds.
            string sql = @"
select a.clothing_id ,max(c.styleid) AS styleid
from u_fh_quotasub a
LEFT JOIN u_fh_quota b ON a.code=b.id
left join dbo.view_fh_nums_xq v on(a.clothing_id=v.clothing_id and v.setdepot_id=b.setdepot_id and v.depot_id=a.depot_id)
left join 
(
    --已分
    select aa.setdepot_id,aa.depot_id,aa.clothing_id,sum(aa.nums) as nums
    from view_fh_nums_ph aa
    where 1=1
    GROUP BY aa.setdepot_id,aa.depot_id,aa.clothing_id

) d on (a.clothing_id=d.clothing_id and d.setdepot_id=b.setdepot_id and d.depot_id=a.depot_id)
LEFT JOIN b_clothing c ON a.clothing_id=c.id
where a.code=@code
group by a.depot_id,a.clothing_id
HAVING sum(a.nums)>(isnull(MAX(v.nums),0)-isnull(MAX(d.nums),0))

";
            return db.Query(sql, new { code = id });
        }

        /// <summary>
        /// 生成自动登账单据
        /// </summary>
        /// <param name="db"></param>
        public void createQuotaBill(DbBase db, string sql)
        {
            // Executes the caller's SQL text unchanged, with no parameters bound.
            db.Execute(sql, new { });
        }

        /// <summary>
        /// 获取登账主表信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public DbObject GetQuotaMain(DbBase db, string id)
        {
            // Returns the u_quota row with the given id.
            string sql = @"
select * from u_quota where id=@id;
";
            return db.Single(sql, new { id });
        }
    }
}
