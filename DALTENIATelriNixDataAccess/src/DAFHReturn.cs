/*
 * Builds and runs T-SQL for a return bill made of three linked tables. u_fh_quota is the header.
 * u_fh_quotastyle holds one line per style, with code equal to the header id. u_fh_quotasub holds
 * per-depot, per-clothing quantities, with code equal to the header id and style_code equal to a
 * style line's id. Style lines are filled from a per-user selection table (power_sty plus the user
 * id) in another database and are refreshed with stock and demand sums. Sub rows are then
 * generated from available stock in active region depots, and sub rows whose style line is gone
 * are cleared. Several methods splice names into the SQL with string.Format and bind values as
 * named parameters.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace DALTENIA.TelriNix.DataAccess
{
    /// <summary>
    /// Holds no fields; every method works only on the db handle and arguments it is given, so one
    /// instance can serve any bill.
    /// </summary>
    public class DAFHReturn
    {
        /// <summary>
        /// Sums the quantities on this bill's sub rows for one style. The style is reached through
        /// b_clothing, because sub rows store clothing ids rather than style ids.
        /// </summary>
        public DbObject GetBCNUMS(DbFactory db,string code,string style_id)
        {
            // isnull turns an empty sum into 0, so a style with no sub rows yet yields nums = 0
            // rather than null.
            string cmdText = @"
--本次回收
select isnull(sum(aa.nums),0) as nums
from u_fh_quotasub aa 
left join b_clothing cc on aa.clothing_id=cc.id
where aa.code=@code and cc.style_id=@style_id
";
            return db.Single(cmdText, new
            {
                code=code,
                style_id=style_id
            });
        }
        /// <summary>
        /// Lists the region-depot settings in display order, with states cast to bit so it reads as
        /// true or false.
        /// </summary>
        public DbArray GetRegionDpt(DbBase db)
        {
            StringBuilder cmdText = new StringBuilder();
            // The LEFT JOIN keeps a setting row even when its depot is missing from b_depot, in
            // which case depotid and depotname come back null.
            cmdText.AppendLine(@"
SELECT a.id,cast(a.states as bit) as states,a.depot_id,a.showorder,
b.depotid,b.s_name as depotname
FROM u_fh_regiondpt a
LEFT JOIN b_depot b ON a.depot_id=b.id
ORDER BY a.showorder asc");
            return db.Query(cmdText.ToString(), new { });
        }
        /// <summary>
        /// Merges the user's currently selected styles (access = 1 and selection = 1) into the
        /// bill's style lines.
        /// </summary>
        public void HSSelectStyle(DbBase db,string powerdb, string userid,string username,string id, string depot_id)
        {
            // {0} is the database named by powerdb and {1} is the userid suffix of the power_sty
            // table. In the stock subquery, the depot test sits in the join condition, so stock
            // rows of other depots get a null style and never match a style. db_nums and hs_nums
            // are constant 0, so m_nums becomes 0 and q_nums equals x_nums; for example, demand 12
            // gives q_nums 12. Only inserted rows receive j_price and the stock snapshot, while
            // matched rows get just the three recalculated counts.
            string cmdText = string.Format(@"

MERGE INTO u_fh_quotastyle AS t
USING
(
select 
power.id as style_id,
@id as code,
a.x_price,
b.k_num,
b.p_num,
b.zt_num,
isnull(c.x_nums,0) as x_nums,--需求数(店铺向区域仓做的【订、补、铺、买断、代销】需求数量汇总。)
0 as db_nums,--分货仓库调拨给区域仓的数量汇总(同区调拨)
0 as hs_nums--回收数量（区域仓调拨给分货仓库）
from {0}.dbo.power_sty{1} as power
left join b_style a on power.id=a.id
left join (

--目前库存 可配库存 在途库存
        select 
        sty.id as style_id,
        sum(v.k_num) as k_num,
        sum(v.p_num) as p_num,
        sum(v.zt_num) as zt_num
        from 
        view_b_stock v 
        left join b_clothing clo on (v.depot_id=@depot_id and clo.id=v.clothing_id)
        left join b_style sty on (sty.id=clo.style_id) 
        group by sty.id

) b on a.id=b.style_id
left join (
        --需求数
        select  
        aa.style_id,
        sum(aa.nums) as x_nums
        from dbo.view_fh_nums_xq aa
        where 1=1
        AND EXISTS (SELECT 1 FROM {0}.dbo.power_sty{1} m WHERE m.access = 1 and m.selection=1 and m.id=aa.style_id)
        group by aa.style_id
) c on a.id=c.style_id
where power.access = 1 and power.selection=1
) AS s ON (s.style_id=t.style_id and s.code=t.code)
WHEN MATCHED THEN UPDATE SET t.x_nums=s.x_nums,t.m_nums=s.db_nums-s.hs_nums,t.q_nums=s.x_nums- ISNULL((s.db_nums-s.hs_nums),0)
WHEN NOT MATCHED
THEN INSERT(id,code,style_id,j_price,x_nums,m_nums,q_nums,b_nums,k_num,p_num,zt_num)
VALUES(dbo.func_newid(),s.code,s.style_id,s.x_price,s.x_nums,s.db_nums-s.hs_nums,s.x_nums-ISNULL((s.db_nums-s.hs_nums),0),0,s.k_num,s.p_num,s.zt_num);", powerdb, userid,username, id, depot_id);
            // Only @id and @depot_id are bound here; the table names are already in the text.
            db.Execute(cmdText, new { id, depot_id });
        }
        /// <summary>
        /// Recalculates demand, m_nums and q_nums for styles already on the bill, using the same
        /// formulas as HSSelectStyle. Because its source is the bill's own lines, the merge has no
        /// insert branch.
        /// </summary>
        public void HSRefreshStyleNums(DbBase db, string powerdb, string userid, string username, string id, string setdepot_id)
        {
            // After the merge, b_nums is reset to the sum of sub rows whose style_code is that
            // line's id. A line without sub rows gets null, because SUM over no rows is null. The
            // stock columns computed in the source are not written by the update.
            string cmdText = string.Format(@"

MERGE INTO u_fh_quotastyle AS t
USING
(
select 
power.style_id,
@id as code,
a.x_price,
b.k_num,
b.p_num,
b.zt_num,
isnull(c.x_nums,0) as x_nums,--需求数(店铺向区域仓做的【订、补、铺、买断、代销】需求数量汇总。)
0 as db_nums,--分货仓库调拨给区域仓的数量汇总(同区调拨)
0 as hs_nums--回收数量（区域仓调拨给分货仓库）
from u_fh_quotastyle as power
left join b_style a on power.style_id=a.id
left join (

--目前库存 可配库存 在途库存
        select 
        sty.id as style_id,
        sum(v.k_num) as k_num,
        sum(v.p_num) as p_num,
        sum(v.zt_num) as zt_num
        from 
        view_b_stock v 
        left join b_clothing clo on (v.depot_id=@setdepot_id and clo.id=v.clothing_id)
        left join b_style sty on (sty.id=clo.style_id) 
        group by sty.id

) b on a.id=b.style_id
left join (
        --需求数
        select  
        aa.style_id,
        sum(aa.nums) as x_nums
        from dbo.view_fh_nums_xq aa
        where 1=1
        AND EXISTS (SELECT 1 FROM u_fh_quotastyle m WHERE m.code=@id AND m.style_id=aa.style_id)
        group by aa.style_id
) c on a.id=c.style_id
where power.code=@id
) AS s ON (s.style_id=t.style_id and s.code=t.code)
WHEN MATCHED THEN UPDATE SET t.x_nums=s.x_nums,t.m_nums=s.db_nums-s.hs_nums,t.q_nums=s.x_nums- (ISNULL(s.db_nums,0)-ISNULL(s.hs_nums,0));


--更新本次回收数量
update a
set a.b_nums= (select sum(b.nums) from u_fh_quotasub b where b.code=@id and a.id=b.style_code)
from u_fh_quotastyle a
where a.code=@id;

", powerdb, userid, username, id, setdepot_id);
            // setdepot_id binds to @setdepot_id, which limits the stock sums to that depot.
            db.Execute(cmdText, new { id, setdepot_id });
        }
        /// <summary>
        /// 获取款式颜色各尺码的目前库存、可配库存和本次回收
        /// </summary>
        public DbArray GetStyleSizeDetail(DbBase db,string id, string style_id, string depot_id, string color_id)
        {
            // Fills #tmp with one row per size for each of three measures: stock at the depot
            // (showorder 1), available stock (3), and this bill's quantity (4). It then builds a
            // dynamic SELECT with one SUM(CASE) column per sizeid, ordered by b_size.showorder,
            // plus a subtotal column. For example, sizes S and M with stock 5 and 3 produce a
            // stock row with S = 5, M = 3 and subtotal 8. Rows are sorted by the showorder of
            // their measure. The DROP at the top lets the batch run again on the same connection.
            string cmdText = string.Format(@"


IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(

 [itemname] VARCHAR(50),
 [size_id] VARCHAR(50),
 [sizeid] VARCHAR(50),
 [nums] INT,
 showorder INT
)

--尺码的目前库存
insert into #tmp(itemname,size_id,sizeid,nums,showorder)
select 
'目前库存' as itemname,
MAX(b.id),
b.sizeid,
SUM(v.k_num) as nums,
1
from b_clothing a 
LEFT join b_size b on a.size_id=b.id
left join view_b_stock v on (a.id=v.clothing_id and v.depot_id=@depot_id)
where a.style_id=@style_id and a.color_id=@color_id
GROUP BY b.sizeid

--尺码的可配库存
insert into #tmp(itemname,size_id,sizeid,nums,showorder)
select 
'可配库存' as itemname,
MAX(b.id),
b.sizeid,
SUM(v.p_num) as nums,
3
from b_clothing a 
left join b_size b on a.size_id=b.id
left join view_b_stock v on (a.id=v.clothing_id and v.depot_id=@depot_id)
where a.style_id=@style_id and a.color_id=@color_id
GROUP BY b.sizeid

--尺码的本次回收
insert into #tmp(itemname,size_id,sizeid,nums,showorder)
select 
'本次回收' as itemname,
MAX(b.id),
b.sizeid,
SUM(sub.nums),
4
FROM b_clothing a 
LEFT JOIN u_fh_quotasub sub ON (a.id=sub.clothing_id AND sub.code=@code)
LEFT JOIN b_size b ON a.size_id=b.id
where a.style_id=@style_id and a.color_id=@color_id
GROUP BY b.sizeid

--SELECT * FROM #tmp

--行转列
declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when #tmp.[sizeid]='''+LTRIM(#tmp.[sizeid])+
''' then [nums] else 0 end) as '+QUOTENAME(#tmp.[sizeid]) 
FROM #tmp LEFT JOIN b_size b ON #tmp.size_id=b.id GROUP BY #tmp.[sizeid] ORDER BY MAX(b.showorder)
SELECT @sql='select [itemname] as [款式尺码],'+@sql+',sum([nums]) as [小计] from #tmp group by itemname order by max(showorder)'
--PRINT @sql
EXEC(@sql)
");
            return db.Query(cmdText, new { code = id, depot_id, style_id, color_id });
        }
        /// <summary>
        /// 获取款式尺码
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_id"></param>
        /// <returns></returns>
        public DbArray GetStyleSize(DbBase db, string style_id, string color_id)
        {
            string cmdText = @"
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
            return db.Query(cmdText, new { style_id, color_id });
        }
        /// <summary>
        /// Computes remaining allocatable stock per size as available p_num at the depot minus what
        /// this bill already holds for that style, color and size. For example, p_num 10 with 4 on
        /// the bill gives 6. The bill total is summed over all depots of its sub rows, and the
        /// result goes negative when the bill holds more than the depot's p_num.
        /// </summary>
        public DbArray GetStyleColorSYKP(DbBase db, string id, string depot_id, string style_id, string color_id)
        {
            string cmdText = @"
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
            return db.Query(cmdText, new { code = id,style_id,color_id,depot_id});
        }
        /// <summary>
        /// Returns a long-format list rather than a pivot. Rows typed '可配' give p_num per clothing
        /// in each active region depot (states = 1), and rows typed '回收' give this bill's sub
        /// quantities for the same style and color.
        /// </summary>
        public DbArray GetRegionHSDetail(DbBase db,string id, string style_id,string color_id)
        {
            // The IN filter on v.depot_id drops clothing that has no stock row, so the first block
            // only lists clothing actually stocked in an active region depot.
            string cmdText = string.Format(@"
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

--可配数据
insert into #tmp(depot_id,depotid,depotname,clothing_id,size_id,sizeid,sizename,typename,nums)
select 
b.id,
b.depotid,
b.s_name as depotname,
a.id as clothing_id,
d.id as size_id,
d.sizeid,
d.sizename,
'可配',
v.p_num
from b_clothing a 
left join view_b_stock v on(a.id=v.clothing_id)
left join b_depot b on v.depot_id=b.id
left join b_size d on a.size_id=d.id
where a.style_id=@style_id and a.color_id=@color_id
AND v.depot_id IN(SELECT depot_id FROM dbo.u_fh_regiondpt WHERE states=1)

--本单回收数据
insert into #tmp(depot_id,depotid,depotname,clothing_id,size_id,sizeid,sizename,typename,nums)
select 
a.depot_id,
b.depotid,
b.s_name as depotname,
c.id as clothing_id,
c.size_id,
d.sizeid,
d.sizename,
'回收',
a.nums
from u_fh_quotasub a 
left join b_depot b on a.depot_id=b.id
left join b_clothing c on a.clothing_id=c.id
left join b_size d on c.size_id=d.id
where a.code=@code
and c.style_id=@style_id 
and c.color_id=@color_id

select * from #tmp;
");
            return db.Query(cmdText, new { code = id, style_id,color_id });
        }
        /// <summary>
        /// 获取单据信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetBillInfo(DbBase db, string id)
        {
            // Reads the header row by id, adding the code and name of its setdepot. The result has
            // no row when the id is unknown.
            string cmdText = string.Format(@"
select a.*,
b.depotid as setdepotid,
b.s_name as setdepotname
from u_fh_quota a left join b_depot b on a.setdepot_id=b.id
where a.id=@id
");
            return db.Single(cmdText, new { id });
        }
        /// <summary>
        /// Assembles a filtered list of return bills for paging, restricted by dtype = 1. Each
        /// optional filter appends one condition only when CheckParameter reports that parameter as
        /// present.
        /// </summary>
        public DbPageTable GetBillsPager(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder cmdText = new StringBuilder();
            cmdText.AppendLine(@"SELECT 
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
            // The trailing 1=1 lets every later condition start with "and" whatever combination of
            // filters is active.
            cmdText.AppendLine(" WHERE a.dtype=1 and 1=1 ");
            if (p.CheckParameter("filter_states"))
            {
                cmdText.AppendLine("and a.states=@filter_states");
            }
            if (p.CheckParameter("filter_cr_user"))
            {
                // The creator filter compares against @filter_username, which is bound to
                // p.UserName, the current user, rather than to a value in the filter.
                cmdText.AppendLine("and a.cr_name = @filter_username");
            }
            if (p.CheckParameter("filter_date"))
            {
                // filter_date selects which date column the begin and end range applies to: 0 for
                // the creation date, 1 for the check date, 2 for the confirm date. Any other value
                // adds no date condition at all.
                if (p.Get("filter_date").Value == "0")
                {
                    cmdText.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
                }
                else if (p.Get("filter_date").Value == "1")
                {
                    cmdText.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                else if (p.Get("filter_date").Value == "2")
                {
                    cmdText.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            // The setdepot restriction applies only to Custom users. The text returned by
            // GetSetdpt is embedded inside exists(...) and correlated through a.setdepot_id.
            if (p.UserType == EnumUserType.Custom)
            {
                if (p.CheckParameter("filter_setdpt"))
                {
                    cmdText.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
                }
                p.CheckParameter("filter_getdpt");
            }
            if (p.CheckParameter("filter_style"))
            {
                // Inside the subquery, alias a is u_fh_quotastyle, so GetStyle's a.style_id
                // filters style lines. The outer code = a.id then refers to the header, keeping
                // bills with at least one matching style line.
                cmdText.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_fh_quotastyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1,"a.style_id"));
            }
            if (p.CheckParameter("filter_search_text"))
            {
                // The search text is matched as a substring against depot code, depot name, bill
                // code and comment. After this, the SQL and the sort expression cr_date desc are
                // set on pt, and all five values are bound whether or not their filters were
                // added.
                cmdText.AppendLine(@" and (b.depotid like '%'+@filter_search_text+'%' 
            or b.s_name like '%'+@filter_search_text+'%' 
            or a.code like '%'+@filter_search_text+'%'
            or a.comment like '%'+@filter_search_text+'%')");
            }
            //设置cmdText
            pt.Sql = cmdText.ToString();
            //设置primaryKey
            pt.PrimaryKey = "cr_date desc";
            //返回结果
            return db.PageQuery(pt, new
            {
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_username = p.UserName
            });
        }
        /// <summary>
        /// Inserts the header as given. The id that later links style and sub rows must already be
        /// in data.
        /// </summary>
        public void SaveHSBill(DbBase db, object data)
        {
            db.Insert("u_fh_quota", data);
        }
        /// <summary>
        /// Removes from the bill the style lines the user currently has selected, using the same
        /// power table naming as HSSelectStyle. The sub rows under those lines remain until DelSub1
        /// or Calc clears them.
        /// </summary>
        public void DelSelectStyles(DbBase db, string id,string powerdb, string userid, string username)
        {
            string cmdText = string.Format(@"
delete from u_fh_quotastyle
where code=@id and style_id in(
    select power.id as style_id from {0}.dbo.power_sty{1} as power 
    where power.access = 1 and power.selection=1
)
",powerdb,userid,username);
            db.Execute(cmdText, new { id });
        }
        /// <summary>
        /// Deletes this bill's sub rows whose style_code no longer matches one of its style lines,
        /// and returns what Execute returns.
        /// </summary>
        public int DelSub1(DbFactory db, string code)
        {
            return db.Execute(string.Format(@"

delete from u_fh_quotasub
where code=@code 
and style_code not in
(
    select aa.id
    from u_fh_quotastyle aa
    where aa.code=@code
)
"),new { code });
        }
        public void Calc(DbBase db, string powerdb, string userid, string username, string id, string depot_id)
        {
            string cmdText = string.Format(@"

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

delete from u_fh_quotasub
where code=@id 
and style_code not in
(
    select aa.id
    from u_fh_quotastyle aa
    where aa.code=@id
)
",powerdb,userid, username, id, depot_id);
            db.Execute(cmdText, new { id });
        }
        /// <summary>
        /// Runs SQL built by the caller, with code, style_id, style_code, depot_id and color_id
        /// available as named parameters.
        /// </summary>
        public void SaveSub(DbBase db, string sql, string code, string style_id, string style_code, string depot_id, string color_id)
        {
            db.Execute(sql, new { code, style_id, style_code, depot_id, color_id });
        }
        /// <summary>
        /// Updates the header row whose id matches, with the columns in data.
        /// </summary>
        public void UpdateHSBill(DbBase db, object data, string id)
        {
            db.Update("u_fh_quota", data, new { id });
        }
        /// <summary>
        /// Returns one row per style line with stock sums at the depot, demand (x_nums), already
        /// allocated (m_nums), owed q_nums = x_nums - m_nums, and this bill's quantity (b_nums).
        /// For example, demand 20 and allocated 15 give q_nums 5. The inner query joins every
        /// clothing of the style to stock, so it groups by style_id and uses MAX for the
        /// descriptive columns.
        /// </summary>
        public DbArray GetHSStyle(DbBase db, string code,string depot_id)
        {
            string cmdText = string.Format(@"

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
            return db.Query(cmdText, new
            {
                code,
                depot_id
            });
        }
        /// <summary>
        /// Deletes style lines whose id is in the comma list, together with sub rows whose
        /// style_code is in it. Wrapping both the id and the list in commas makes charindex match
        /// whole ids only: with "12,3", ",3," is found but ",1," is not.
        /// </summary>
        public DbArray DelBillHSStyle(DbBase db, string ids)
        {
            string cmdText = @"
delete from u_fh_quotastyle where charindex(',' + cast(id as nvarchar(100)) + ',', ',' + @ids + ',') > 0;
delete from u_fh_quotasub where charindex(',' + cast(style_code as nvarchar(100)) + ',', ',' + @ids + ',') > 0;
";
            // The list is normalized by JoinIdList before binding, so quoted or spaced ids still
            // compare by their bare value.
            return db.Query(cmdText, new { ids = JoinIdList(ids) });
        }
        /// <summary>
        /// Splits on commas, trims spaces, then single quotes, then spaces again, and drops empty
        /// pieces. For example, " 'a1', b2 ,," becomes "a1,b2".
        /// </summary>
        private static string JoinIdList(string ids)
        {
            // A null or empty input returns an empty string without splitting.
            if (string.IsNullOrEmpty(ids))
            {
                return string.Empty;
            }
            return string.Join(",", ids.Split(',')
                .Select(s => s.Trim().Trim('\'').Trim())
                .Where(s => s.Length > 0)
                .ToArray());
        }
        /// <summary>
        /// Reads states for one id from the table named by tablename, which is spliced into the
        /// text while id is bound.
        /// </summary>
        public DbObject GetBillStates(DbBase db, string tablename,string id)
        {
            string cmdText = string.Format(@"
select [states] from {0} where id=@id; 
", tablename);
            return db.Single(cmdText, new { id });
        }
        /// <summary>
        /// Fills this bill's sub rows with the available quantity p_num of every clothing of every
        /// style line, in each active region depot. Existing rows are matched on code, style_code,
        /// depot and clothing, and get nums overwritten with the current p_num. Candidates with
        /// nums of zero or less are skipped, and since the merge has no delete branch, their
        /// existing sub rows keep their old nums.
        /// </summary>
        public void AutoHSSave(DbBase db,string id)
        {
            string cmdText = string.Format(@"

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
select * from #tmp WHERE nums>0 and depot_id IS NOT null
) AS s ON (t.code=s.code and t.style_code=s.style_code and s.depot_id=t.depot_id and s.clothing_id=t.clothing_id)
WHEN NOT MATCHED THEN INSERT(id,code,style_code,depot_id,clothing_id,nums)VALUES(dbo.func_newid(),s.code,s.style_code,s.depot_id,s.clothing_id,s.nums)
WHEN MATCHED THEN UPDATE SET t.nums=s.nums;

");
            db.Execute(cmdText, new { code = id });
        }
        /// <summary>
        /// Deletes the header, its style lines and its sub rows in one batch, and returns Execute's
        /// result.
        /// </summary>
        public int HSDel(DbBase db,string id)
        {
            return db.Execute(@"
delete from u_fh_quota where id=@id;
delete from u_fh_quotastyle where code=@id;
delete from u_fh_quotasub where code=@id;
",new {id});
        }
        /// <summary>
        /// Updates u_fh_quota with arbitrary value and condition objects, and returns Update's
        /// result.
        /// </summary>
        public int edit(DbBase db, object values, object where)
        {
            return db.Update("u_fh_quota", values, where);
        }
        /// <summary>
        /// Lists this bill's depot and clothing pairs whose total quantity exceeds the available
        /// p_num at that depot, with a missing stock row counting as 0. For example, 7 on the bill
        /// against p_num 5 is returned. styleid comes through MAX because it is not a grouping
        /// column.
        /// </summary>
        public DbArray checkpnum(DbBase db, string id)
        {
            string cmdText = @"
select a.clothing_id ,max(c.styleid) AS styleid
from u_fh_quotasub a
LEFT JOIN u_fh_quota b ON a.code=b.id
left join view_b_stock v on(a.clothing_id=v.clothing_id and v.depot_id=a.depot_id)
LEFT JOIN b_clothing c ON a.clothing_id=c.id
where a.code=@code
group by a.depot_id,a.clothing_id
HAVING sum(a.nums)>isnull(MAX(v.p_num),0)

";
            return db.Query(cmdText, new { code = id });
        }
        /// <summary>
        /// Executes caller-built SQL with no parameters bound.
        /// </summary>
        public void createMoveBill(DbBase db, string sql)
        {
            db.Execute(sql, new { });
        }
        /// <summary>
        /// Returns the distinct sizeids, in size display order, for which some depot has demand on
        /// a style, color and size of this bill. The h.depotid IS NOT NULL test drops combinations
        /// without demand, even though the joins are LEFT JOINs.
        /// </summary>
        public DbArray getHSMXBsizes(DbBase db, string code)
        {
            string cmdText = @"
SELECT 
DISTINCT(f.sizeid),f.showorder
FROM dbo.u_fh_quotastyle a 
LEFT JOIN b_style b ON a.style_id=b.id
LEFT JOIN b_stylesubc c ON a.style_id=c.style_id
LEFT JOIN b_stylesubs d ON a.style_id=d.style_id
LEFT JOIN b_color e ON c.color_id=e.id
LEFT JOIN b_size f ON d.size_id=f.id
LEFT JOIN 
(
    --需求数
    select
    aa.setdepot_id as depot_id,
    aa.clothing_id,
    bb.style_id,bb.color_id,bb.size_id
    from
    dbo.view_fh_nums_xq aa INNER JOIN b_clothing bb on aa.clothing_id=bb.id
    where 1=1
    AND EXISTS (SELECT 1 FROM u_fh_quotastyle m WHERE m.code=@code AND m.style_id=aa.style_id)
    group by aa.setdepot_id,aa.clothing_id,bb.style_id,bb.color_id,bb.size_id
) AS g ON g.style_id=a.style_id AND g.color_id=c.color_id AND g.size_id=d.size_id
LEFT JOIN dbo.b_depot h ON g.depot_id=h.id
WHERE a.code=@code AND h.depotid IS NOT NULL
ORDER BY f.showorder
";
            return db.Query(cmdText, new
            {
                code = code
            });
        }
        /// <summary>
        /// Builds a per style, color and depot pivot in four blocks. Demand ('需求', showorder 4)
        /// uses an xq_ size prefix and covers every active region depot crossed with every
        /// clothing. This bill ('本单', 1) uses bd_. Allocated ('已分', 3) uses yf_ and has rows only
        /// where allocation exists, because of the inner join. Owed ('欠分', 2) is derived from the
        /// demand rows minus the matching allocated rows, with xq_ renamed to qf_. For example,
        /// demand 8 and allocated 5 give owed 3.
        /// </summary>
        public DbArray getHSMXBdatas(DbBase db, string code)
        {
            string cmdText = @"
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
[typename] VARCHAR(50),
[showorder] int,
 [styleid] VARCHAR(50),
 [stylename] VARCHAR(50),
 [colorid] VARCHAR(50),
 [colorname] VARCHAR(50),
  [size_id] VARCHAR(50),
 [sizeid] VARCHAR(50),
 [depotid] VARCHAR(50),
 [depotname] VARCHAR(50),
 [nums] INT
)
INSERT INTO #tmp(typename,showorder, styleid ,stylename ,colorid ,colorname ,size_id,sizeid ,depotid ,depotname ,nums)
SELECT 
'需求',
4,
b.styleid,
b.s_name AS stylename,
e.colorid,
e.colorname,
f.id,
'xq_'+f.sizeid,
h.depotid,
h.s_name AS depotname,
g.x_nums

FROM dbo.u_fh_quotastyle a 
inner join b_clothing d on a.style_id=d.style_id
inner JOIN b_style b ON d.style_id=b.id
inner JOIN b_color e ON d.color_id=e.id
inner JOIN b_size f ON d.size_id=f.id
inner JOIN 
(
    select depot_id
    from u_fh_regiondpt aa
    where aa.states=1
)c on (1=1)
inner join b_depot h ON c.depot_id=h.id
LEFT JOIN 
(
    --需求数
    select aa.setdepot_id,aa.clothing_id,sum(aa.nums) as x_nums
    from dbo.view_fh_nums_xq aa
    where 1=1
    AND EXISTS (SELECT 1 FROM u_fh_quotastyle m WHERE m.code=@code AND m.style_id=aa.style_id)
    group by aa.setdepot_id,aa.clothing_id
) AS g ON (c.depot_id=g.setdepot_id and d.id=g.clothing_id)
WHERE a.code=@code
and b.styleid is not null

INSERT INTO #tmp(typename,showorder, styleid ,stylename ,colorid ,colorname ,size_id,sizeid ,depotid ,depotname ,nums)
SELECT 
'本单',
1,
b.styleid,
b.s_name AS stylename,
e.colorid,
e.colorname,
f.id,
'bd_'+f.sizeid,
h.depotid,
h.s_name AS depotname,
g.nums
FROM dbo.u_fh_quotastyle a 
LEFT JOIN b_style b ON a.style_id=b.id
LEFT JOIN b_stylesubc c ON a.style_id=c.style_id
LEFT JOIN b_stylesubs d ON a.style_id=d.style_id
LEFT JOIN b_color e ON c.color_id=e.id
LEFT JOIN b_size f ON d.size_id=f.id
LEFT JOIN 
(
        select
        quotasub.depot_id as depot_id,
        sub1.style_id,
        sub1.color_id,
        sub1.size_id,
        quotasub.nums as nums
        from 
        u_fh_quotasub quotasub
        left join b_clothing sub1 on sub1.id=quotasub.clothing_id
        WHERE quotasub.code=@code
) AS g ON g.style_id=a.style_id AND g.color_id=c.color_id AND g.size_id=d.size_id
LEFT JOIN dbo.b_depot h ON g.depot_id=h.id
WHERE a.code=@code
AND h.depotid IS NOT NULL

INSERT INTO #tmp(typename,showorder, styleid ,stylename ,colorid ,colorname ,size_id,sizeid ,depotid ,depotname ,nums)
SELECT 
'已分',
3,
b.styleid,
b.s_name AS stylename,
e.colorid,
e.colorname,
f.id,
'yf_'+f.sizeid,
h.depotid,
h.s_name AS depotname,
isnull(g.yf_nums,0) as yf_nums
FROM dbo.u_fh_quotastyle a 
inner join b_clothing d on a.style_id=d.style_id
inner JOIN b_style b ON d.style_id=b.id
inner JOIN b_color e ON d.color_id=e.id
inner JOIN b_size f ON d.size_id=f.id
inner JOIN 
(
    select depot_id
    from u_fh_regiondpt aa
    where aa.states=1
)c on (1=1)
inner join b_depot h ON c.depot_id=h.id
INNER JOIN 
(
    --已分
    select aa.depot_id,aa.clothing_id,sum(aa.nums) as yf_nums
    from dbo.view_fh_nums_yf aa
    where 1=1
    AND EXISTS (SELECT 1 FROM u_fh_quotastyle m WHERE m.code=@code AND m.style_id=aa.style_id)
    group by aa.depot_id,aa.clothing_id
) AS g ON (c.depot_id=g.depot_id and d.id=g.clothing_id)
WHERE a.code=@code and b.styleid is not null

INSERT INTO #tmp(typename,showorder, styleid ,stylename ,colorid ,colorname ,size_id,sizeid ,depotid ,depotname ,nums)
SELECT 
'欠分',
2,
a.styleid,
a.stylename,
a.colorid,
a.colorname,
a.size_id,
REPLACE(a.sizeid,'xq_','qf_'),
a.depotid,
a.depotname,
ISNULL(a.nums,0)-ISNULL(b.nums,0) AS nums
FROM #tmp a LEFT JOIN #tmp b on(b.showorder=3 and a.depotid=b.depotid and a.styleid=b.styleid and a.colorid=b.colorid and a.size_id=b.size_id)
where a.showorder=4 

--SELECT * FROM #tmp

declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when #tmp.[sizeid]='''+LTRIM(#tmp.[sizeid])+
''' then [nums] else 0 end) as '+QUOTENAME(#tmp.[sizeid]) 
FROM #tmp LEFT JOIN b_size b ON #tmp.size_id=b.id GROUP BY #tmp.[sizeid] ORDER BY MAX(#tmp.showorder), MAX(b.showorder)
select @sql=@sql+','+CHAR(13)+'sum(case when [showorder]=1 then [nums] else 0 end) as '+QUOTENAME('bd_total') 
select @sql=@sql+','+CHAR(13)+'sum(case when [showorder]=2 then [nums] else 0 end) as '+QUOTENAME('qf_total') 
select @sql=@sql+','+CHAR(13)+'sum(case when [showorder]=3 then [nums] else 0 end) as '+QUOTENAME('yf_total') 
select @sql=@sql+','+CHAR(13)+'sum(case when [showorder]=4 then [nums] else 0 end) as '+QUOTENAME('xq_total') 
SELECT @sql='select [styleid],[stylename],[colorid],[colorname],[depotid],[depotname],'+@sql+',sum([nums]) as [小计] from #tmp where styleid is not null group by [styleid],[stylename],[colorid],[colorname],[depotid],[depotname]  order by depotid,styleid '
--PRINT @sql
EXEC(@sql)


";
            // The pivot columns are ordered by block, then by size order, so the bd_ columns come
            // first, then qf_, yf_ and xq_. Four per-block totals follow, and the subtotal adds
            // all four blocks together. Rows are sorted by depotid, then styleid.
            return db.Query(cmdText, new { code });
        }
        public DbArray GetBillSubs(DbBase db, string tablename,string id)
        {
            string cmdText = string.Format(@"
select top 1 id from {0} where code=@id and nums>0; 
", tablename);
            return db.Query(cmdText, new { id });
        }
    }
}
