/*
 * Builds and runs SQL Server statements for distribution bills kept in u_fh_quota, their style
 * rows in u_fh_quotastyle and their per-depot, per-SKU lines in u_fh_quotasub. It also maintains
 * the region-depot, distribution-depot and style setup tables those bills draw on. Each method
 * receives a DbBase or DbFactory from the caller and binds named parameters through an anonymous
 * object; the class keeps no state besides the IdListSql constant. Several methods read a per-user
 * selection table named {powerdb}.dbo.power_sty{userid} or power_dpt{userid}, taking rows with
 * access = 1 and selection = 1, so that selection must be filled before they run. Most quantity
 * queries compute shortfall as demand from view_fh_nums_xq minus already-allocated amounts from
 * view_fh_nums_yf, and compare it with p_num stock from view_b_stock.
 */
using System;
using System.Data.SqlClient;
using System.Text;

using Cloud.Public;
using Cloud.Public.Entity;

namespace DALTENIA.TelriNix.DataAccess
{
    /// <summary>
    /// Stateless holder of the distribution SQL; every method builds its own statement text and
    /// hands it to the supplied connection object, so instances can be shared freely between calls.
    /// </summary>
    public class DADistribution
    {
        private const string IdListSql = "select replace(ltrim(rtrim(str2table)),'''','') from dbo.func_str2table(@ids)";
        /// <summary>
        /// Returns one page of distribution bills with dtype 0, joined to the depot in setdepot_id
        /// for its code and name. Filters are appended only when the matching key is present in p,
        /// but every parameter is bound on every call, so the SQL text and the bound values stay
        /// independent.
        /// </summary>
        public DbPageTable GetBillsPager(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"SELECT 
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
            // The constant 1=1 lets every later filter begin with "and" regardless of which
            // filters are present.
            sb.AppendLine(" WHERE a.dtype=0 and 1=1 ");
            // filter_states is converted with ToInt32 when it is bound, so the states comparison
            // is numeric.
            if (p.CheckParameter("filter_states")) { sb.AppendLine(@"and a.states=@filter_states"); }
            // The presence of filter_cr_user switches the filter on, but the value compared
            // against cr_name is p.UserName bound as @filter_username, so the bills returned are
            // those created under the current user's name.
            if (p.CheckParameter("filter_cr_user")) { sb.AppendLine(@"and a.cr_name = @filter_username"); }
            // filter_date picks the date column that @filter_begdate and @filter_enddate bound:
            // "0" uses cr_date, "1" chk_date, "2" sure_date; any other value adds no date
            // condition at all.
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    sb.AppendLine(@" and a.cr_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    sb.AppendLine(@" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    sb.AppendLine(@" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            // The depot restriction applies only to users of type UserTypeNormal; for other user
            // types filter_setdpt is ignored and bills for every set depot are returned.
            if (p.UserType == EnumUserType.UserTypeNormal)
            {
                // p.GetSetdpt builds subquery text against a.setdepot_id, and it is wrapped in
                // exists(...) so a bill passes when that subquery yields any row.
                if (p.CheckParameter("filter_setdpt")) { sb.AppendFormat(@" and exists({0})", p.GetSetdpt(1, "a.setdepot_id")); }
                if (p.CheckParameter("filter_getdpt")) { }
            }
            // A bill passes the style filter when some u_fh_quotastyle row whose code equals the
            // bill id satisfies the subquery text that p.GetStyle builds for a.style_id.
            if (p.CheckParameter("filter_style")) { sb.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_fh_quotastyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id")); }
            // The search text is wrapped in '%' on both sides and matched against the depot code,
            // depot name, bill code and comment, so a match anywhere in any of the four fields
            // keeps the row.
            if (p.CheckParameter("filter_search_text"))
            {
                sb.AppendLine(@" and (b.depotid like '%'+@filter_search_text+'%' 
            or b.s_name like '%'+@filter_search_text+'%' 
            or a.code like '%'+@filter_search_text+'%'
            or a.comment like '%'+@filter_search_text+'%')");
            }
            pt.Sql = sb.ToString();
            // PrimaryKey carries an ordering expression here, and the paging call receives it as
            // the sort for the newest-created bills first.
            pt.PrimaryKey = "cr_date desc";
            // All five values are bound even when their filter was not appended; unused parameters
            // are simply never referenced by the SQL text.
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
        /// Returns every row of u_fh_args, the table that DelArgs empties and AddArgs refills.
        /// </summary>
        public DbArray GetArgs(DbBase db)
        {
            var sb = new StringBuilder();
            sb.AppendLine(@"
select * from u_fh_args");
            return db.Query(sb.ToString(), new { });
        }

        /// <summary>
        /// Lists every region-depot row with its depot code and name, ordered by depot code. states
        /// is cast to bit so callers get a boolean; the left join keeps region rows whose depot_id
        /// has no b_depot match, with null code and name.
        /// </summary>
        public DbArray GetRegionDpt(DbBase db)
        {
            var sb = new StringBuilder();
            sb.AppendLine(@"
SELECT a.id,cast(a.states as bit) as states,a.depot_id,a.showorder,a.d_types,
b.depotid,b.s_name as depotname
FROM u_fh_regiondpt a
LEFT JOIN b_depot b ON a.depot_id=b.id
ORDER BY b.depotid asc");
            return db.Query(sb.ToString(), new { });
        }

        /// <summary>
        /// Fetches only the d_types list of one region-depot row by its id, through Single.
        /// </summary>
        public DbObject GetRegionDpt(DbBase db,string id)
        {
            var sb = new StringBuilder();
            sb.AppendLine(@"
SELECT a.d_types
FROM u_fh_regiondpt a
where a.id=@id");
            return db.Single(sb.ToString(),new { id = id});
        }

        /// <summary>
        /// Same columns and order as GetRegionDpt, restricted to rows with states = 1.
        /// </summary>
        public DbArray GetRegionDptEnable(DbBase db)
        {
            var sb = new StringBuilder();
            sb.AppendLine(@"
SELECT a.id,cast(a.states as bit) as states,a.depot_id,a.showorder,a.d_types,
b.depotid,b.s_name as depotname
FROM u_fh_regiondpt a
LEFT JOIN b_depot b ON a.depot_id=b.id
where a.states=1
ORDER BY b.depotid asc");
            return db.Query(sb.ToString(), new { });
        }

        /// <summary>
        /// Lists every row of u_fh_fhdpt with its depot code and name, ordered by depot code,
        /// states cast to bit.
        /// </summary>
        public DbArray GetFHDptAll(DbBase db)
        {
            var sb = new StringBuilder();
            sb.AppendLine(@"
SELECT a.id,a.depot_id,a.showorder,cast(a.states as bit) as states,
b.depotid,b.s_name as depotname
FROM u_fh_fhdpt a
LEFT JOIN b_depot b ON a.depot_id=b.id
ORDER BY b.depotid asc");
            return db.Query(sb.ToString(), new { });
        }
        
        /// <summary>
        /// Same as GetFHDptAll, restricted to rows with states = 1.
        /// </summary>
        public DbArray GetFHDptEnable(DbBase db)
        {
            var sb = new StringBuilder();
            sb.AppendLine(@"
SELECT a.id,a.depot_id,a.showorder,cast(a.states as bit) as states,
b.depotid,b.s_name as depotname
FROM u_fh_fhdpt a
LEFT JOIN b_depot b ON a.depot_id=b.id
where a.states=1
ORDER BY b.depotid asc");
            return db.Query(sb.ToString(), new { });
        }

        /// <summary>
        /// Lists the child depots recorded under one region-depot row; code in u_fh_regiondptsub
        /// holds the parent u_fh_regiondpt id, as DelRegionDpt also relies on.
        /// </summary>
        public DbArray GetRegionDptsub(DbBase db,string code)
        {
            var sb = new StringBuilder();
            sb.AppendLine(@"
SELECT a.id,a.depot_id,a.showorder,
b.depotid,b.s_name as depotname
FROM u_fh_regiondptsub a
LEFT JOIN b_depot b ON a.depot_id=b.id
where a.code=@code
ORDER BY b.depotid asc");
            return db.Query(sb.ToString(), new { code = code});
        }

        /// <summary>
        /// Adds every depot selected in the user's power_dpt table to u_fh_regiondpt. The MERGE has
        /// only a NOT MATCHED branch, so depots already present keep their existing row and state;
        /// new rows start with states 1, an id from dbo.func_newid and the caller's name.
        /// </summary>
        public void SetRegionDpt(DbBase db, string powerdb, string userid, string username)
        {
            var p = string.Format(@"MERGE INTO u_fh_regiondpt AS t
USING
(
select power.id as depot_id from {0}.dbo.power_dpt{1} as power 
where power.access = 1 and power.selection=1
) AS s ON s.depot_id=t.depot_id
WHEN NOT MATCHED
THEN INSERT(id,states,depot_id,cr_name,cr_date)
VALUES(dbo.func_newid(),1,s.depot_id,@username,getdate());", powerdb, userid, username);
            db.Execute(p, new { username = username });
        }

        /// <summary>
        /// Same MERGE as SetRegionDpt, aimed at u_fh_fhdpt: selected depots not already listed are
        /// inserted with states 1, existing rows are left as they are.
        /// </summary>
        public void SetFHDpt(DbBase db, string powerdb, string userid, string username)
        {
            var p = string.Format(@"MERGE INTO u_fh_fhdpt AS t
USING
(
select power.id as depot_id from {0}.dbo.power_dpt{1} as power 
where power.access = 1 and power.selection=1
) AS s ON s.depot_id=t.depot_id
WHEN NOT MATCHED
THEN INSERT(id,states,depot_id,cr_name,cr_date)
VALUES(dbo.func_newid(),1,s.depot_id,@username,getdate());", powerdb, userid, username);
            db.Execute(p, new { username = username });
        }

        public void FHSelectStyle(DbBase db, string powerdb, string userid, string username,string id, string depot_id)
        {
            var p = string.Format(@"

MERGE INTO u_fh_quotastyle AS t
USING
(
    select 
    power.id as style_id,
    @code as code,
    a.x_price,
    0 as k_num,
    0 as p_num,
    0 as zt_num,
    0 as x_nums,--需求数(店铺向区域仓做的【订、补、铺、买断、代销】需求数量汇总。)
    0 as db_nums,--分货仓库调拨给区域仓的数量汇总(同区调拨)
    0 as hs_nums--回收数量（区域仓调拨给分货仓库）
    from {0}.dbo.power_sty{1} as power
    left join b_style a on power.id=a.id
    where power.access = 1 and power.selection=1
) AS s ON (s.style_id=t.style_id and s.code=t.code)
WHEN MATCHED THEN UPDATE SET t.x_nums=s.x_nums,t.m_nums=s.db_nums-s.hs_nums,t.q_nums=s.x_nums- ISNULL((s.db_nums-s.hs_nums),0)
WHEN NOT MATCHED
THEN INSERT(id,code,style_id,j_price,x_nums,m_nums,q_nums,b_nums,k_num,p_num,zt_num)
VALUES(dbo.func_newid(),s.code,s.style_id,s.x_price,s.x_nums,s.db_nums-s.hs_nums,s.x_nums-ISNULL((s.db_nums-s.hs_nums),0),0,s.k_num,s.p_num,s.zt_num);"
                , powerdb, userid, username,id
                , depot_id);

            // Only @code is bound; powerdb and userid are already part of the statement text
            // through string.Format.
            db.Execute(p, new { code = id });
        }

        /// <summary>
        /// Resets the counters of this bill's style rows and recomputes b_nums from the bill's
        /// lines. The first statement must run before the update in the same batch, since the
        /// update is what leaves b_nums holding the current line totals.
        /// </summary>
        public void FHRefreshStyleNums(DbBase db, string powerdb, string userid, string username, string id, string depot_id)
        {
            // The source rows are this bill's own style rows, skipping any style that also sits in
            // another bill with states below 2, dtype 0 and a code not starting with 'FQ' + userid
            // + '-' ({1} is userid). Matched rows get x_nums, m_nums and q_nums set to 0, since
            // all source counters are constant zeros.
            var p = string.Format(@"

MERGE INTO u_fh_quotastyle AS t
USING
(
    select 
    power.style_id,
    @code as code,
    a.x_price,
    0 as k_num,
    0 p_num,
    0 zt_num,
    0 as x_nums,--需求数(店铺向区域仓做的【订、补、铺、买断、代销】需求数量汇总。)
    0 as db_nums,--分货仓库调拨给区域仓的数量汇总(同区调拨)
    0 as hs_nums--回收数量（区域仓调拨给分货仓库）
    from u_fh_quotastyle as power
    left join b_style a on power.style_id=a.id
    where power.code=@code
    --控制一个款只能一个帐号在分货
    and not exists
    (
        select 1 from u_fh_quotastyle cc left join u_fh_quota dd on cc.code=dd.id
        where cc.style_id=power.style_id 
        and cc.code<>power.code
        and dd.states<2
        and dd.dtype=0
        and dd.code not like 'FQ{1}-%'
    )
) AS s ON (s.style_id=t.style_id and s.code=t.code)
WHEN MATCHED THEN UPDATE SET t.x_nums=s.x_nums,t.m_nums=s.db_nums-s.hs_nums,t.q_nums=s.x_nums- (ISNULL(s.db_nums,0)-ISNULL(s.hs_nums,0));

--更新本次分货数量
update a
set a.b_nums= (select sum(b.nums) from u_fh_quotasub b where b.code=@code and a.id=b.style_code)
from u_fh_quotastyle a
where a.code=@code;

"
                , powerdb, userid, username, id
                , depot_id);

            // The b_nums update covers every style row of the bill, including ones the MERGE
            // skipped; a style row with no lines in u_fh_quotasub gets b_nums NULL, since SUM over
            // no rows is NULL.
            db.Execute(p, new { code = id });
        }

        /// <summary>
        /// Returns a size grid for one style and color: five rows (current stock, demand, available
        /// stock, this bill, remaining available) with one column per size code plus a subtotal.
        /// Stock rows use depot_id; demand rows are summed from view_fh_nums_xq with no depot
        /// filter; the bill row sums this bill's lines across all depots.
        /// </summary>
        public DbArray GetStyleSizeDetail(DbBase db, string id,string style_id,string depot_id, string color_id)
        {
            // Rows are collected in #tmp with showorder 1 to 5 so the final pivot can order them.
            // The remaining row (5) is computed from rows already in #tmp: available p_num minus
            // this bill's amount per size, e.g. p_num 10 and 4 allocated gives 6. The pivot builds
            // @sql by appending one SUM(CASE) column per distinct sizeid, ordered by
            // b_size.showorder: the first row finds @sql NULL and isnull yields '', later rows
            // prefix a comma and CHAR(13). The result's column set therefore depends on the sizes
            // present.
            var p = string.Format(@"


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

--尺码的需求明细 需求数(店铺向区域仓做的【订、补、铺、买断、代销】需求数量汇总。)
insert into #tmp(itemname,size_id,sizeid,nums,showorder)
select
'需求明细' as itemname,
MAX(e.id),
e.sizeid,
SUM(k.nums) AS nums,
2
from b_clothing d 
LEFT JOIN 
(
    select aa.clothing_id,sum(aa.nums)AS nums
    from dbo.view_fh_nums_xq aa
    where aa.style_id=@style_id
    GROUP BY aa.clothing_id
) k ON d.id=k.clothing_id
left join b_size e on d.size_id=e.id
where d.style_id=@style_id and d.color_id=@color_id
GROUP BY e.sizeid
ORDER BY MAX(e.showorder)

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
where a.style_id=@style_id  and a.color_id=@color_id
GROUP BY b.sizeid

--尺码的本次分货
insert into #tmp(itemname,size_id,sizeid,nums,showorder)
select 
'本次分货' as itemname,
MAX(b.id),
b.sizeid,
SUM(sub.nums),
4
FROM b_clothing a 
LEFT JOIN u_fh_quotasub sub ON (a.id=sub.clothing_id AND sub.code=@code)
LEFT JOIN b_size b ON a.size_id=b.id
where a.style_id=@style_id  and a.color_id=@color_id
GROUP BY b.sizeid

--尺码的剩余可配
insert into #tmp(itemname,size_id,sizeid,nums,showorder)
select 
'剩余可配' as itemname,
a.size_id,
a.sizeid,
isnull(a.nums,0)-isnull(b.nums,0),
5
from #tmp a LEFT JOIN #tmp b ON (b.itemname='本次分货' AND a.sizeid=b.sizeid)
where a.itemname='可配库存'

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
            // @code carries the bill id; the same names are referenced throughout the batch,
            // including inside the remaining-available step through #tmp.
            return db.Query(p, new
            {
                code = id, depot_id = depot_id, style_id = style_id,color_id = color_id
            });
        }

        #region 区域仓需求

        /// <summary>
        /// 区域仓看需求单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_id"></param>
        /// <param name="depot_id"></param>
        /// <returns></returns>
        public DbArray getRegionBills(DbBase db,string style_id,string depot_id, string color_id)
        {
            // Lists confirmed demand bills (sure > 0) sent to one region depot for a style and
            // color, one row per bill with a column per size. A bill counts only if that depot is
            // an enabled region (states 1) whose sub-depots include the bill's shop and whose
            // d_types list contains the bill's d_type. The CHARINDEX test wraps both sides in
            // commas: d_type 1 against d_types '0,1,3' searches ',1,' in ',0,1,3,' and matches,
            // while d_types '11' would not. Rows are grouped per bill and size first, then the
            // pivot regroups them per bill.
            string p = @"
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
 [itemname] VARCHAR(50),
 [typename] VARCHAR(50),
 [code] VARCHAR(50),
 [setdepotid] VARCHAR(50),
 [setdepotname] VARCHAR(50),
 [depotid] VARCHAR(50),
 [depotname] VARCHAR(50),
 [sure_date] VARCHAR(50),
 [styleid] VARCHAR(50),
 [colorid] VARCHAR(50),
 [sizeid] VARCHAR(50),
 [size_id] VARCHAR(50),
 [nums] INT
)

INSERT INTO #tmp
        ( itemname ,
          typename ,
          code ,
          setdepotid ,
          setdepotname ,
          depotid ,
          depotname ,
          sure_date ,
          styleid ,
          colorid ,
          sizeid,
          size_id,
          nums
        )
--需求数(店铺向区域仓做的【订、补、铺、买断、代销】需求数量汇总。)
        SELECT
        '需求单据' AS 'itemname',
        CASE indent.d_type 
        WHEN 0 THEN '订货单'
        WHEN 1 THEN '补货单'
        WHEN 2 THEN '铺货单'
        WHEN 3 THEN '代销单'
        WHEN 4 THEN '买断单'
        ELSE '其它' END AS 'typename',
        indent.code,
        MAX(b.depotid) AS setdepotid,
        MAX(b.s_name) AS setdepotname,
        MAX(c.depotid) AS depotid,
        MAX(c.s_name) AS depotname,
        MAX(CONVERT(varchar(100), indent.sure_date, 23)) AS sure_date,
        MAX(d.styleid) AS styleid,
        MAX(e.colorid) AS colorid,
        MAX(f.sizeid) AS sizeid,
        MAX(f.id) AS size_id,
        --indent.setdepot_id as depot_id,
        --sub1.style_id,
        --sub1.color_id,
        --sub1.size_id,
        isnull(sum(indentsub.nums),0) as x_nums
        from 
        u_indent indent
        left join u_indentsub indentsub on indent.id=indentsub.code
        left join b_clothing sub1 on sub1.id=indentsub.clothing_id
        LEFT JOIN b_depot b ON indent.setdepot_id=b.id
        LEFT JOIN b_depot c ON indent.depot_id=c.id
        LEFT JOIN b_style d on sub1.style_id=d.id
        LEFT JOIN b_color e ON sub1.color_id=e.id
        LEFT JOIN b_size f ON sub1.size_id=f.id
        where isnull(indent.sure,0)>0 
        and indent.setdepot_id=@depot_id
        and exists 
        (
            select 1 from u_fh_regiondpt dpt 
            left join u_fh_regiondptsub dptsub on dptsub.code=dpt.id 
            where dpt.states=1 
            and indent.setdepot_id=dpt.depot_id
            and CHARINDEX(','+ cast(indent.d_type as varchar(10)) +','  ,  ','+dpt.d_types+',')>0
            and dptsub.depot_id=indent.depot_id
        )
        and sub1.style_id=@style_id and sub1.color_id=@color_id
        GROUP BY indent.code,indent.d_type, indent.setdepot_id,indent.depot_id, sub1.style_id,sub1.color_id,sub1.size_id,f.showorder
--SELECT * FROM #tmp
declare @sql varchar(max)

select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when #tmp.[sizeid]='''+LTRIM(#tmp.[sizeid])+
''' then [nums] else 0 end) as '+QUOTENAME(#tmp.[sizeid]) 
FROM #tmp LEFT JOIN b_size b ON #tmp.size_id=b.id GROUP BY #tmp.[sizeid] ORDER BY MAX(b.showorder)

--select @sql=@sql+','+CHAR(13)+'sum(case when [Specific]=0 then [qty] else 0 end) as '+QUOTENAME('其它') 
SELECT @sql='select [itemname] as [需求类型],[typename] as [单据类型],[code] as [单据编号],[setdepotid] as [区域仓编号],[setdepotname] as [区域仓名称],[depotid] as [店铺编号],[depotname] as [店铺名称],[sure_date] as [登账日期],[styleid] as [款式编号],[colorid] as [色号],'+@sql+',sum([nums]) as [小计] from #tmp group by itemname,[typename],[code],[setdepotid],[setdepotname],[depotid],[depotname],[sure_date],[styleid],[colorid]'
--PRINT @sql
EXEC(@sql)
";

            // The SQL is a plain verbatim string without string.Format, so every value reaches the
            // batch only as a bound parameter.
            return db.Query(p, new { depot_id = depot_id , style_id = style_id , color_id = color_id });
        }

        /// <summary>
        /// 区域仓看需求单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="setdepot_id"></param>
        /// <param name="depot_id"></param>
        /// <param name="style_id"></param>
        /// <param name="color_id"></param>
        /// <returns></returns>
        public DbArray getRegionBills2(DbBase db,string style_id,string setdepot_id,string depot_id, string color_id)
        {
            string p = @"
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
 [itemname] VARCHAR(50),
 [typename] VARCHAR(50),
 [code] VARCHAR(50),
 [setdepotid] VARCHAR(50),
 [setdepotname] VARCHAR(50),
 [depotid] VARCHAR(50),
 [depotname] VARCHAR(50),
 [sure_date] VARCHAR(50),
 [styleid] VARCHAR(50),
 [colorid] VARCHAR(50),
 [sizeid] VARCHAR(50),
 [size_id] VARCHAR(50),
 [nums] INT
)

INSERT INTO #tmp
        ( itemname ,
          typename ,
          code ,
          setdepotid ,
          setdepotname ,
          depotid ,
          depotname ,
          sure_date ,
          styleid ,
          colorid ,
          sizeid,
          size_id,
          nums
        )
--需求数(店铺向区域仓做的【订、补、铺、买断、代销】需求数量汇总。)
        SELECT
        '需求单据' AS 'itemname',
        CASE indent.d_type 
        WHEN 0 THEN '订货单'
        WHEN 1 THEN '补货单'
        WHEN 2 THEN '铺货单'
        WHEN 3 THEN '代销单'
        WHEN 4 THEN '买断单'
        ELSE '其它' END AS 'typename',
        indent.code,
        MAX(b.depotid) AS setdepotid,
        MAX(b.s_name) AS setdepotname,
        MAX(c.depotid) AS depotid,
        MAX(c.s_name) AS depotname,
        MAX(CONVERT(varchar(100), indent.sure_date, 23)) AS sure_date,
        MAX(d.styleid) AS styleid,
        MAX(e.colorid) AS colorid,
        MAX(f.sizeid) AS sizeid,
        MAX(f.id) AS size_id,
        --indent.setdepot_id as depot_id,
        --sub1.style_id,
        --sub1.color_id,
        --sub1.size_id,
        isnull(sum(indentsub.nums),0) as x_nums
        from 
        u_indent indent
        left join u_indentsub indentsub on indent.id=indentsub.code
        left join b_clothing sub1 on sub1.id=indentsub.clothing_id
        LEFT JOIN b_depot b ON indent.setdepot_id=b.id
        LEFT JOIN b_depot c ON indent.depot_id=c.id
        LEFT JOIN b_style d on sub1.style_id=d.id
        LEFT JOIN b_color e ON sub1.color_id=e.id
        LEFT JOIN b_size f ON sub1.size_id=f.id
        where isnull(indent.sure,0)>0 
        and indent.setdepot_id=@setdepot_id
        and indent.depot_id=@depot_id
        and sub1.style_id=@style_id and sub1.color_id=@color_id
        GROUP BY indent.code,indent.d_type, indent.setdepot_id,indent.depot_id, sub1.style_id,sub1.color_id,sub1.size_id,f.showorder
--SELECT * FROM #tmp
declare @sql varchar(max)

select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when #tmp.[sizeid]='''+LTRIM(#tmp.[sizeid])+
''' then [nums] else 0 end) as '+QUOTENAME(#tmp.[sizeid]) 
FROM #tmp LEFT JOIN b_size b ON #tmp.size_id=b.id GROUP BY #tmp.[sizeid] ORDER BY MAX(b.showorder)

--select @sql=@sql+','+CHAR(13)+'sum(case when [Specific]=0 then [qty] else 0 end) as '+QUOTENAME('其它') 
SELECT @sql='select [itemname] as [需求类型],[typename] as [单据类型],[code] as [单据编号],[setdepotid] as [区域仓编号],[setdepotname] as [区域仓名称],[depotid] as [店铺编号],[depotname] as [店铺名称],[sure_date] as [登账日期],[styleid] as [款式编号],[colorid] as [色号],'+@sql+',sum([nums]) as [小计] from #tmp group by itemname,[typename],[code],[setdepotid],[setdepotname],[depotid],[depotname],[sure_date],[styleid],[colorid]'
--PRINT @sql
EXEC(@sql)
";

            // setdepot_id and depot_id map to indent.setdepot_id and indent.depot_id respectively.
            return db.Query(p, new { setdepot_id = setdepot_id ,depot_id = depot_id, style_id = style_id, color_id = color_id });
        }

        #endregion

        /// <summary>
        /// Lists the sizes defined for a style in b_stylesubs, ordered by size showorder, each with
        /// the SKU id for the given color; clothing_id comes back null for a size that has no
        /// b_clothing row in that color.
        /// </summary>
        public DbArray GetStyleSize(DbBase db, string style_id, string color_id)
        {
            var p = string.Format(@"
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
");
            return db.Query(p, new { style_id = style_id, color_id = color_id });
        }

        /// <summary>
        /// Returns, per size of one style and color, the p_num at depot_id minus what this bill
        /// already allocates to that SKU across all depots. Missing stock counts as 0, so p_num 8
        /// with 3 allocated gives 5, and no stock row with 3 allocated gives -3.
        /// </summary>
        public DbArray GetStyleColorSYKP(DbBase db,string id ,string depot_id,string style_id,string color_id)
        {
            var p = string.Format(@"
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
");
          
            return db.Query(p, new { code = id , style_id = style_id,color_id= color_id , depot_id= depot_id });
        }

        /// <summary>
        /// Lists SKUs of the bill's styles with their p_num at depot_id. The v.p_num &gt; 0
        /// condition drops SKUs without a stock row as well as those with zero or negative p_num.
        /// </summary>
        public DbArray GetCurKP(DbFactory db, string id, string depot_id)
        {
            var p = @"
select 
v.depot_id,
a.id as clothing_id,
isnull(v.p_num,0) as p_num
from b_clothing a 
left join view_b_stock v on(a.id=v.clothing_id and v.depot_id=@depot_id)
WHERE EXISTS (SELECT 1 FROM dbo.u_fh_quotastyle aa WHERE aa.code=@code AND aa.style_id=a.style_id )
and v.p_num>0
";

            return db.Query(p, new { code = id ,depot_id= depot_id});
        }

        /// <summary>
        /// Like GetCurKP but subtracts this bill's allocated quantity per SKU. The positive-stock
        /// test applies to raw p_num before the subtraction, so a returned p_num can be zero or
        /// negative: p_num 5 with 7 allocated returns -2.
        /// </summary>
        public DbArray GetKP(DbFactory db, string id,string depot_id)
        {
            var p = @"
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

            return db.Query(p, new { code = id,depot_id = depot_id });
        }

        /// <summary>
        /// 所有区域仓的欠配情况
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="setdepot_id"></param>
        /// <returns></returns>
        public DbArray GetRegionFHDetail(DbBase db, string id, string setdepot_id)
        {
            // The extra ('欠分', 0) row guarantees a [欠分] column exists in the pivot even when no
            // shortfall rows were inserted, because the outer filter a.欠分>0 names that column and
            // the dynamic SQL would fail without it. That row groups under a null depot and SKU
            // with value 0, so the filter removes it again. The pivot produces one column per
            // distinct typename.
            string p = string.Format(@"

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
ISNULL(c.x_nums,0)-ISNULL(d.yf_nums,0) as nums
from 
b_depot f
left JOIN b_clothing a ON (1=1)
INNER JOIN b_size b on a.size_id=b.id
INNER JOIN (
        --需求数
        SELECT
        aa.setdepot_id as depot_id,
        aa.clothing_id,
        sum(aa.nums) as x_nums
        FROM 
        dbo.view_fh_nums_xq aa
        WHERE 1=1
        AND EXISTS (SELECT 1 FROM u_fh_quotastyle m WHERE m.code=@code AND m.style_id=aa.style_id)
        GROUP BY aa.setdepot_id,aa.clothing_id
) c on (a.id = c.clothing_id and f.id=c.depot_id)
LEFT JOIN (
        --已分数
        SELECT
        aa.depot_id,
        aa.clothing_id,
        sum(aa.nums) as yf_nums
        FROM 
        dbo.view_fh_nums_yf aa
        WHERE 1=1
        AND EXISTS (SELECT 1 FROM u_fh_quotastyle m WHERE m.code=@code AND m.style_id=aa.style_id)
        GROUP BY aa.depot_id,aa.clothing_id
) d on (a.id = d.clothing_id and c.depot_id=d.depot_id)
WHERE EXISTS (SELECT 1 FROM dbo.u_fh_quotastyle aa WHERE aa.code=@code AND aa.style_id=a.style_id )
AND EXISTS(SELECT 1 FROM dbo.u_fh_regiondpt aa WHERE aa.states=1 AND aa.depot_id=f.id )
AND ISNULL(c.x_nums,0)-ISNULL(d.yf_nums,0)>0

--SELECT * FROM #tmp
insert into #tmp(typename,nums) values('欠分',0)

declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when #tmp.[typename]='''+LTRIM(#tmp.[typename])+
''' then [nums] else 0 end) as '+QUOTENAME(#tmp.[typename]) 
FROM #tmp GROUP BY #tmp.[typename]
SELECT @sql='select * from(select [depot_id],[clothing_id],b.st_level,'+@sql+' from #tmp LEFT JOIN b_depot b ON #tmp.depot_id=b.id group by #tmp.[depot_id],#tmp.[clothing_id],b.st_level) a where a.欠分>0  order by a.st_level  '
--PRINT @sql
EXEC(@sql)

");
            // depot_id is bound from setdepot_id; @code carries the bill id.
            return db.Query(p, new { code = id, depot_id = setdepot_id });
        }

        /// <summary>
        /// 区域仓的欠配情况
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="setdepot_id"></param>
        /// <param name="style_id"></param>
        /// <param name="color_id"></param>
        /// <returns></returns>
        public DbArray GetRegionFHDetail(DbBase db, string id, string setdepot_id,string style_id,string color_id)
        {
            // The shortfall step cross-joins every depot with the SKUs and then keeps enabled
            // region depots; demand and allocated are left joins, so a pair with no demand still
            // appears, with 0 - allocated, which can be zero or negative.
            string p = string.Format(@"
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
left join view_b_stock v on(a.id=v.clothing_id and v.depot_id=@depot_id)
left join b_depot b on v.depot_id=b.id
left join b_size d on a.size_id=d.id
where a.style_id=@style_id and a.color_id=@color_id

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
f.id,
f.depotid,
f.s_name as depotname,
a.id as clothing_id,
a.size_id,
b.sizeid,
b.sizename,
'欠分',
(ISNULL(c.x_nums,0)-ISNULL(d.yf_nums,0)) as nums
from b_clothing a 
INNER JOIN b_size b on a.size_id=b.id
INNER JOIN b_depot f on 1=1
LEFT JOIN (
        --需求数
        SELECT
        aa.setdepot_id as depot_id,
        aa.clothing_id,
        sum(aa.nums) as x_nums
        FROM 
        dbo.view_fh_nums_xq aa
        INNER JOIN b_clothing bb on bb.id=aa.clothing_id
        WHERE 1=1
        AND aa.style_id=@style_id and bb.color_id=@color_id
        GROUP BY aa.setdepot_id,aa.style_id,aa.clothing_id
) c on (a.id = c.clothing_id and f.id=c.depot_id)
LEFT JOIN (
        --已分数
        SELECT
        aa.depot_id,
        aa.clothing_id,
        sum(aa.nums) as yf_nums
        FROM 
        dbo.view_fh_nums_yf aa
        INNER JOIN b_clothing bb on bb.id=aa.clothing_id
        WHERE 1=1
        AND aa.style_id=@style_id and bb.color_id=@color_id
        GROUP BY aa.depot_id,aa.style_id,aa.clothing_id
) d on (a.id = d.clothing_id and f.id=d.depot_id)
where a.style_id=@style_id 
and a.color_id=@color_id
AND EXISTS(SELECT 1 FROM u_fh_regiondpt aa where aa.states=1 and aa.depot_id=f.id)

select * from #tmp;
");

            return db.Query(p, new { code = id, style_id = style_id, color_id = color_id, depot_id = setdepot_id });
        }
        public DbArray GetRegionSum(DbBase db,string id,string setdepot_id, string depot_id,string style_id,string color_id)
        {
            // The '欠分明细' step reads the '总需求数' and '已分明细' rows already in #tmp, so it must stay
            // after both inserts: demand 12 with 5 allocated gives 7. The '总订货数' rows are raw bill
            // lines, not summed, so one SKU can appear several times under that typename.
            var p = string.Format(@"
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
 [clothing_id] VARCHAR(50),
 [size_id] VARCHAR(50),
 [sizeid] VARCHAR(50),
 [sizename] VARCHAR(50),
 [typename] VARCHAR(50),
 [nums] int,
)

--总订货数
insert into #tmp(clothing_id,size_id,sizeid,sizename,typename,nums)
select 
c.id as clothing_id,
c.size_id,
d.sizeid,
d.sizename,
'总订货数',
a.nums
from u_indentsub a 
left join u_indent b on a.code=b.id
inner join b_clothing c on a.clothing_id=c.id
left join b_size d on c.size_id=d.id
where isnull(b.sure,0)>0
and b.d_type=0 
and b.setdepot_id=@depot_id
and c.style_id=@style_id
and c.color_id=@color_id

--总需求数
insert into #tmp(clothing_id,size_id,sizeid,sizename,typename,nums)
select 
a.id as clothing_id,
a.size_id,
b.sizeid,
b.sizename,
'总需求数',
ISNULL(c.x_nums,0) as nums
from b_clothing a 
left join b_size b on a.size_id=b.id
left join (
        --需求数
        SELECT
        aa.clothing_id,
        sum(aa.nums) as x_nums
        FROM 
        dbo.view_fh_nums_xq aa
        INNER JOIN b_clothing bb on bb.id=aa.clothing_id
        WHERE 1=1
        and aa.setdepot_id=@depot_id
        AND aa.style_id=@style_id and bb.color_id=@color_id
        GROUP BY aa.clothing_id
) c on a.id=c.clothing_id
where 
a.style_id=@style_id 
and a.color_id=@color_id

--已分明细
insert into #tmp(clothing_id,size_id,sizeid,sizename,typename,nums)
select 
a.id as clothing_id,
a.size_id,
b.sizeid,
b.sizename,
'已分明细',
ISNULL(d.yf_nums,0) as nums
from b_clothing a 
left join b_size b on a.size_id=b.id
left join (
        --已分数
        SELECT
        aa.clothing_id,
        sum(aa.nums) as yf_nums
        FROM 
        dbo.view_fh_nums_yf aa
        INNER JOIN b_clothing bb on bb.id=aa.clothing_id
        WHERE 1=1
        AND aa.depot_id=@depot_id
        AND aa.style_id=@style_id and bb.color_id=@color_id
        GROUP BY aa.clothing_id
) d on (a.id=d.clothing_id)
where 
a.style_id=@style_id 
and a.color_id=@color_id

--欠分明细
insert into #tmp(clothing_id,size_id,sizeid,sizename,typename,nums)
select 
c.clothing_id,
c.size_id,
c.sizeid,
c.sizename,
'欠分明细',
ISNULL(c.nums,0)-ISNULL(d.nums,0) as nums
from #tmp c left join #tmp d on (c.clothing_id=d.clothing_id and d.typename='已分明细')
WHERE c.typename='总需求数'

--可配库存
insert into #tmp(clothing_id,size_id,sizeid,sizename,typename,nums)
select 
a.id as clothing_id,
b.id AS size_id,
b.sizeid,
b.sizename,
'可配库存',
v.p_num as nums
from b_clothing a 
left join b_size b on a.size_id=b.id
left join view_b_stock v on(v.depot_id=@setdepot_id and v.clothing_id=a.id)
where 
a.style_id=@style_id 
and a.color_id=@color_id

--目前库存
insert into #tmp(clothing_id,size_id,sizeid,sizename,typename,nums)
select 
a.id as clothing_id,
b.id AS size_id,
b.sizeid,
b.sizename,
'目前库存',
v.k_num as nums
from b_clothing a 
left join b_size b on a.size_id=b.id
left join view_b_stock v on(v.depot_id=@setdepot_id and v.clothing_id=a.id)
where 
a.style_id=@style_id 
and a.color_id=@color_id

select * from #tmp;
");

            // id is bound as @id, and style and color narrow every step of the batch.
            return db.Query(p, new { id = id, style_id= style_id,color_id = color_id,depot_id= depot_id, setdepot_id= setdepot_id });
        }

        /// <summary>
        /// Returns every column of one bill plus the code and name of its set depot, or whatever
        /// Single yields when the id does not exist.
        /// </summary>
        public DbObject GetBillInfo(DbBase db, string id)
        {
            string p = string.Format(@"
select a.*,
b.depotid as setdepotid,
b.s_name as setdepotname
from u_fh_quota a left join b_depot b on a.setdepot_id=b.id
where a.id=@id
");
            return db.Single(p, new { id = id });
        }

        /// <summary>
        /// Sums this bill's allocated quantity for one style across all depots and SKUs; ISNULL
        /// makes the result 0 when the bill has no line for that style.
        /// </summary>
        public DbObject GetBCFH(DbBase db, string id, string style_id)
        {
            var p = string.Format(@"
select isnull(sum(aa.nums),0) as nums
from u_fh_quotasub aa 
left join b_clothing cc on aa.clothing_id=cc.id
where aa.code=@code and cc.style_id=@style_id
");
            return db.Single(p, new { code = id, style_id = style_id });
        }

        /// <summary>
        /// Returns one row per SKU of a style and color for one depot, with demand, allocated,
        /// this-bill and shortfall quantities.
        /// </summary>
        public DbArray GetRowDatas(DbBase db, string code,string depot_id,string style_id,string color_id)
        {
            // #TMP1 starts with every SKU at zero by cross-joining b_depot filtered to @depot_id,
            // so an unknown depot id yields no rows at all. Demand, allocated and this-bill totals
            // are then copied in by SKU, and qf_nums is computed last as xq - yf - bc: 10 - 4 - 3
            // = 3. An SKU with no demand but existing allocations gets a negative qf_nums.
            string p = string.Format(@"
--SKU
IF OBJECT_ID(N'tempdb.dbo.#TMP1') IS NOT NULL DROP TABLE #TMP1;
SELECT A.ID AS clothing_id,CAST(0 AS INT) AS xq_nums,CAST(0 AS INT) AS yf_nums,CAST(0 AS INT) AS qf_nums,CAST(0 AS INT) AS bc_nums
INTO #TMP1
FROM B_CLOTHING A(NOLOCK) INNER JOIN B_DEPOT B(NOLOCK) ON(1=1)
WHERE B.ID=@depot_id AND A.STYLE_ID=@style_id AND A.color_id=@color_id

--需求
IF OBJECT_ID(N'tempdb.dbo.#TMP2') IS NOT NULL DROP TABLE #TMP2;
SELECT B.ID AS clothing_id,SUM(A.NUMS) AS xq_nums
INTO #TMP2
FROM view_fh_nums_xq A INNER JOIN B_CLOTHING B(NOLOCK) ON(A.CLOTHING_ID=B.ID)
WHERE A.SETDEPOT_ID=@depot_id AND B.STYLE_ID=@style_id AND B.color_id=@color_id
GROUP BY B.ID

--已分
IF OBJECT_ID(N'tempdb.dbo.#TMP3') IS NOT NULL DROP TABLE #TMP3;
SELECT B.ID AS clothing_id,SUM(A.NUMS) AS yf_nums
INTO #TMP3
FROM view_fh_nums_yf A INNER JOIN B_CLOTHING B(NOLOCK) ON(A.CLOTHING_ID=B.ID)
WHERE A.DEPOT_ID=@depot_id AND B.STYLE_ID=@style_id AND B.color_id=@color_id
GROUP BY B.ID

--本次
IF OBJECT_ID(N'tempdb.dbo.#TMP4') IS NOT NULL DROP TABLE #TMP4;
SELECT B.ID AS clothing_id,SUM(A.NUMS) AS bc_nums
INTO #TMP4
FROM u_fh_quotasub A 
INNER JOIN u_fh_quota C ON A.CODE=C.ID  
INNER JOIN B_CLOTHING B(NOLOCK) ON(A.CLOTHING_ID=B.ID)
WHERE A.CODE=@code
AND A.DEPOT_ID=@depot_id AND B.STYLE_ID=@style_id AND B.color_id=@color_id
GROUP BY B.ID

--更新数据
UPDATE A SET A.XQ_NUMS=B.XQ_NUMS FROM #TMP1 A INNER JOIN #TMP2 B ON A.CLOTHING_ID=B.CLOTHING_ID;
UPDATE A SET A.YF_NUMS=B.YF_NUMS FROM #TMP1 A INNER JOIN #TMP3 B ON A.CLOTHING_ID=B.CLOTHING_ID;
UPDATE A SET A.BC_NUMS=B.BC_NUMS FROM #TMP1 A INNER JOIN #TMP4 B ON A.CLOTHING_ID=B.CLOTHING_ID;
UPDATE A SET A.QF_NUMS=ISNULL(A.XQ_NUMS,0)-ISNULL(A.YF_NUMS,0)-ISNULL(A.BC_NUMS,0) FROM #TMP1 A;

SELECT * FROM #TMP1;
");
            return db.Query(p, new { code = code, depot_id = depot_id, style_id = style_id, color_id = color_id });
        }

        /// <summary>
        /// Inserts one bill header row into u_fh_quota from the caller's object.
        /// </summary>
        public void SaveFHBill(DbBase db, object data)
        {
            db.Insert("u_fh_quota", data);
        }

        public void SaveSub(DbBase db,string sql,string code, string style_id, string style_code, string depot_id, string color_id)
        {
            db.Execute(sql, new
            {
                code = code,
                style_id = style_id,
                style_code = style_code,
                depot_id = depot_id,
                color_id = color_id
            });
        }

        /// <summary>
        /// Syncs this bill's style rows with the user's selected styles, then removes lines left
        /// without a style row.
        /// </summary>
        public void Calc(DbBase db, string powerdb, string userid, string username,string id, string depot_id)
        {
            // Only selected styles that also appear in u_fh_fhstyle are taken. Missing ones are
            // inserted with id, code and style_id only; existing rows are not touched. The NOT
            // MATCHED BY SOURCE branch needs t.code=@code: the target is the whole table, so
            // without it every other bill's style rows would be deleted too. The second statement
            // then drops lines whose style_code no longer points to a style row of this bill.
            var p = string.Format(@"

--更新已选择的款式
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
) AS s ON (s.style_id=t.style_id and s.code=t.code)
WHEN NOT MATCHED BY TARGET THEN INSERT(id,code,style_id)VALUES(dbo.func_newid(),s.code,s.style_id)
WHEN NOT MATCHED BY SOURCE AND t.code=@code THEN DELETE;

delete from u_fh_quotasub
where code=@code 
and style_code not in
(
    select aa.id
    from u_fh_quotastyle aa
    where aa.code=@code
)
"
                , powerdb, userid, username, id
                , depot_id);

            db.Execute(p, new { code = id });
        }

        /// <summary>
        /// Removes the user's selected styles from one bill's style rows; the bill's lines for
        /// those styles stay until DelSub1 or Calc removes the orphans.
        /// </summary>
        public void DelSelectStyles(DbBase db, string id, string powerdb, string userid, string username)
        {
            var p = string.Format(@"
delete from u_fh_quotastyle
where code=@id and style_id in(
    select power.id as style_id from {0}.dbo.power_sty{1} as power 
    where power.access = 1 and power.selection=1
)
", powerdb, userid, username);

            db.Execute(p, new { id = id });
        }

        #region 保存分货单

        /// <summary>
        /// Deletes this bill's lines whose style_code is not among the bill's current style rows,
        /// and returns what Execute reports for the batch.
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
"), new { code = code });
        }

        /// <summary>
        /// Updates the bill header with the given id from the caller's object.
        /// </summary>
        public void UpdateFHBill(DbBase db, object data, string id)
        {
            db.Update("u_fh_quota", data, new { id = id });
        }
        #endregion

        /// <summary>
        /// Returns one row per style of the bill: stock summed over all its SKUs at setdepot_id,
        /// demand (x_nums) and allocated (m_nums) summed across all depots, shortfall q_nums =
        /// x_nums - m_nums, and b_nums from this bill's lines. Demand 30 with 12 allocated gives
        /// q_nums 18. Missing totals become 0 through ISNULL.
        /// </summary>
        public DbArray GetFHStyle(DbBase db, string code,string setdepot_id)
        {
            // The inner query groups by style_id and takes MAX for the other fields, so duplicate
            // style rows in one bill still produce a single output row.
            var p = string.Format(@"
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
    --本次分货
    select cc.style_id,sum(aa.nums) as nums
    from u_fh_quotasub aa left join u_fh_quota bb on aa.code=bb.id
    left join b_clothing cc on aa.clothing_id=cc.id
    where aa.code=@code
    GROUP BY cc.style_id
) d on a.style_id=d.style_id
");
            return db.Query(p, new { code = code,setdepot_id= setdepot_id });
        }

        /// <summary>
        /// 设置当前的参与分货的款式
        /// </summary>
        /// <param name="db"></param>
        /// <param name="powerdb"></param>
        /// <param name="userid"></param>
        /// <param name="username"></param>
        public void SetFHStyle(DbBase db, string powerdb, string userid, string username)
        {
            var p = string.Format(@"MERGE INTO u_fh_fhstyle AS t
USING
(
select power.id as style_id from {0}.dbo.power_sty{1} as power 
where power.access = 1 and power.selection=1
) AS s ON s.style_id=t.style_id
WHEN NOT MATCHED
THEN INSERT(id,states,style_id,cr_name,cr_date)
VALUES(dbo.func_newid(),1,s.style_id,@username,getdate());", 
powerdb, userid, username);
            db.Execute(p, new { username = username });
        }

        /// <summary>
        /// Pages through every row of u_fh_fhstyle with style details, ordered by style code; no
        /// filter is applied.
        /// </summary>
        public Cloud.Public.Entity.DbPageTable GetFHStylePager(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"SELECT 
a.id,b.styleid,b.s_name as stylename,b.st_brand,b.st_year,b.st_month,b.st_dl,b.st_xl
FROM u_fh_fhstyle a
LEFT JOIN b_style b ON a.style_id = b.id");
            sb.AppendLine(" WHERE 1=1");
            pt.Sql = sb.ToString();
            pt.PrimaryKey = "styleid asc";
            return db.PageQuery(pt, new { });
        }

        /// <summary>
        /// Checks whether the shops saved under region row id are also listed under another region
        /// (b.depot_id &lt;&gt; depot_id) that shares at least one d_type with d_types. Each
        /// conflict row names the other region, the shop and the first shared type; pairs with no
        /// shared type come back null and are dropped, so an empty result means no conflict.
        /// </summary>
        public DbArray checkShopsInOtherRegion(DbBase db,string id,string depot_id,string d_types)
        {
            var p = string.Format(@"
--判断 计算方式相同的需求店铺 不能出现在两个区域仓的需求店铺内
SELECT * FROM(
    select 
    c.depotid as regiondepotid,
    d.depotid,
    (
        select top 1 bb.str2table
        from dbo.func_str2table(@d_types) bb
        where bb.str2table in 
        (
            select cc.str2table
            from dbo.func_str2table(b.d_types) cc
        )
    ) as d_type
    from 
    (
        select aa.depot_id
        from u_fh_regiondptsub aa where aa.code=@id
    ) as power
    inner join u_fh_regiondptsub a on power.depot_id=a.depot_id
    inner join u_fh_regiondpt b on a.code=b.id
    left join b_depot c on c.id=b.depot_id
    left join b_depot d on d.id=a.depot_id
    where b.depot_id<>@depot_id
) a
where a.d_type is not null;

");
            return db.Query(p, new { id = id,depot_id= depot_id,d_types= d_types });
        }

        /// <summary>
        /// Returns true when depot_id itself is among the depots the user has selected, which the
        /// SQL's own comment treats as a region listing itself among its shops.
        /// </summary>
        public bool checkSelectedHasRegion(DbBase db,string powerdb,string userid, string depot_id)
        {
            var p = string.Format(@"
--判断 选择的区域仓的下级店铺里不能有区域仓自己
select 1
from {0}.dbo.power_dpt{1} as power 
where power.access = 1 and power.selection=1
and power.id=@depot_id;
", powerdb, userid);
            return db.ExistsSql(p, new { depot_id = depot_id });
        }

        /// <summary>
        /// Same conflict check as checkShopsInOtherRegion, but the candidate shops are the user's
        /// current depot selection instead of the shops already saved under the region.
        /// </summary>
        public DbArray checkSelectedShopsInOtherRegion(DbBase db,string powerdb,string userid,string id, string depot_id, string d_types)
        {
            var p = string.Format(@"
--判断 计算方式相同的需求店铺 不能出现在两个区域仓的需求店铺内
SELECT * FROM(
    select 
    c.depotid as regiondepotid,
    d.depotid,
    (
        select top 1 bb.str2table
        from dbo.func_str2table(@d_types) bb
        where bb.str2table in 
        (
            select cc.str2table
            from dbo.func_str2table(b.d_types) cc
        )
    ) as d_type
    from {0}.dbo.power_dpt{1} as power 
    inner join u_fh_regiondptsub a on power.id=a.depot_id
    inner join u_fh_regiondpt b on a.code=b.id
    left join b_depot c on c.id=b.depot_id
    left join b_depot d on d.id=a.depot_id
    where power.access = 1 and power.selection=1
    and b.depot_id<>@depot_id
) a
where a.d_type is not null;

", powerdb, userid);
            return db.Query(p, new { id = id, depot_id = depot_id, d_types = d_types });
        }

        public void SetRegionDptsub(DbBase db, string powerdb, string userid, string username, string id)
        {
            var p = string.Format(@"
MERGE INTO u_fh_regiondptsub AS t
USING
(
select power.id as depot_id from {0}.dbo.power_dpt{1} as power 
where power.access = 1 and power.selection=1
) AS s ON (t.code=@id and s.depot_id=t.depot_id)
WHEN NOT MATCHED
THEN INSERT(id,code,depot_id,cr_name,cr_date)
VALUES(dbo.func_newid(),@id,s.depot_id,@username,getdate());", powerdb, userid, username,id);
            db.Execute(p, new { id = id, username = username });
        }

        /// <summary>
        /// 保存区域仓信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="id"></param>
        public void SaveRegionDpt(DbBase db, object data,string id)
        {
            db.Update("u_fh_regiondpt", data, new { id = id});
        }

        /// <summary>
        /// 保存分货店铺
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="id"></param>
        public void SaveFHDpt(DbBase db, object data, string id)
        {
            db.Update("u_fh_fhdpt", data, new { id = id });
        }

        public DbArray DelRegionDpt(DbBase db,string ids)
        {
            string p = string.Format(@"
delete from u_fh_regiondpt where id in ({0});
delete from u_fh_regiondptsub where code in({0});
", IdListSql);

            return db.Query(p, new { ids = ids });
        }

        /// <summary>
        /// Deletes the distribution-depot rows listed in the delimited ids string.
        /// </summary>
        public DbArray DelFHDpt(DbBase db, string ids)
        {
            string p = string.Format(@"
delete from u_fh_fhdpt where id in ({0});
", IdListSql);

            return db.Query(p, new { ids = ids });
        }

        /// <summary>
        /// 查询分货策略的部门是否被占用
        /// </summary>
        /// <param name="db"></param>
        /// <param name="ids"></param>
        /// <returns></returns>
        public DbArray getFHBillUseDpt(DbBase db,string ids)
        {
            string p = string.Format(@"
select
a.selltype,
a.code
from u_fh_quota a
left join u_fh_quotasub b on a.id=b.code
where 
 (a.setdepot_id in ({0}) or b.depot_id in ({0}))
and a.dtype in(0,1,2); 
", IdListSql);

            return db.Query(p, new { ids = ids });
        }

        /// <summary>
        /// 查询店铺分货的调入单、调出单，是否被占用
        /// </summary>
        /// <param name="db"></param>
        /// <param name="ids"></param>
        /// <returns></returns>
        public DbArray getBillUseDpt(DbBase db,string ids)
        {
            string p = string.Format(@"
select a.code
from u_move a
where ISNULL(a.sure,0)>0
and (a.setdepot_id in ({0}) or a.depot_id in ({0}))
and a.d_type in(10,11,12); 
", IdListSql);

            return db.Query(p, new { ids = ids });
        }

        /// <summary>
        /// 否条件的 款可直接删除
        /// </summary>
        /// <param name="db"></param>
        /// <param name="powerdb"></param>
        /// <param name="userid"></param>
        public void DelFHStyle(DbBase db,string powerdb,string userid)
        {
            string p = string.Format(@"
delete from u_fh_fhstyle 
where style_id in(
select power.id  from {0}.dbo.power_sty{1} as power 
where power.access = 1 and power.selection=1
)
",powerdb, userid);

            db.Execute(p, new { });
        }

        /// <summary>
        /// ids are u_fh_quotastyle row ids; their lines are found through style_code, which holds
        /// the style row id, so both deletes take the same list.
        /// </summary>
        public DbArray DelBillFHStyle(DbBase db,string ids)
        {
            var p = string.Format(@"
delete from u_fh_quotastyle where id in ({0});
delete from u_fh_quotasub where style_code in({0});
", IdListSql);

            return db.Query(p, new { ids = ids });
        }

        /// <summary>
        /// 如果单据不是开立状态，不能修改分货策略
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetBillStates(DbBase db,string tablename,string id)
        {
            var p = string.Format(@"
select [states] from {0} where id=@id; 
", tablename);

            return db.Single(p,new { id = id });
        }

        /// <summary>
        /// 删除区域仓下的下级从业店铺
        /// </summary>
        /// <param name="db"></param>
        /// <param name="ids"></param>
        /// <returns></returns>
        public DbArray DelRegionDptsub(DbBase db,string ids)
        {
            var p = string.Format(@"
delete from u_fh_regiondptsub where id in ({0})", IdListSql);
            return db.Query(p, new { ids = ids });
        }

        #region 分货参数设置

        /// <summary>
        /// 清空参数表
        /// </summary>
        /// <param name="db"></param>
        public void DelArgs(DbBase db)
        {
            db.Execute(@"delete from u_fh_args", new { });
        }

        /// <summary>
        /// 添加参数表
        /// </summary>
        /// <param name="db"></param>
        public void AddArgs(DbBase db,string sql)
        {
            db.Execute(sql, new { });
        }
        #endregion

        /// <summary>
        /// 自动分货
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="depot_id"></param>
        public void AutoFHSave(DbBase db,string id,string depot_id)
        {
            // Shortfall rows are demand minus allocated and only positive values are kept. When an
            // SKU's total shortfall exceeds its p_num, each row becomes FLOOR(share * p_num):
            // shortfalls 6 and 4 with p_num 5 give 3 and 2; with p_num 4 they give 2 and 1,
            // leaving 1 unallocated. The *1.00 forces decimal division; integer division would
            // round every share down to 0. With no stock row the product is NULL and the nums>0
            // filter drops it. Existing lines are deleted before the MERGE, so each kept row is
            // inserted afresh.
            string p = string.Format(@"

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
c.depot_id,
a.id as clothing_id,
ISNULL(c.x_nums, 0) - ISNULL(d.yf_nums, 0) AS nums
FROM u_fh_quotastyle main 
INNER join b_clothing a on main.style_id=a.style_id
INNER JOIN b_size b on a.size_id=b.id
INNER JOIN (
        --需求数
        SELECT
        aa.setdepot_id as depot_id,
        aa.clothing_id,
        sum(aa.nums) as x_nums
        FROM 
        dbo.view_fh_nums_xq aa
        WHERE 1=1
        AND EXISTS (SELECT 1 FROM u_fh_quotastyle m WHERE m.code=@code AND m.style_id=aa.style_id)
        GROUP BY aa.setdepot_id,aa.clothing_id
) c on (a.id = c.clothing_id)
LEFT JOIN (
        --已分数
        SELECT
        aa.depot_id,
        aa.clothing_id,
        sum(aa.nums) as yf_nums
        FROM 
        dbo.view_fh_nums_yf aa
        WHERE 1=1
        AND EXISTS (SELECT 1 FROM u_fh_quotastyle m WHERE m.code=@code AND m.style_id=aa.style_id)
        GROUP BY aa.depot_id,aa.clothing_id
) d on (a.id = d.clothing_id and c.depot_id=d.depot_id)
where main.code = @code AND ISNULL(c.x_nums, 0) - ISNULL(d.yf_nums, 0)>0;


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

DELETE FROM u_fh_quotasub where code=@code;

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

            // @code is the bill id and @depot_id the depot whose p_num limits the allocation.
            db.Execute(p, new { code = id, depot_id = depot_id });
        }

        /// <summary>
        /// 获取贱配的归属区域仓
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="depot_id"></param>
        /// <returns></returns>
        public DbArray GetQFnums(DbBase db,string id, string depot_id)
        {
            string p = string.Format(@"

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
c.depot_id,
a.id as clothing_id,
ISNULL(c.x_nums, 0) - ISNULL(d.yf_nums, 0) AS nums
FROM u_fh_quotastyle main 
LEFT join b_clothing a on main.style_id=a.style_id
INNER JOIN b_size b on a.size_id=b.id
INNER JOIN (
        --需求数
        SELECT
        aa.setdepot_id as depot_id,
        aa.clothing_id,
        sum(aa.nums) as x_nums
        FROM 
        dbo.view_fh_nums_xq aa
        WHERE 1=1
        AND EXISTS (SELECT 1 FROM u_fh_quotastyle m WHERE m.code=@code AND m.style_id=aa.style_id)
        GROUP BY aa.setdepot_id,aa.clothing_id
) c on (a.id = c.clothing_id)
LEFT JOIN (
        --已分数
        SELECT
        aa.depot_id,
        aa.clothing_id,
        sum(aa.nums) as yf_nums
        FROM 
        dbo.view_fh_nums_yf aa
        WHERE 1=1
        AND EXISTS (SELECT 1 FROM u_fh_quotastyle m WHERE m.code=@code AND m.style_id=aa.style_id)
        GROUP BY aa.depot_id,aa.clothing_id
) d on (a.id = d.clothing_id and c.depot_id=d.depot_id)
where main.code = @code AND ISNULL(c.x_nums, 0) - ISNULL(d.yf_nums, 0)>0;

select a.*
from #tmp a left join u_fh_regiondpt b on a.depot_id=b.depot_id
where a.depot_id is not null
ORDER BY case when b.showorder is null then 1 else 0 end asc,b.showorder asc
");

            // depot_id is bound but the batch filters only by @code.
            return db.Query(p,new { code = id, depot_id = depot_id });
        }

        /// <summary>
        /// 单条删除分货单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public int FHDel(DbBase db,string id)
        {
            return db.Execute(@"
delete from u_fh_quota where id=@id;
delete from u_fh_quotastyle where code=@id;
delete from u_fh_quotasub where code=@id;
",new { id=id });
        }

        /// <summary>
        /// 修改状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="values"></param>
        /// <param name="where"></param>
        /// <returns></returns>
        public int edit(DbBase db,object values,object where)
        {
            return db.Update("u_fh_quota", values, where);
        }

        /// <summary>
        /// 校验库存是否欠配
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray checkpnum(DbBase db,string id)
        {
            string p = @"
select a.clothing_id ,max(c.styleid) AS styleid
from u_fh_quotasub a
LEFT JOIN u_fh_quota b ON a.code=b.id
left join view_b_stock v on(a.clothing_id=v.clothing_id and v.depot_id=b.setdepot_id)
LEFT JOIN b_clothing c ON a.clothing_id=c.id
where a.code=@code
group by a.clothing_id
HAVING sum(a.nums)>isnull(MAX(v.p_num),0)

";

            return db.Query(p,new { code = id});
        }

        /// <summary>
        /// 校验所有区域仓库存是否欠配
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="depot_id"></param>
        /// <returns></returns>
        public DbArray checkqfnum(DbBase db, string id,string depot_id)
        {
            string p = @"

select dpt.depotid,c.styleid,c.colorid,c.sizeid
from u_fh_quotasub a
left join 
(
    select 
    f.id AS depot_id,
    c.clothing_id,
    ISNULL(c.x_nums,0)-ISNULL(d.yf_nums,0) as nums
    from 
    b_depot f
    INNER join (
            --需求数
            SELECT
            aa.setdepot_id as depot_id,
            aa.clothing_id,
            sum(aa.nums) as x_nums
            FROM 
            dbo.view_fh_nums_xq aa
            where 1=1
            AND EXISTS (SELECT 1 FROM u_fh_quotastyle m WHERE m.code=@code AND m.style_id=aa.style_id)
            GROUP BY aa.setdepot_id,aa.clothing_id
    ) c on (f.id=c.depot_id)
    left join (
            --已分数
            select
            aa.depot_id,
            aa.clothing_id,
            sum(aa.nums) yf_nums
            from 
            dbo.view_fh_nums_yf aa
            where 1=1
            AND EXISTS (SELECT 1 FROM u_fh_quotastyle m WHERE m.code=@code AND m.style_id=aa.style_id)
            group by aa.depot_id,aa.clothing_id
    ) d on (d.clothing_id = c.clothing_id and c.depot_id=d.depot_id)
    WHERE EXISTS(SELECT 1 FROM dbo.u_fh_regiondpt aa WHERE aa.states=1 AND aa.depot_id=f.id )
)v on(a.clothing_id=v.clothing_id and v.depot_id=a.depot_id)
LEFT JOIN b_clothing c ON a.clothing_id=c.id
LEFT JOIN b_depot dpt on a.depot_id=dpt.id
where a.code=@code
group by dpt.depotid,c.styleid,c.colorid,c.sizeid
HAVING sum(a.nums)>isnull(MAX(v.nums),0)

";

            return db.Query(p, new { code = id,depot_id = depot_id });
        }

        /// <summary>
        /// 创建调入调出单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="sql"></param>
        public void createMoveBill(DbBase db,string sql)
        {
            db.Execute(sql, new { });
        }

        /// <summary>
        /// 获取分货明细的尺码段
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <param name="depot_id"></param>
        /// <returns></returns>
        public DbArray getFHMXBsizes(DbBase db,string code,string depot_id)
        {
            string p = @"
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
            return db.Query(p,new { code = code,depot_id= depot_id });
        }

        /// <summary>
        /// 获取分货明细数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <param name="depot_id"></param>
        /// <returns></returns>
        public DbArray getFHMXBdatas(DbBase db,string code,string depot_id)
        {
            // The type's showorder and a size prefix keep the four measures in separate pivot
            // columns, ordered by type then size. Demand rows cover every enabled region depot for
            // each SKU, with NULL when there is no demand. The shortfall rows are derived from
            // those demand rows minus matching allocated rows, renaming xq_ to qf_, so they must
            // be inserted after both. Allocated rows use an inner join and exist only where
            // something was allocated. Rows with a null style code are dropped in the final query.
            string p = @"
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
isnull(g.yf_nums,0)as yf_nums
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
            // depot_id is bound but the batch filters only by @code.
            return db.Query(p,new { code = code, depot_id = depot_id });
        }

        /// <summary>
        /// 查询单据是否有明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="tablename"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray GetBillSubs(DbBase db,string tablename,string id)
        {
            string p = string.Format(@"
select top 1 id from {0} where code=@id and nums>0; 
", tablename);

            return db.Query(p, new { id = id });
        }

    }
}
