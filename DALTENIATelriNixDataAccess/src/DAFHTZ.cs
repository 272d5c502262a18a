/*
 * Reads and writes a distribution pre-allocation bill. Each method builds SQL text and runs it on
 * the db object it is given. The header is in u_fh_quota. Its chosen styles, regional depots and
 * per-item quantities are in u_fh_quotastyle, u_fh_quotadpt and u_fh_quotasub, all linked by code
 * equal to the header id. Calc fills the style and depot lists from per-user selection tables,
 * AutoHSSave fills quantities from stock, DelSub1 and DelSub2 prune quantity rows that no longer
 * match those lists, and the grid queries pivot demand, allocated, owed, adjusted and stock
 * figures per size or per item. The RefreshDHdis, RefreshBHdis and RefreshPHdis methods instead
 * reprice u_quotastyle and u_quotasub rows from merchant discounts. Several queries build a
 * session temp table #tmp, so each one drops any leftover #tmp before creating it.
 */
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace DALTENIA.TelriNix.DataAccess
{
    /// <summary>
    /// Has no fields; every method works only with the db object and the arguments passed in.
    /// </summary>
    public class DAFHTZ
    {
        

        /// <summary>
        /// 预配区域仓列表
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbArray GetRegionDpt(DbBase db)
        {
            // Returns every regional depot row in display order; states is cast to bit so it reads
            // as a flag, and the LEFT JOIN keeps rows whose depot record is missing, with null
            // depotid and depotname.
            var sql = new StringBuilder();
            sql.AppendLine(
                @"
SELECT a.id,cast(a.states as bit) as states,a.depot_id,a.showorder,
b.depotid,b.s_name as depotname
FROM u_fh_regiondpt a
LEFT JOIN b_depot b ON a.depot_id=b.id
ORDER BY a.showorder asc");
            // The query has no parameters, so an empty parameter object is passed.
            return db.Query(sql.ToString(), new
            {
                
            });
        }

        /// <summary>
        /// 预配区域仓尺码明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="depot_id"></param>
        /// <param name="style_id"></param>
        /// <param name="color_id"></param>
        /// <returns></returns>
        public DbArray GetStyleSizeDetail(DbBase db, string id, string style_id,string depot_id,string color_id)
        {
            // Builds one #tmp row per size and figure type (itemcode 01 to 05), then pivots sizes
            // into columns. Demand (01) totals view_fh_nums_xq for this style where setdepot_id is
            // the depot. Allocated (02) totals view_fh_nums_yf at the depot. Owed (03) is demand
            // minus allocated, matched on size_id, so demand 10 and allocated 4 gives 6. This
            // adjustment (04) totals u_fh_quotasub rows of the bill. Allocatable stock (05) totals
            // p_num at the depot. Sizes come only from b_clothing items of the given style and
            // colour.
            var sql = $@"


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
    select aa.clothing_id,sum(aa.nums)AS nums
    from dbo.view_fh_nums_xq aa
    where aa.style_id=@style_id and aa.setdepot_id=@depot_id
    GROUP BY aa.clothing_id
) k ON d.id=k.clothing_id
left join b_size e on d.size_id=e.id
where d.style_id=@style_id and d.color_id=@color_id
GROUP BY e.sizeid
ORDER BY MAX(e.showorder)

--尺码的已分明细
insert into #tmp(itemcode,itemname,size_id,sizeid,nums,showorder)
select
'02',
'已分明细' as itemname,
c.size_id,
c.sizeid,
isnull(sum(k.nums),0),
2
from 
b_clothing c 
left join 
(   
    select aa.clothing_id,sum(aa.nums)AS nums
    from dbo.view_fh_nums_yf aa
    where aa.style_id=@style_id and aa.depot_id=@depot_id
    GROUP BY aa.clothing_id
) k on k.clothing_id=c.id
where 
c.style_id=@style_id and c.color_id=@color_id
group by c.style_id,c.size_id,c.sizeid

--尺码的欠分明细
insert into #tmp(itemcode,itemname,size_id,sizeid,nums,showorder)
select 
'03',
'欠分明细' as itemname,
c.size_id,
c.sizeid,
isnull(c.nums,0)-isnull(d.nums,0),
3
from 
#tmp c left join #tmp d on( c.size_id=d.size_id and d.itemcode='02')
WHERE c.itemcode='01'

--尺码的本次调整
insert into #tmp(itemcode,itemname,size_id,sizeid,nums,showorder)
select 
'04',
'本次调整' as itemname,
MAX(b.id),
b.sizeid,
SUM(sub.nums),
4
FROM b_clothing a 
LEFT JOIN u_fh_quotasub sub ON (a.id=sub.clothing_id AND sub.code=@code)
LEFT JOIN b_size b ON a.size_id=b.id
where a.style_id=@style_id and a.color_id=@color_id
GROUP BY b.sizeid

--尺码的可分库存
insert into #tmp(itemcode,itemname,size_id,sizeid,nums,showorder)
select 
'05',
'可分库存' as itemname,
MAX(b.id),
b.sizeid,
SUM(v.p_num) as nums,
5
from b_clothing a 
left join b_size b on a.size_id=b.id
left join view_b_stock v on (a.id=v.clothing_id and v.depot_id=@depot_id)
where a.style_id=@style_id  and a.color_id=@color_id
GROUP BY b.sizeid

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
";
            // The bill id is bound as @code, which the SQL uses to pick this bill's u_fh_quotasub
            // rows for the adjustment figure.
            return db.Query(sql, new
            {
                code = id,
                depot_id,
                style_id,
                color_id
            });
        }

        /// <summary>
        /// 取款式尺码信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_id"></param>
        /// <returns></returns>
        public DbArray GetStyleSize(DbBase db,string style_id,string color_id)
        {
            // Lists the sizes defined for the style in b_stylesubs, ordered by size showorder.
            // Each size is matched to the b_clothing item of the given colour. A size with no item
            // in that colour still appears, with a null clothing_id.
            var sql = @"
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
            return db.Query(sql, new
            {
                style_id,
                color_id
            });
        }
        /// <summary>
        /// 刷新折扣，批发
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void RefreshDHdis(DbBase db,string id)
        {
            // Reprices the order-type bill id from merchant discounts. #tmp gets one row per
            // u_quotastyle line of the bill whose brand has a positive p_dh_dis for the merchant
            // that owns the bill's depot; the c.id=e.depot_id test ties the discount row to that
            // merchant. s_price is discount times px_price, so 0.8 and 200 give 160. Both merges
            // only update matched rows and never insert, so lines without a positive discount keep
            // their old prices.
            var sql = @"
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
            // Only @id is bound; it selects both the source lines and the target rows of the two
            // merges.
            db.Execute(sql, new
            {
                id
            });
        }

        /// <summary>
        /// 补货折扣
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void RefreshBHdis(DbBase db, string id)
        {
            // Same repricing as RefreshDHdis, but it takes the replenishment discount p_bh_dis,
            // both to filter lines (it must be positive) and to compute s_price.
            var sql = @"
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
            // Only @id is bound, used for the source lines and for both merge targets.
            db.Execute(sql, new
            {
                id
            });
        }
        /// <summary>
        /// 铺货折扣
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void RefreshPHdis(DbBase db, string id)
        {
            // Same repricing as RefreshDHdis, but it uses the distribution discount p_ph_dis for
            // the filter and the price.
            var sql = @"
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
            // Only @id is bound, used for the source lines and for both merge targets.
            db.Execute(sql, new
            {
                id
            });
        }
        /// <summary>
        /// 查询预配分货单列表信息
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbArray QueryQuotaBillList(DbBase db, string id)
        {
            // Lists the u_quota bills whose cz_id equals the given id, newest first by cr_date
            // then code. ye is the merchant account's yfsums minus yssums, and a missing account
            // row counts as 0 on both sides.
            var sql = @"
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
            return db.Query(sql, new
            {
                id
            });
        }
        /// <summary>
        /// 查询预配分货单款明细信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray QueryQuotaBillSty(DbBase db, string id)
        {
            // Lists the style lines of a u_quota bill, sorted by style code. spsums is computed
            // per line as nums times s_price, so 3 pieces at 160 give 480.
            var sql = @"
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
            return db.Query(sql, new
            {
                id
            });
        }
        /// <summary>
        /// 编辑调整批发折扣
        /// </summary>
        /// <param name="db"></param>
        /// <param name="sql"></param>
        public void EditQuotaBillStyleDiscount(DbBase db, string sql)
        {
            // Runs SQL text built by the caller with an empty parameter object, so every value the
            // statement needs has to be in the text already.
            db.Execute(sql, new
            {

            });
        }

        /// <summary>
        /// 查询款式颜色尺码数量信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="depot_id"></param>
        /// <param name="style_id"></param>
        /// <param name="color_id"></param>
        /// <returns></returns>
        public DbArray GetStyleColorSYKP(DbBase db, string id, string depot_id, string style_id, string color_id)
        {
            // Gives, for each size of the style and colour, the stock still free to allocate. That
            // is p_num at the depot minus the quantities already in this bill's u_fh_quotasub rows
            // for that size, with missing values counted as 0. So stock 20 with 12 allocated gives
            // 8, and the value goes negative when the bill holds more than stock. Rows are in size
            // showorder.
            var sql = @"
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
            // The bill id is bound as @code for the u_fh_quotasub subquery; the other values
            // filter the items and the stock depot.
            return db.Query(sql, new { 
                code = id,
                style_id,
                color_id, 
                depot_id
            });
        }


        /// <summary>
        /// 查询店铺尺码明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="style_id"></param>
        /// <param name="color_id"></param>
        /// <returns></returns>
        public DbArray GetSSDetail(DbBase db, string id, string depot_id, string style_id, string color_id)
        {
            // Builds a per-depot, per-item grid for every depot listed in u_fh_quotadpt for the
            // bill. The join on b.code=@code pairs each bill depot with every b_clothing item, and
            // the WHERE then keeps only the given style and colour. Showorder marks the figure: 1
            // this adjustment, 2 demand (matched on setdepot_id), 3 allocated (matched on
            // depot_id), 4 owed, 6 stock k_num. Owed is demand minus allocated per depot and item,
            // for example demand 5 and allocated 2 give 3.
            var sql = $@"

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
 [itemname] VARCHAR(50),
 [clothing_id] VARCHAR(50),
 [nums] INT,
 showorder INT
)

--尺码的本次调整
insert into #tmp([depot_id],[depotid],[depotname],[st_level],itemname,clothing_id,nums,showorder)
select 
b.depot_id,
MAX(d.depotid),
MAX(d.s_name),
MAX(d.st_level),
'本次调整' as itemname,
a.id,
SUM(sub.nums),
1
FROM 
u_fh_quotadpt b LEFT JOIN b_clothing a ON(b.code=@code)
LEFT JOIN u_fh_quotasub sub ON (b.depot_id=sub.depot_id and a.id=sub.clothing_id AND sub.code=@code)
LEFT JOIN b_depot d ON b.depot_id=d.id
where a.style_id=@style_id AND a.color_id=@color_id
GROUP BY b.depot_id,a.id

--尺码的需求明细 需求数(店铺向区域仓做的【订、补、铺、买断、代销】需求数量汇总。)
insert into #tmp([depot_id],[depotid],[depotname],[st_level],itemname,clothing_id,nums,showorder)
SELECT
dpt.depot_id,
MAX(e.depotid),
MAX(e.s_name),
MAX(e.st_level),
'需求明细',
d.id,
SUM(k.nums) AS nums,
2
from 
u_fh_quotadpt dpt LEFT JOIN b_clothing d ON(dpt.code=@code)
LEFT JOIN 
(
    select aa.setdepot_id,aa.clothing_id,sum(aa.nums)AS nums
    from dbo.view_fh_nums_xq aa
    where aa.style_id=@style_id
    GROUP BY aa.setdepot_id,aa.clothing_id
) k ON (k.setdepot_id = dpt.depot_id AND d.id=k.clothing_id)
LEFT JOIN b_depot e ON dpt.depot_id=e.id
where d.style_id=@style_id AND d.color_id=@color_id
GROUP BY dpt.depot_id,d.id

--尺码的已分明细
insert into #tmp([depot_id],[depotid],[depotname],[st_level],itemname,clothing_id,nums,showorder)
SELECT
dpt.depot_id,
MAX(e.depotid),
MAX(e.s_name),
MAX(e.st_level),
'已分明细' as itemname,
c.id,
isnull(SUM(k.nums),0),
3
from 
u_fh_quotadpt dpt LEFT JOIN b_clothing c ON(dpt.code=@code)
left join 
(
    select aa.depot_id,aa.clothing_id,sum(aa.nums)AS nums
    from dbo.view_fh_nums_yf aa
    where aa.style_id=@style_id
    GROUP BY aa.depot_id,aa.clothing_id
) k on (k.depot_id = dpt.depot_id and k.clothing_id=c.id)
LEFT JOIN b_depot e ON dpt.depot_id=e.id
where 
c.style_id=@style_id AND c.color_id=@color_id
group by dpt.depot_id,c.id

--尺码的欠分明细
insert into #tmp([depot_id],[depotid],[depotname],[st_level],itemname,clothing_id,nums,showorder)
select 
a.depot_id,
a.depotid,
a.depotname,
a.st_level,
'欠分明细' as itemname,
a.clothing_id,
isnull(a.nums,0)-isnull(b.nums,0),
4
from #tmp a LEFT JOIN #tmp b ON (a.depot_id=b.depot_id and b.itemname='已分明细' AND a.clothing_id=b.clothing_id)
where a.itemname='需求明细' 

--尺码的库存明细
insert into #tmp([depot_id],[depotid],[depotname],[st_level],itemname,clothing_id,nums,showorder)
select 
e.id,
e.depotid,
e.s_name,
e.st_level,
'库存明细' as itemname,
a.id,
v.k_num as nums,
6
from 
u_fh_quotadpt dpt LEFT JOIN b_clothing a ON(dpt.code=@code)
left join view_b_stock v on (a.id=v.clothing_id and v.depot_id=dpt.depot_id)
LEFT JOIN b_depot e ON dpt.depot_id=e.id
where a.style_id=@style_id AND a.color_id=@color_id

--SELECT * FROM #tmp

--行转列
declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when #tmp.[clothing_id]='''+LTRIM(#tmp.clothing_id)+
''' then [nums] else 0 end) as '+QUOTENAME(#tmp.clothing_id) 
FROM #tmp LEFT JOIN b_clothing clo ON #tmp.clothing_id=clo.id
LEFT JOIN b_size b ON clo.size_id=b.id GROUP BY #tmp.[clothing_id] ORDER BY MAX(b.showorder)
SELECT @sql='select [depot_id],[depotid],[depotname],[itemname],'+@sql+',sum([nums]) as [小计] from #tmp WHERE #tmp.showorder<>3 group by [depot_id],[depotid],depotname,itemname order by depotid, max(showorder)'
--PRINT @sql
EXEC(@sql)

";
            // The bill id is bound as @code; style and colour pick the items, and each figure's
            // depot comes from u_fh_quotadpt rather than from the depot_id argument.
            return db.Query(sql, new
            {
                code = id,
                depot_id,
                style_id,
                color_id
            });
        }
        /// <summary>
        /// 尺码明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="depot_id"></param>
        /// <param name="style_id"></param>
        /// <param name="color_id"></param>
        /// <returns></returns>
        public DbArray GetRegionDptSizeDetail(DbBase db, string id, string depot_id, string style_id, string color_id)
        {
            // Returns each b_clothing item of the style and colour with its p_num at the given
            // depot. The depot_id column is taken from the joined stock row, so it is null for
            // items that have no stock row at that depot.
            var sql = $@"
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
";
            // Binds all four values; the SQL text uses @depot_id, @style_id and @color_id.
            return db.Query(sql, new
            {
                id,
                depot_id,
                style_id,
                color_id
            });
        }

        /// <summary>
        /// 查询已配数
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <param name="depot_id"></param>
        /// <param name="clothing_id"></param>
        /// <returns></returns>
        public DbObject GetYF(DbBase db, string code,string depot_id,string clothing_id)
        {
            // Totals the bill's quantity of one item across every depot except the given one, or 0
            // if there is none. The result is what other depots have already taken from the same
            // item.
            var sql = "select isnull(sum(a.nums),0) as nums from u_fh_quotasub a where a.code=@code and a.depot_id<>@depot_id and a.clothing_id=@clothing_id";
            return db.Single(sql, new { 
                code,
                depot_id,
                clothing_id
            });
        }

        /// <summary>
        /// 查询单据信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetBillInfo(DbBase db, string id)
        {
            // Returns the bill header with its set depot's code and name, or a missing name when
            // the depot is not found.
            var sql = $@"
select a.*,
b.depotid as setdepotid,
b.s_name as setdepotname
from u_fh_quota a left join b_depot b on a.setdepot_id=b.id
where a.id=@id
";
            return db.Single(sql, new
            {
                id
            });
        }

        /// <summary>
        /// 本次调整初始化保存
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void SaveBill(DbBase db,object data)
        {
            // Inserts the caller's data object as one new u_fh_quota row; the db layer maps its
            // members to columns.
            db.Insert("u_fh_quota", data);
        }
        /// <summary>
        /// 保存明细表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="sql"></param>
        /// <param name="code">单据id</param>
        /// <param name="style_id">款式ID</param>
        /// <param name="style_code">款式明细主档ID</param>
        /// <param name="depot_id">仓库ID</param>
        /// <param name="color_id">颜色ID</param>
        public void SaveSub(DbBase db,string sql,string code,string style_id,string style_code,string depot_id,string color_id)
        {
            // Runs caller SQL with a fixed set of bound names (@code, @style_id, @style_code,
            // @depot_id, @color_id); the statement may use any subset of them.
            db.Execute(sql, new
            {
                code,
                style_id,
                style_code,
                depot_id,
                color_id
            });
        }
        /// <summary>
        /// 更新单据信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="id"></param>
        public void UpdateBill(DbBase db, object data,string id)
        {
            // Updates the u_fh_quota row whose id matches with the values in data.
            db.Update("u_fh_quota", data, new { id = id });
        }
        /// <summary>
        /// 删除明细表里面的款，根据主档款信息是否包含明细中的款，如果不包含则删除明细中的数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public int DelSub1(DbFactory db, string code)
        {
            // Deletes the bill's quantity rows whose style_code no longer matches any
            // u_fh_quotastyle id of the same bill. It runs on every row in the bill, so a style
            // removed by Calc or DelSelectStyles loses its quantities here.
            return db.Execute($@"

delete from u_fh_quotasub
where code=@code 
and style_code not in
(
    select aa.id
    from u_fh_quotastyle aa
    where aa.code=@code
)
", new { code });
        }
        /// <summary>
        /// 删除明细表里面的仓，根据主档仓信息是否包含明细中的仓，如果不包含则删除明细中的数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public int DelSub2(DbFactory db, string code)
        {
            // Deletes the bill's quantity rows whose depot_id is no longer in the bill's
            // u_fh_quotadpt list, which removes depots dropped by Calc or DelSelectDpts.
            return db.Execute($@"

delete from u_fh_quotasub
where code=@code 
and depot_id not in
(
    select aa.depot_id
    from u_fh_quotadpt aa
    where aa.code=@code
)
", new { code });
        }
        /// <summary>
        /// 删除已选择预配区域仓
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="powerdb"></param>
        /// <param name="userid"></param>
        /// <param name="username"></param>
        public void DelSelectDpts(DbBase db, string id, string powerdb, string userid,string username)
        {
            // The per-user table name is composed as {powerdb}.dbo.power_dpt{userid}. The bill's
            // depot rows are deleted when the depot is marked both access=1 and selection=1 in
            // that table.
            var sql = string.Format(@"
delete from u_fh_quotadpt
where code=@id and depot_id in(
    select power.id as style_id from {0}.dbo.power_dpt{1} as power 
    where power.access = 1 and power.selection=1
)
", powerdb, userid, username);
            db.Execute(sql, new { 
                id
            });
        }
        /// <summary>
        /// 删除已选择款式
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="powerdb"></param>
        /// <param name="userid"></param>
        /// <param name="username"></param>
        public void DelSelectStyles(DbBase db, string id, string powerdb, string userid, string username)
        {
            // Same pattern as DelSelectDpts, against {powerdb}.dbo.power_sty{userid}, removing the
            // bill's style rows for the styles the user has selected.
            var sql = string.Format(@"
delete from u_fh_quotastyle
where code=@id and style_id in(
    select power.id as style_id from {0}.dbo.power_sty{1} as power 
    where power.access = 1 and power.selection=1
)
", powerdb, userid, username);
            db.Execute(sql, new
            {
                id
            });
        }

        /// <summary>
        /// 预配计算
        /// </summary>
        /// <param name="db"></param>
        public void Calc(DbBase db ,string powerdb, string userid,string username,string id,string depot_id)
        {
            // First syncs u_fh_quotadpt for the bill with the user's selected depots that are
            // active regional depots other than @depot_id. Missing ones are inserted with ids from
            // dbo.func_newid(), and unselected ones are deleted. The t.code=@id guard on the
            // delete branch keeps other bills' rows out of the delete, since the target is the
            // whole table. The second merge does the same for styles that also exist in
            // u_fh_fhstyle. Quantity rows in u_fh_quotasub are not touched here.
            var sql = string.Format(@"

--更新已选择的区域仓
merge into u_fh_quotadpt as t
using(
    select
    power.id as depot_id
    from {0}.dbo.power_dpt{1} as power
    where power.access = 1 and power.selection=1
    and power.id in(select aa.depot_id from u_fh_regiondpt aa where aa.states= 1 and aa.depot_id<>@depot_id)
) as s on(t.code= @id and t.depot_id= s.depot_id)
when not matched BY TARGET then insert(id, code, depot_id) values(dbo.func_newid(),@id,s.depot_id)
WHEN NOT MATCHED BY SOURCE AND t.code=@id THEN DELETE;

--更新已选择的款式
MERGE INTO u_fh_quotastyle AS t
USING
(
    select 
    power.id as style_id,
    @id as code,
    a.x_price
    from {0}.dbo.power_sty{1} as power
    left join b_style a on power.id=a.id
    where power.access = 1 and power.selection=1
    and exists
    (
        select 1 from u_fh_fhstyle aa
        where aa.style_id=a.id
    )
) AS s ON (s.style_id=t.style_id and s.code=t.code)
WHEN NOT MATCHED BY TARGET THEN INSERT(id,code,style_id) VALUES(dbo.func_newid(),s.code,s.style_id)
WHEN NOT MATCHED BY SOURCE AND t.code=@id THEN DELETE;
", powerdb, userid, username
            );
            // Binds @id for the bill and @depot_id for the set depot, which is excluded from the
            // depot list.
            db.Execute(sql, new
            {
                id,
                depot_id
            });
        }

        /// <summary>
        /// Returns one row per style in the bill. It holds the style's stock totals (k_num, p_num,
        /// zt_num) summed over all its items at the set depot. b_nums is the bill's own quantity
        /// for the style. x_nums is total demand and m_nums total allocated, both not limited to a
        /// depot. q_nums is x_nums minus m_nums, so 50 and 30 give 20, and missing figures count as
        /// 0.
        /// </summary>
        public DbArray GetSSStyle(DbBase db,string code, string setdepot_id)
        {
            // The inner query groups u_fh_quotastyle by style_id, and max(a.id) and max(a.code)
            // return one of the style's line ids and bill codes when a style appears more than
            // once.
            var sql = string.Format(@"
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
    left join view_b_stock d on (c.id=d.clothing_id and d.depot_id=@setdepot_id)
    where a.code=@code
    group by a.style_id
) a
LEFT JOIN (
    --需求数
    select aa.style_id,sum(aa.nums) nums
    from dbo.view_fh_nums_xq aa
    where 1=1
    AND EXISTS (SELECT 1 FROM u_fh_quotastyle m WHERE m.code=@code AND m.style_id=aa.style_id)
    GROUP BY aa.style_id
) b on a.style_id=b.style_id
LEFT JOIN
(
    --已分数
    select aa.style_id,sum(aa.nums) nums
    from dbo.view_fh_nums_yf aa
    where 1=1
    AND EXISTS (SELECT 1 FROM u_fh_quotastyle m WHERE m.code=@code AND m.style_id=aa.style_id)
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
            return db.Query(sql, new
            {
                code,
                setdepot_id
            });
        }

        /// <summary>
        /// 获取款本次调整数
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <param name="style_id"></param>
        /// <returns></returns>
        public DbObject GetBCNUMS(DbFactory db,string code,string style_id)
        {
            // Totals the bill's quantity rows whose item belongs to the style, returning 0 when
            // there are none.
            var sql = @"
--本次调整
select isnull(sum(aa.nums),0) as nums
from u_fh_quotasub aa 
left join b_clothing cc on aa.clothing_id=cc.id
where aa.code=@code and cc.style_id=@style_id
";
            return db.Single(sql, new
            {
                code,
                style_id
            });
        }
        /// <summary>
        /// 删除款 以及款明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="ids"></param>
        /// <returns></returns>
        public DbArray DelBillStyle(DbBase db, string ids)
        {
            // Normalises the id list: it splits on commas, trims spaces and single quotes, and
            // drops empty entries. So " 'a', 'b',," becomes "a,b", and null becomes an empty list
            // that matches no rows.
            var idList = string.Join(",", (ids ?? string.Empty).Split(',')
                .Select(s => s.Trim().Trim('\'').Trim())
                .Where(s => s.Length > 0));
            // Wrapping both sides in commas makes charindex match whole ids only. For example
            // ",12," is found in ",12,34," but not in ",123,". The style lines are removed
            // together with the quantity rows whose style_code points at them.
            var sql = @"
delete from u_fh_quotastyle where charindex(','+cast(id as varchar(50))+',', ','+@ids+',')>0;
delete from u_fh_quotasub where charindex(','+cast(style_code as varchar(50))+',', ','+@ids+',')>0;
";
            // The list is bound as the single @ids value.
            return db.Query(sql, new { ids = idList });
        }
        /// <summary>
        /// 获取单据状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="tablename"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetBillStates(DbBase db, string tablename, string id)
        {
            // The table name is put into the text as given, and the states column of the row with
            // that id is read.
            var sql = $@"
select [states] from {tablename} where id=@id; 
";
            return db.Single(sql, new
            {
                id
            });
        }
        /// <summary>
        /// 自动回数（款式下 所有区域仓的款添加到分货单明细）
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void AutoHSSave(DbBase db, string id)
        {
            // For each style line of the bill, it collects every item of that style. Each item is
            // paired with each stock row at an active regional depot (states=1), using p_num as
            // the quantity. The merge is keyed on bill, style line, depot and item. It inserts new
            // rows with fresh ids and overwrites nums on rows that already exist. Rows with no
            // matching stock are left as they are.
            var sql = $@"

IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
 [code] VARCHAR(50),
 [style_code] VARCHAR(50),
 [depot_id] VARCHAR(50),
 [clothing_id] VARCHAR(50),
 [nums] int,
)

--可配数据
insert into #tmp(code,style_code,depot_id,clothing_id,nums)
select
main.code,
main.id AS style_code,
v.depot_id,
a.id as clothing_id,
v.p_num AS nums
from u_fh_quotastyle main 
left join b_clothing a on main.style_id=a.style_id
left join b_size b on a.size_id = b.id
left join view_b_stock v on (v.clothing_id=a.id)
where main.code = @code
and v.depot_id in(select depot_id from u_fh_regiondpt where states=1)

--SELECT * FROM #tmp;

--插入更新数据
MERGE INTO u_fh_quotasub AS t
USING
(
select * from #tmp WHERE depot_id IS NOT null
) AS s ON (t.code=s.code and t.style_code=s.style_code and s.depot_id=t.depot_id and s.clothing_id=t.clothing_id)
WHEN NOT MATCHED THEN INSERT(id,code,style_code,depot_id,clothing_id,nums)VALUES(dbo.func_newid(),s.code,s.style_code,s.depot_id,s.clothing_id,s.nums)
WHEN MATCHED THEN UPDATE SET t.nums=s.nums;

";
            // The bill id is bound as @code.
            db.Execute(sql, new
            {
                code = id
            });
        }

        /// <summary>
        /// 删除主档，从档
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public int Del(DbBase db,string id)
        {
            // Removes the header and all style, quantity and depot rows of the bill in one batch.
            return db.Execute(@"
delete from u_fh_quota where id=@id;
delete from u_fh_quotastyle where code=@id;
delete from u_fh_quotasub where code=@id;
delete from u_fh_quotadpt where code=@id;
", new { 
                id
            });
        }

        /// <summary>
        /// 查询单据列表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbPageTable GetBillsPager(DbBase db,DbPageTable pt,CloudParamEntity p)
        {
            // Builds the paged bill list, limited to dtype=2. Each filter clause is added only
            // when CheckParameter reports its parameter, while the parameter object below always
            // binds every name.
            var sql = new StringBuilder();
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
            sql.AppendLine(" WHERE a.dtype=2 and 1=1 ");

            if (p.CheckParameter("filter_states"))
            {
                sql.AppendLine("and a.states=@filter_states");
            }
            if (p.CheckParameter("filter_cr_user"))
            {
                // This filter compares cr_name with the logged-in user's name (bound from
                // p.UserName), not with a value entered in the filter.
                sql.AppendLine("and a.cr_name = @filter_username");
            }
            if(p.CheckParameter("filter_date"))
            {
                // filter_date picks the date column for the range: "0" uses created, "1" checked
                // and "2" confirmed. Any other value adds no date clause.
                if (p.Get("filter_date").Value=="0")
                {
                    sql.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    sql.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    sql.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            // For supplier users, the set-depot filter appends the EXISTS subquery built by
            // p.GetSetdpt against a.setdepot_id.
            if (p.UserType==EnumUserType.供应商)
            {
                if (p.CheckParameter("filter_setdpt"))
                {
                    sql.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
                }
                p.CheckParameter("filter_getdpt");
            }
            if (p.CheckParameter("filter_style"))
            {
                // Keeps bills that have at least one u_fh_quotastyle row matching the style
                // subquery from p.GetStyle.
                sql.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_fh_quotastyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }
            if(p.CheckParameter("filter_search_text"))
            {
                // Matches the text anywhere within the set depot code, depot name, bill code or
                // comment.
                sql.AppendLine(@" and (b.depotid like '%'+@filter_search_text+'%' 
            or b.s_name like '%'+@filter_search_text+'%' 
            or a.code like '%'+@filter_search_text+'%'
            or a.comment like '%'+@filter_search_text+'%')");
            }

            pt.Sql = sql.ToString();
            // PrimaryKey is set to the text "cr_date desc".
            pt.PrimaryKey = "cr_date desc";
            // filter_states is bound as an integer, and the date bounds and search text are bound
            // as their raw string values.
            return db.PageQuery(pt, new { 
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_username = p.UserName
            });
        }


        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="db"></param>
        /// <param name="values"></param>
        /// <param name="where"></param>
        /// <returns></returns>
        public int edit(DbBase db , object values,object where)
        {
            // Updates u_fh_quota rows matching the where object with the given values and returns
            // the db layer's result.
            return db.Update("u_fh_quota", values, where);
        }

        /// <summary>
        /// 可用库存检测
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray checkpnum(DbBase db,string id)
        {
            // Returns the items whose total quantity in the bill, summed over all depots, exceeds
            // p_num at the bill's set depot, with no stock row counting as 0. For example 15
            // requested against 12 available is returned. An empty result means every item fits.
            var sql = @"
select a.clothing_id ,max(c.styleid) AS styleid
from u_fh_quotasub a
LEFT JOIN u_fh_quota b ON a.code=b.id
left join view_b_stock v on(a.clothing_id=v.clothing_id and v.depot_id=b.setdepot_id)
LEFT JOIN b_clothing c ON a.clothing_id=c.id
where a.code=@code
group by a.clothing_id
HAVING sum(a.nums)>isnull(MAX(v.p_num),0)

";
            return db.Query(sql,new { 
                
                code=id,
            });
        }
        /// <summary>
        /// 生成调拨单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="sql"></param>
        public void createMoveBill(DbBase db,string sql)
        {
            // Runs caller-built SQL with an empty parameter object, so all values have to be in
            // the text already.
            db.Execute(sql, new
            {

            });
        }
        /// <summary>
        /// 获取分货单款式信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="tablename"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray GetBillSubs(DbBase db, string tablename, string id)
        {
            // Returns at most one id from the named table for the bill with nums above 0. An empty
            // array means the bill has no row with a positive quantity.
            var sql = $@"
select top 1 id from {tablename} where code=@id and nums>0; 
";
            return db.Query(sql, new
            {
                id
            });
        }
    }
}
