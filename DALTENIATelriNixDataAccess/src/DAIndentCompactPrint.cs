/*
 * Builds SQL Server scripts that total order bills of d_type 0 for contract printing. Bills are
 * picked either as audited but not yet posted, dated by audit date, or as posted, dated by posting
 * date, within a yyyy-mm-dd range. Two methods return brand totals grouped per depot or per
 * merchant. The other four write caller-named tables with SELECT INTO, one or two tables per
 * Execute, and return nothing. Each script creates the temp tables it fills itself. The
 * builder-based ones also join a #dpt table that they never create, so AddPowerDepot is called on
 * every builder before any SQL text is appended.
 */
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace DALTENIA.TelriNix.DataAccess
{
    /// <summary>
    /// Holds no fields. Every method takes its connection wrapper and filter values as arguments,
    /// so calls do not affect each other through the instance. The four void methods create their
    /// output tables with SELECT INTO, so the names passed in must not already exist when a method
    /// runs.
    /// </summary>
    public class DAIndentCompactPrint
    {
        /// <summary>
        /// 根据页面过滤参数返回合同汇总,按客户端汇总
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbArray GetIndentCompactPrintDepot(DbBase db, CloudParamEntity p)
        {
            // Totals in two stages. The first statement sums quantity and amount per depot, brand,
            // style code and color code into #temp. The second keeps only the style-colors
            // configured in c_ata_indent_stylesub and rolls them up to one row per depot and
            // brand.
            SqlBuilderEntity s = new SqlBuilderEntity(db);
            // The appended SQL joins #dpt on its id column but never creates that table, so #dpt
            // has to exist when the batch runs. This call is made on the builder before any text
            // is added.
            s.AddPowerDepot(p);
            // SELECT INTO fails when its target already exists in the session, so a leftover #temp
            // is dropped first. For a missing table OBJECT_ID returns NULL, the comparison is not
            // true, and the drop is skipped.
            s.AppendLine("if object_id('tempdb.dbo.#temp')<>0 drop table #temp;");
            // The merchant and depot columns are wrapped in MAX only to satisfy GROUP BY; they
            // cannot vary inside a group keyed by depot id. znums adds line quantities and spsums
            // adds s_price times quantity. Two lines of 3 and 2 units at 50.00 give znums 5 and
            // spsums 250.00.
            s.AppendLine("select g.id,d.brand_id,d.styleid,e.colorid,max(h.merchantid) as merchantid,max(h.s_name) as merchant_name,max(g.depotid) as depotid,max(g.s_name) as depot_name,sum(b.nums) as znums,sum(b.s_price*b.nums) as spsums");
            // #temp holds the per style-color figures that the second statement filters and
            // regroups; it lives only in this connection's session.
            s.AppendLine("into #temp");
            // Bill headers carry the status flags and dates tested below, and the depot that
            // decides which #dpt row they match.
            s.AppendLine("from dbo.u_indent a");
            // Lines join their header through code, so a header without lines adds nothing and
            // never reaches #temp.
            s.AppendLine("inner join dbo.u_indentsub b on a.id=b.code");
            // Style and color are reached through the clothing record of each line. The grouping
            // then uses the readable style and color codes, not the record ids.
            s.AppendLine("inner join dbo.b_clothing c on c.id=b.clothing_id");
            s.AppendLine("inner join dbo.b_style d on d.id=c.style_id");
            s.AppendLine("inner join dbo.b_color e on e.id=c.color_id");
            // The depot of the bill header decides the depot grouping and, through parentid, the
            // merchant.
            s.AppendLine("inner join dbo.b_depot g on g.id=a.depot_id");
            // Only depots listed in #dpt are kept; bills of any other depot drop out at this join.
            s.AppendLine("inner join #dpt t1 on t1.id=g.id");
            // The merchant is the depot's parent record, not a column of the bill. A depot whose
            // parentid matches no b_merchant row loses its bills through this inner join.
            s.AppendLine("inner join b_merchant h on g.parentid = h.id");
            // The fixed d_type condition comes first, and both status branches below add their own
            // AND clauses to it.
            s.AppendLine("where a.d_type=0");
            // filter_chk is compared as text. Exactly "0" selects audited bills not yet posted;
            // any other string, such as "1", selects posted bills. The two branches also differ in
            // which date column the range applies to.
            if(p.Get("filter_chk").Value == "0")
            {
                // Audited means chk_sure above 0 and unposted means sure equal to 0. ISNULL makes
                // a NULL flag count as 0 in both tests.
                s.AppendLine("AND isnull(chk_sure,0)>0 AND ISNULL(sure,0)=0");
                // CONVERT with style 126 into char(10) yields yyyy-mm-dd text, so BETWEEN is a
                // string comparison that includes both ends. The filter dates must arrive in that
                // same format to order correctly. Time of day is cut off, so a bill audited late
                // on the end date still counts.
                s.AppendLine("and convert(char(10),chk_date,126) between @filter_begdate and @filter_enddate");
            }
            else
            {
                // Posted bills here must also have been audited (chk_sure above 0). The analysis
                // methods further down test sure alone in their posted branch.
                s.AppendLine("AND isnull(chk_sure,0)>0 and ISNULL(sure,0)>0");
                // Posted bills are dated by sure_date, so a bill audited before the range but
                // posted inside it is counted in this branch.
                s.AppendLine("and convert(char(10),sure_date,126) between @filter_begdate and @filter_enddate");
            }
            // h.id is grouped though not selected. Each depot has exactly one parent through
            // g.parentid, so it never splits a depot group.
            s.AppendLine("group by h.id,g.id,d.brand_id,d.styleid,e.colorid");
            s.AppendLine();
            // Regrouping by depot id and brand after the style-color join leaves one row per depot
            // and brand. Quantities of style-colors missing from the configuration list stay in
            // #temp but are left out of these totals.
            s.AppendLine("SELECT a.id,a.brand_id,MAX(c.name) AS brand_name,max(a.merchantid) as merchantid,max(a.merchant_name) as merchant_name,max(depotid) as depotid,max(depot_name) as depot_name,sum(a.znums) as znums,sum(spsums) as spsums");
            // Reads the #temp table built by the first statement of the same batch, so both
            // statements must stay in one query.
            s.AppendLine("FROM #temp a");
            // All three of brand, style code and color code must match a configured row. A style
            // configured in only some colors counts just those colors.
            s.AppendLine("INNER JOIN dbo.c_ata_indent_stylesub b ON a.brand_id=b.brand_id AND a.styleid = b.styleid and a.colorid = b.colorid");
            // Brand names come from view_brand. A brand missing there removes its rows, because
            // the join is inner.
            s.AppendLine("INNER JOIN dbo.view_brand c ON c.id=b.brand_id");
            // One output row per depot and brand; the MAX columns are constant within each depot.
            s.AppendLine("GROUP BY a.id,a.brand_id");
            // Sorted by brand name only, so rows of one brand sit together but their depots follow
            // no stated order.
            s.AppendLine("ORDER BY brand_name");

            // The two dates fill @filter_begdate and @filter_enddate in the text. The status
            // choice was already made in C# while the text was built, not inside the SQL.
            return s.Query(new
            {
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                IsLoad = p.Get("filter_chk").Value
            });
        }

        /// <summary>
        /// 根据页面过滤参数返回合同汇总,按品牌汇总
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbArray GetIndentCompactPrintMerchant(DbBase db, CloudParamEntity p)
        {
            // Same two-stage query as GetIndentCompactPrintDepot, but keyed by merchant (the
            // depot's parent) instead of by depot. The bills of all listed depots under one
            // merchant are therefore added together per brand.
            SqlBuilderEntity s = new SqlBuilderEntity(db);
            // The appended SQL joins #dpt on id without creating it, so this call must come first,
            // as in the depot version.
            s.AddPowerDepot(p);
            // Clears a leftover #temp so the SELECT INTO below can create it again in this
            // session.
            s.AppendLine("if object_id('tempdb.dbo.#temp')<>0 drop table #temp;");
            // With no depot columns, the key is h.id. Two depots of one merchant ordering the same
            // style-color merge into one #temp row, so 4 and 6 units give znums 10.
            s.AppendLine("select h.id,d.brand_id,d.styleid,e.colorid,max(h.merchantid) as merchantid,max(h.s_name) as merchant_name,sum(b.nums) as znums,sum(b.s_price*b.nums) as spsums");
            s.AppendLine("into #temp");
            s.AppendLine("from dbo.u_indent a");
            s.AppendLine("inner join dbo.u_indentsub b on a.id=b.code");
            s.AppendLine("inner join dbo.b_clothing c on c.id=b.clothing_id");
            s.AppendLine("inner join dbo.b_style d on d.id=c.style_id");
            s.AppendLine("inner join dbo.b_color e on e.id=c.color_id");
            s.AppendLine("inner join dbo.b_depot g on g.id=a.depot_id");
            // #dpt still filters at depot level, so a merchant's total covers only the depots
            // listed there, not every depot whose parent it is.
            s.AppendLine("inner join #dpt t1 on t1.id=g.id");
            // The parent link is what assigns each depot's bills to a merchant row; a depot
            // without a matching merchant drops out.
            s.AppendLine("inner join b_merchant h on g.parentid = h.id");
            s.AppendLine("where a.d_type=0");
            // Same status switch as the depot version: exactly "0" means audited but unposted, and
            // anything else means posted.
            if (p.Get("filter_chk").Value == "0")
            {
                // The audited-but-unposted condition, dated by chk_date in yyyy-mm-dd text as in
                // the depot version.
                s.AppendLine("AND isnull(chk_sure,0)>0 AND ISNULL(sure,0)=0");
                s.AppendLine("and convert(char(10),chk_date,126) between @filter_begdate and @filter_enddate");
            }
            else
            {
                // The posted branch also requires chk_sure above 0 and uses sure_date for the
                // inclusive range.
                s.AppendLine("AND isnull(chk_sure,0)>0 and ISNULL(sure,0)>0");
                s.AppendLine("and convert(char(10),sure_date,126) between @filter_begdate and @filter_enddate");
            }
            // Grouping on h.id instead of g.id is what turns the depot report into a merchant
            // report. The SELECT lists above and below must keep to the same key.
            s.AppendLine("group by h.id,d.brand_id,d.styleid,e.colorid");
            s.AppendLine();
            // a.id here is the merchant id carried over from #temp. Regrouping by it and brand
            // yields one row per merchant and brand after the configuration filter.
            s.AppendLine("SELECT a.id,a.brand_id,MAX(c.name) AS brand_name,max(a.merchantid) as merchantid,max(a.merchant_name) as merchant_name,sum(a.znums) as znums,sum(spsums) as spsums");
            s.AppendLine("FROM #temp a");
            s.AppendLine("INNER JOIN dbo.c_ata_indent_stylesub b ON a.brand_id=b.brand_id AND a.styleid = b.styleid and a.colorid = b.colorid");
            s.AppendLine("INNER JOIN dbo.view_brand c ON c.id=b.brand_id");
            s.AppendLine("GROUP BY a.id,a.brand_id");
            // Same ordering as the depot version: by brand name, with no order among merchants of
            // one brand.
            s.AppendLine("ORDER BY brand_name");

            // Binds the date range used by both status branches. filter_chk only shaped the text
            // in C# and is not tested by the SQL.
            return s.Query(new
            {
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                IsLoad = p.Get("filter_chk").Value
            });
        }

        /// <summary>
        /// 合同打印工具之汇总表(一)，按订货机构汇总(前有条件筛选)
        /// </summary>
        /// <param name="db"></param>
        public void GetIndentCompactPrintByDepot(DbBase db, string main_table, string sub_table, DbObject obj)
        {
            // The first script writes the report header table. It builds its own #dpt from
            // @filter_depot_id alone, so the report covers exactly that depot, and #data gets at
            // most one row. Header texts depend on the depot's st_finan_code: '1' takes the
            // brand's contract flagged ischeck=1, empty or NULL takes the ischeck=0 contract, and
            // any other code leaves the header columns NULL. The ON 1=1 join pairs the depot row
            // with every matching contract row, and when several match, SQL Server applies only
            // one of them.
            string sql = @"
DECLARE @sql varchar(8000)
IF object_id('tempdb..#bill')<>0 drop table #bill
IF object_id('tempdb..#dpt')<>0 drop table #dpt
CREATE TABLE #bill(billid char(22))
CREATE TABLE #dpt(depot_id bigint)
INSERT #dpt(depot_id) SELECT(@filter_depot_id)

IF ISNULL(@chk,0)=0 
BEGIN
	--已审核未登账
	INSERT INTO #bill
	SELECT a.id
	FROM u_indent AS a
	INNER JOIN #dpt AS b ON a.depot_id=b.depot_id
	WHERE ISNULL(chk_sure,0)>0 	
		AND ISNULL(sure,0)=0		
		AND CONVERT(char(10),chk_date,126) BETWEEN @filter_begdate AND @filter_enddate
		AND a.d_type=0
end
else
BEGIN
	--已登账
	INSERT INTO #bill
	SELECT a.id 
	FROM u_indent AS a
	INNER JOIN #dpt AS b ON a.depot_id=b.depot_id
	WHERE ISNULL(chk_sure,0)>0 	
		AND ISNULL(sure,0)>0		
		AND CONVERT(char(10),sure_date,126) BETWEEN @filter_begdate AND @filter_enddate
		AND a.d_type=0
END

IF OBJECT_ID('tempdb..#data')<>0 DROP TABLE #data
CREATE TABLE #data(depot_id BIGINT,company VARCHAR(200),htname VARCHAR(200),headera text,headerb text,headerc text)
INSERT INTO #data(depot_id) 
SELECT depot_id 
FROM u_indent AS a
INNER JOIN #bill AS b ON a.id=b.billid
GROUP by depot_id

UPDATE a SET a.htname=b.htname,a.headera=b.headera,a.headerb=b.headerb,a.headerc=b.headerc,a.company=b.Comment
FROM #data a
INNER JOIN (
	SELECT a.compact_name AS htname,a.compact_head AS comment,b.compact_a AS headera,b.compact_b AS headerb,b.compact_c AS headerc
	FROM dbo.c_ata_indent_compact a
	INNER join c_ata_indent_compactsub b ON a.id=b.compact_id
	WHERE a.ischeck=1 AND a.brand_id=@filter_brand_id
) AS b ON 1=1
INNER JOIN b_depot c ON a.depot_id=c.id
INNER JOIN b_merchant d ON c.merchant_id=d.id
WHERE 1=1 AND ISNULL(c.st_finan_code,'')='1'

UPDATE a SET a.htname=b.htname,a.headera=b.headera,a.headerb=b.headerb,a.headerc=b.headerc,a.company=b.Comment
FROM #data a
INNER JOIN (
	SELECT a.compact_name AS htname,a.compact_head AS comment,b.compact_a AS headera,b.compact_b AS headerb,b.compact_c AS headerc
	FROM dbo.c_ata_indent_compact a
	INNER join c_ata_indent_compactsub b ON a.id=b.compact_id
	WHERE a.ischeck=0 AND a.brand_id=@filter_brand_id
) AS b ON 1=1
INNER JOIN b_depot c ON a.depot_id=c.id
INNER JOIN b_merchant d ON c.merchant_id=d.id
WHERE 1=1 AND ISNULL(c.st_finan_code,'')=''

SELECT b.depotid+b.s_name AS groupname,a.*,b.depotid,b.s_name,c.merchantid,c.f_name 
INTO {0}
FROM #data a
INNER JOIN b_depot b ON a.depot_id=b.id
INNER JOIN b_merchant c ON b.merchant_id=c.id
ORDER BY b.depotid
";
            // string.Format puts main_table in place of {0}. Any literal brace added to this
            // script must be doubled, or Format throws. @chk equal to 0, or NULL through ISNULL,
            // selects audited but unposted bills; any other value selects posted ones. groupname
            // in the output joins the depot code and short name without a separator.
            db.Execute(string.Format(sql, main_table), new
            {
                filter_brand_id = obj.GetString("filter_brand_id"),
                filter_depot_id = obj.GetString("filter_depot_id"),
                filter_begdate = obj.GetString("filter_begdate"),
                filter_enddate = obj.GetString("filter_enddate"),
                chk = obj.GetInt32("filter_chk")
            });

            // The second script builds the body rows and recreates #bill and #dpt itself, so it
            // does not rely on anything left by the first Execute. #dhsty is seeded by pairing
            // every selected bill with every c_ata_indent_stylesub row (ON 1=1) whose style
            // belongs to the brand. Each configured style-color therefore appears for the depot
            // even if it was never ordered, and xuhao, ATA_N, hq, stcloth and s_price take MAX
            // over repeated rows. Up to nine active sizes, numbered by IDENTITY in showorder,
            // become the headers s_1 to s_9 on every row.
            sql = @"
DECLARE @sql varchar(8000)
IF object_id('tempdb..#bill')<>0 drop table #bill
IF object_id('tempdb..#dpt')<>0 drop table #dpt
CREATE TABLE #bill(billid char(22))
CREATE TABLE #dpt(depot_id bigint)
INSERT #dpt(depot_id) SELECT(@filter_depot_id)

if ISNULL(@chk,0)=0 
begin
	insert into #bill
	SELECT a.id  
	from u_indent a
	inner join #dpt b on a.depot_id=b.depot_id
	where isnull(chk_sure,0)>0 	
		and ISNULL(sure,0)=0			
		and convert(char(10),chk_date,126) between @filter_begdate and @filter_enddate
		and a.d_type=0
end
else
begin
insert into #bill
	SELECT a.id 
	from u_indent a
	inner join #dpt b on a.depot_id=b.depot_id
	where isnull(chk_sure,0)>0 		
		and ISNULL(sure,0)>0			
		and convert(char(10),sure_date,126) between @filter_begdate and @filter_enddate
		and a.d_type=0
end

--按确认的款式与其它字段进行汇总报表计算,此报表需打印所有款式带色与码的。
--此表为公共，字段列表为 xuhao,hq,stype,ftype,styleid,ATA_N
if OBJECT_ID('tempdb..#dhsty')<>0 drop table #dhsty
create table #dhsty
(
    depot_id bigint,xuhao int,hq varchar(30),stcloth varchar(30),style_id varchar(22),color_id varchar(20),styleid varchar(22),colorid varchar(20),ATA_N varchar(30),
	s1 int,s2 int,s3 int,s4 int,s5 int,s6 int,s7 int,s8 int,s9 int,sall int,
	s_1 varchar(20),s_2 varchar(20),s_3 varchar(20),s_4 varchar(20),
	s_5 varchar(20),s_6 varchar(20),s_7 varchar(20),s_8 varchar(20),s_9 varchar(20),s_price numeric(12,2),sums numeric(18,2),comment varchar(100)
)
	
insert into #dhsty(depot_id,xuhao,style_id,color_id,styleid,colorid,ATA_N,hq,stcloth,s_price)
select depot_id,MAX(storder),style_id,color_id,styleid,colorid,MAX(ATA_N),MAX(st_pitch),MAX(st_cloth),MAX(x_price) 
from (
	select a.depot_id,b.st_column_xuhao as storder,e.id as style_id,f.id as color_id,e.styleid,f.colorid,b.st_dp_xuhao as ATA_N,b.st_pitch,b.st_cloth,b.x_price
	from u_indent a
    inner join #bill c on c.billid=a.id
	inner join c_ata_indent_stylesub b on 1=1
	inner join b_style e on e.styleid=b.styleid
	inner join b_color f on f.colorid=b.colorid
	WHERE e.brand_id=@filter_brand_id
) aaa
group by depot_id,style_id,color_id,styleid,colorid

--读取设置的尺码
if OBJECT_ID('tempdb..#size')<>0 drop table #size 
create table #size(orid int IDENTITY(1,1),s_name varchar(30))
insert into #size(s_name) 
select a.show_sizename 
from c_ata_indent_size a
inner join b_size b on a.size_id=b.id
where a.states=1 AND a.brand_id=@filter_brand_id
ORDER BY a.showorder

update a set a.s_1=b.s_name from #dhsty a,#size b where b.orid=1
update a set a.s_2=b.s_name from #dhsty a,#size b where b.orid=2
update a set a.s_3=b.s_name from #dhsty a,#size b where b.orid=3
update a set a.s_4=b.s_name from #dhsty a,#size b where b.orid=4
update a set a.s_5=b.s_name from #dhsty a,#size b where b.orid=5
update a set a.s_6=b.s_name from #dhsty a,#size b where b.orid=6
update a set a.s_7=b.s_name from #dhsty a,#size b where b.orid=7
update a set a.s_8=b.s_name from #dhsty a,#size b where b.orid=8
update a set a.s_9=b.s_name from #dhsty a,#size b where b.orid=9

IF OBJECT_ID('tempdb..#indentsub')<>0 DROP TABLE #indentsub
SELECT a.depot_id,a.style_id,a.color_id,a.sizeid,a.nums
INTO #indentsub
FROM 
(
	SELECT a.depot_id,d.brand_id,c.style_id,c.color_id,MAX(f.styleid) AS styleid,MAX(g.colorid) AS colorid,d.show_sizename AS sizeid,SUM(b.nums) as nums
	FROM u_indent a
	INNER JOIN u_indentsub b ON a.id=b.code
	INNER JOIN b_clothing c ON c.id=b.clothing_id
	INNER JOIN c_ata_indent_size d ON c.size_id=d.size_id
	INNER JOIN #bill e ON e.billid=a.id
	INNER JOIN dbo.b_style f ON f.id=c.style_id
	INNER JOIN b_color g ON g.id=c.color_id
	GROUP BY a.depot_id,d.brand_id,c.style_id,c.color_id,d.show_sizename
) AS a
LEFT JOIN 
(
	SELECT t1.brand_id,t1.styleid,t1.colorid 
	FROM dbo.c_ata_indent_stylesub AS t1
) AS b ON b.brand_id = a.brand_id AND a.styleid=b.styleid AND b.colorid = a.colorid
WHERE a.brand_id=@filter_brand_id

--整出数量，放到#dhsty中
update a set a.s1=b.nums from #dhsty a,#indentsub b where a.depot_id=b.depot_id and a.style_id=b.style_id and a.color_id=b.color_id and a.s_1=b.sizeid
update a set a.s2=b.nums from #dhsty a,#indentsub b where a.depot_id=b.depot_id and a.style_id=b.style_id and a.color_id=b.color_id and a.s_2=b.sizeid
update a set a.s3=b.nums from #dhsty a,#indentsub b where a.depot_id=b.depot_id and a.style_id=b.style_id and a.color_id=b.color_id and a.s_3=b.sizeid
update a set a.s4=b.nums from #dhsty a,#indentsub b where a.depot_id=b.depot_id and a.style_id=b.style_id and a.color_id=b.color_id and a.s_4=b.sizeid
update a set a.s5=b.nums from #dhsty a,#indentsub b where a.depot_id=b.depot_id and a.style_id=b.style_id and a.color_id=b.color_id and a.s_5=b.sizeid
update a set a.s6=b.nums from #dhsty a,#indentsub b where a.depot_id=b.depot_id and a.style_id=b.style_id and a.color_id=b.color_id and a.s_6=b.sizeid
update a set a.s7=b.nums from #dhsty a,#indentsub b where a.depot_id=b.depot_id and a.style_id=b.style_id and a.color_id=b.color_id and a.s_7=b.sizeid
update a set a.s8=b.nums from #dhsty a,#indentsub b where a.depot_id=b.depot_id and a.style_id=b.style_id and a.color_id=b.color_id and a.s_8=b.sizeid
update a set a.s9=b.nums from #dhsty a,#indentsub b where a.depot_id=b.depot_id and a.style_id=b.style_id and a.color_id=b.color_id and a.s_9=b.sizeid

--更新款式备注与数量金额合计
update a set a.comment=b.comment from #dhsty a,b_style b where a.style_id=b.id
update a set a.sall=ISNULL(s1,0)+ISNULL(s2,0)+ISNULL(s3,0)+ISNULL(s4,0)+ISNULL(s5,0)+ISNULL(s6,0)+ISNULL(s7,0)+ISNULL(s8,0)+ISNULL(s9,0) from #dhsty a
update a set a.stcloth=b.st_cloth
from #dhsty a,b_style b 
where a.style_id=b.id
update a set a.sums=a.sall*ISNULL(a.s_price,0) from #dhsty a;

IF ISNULL(@chk,0)=0 
BEGIN
    SELECT a.*
    INTO {0}
    FROM #dhsty a
    ORDER BY xuhao
END
ELSE
BEGIN
    SELECT a.*
    INTO {0}
    FROM #dhsty a
    WHERE a.sall!=0
    ORDER BY xuhao
END

create clustered index idx_system_xuhao on {0}(xuhao)";
            // Quantities land in s1 to s9 by matching each line's show_sizename to a header. With
            // sizes S, M and L, only s_1 to s_3 are set and s4 to s9 stay NULL; a tenth size has
            // no column. sall adds the nine with NULL as 0, and sums is sall times s_price, so 3
            // and 5 units at 99.00 give 8 and 792.00. @chk 0 writes every seeded row to sub_table,
            // including those with sall 0; other values keep only rows whose sall is not 0. ORDER
            // BY does not fix the stored order, so the clustered index on xuhao is what organizes
            // the table.
            db.Execute(string.Format(sql, sub_table), new
            {
                filter_brand_id = obj.GetString("filter_brand_id"),
                filter_depot_id = obj.GetString("filter_depot_id"),
                filter_begdate = obj.GetString("filter_begdate"),
                filter_enddate = obj.GetString("filter_enddate"),
                chk = obj.GetInt32("filter_chk"),
            });
        }

        /// <summary>
        /// 合同打印工具之汇总表(一)，按客户简称汇总
        /// </summary>
        /// <param name="db"></param>
        public void GetIndentCompactPrintByMerchant(DbBase db, string main_table, string sub_table, CloudParamEntity p, DbObject obj)
        {
            // Two scripts follow, one into main_table and one into sub_table. Bills are those of
            // depots listed in #dpt whose parentid equals @filter_merchant_id.
            SqlBuilderEntity s = new SqlBuilderEntity(db);
            // Both scripts join #dpt on id without creating it, so each builder needs this call
            // before its text is appended.
            s.AddPowerDepot(p);
            // #data gets one row per parent of the bill depots. Because bills are already limited
            // to depots under @filter_merchant_id, it holds at most one row. Header texts follow
            // the merchant's st_mail flag: '1' takes the brand's ischeck=1 contract, empty or NULL
            // takes ischeck=0, and other values leave them NULL. groupname joins the trimmed
            // merchant code and short name. The LEFT JOIN keeps the row even without a merchant
            // record, with NULL names. main_table is concatenated into the text, so braces need no
            // escaping.
            s.AppendLine(@"
DECLARE @sql varchar(8000)
IF object_id('tempdb..#bill') <> 0 drop table #bill
CREATE TABLE #bill(billid char(22))

IF ISNULL(@chk, 0) = 0
BEGIN
    --已审核未登账
    INSERT INTO #bill
	SELECT a.id
    FROM u_indent AS a
    INNER JOIN #dpt AS b ON a.depot_id=b.id
	INNER JOIN dbo.b_depot c ON c.id=b.id
	WHERE c.parentid=@filter_merchant_id
        AND ISNULL(chk_sure, 0) > 0
        AND ISNULL(sure, 0) = 0
        AND CONVERT(char(10), chk_date, 126) BETWEEN @filter_begdate AND @filter_enddate
        AND a.d_type = 0
end
else
BEGIN
    --已登账
    INSERT INTO #bill
	SELECT a.id
    FROM u_indent AS a
    INNER JOIN #dpt AS b ON a.depot_id=b.id
	INNER JOIN dbo.b_depot c ON c.id=b.id
	WHERE c.parentid=@filter_merchant_id
        AND ISNULL(chk_sure, 0) > 0
        AND ISNULL(sure, 0) > 0
        AND CONVERT(char(10), sure_date, 126) BETWEEN @filter_begdate AND @filter_enddate
        AND a.d_type = 0
END

--取一级结算方
if object_id('tempdb..#data') <> 0 drop table #data
create table #data(merchant_id BIGINT,company varchar(200),htname varchar(200),headera text,headerb text,headerc text)
insert into #data(merchant_id) 
select b.parentid as merchant_id
FROM u_indent a
INNER JOIN b_depot b ON a.depot_id = b.id
INNER JOIN #bill c ON a.id=c.billid
group by b.parentid

update a set a.htname = b.htname,a.headera = b.headera,a.headerb = b.headerb,a.headerc = b.headerc,a.company = b.Comment
from #data a
INNER JOIN (
    SELECT a.compact_name AS htname,a.compact_head AS comment,b.compact_a AS headera,b.compact_b AS headerb,b.compact_c AS headerc
    FROM dbo.c_ata_indent_compact a
    INNER join c_ata_indent_compactsub b ON a.id = b.compact_id
    WHERE a.ischeck = 1 AND a.brand_id=@filter_brand_id
) AS b ON 1 = 1
INNER JOIN b_merchant c ON a.merchant_id = c.id
WHERE ISNULL(c.st_mail,'')='1'

update a set a.htname = b.htname,a.headera = b.headera,a.headerb = b.headerb,a.headerc = b.headerc,a.company = b.Comment
from #data a
INNER JOIN (
    SELECT a.compact_name AS htname,a.compact_head AS comment,b.compact_a AS headera,b.compact_b AS headerb,b.compact_c AS headerc
    FROM dbo.c_ata_indent_compact a
    INNER join c_ata_indent_compactsub b ON a.id = b.compact_id
    WHERE a.ischeck = 0 AND a.brand_id=@filter_brand_id
) AS b ON 1 = 1
INNER JOIN b_merchant c ON a.merchant_id = c.id
WHERE ISNULL(c.st_mail,'')=''

SELECT a.*,LTRIM(rtrim(b.merchantid)) + LTRIM(rtrim(b.s_name)) AS groupname,b.f_name AS fullname
INTO " + main_table + @"
FROM #data a
LEFT JOIN b_merchant b on a.merchant_id = b.id");

            // The script refers to @filter_brand_id, @filter_merchant_id, the two dates and @chk.
            // @chk 0, or NULL through ISNULL, selects audited but unposted bills, and other values
            // select posted ones.
            s.Execute(new
            {
                UserID = p.UserId,
                filter_brand_id = obj.GetString("filter_brand_id"),
                filter_merchant_id = obj.GetString("filter_merchant_id"),
                filter_begdate = obj.GetString("filter_begdate"),
                filter_enddate = obj.GetString("filter_enddate"),
                chk = obj.GetInt32("filter_chk")
            });

            // A fresh builder is created because the previous one already holds the complete
            // header script. Appending to it would run the header statements a second time.
            s = new SqlBuilderEntity(db);
            // The body script joins #dpt as well, so the new builder needs its own call.
            s.AddPowerDepot(p);
            // Same body computation as GetIndentCompactPrintByDepot, keyed by merchant_id. Here
            // #bill.billid is BIGINT, and both #dhsty and #indentsub take merchant_id from the
            // bill header's merchant_id column, not from the depot parent used to pick the bills.
            // #indentsub joins the configuration list with INNER JOIN, so only quantities of
            // configured style-colors of the brand reach s1 to s9. Size headers, sall, sums and
            // the stcloth and comment refresh from b_style follow the same order as the depot
            // version.
            s.AppendLine(@"
DECLARE @sql VARCHAR(8000),@stype VARCHAR(30),@ftype VARCHAR(30),@hq VARCHAR(30)
if OBJECT_ID('tempdb..#bill')<>0 DROP TABLE #bill
create table #bill(billid BIGINT)

IF ISNULL(@chk,0)=0 
BEGIN
	INSERT INTO #bill
	SELECT a.id	
    FROM u_indent a
	INNER JOIN #dpt b ON a.depot_id=b.id
	INNER JOIN dbo.b_depot c ON c.id=b.id
	WHERE c.parentid=@filter_merchant_id
	    AND ISNULL(chk_sure,0)>0
		AND ISNULL(sure,0)=0			
		AND CONVERT(VARCHAR(10),chk_date,126) BETWEEN @filter_begdate AND @filter_enddate
		AND a.d_type=0
END
ELSE
BEGIN
	INSERT INTO #bill
	SELECT a.id
	FROM u_indent a
	INNER JOIN #dpt b ON a.depot_id=b.id
	INNER JOIN dbo.b_depot c ON c.id=b.id
	WHERE c.parentid=@filter_merchant_id
	    AND ISNULL(chk_sure,0)>0 	
		AND ISNULL(sure,0)>0			
		AND CONVERT(VARCHAR(10),sure_date,126) BETWEEN @filter_begdate AND @filter_enddate
		AND a.d_type=0
END

--按确认的款式与其它字段进行汇总报表计算,此报表需打印所有款式带色与码的。
--此表为公共，字段列表为 xuhao,hq,stype,ftype,styleid,ATA_N
if OBJECT_ID('tempdb..#dhsty')<>0 drop table #dhsty
create table #dhsty
(
    merchant_id bigint,xuhao int,hq varchar(30),stcloth varchar(30),style_id varchar(22),color_id varchar(20),styleid varchar(22),colorid varchar(20),ATA_N varchar(30),
	s1 int,s2 int,s3 int,s4 int,s5 int,s6 int,s7 int,s8 int,s9 int,sall int,
	s_1 varchar(20),s_2 varchar(20),s_3 varchar(20),s_4 varchar(20),
	s_5 varchar(20),s_6 varchar(20),s_7 varchar(20),s_8 varchar(20),s_9 varchar(20),s_price numeric(12,2),sums numeric(18,2),comment varchar(100)
)
	
INSERT INTO #dhsty(merchant_id,xuhao,style_id,color_id,styleid,colorid,ATA_N,hq,stcloth,s_price)
select merchant_id,MAX(storder),style_id,color_id,styleid,colorid,MAX(ATA_N),MAX(st_pitch),MAX(st_cloth),MAX(x_price) 
from (
	select a.merchant_id,b.st_column_xuhao as storder,e.id as style_id,f.id as color_id,e.styleid,f.colorid,b.st_dp_xuhao as ATA_N,b.st_pitch,b.st_cloth,b.x_price
	from u_indent a
    inner join #bill c on c.billid=a.id
	inner join c_ata_indent_stylesub b on 1=1
	inner join b_style e on e.styleid=b.styleid
	inner join b_color f on f.colorid=b.colorid
	WHERE e.brand_id=@filter_brand_id
) aaa
group by merchant_id,style_id,color_id,styleid,colorid

--读取设置的尺码
if OBJECT_ID('tempdb..#size')<>0 drop table #size 
create table #size(orid int IDENTITY(1,1),s_name varchar(30))
insert into #size(s_name) 
select show_sizename 
from c_ata_indent_size a
inner join b_size b on a.size_id=b.id
where a.states=1 AND a.brand_id=@filter_brand_id
order by a.showorder

update a set a.s_1=b.s_name from #dhsty a,#size b where b.orid=1
update a set a.s_2=b.s_name from #dhsty a,#size b where b.orid=2
update a set a.s_3=b.s_name from #dhsty a,#size b where b.orid=3
update a set a.s_4=b.s_name from #dhsty a,#size b where b.orid=4
update a set a.s_5=b.s_name from #dhsty a,#size b where b.orid=5
update a set a.s_6=b.s_name from #dhsty a,#size b where b.orid=6
update a set a.s_7=b.s_name from #dhsty a,#size b where b.orid=7
update a set a.s_8=b.s_name from #dhsty a,#size b where b.orid=8
update a set a.s_9=b.s_name from #dhsty a,#size b where b.orid=9

IF OBJECT_ID('tempdb..#indentsub')<>0 DROP TABLE #indentsub
SELECT a.merchant_id,a.style_id,a.color_id,a.sizeid,a.nums
INTO #indentsub
FROM 
(
	SELECT a.merchant_id,d.brand_id,c.style_id,c.color_id,MAX(f.styleid) AS styleid,MAX(g.colorid) AS colorid,d.show_sizename AS sizeid,SUM(b.nums) as nums
	FROM u_indent a
	INNER JOIN u_indentsub b ON a.id=b.code
	INNER JOIN b_clothing c ON c.id=b.clothing_id
	INNER JOIN c_ata_indent_size d ON c.size_id=d.size_id
	INNER JOIN #bill e ON e.billid=a.id
	INNER JOIN dbo.b_style f ON f.id=c.style_id
	INNER JOIN b_color g ON g.id=c.color_id
	GROUP BY a.merchant_id,d.brand_id,c.style_id,c.color_id,d.show_sizename
) AS a
INNER JOIN 
(
	SELECT t1.brand_id,t1.styleid,t1.colorid 
	FROM dbo.c_ata_indent_stylesub AS t1
) AS b ON b.brand_id = a.brand_id AND a.styleid=b.styleid AND b.colorid = a.colorid
WHERE a.brand_id=@filter_brand_id

--整出数量，放到#dhsty中
update a set a.s1=b.nums from #dhsty a,#indentsub b where a.merchant_id=b.merchant_id and a.style_id=b.style_id and a.color_id=b.color_id and a.s_1=b.sizeid
update a set a.s2=b.nums from #dhsty a,#indentsub b where a.merchant_id=b.merchant_id and a.style_id=b.style_id and a.color_id=b.color_id and a.s_2=b.sizeid
update a set a.s3=b.nums from #dhsty a,#indentsub b where a.merchant_id=b.merchant_id and a.style_id=b.style_id and a.color_id=b.color_id and a.s_3=b.sizeid
update a set a.s4=b.nums from #dhsty a,#indentsub b where a.merchant_id=b.merchant_id and a.style_id=b.style_id and a.color_id=b.color_id and a.s_4=b.sizeid
update a set a.s5=b.nums from #dhsty a,#indentsub b where a.merchant_id=b.merchant_id and a.style_id=b.style_id and a.color_id=b.color_id and a.s_5=b.sizeid
update a set a.s6=b.nums from #dhsty a,#indentsub b where a.merchant_id=b.merchant_id and a.style_id=b.style_id and a.color_id=b.color_id and a.s_6=b.sizeid
update a set a.s7=b.nums from #dhsty a,#indentsub b where a.merchant_id=b.merchant_id and a.style_id=b.style_id and a.color_id=b.color_id and a.s_7=b.sizeid
update a set a.s8=b.nums from #dhsty a,#indentsub b where a.merchant_id=b.merchant_id and a.style_id=b.style_id and a.color_id=b.color_id and a.s_8=b.sizeid
update a set a.s9=b.nums from #dhsty a,#indentsub b where a.merchant_id=b.merchant_id and a.style_id=b.style_id and a.color_id=b.color_id and a.s_9=b.sizeid

--更新款式备注与数量金额合计
UPDATE a SET  a.comment=b.comment from #dhsty a,b_style b where a.style_id=b.id
UPDATE a SET a.sall=ISNULL(s1,0)+ISNULL(s2,0)+ISNULL(s3,0)+ISNULL(s4,0)+ISNULL(s5,0)+ISNULL(s6,0)+ISNULL(s7,0)+ISNULL(s8,0)+ISNULL(s9,0) from #dhsty a
UPDATE a SET a.stcloth=b.st_cloth
FROM #dhsty a,b_style b WHERE a.style_id=b.id
UPDATE a SET a.sums=a.sall*ISNULL(a.s_price,0) FROM #dhsty a;

IF ISNULL(@chk,0)=0 
BEGIN
    SELECT a.*
    INTO " + sub_table + @"
    FROM #dhsty a
    ORDER BY xuhao
END
ELSE
BEGIN
    SELECT a.*
    INTO " + sub_table + @"
    FROM #dhsty a
    WHERE a.sall!=0
    ORDER BY xuhao
END
create clustered index idx_system_xuhao on " + sub_table + @"(xuhao)");

            // The same filters bind again. sub_table receives one row per merchant and configured
            // style-color, clustered on xuhao. When @chk is not 0, rows whose sall is 0 are left
            // out.
            s.Execute(new
            {
                filter_brand_id = obj.GetString("filter_brand_id"),
                filter_merchant_id = obj.GetString("filter_merchant_id"),
                filter_begdate = obj.GetString("filter_begdate"),
                filter_enddate = obj.GetString("filter_enddate"),
                chk = obj.GetInt32("filter_chk"),
            });
        }

        /// <summary>
        /// 合同打印工具之三大分析价格(三)，按订货机构汇总
        /// </summary>
        /// <param name="db"></param>
        /// <param name="main_table"></param>
        /// <param name="obj"></param>
        public void GetIndentCompactAnalysisByDepot(DbBase db, string main_table, string sub_table1, string sub_table2,
            string sub_table3, CloudParamEntity p, DbObject obj)
        {
            // Three scripts fill four tables. The first writes the style-category analysis to
            // main_table and the second analysis group to sub_table1. The second script writes
            // per-size quantities by style category to sub_table2. The third writes a three-row
            // delivery-period summary to sub_table3. Every script selects bills from obj's depot
            // and date filters on its own.
            StringBuilder sb = new StringBuilder();
            // First reads three column names from the c_ata_indent_param row named 'filds'. If any
            // is NULL, RETURN ends the batch before any table is created, and neither main_table
            // nor sub_table1 is made. These names are spliced into dynamic UPDATEs as b_style
            // columns, and each style's value in that column is matched against a looksub label to
            // find its category, analysis group or delivery period. @chk 0 takes audited unposted
            // bills by audit date. @chk 1 takes bills with sure above 0 by posting date, without
            // testing chk_sure. Any other value leaves #bill empty.
            sb.AppendLine(@"
DECLARE @sql varchar(8000),@stype varchar(30),@ftype varchar(30),@hq varchar(30)

--读取款式资料中的对应字段，如货期，类型，分析
set @stype=(SELECT st_type FROM dbo.c_ata_indent_param where name='filds')
if @stype is null
begin
	return
end
set @ftype=(SELECT st_analysis FROM dbo.c_ata_indent_param where name='filds')
if @ftype is null
begin
	return
end
set @hq=(SELECT st_date FROM dbo.c_ata_indent_param where name='filds')
if @hq is null
begin
	return
END;

IF object_id('tempdb..#bill')<>0 drop table #bill
IF object_id('tempdb..#dpt')<>0 drop table #dpt
CREATE TABLE #bill(billid char(22))
CREATE TABLE #dpt(id bigint)
INSERT #dpt(id) SELECT(@filter_depot_id)

IF @chk=0 --计算包含审核的单据
BEGIN
	INSERT #bill
	SELECT a.id 
	FROM u_indent a
	INNER JOIN #dpt b ON a.depot_id=b.id
	WHERE ISNULL(chk_sure,0)>0 AND ISNULL(sure,0)=0
		AND CONVERT(VARCHAR(10),chk_date,126) between @filter_begdate and @filter_enddate
		AND a.d_type=0
end
if @chk=1 --计算登帐的单据
begin
	INSERT #bill
	SELECT a.id 
	FROM u_indent a
	INNER JOIN #dpt b ON a.depot_id=b.id
	WHERE ISNULL(sure,0)>0
		and CONVERT(VARCHAR(10),sure_date,126) BETWEEN @filter_begdate AND @filter_enddate
        and a.d_type=0
END

--整出订货数据，注，此报表显示所有订货会款式按选定的类别进行汇总
IF OBJECT_ID('tempdb..#stype')<>0 DROP TABLE #stype
SELECT b.name AS stlabel,a.group_name AS stvalue,a.showorder AS storder
INTO #stype
FROM dbo.c_ata_indent_type a
INNER JOIN dbo.b_looksub b ON a.styletype_id=b.id
WHERE a.states=1

IF OBJECT_ID('tempdb..#ftype')<>0 DROP TABLE #ftype
SELECT b.name AS stlabel,a.group_name AS stvalue,a.showorder AS storder
INTO #ftype
FROM dbo.c_ata_indent_analysis a
INNER JOIN dbo.b_looksub b ON a.analysis_id=b.id
WHERE a.states=1

if OBJECT_ID('tempdb..#hq')<>0 drop table #hq
SELECT b.name AS stlabel,a.analysis_name AS stvalue,a.showorder AS storder
INTO #hq
FROM dbo.c_ata_indent_date a
INNER JOIN dbo.b_looksub b ON a.date_id=b.id
WHERE a.states=1

IF OBJECT_ID('tempdb..#temp_tb')<>0 DROP TABLE #temp_tb
CREATE TABLE #temp_tb  
(
	depot_id BIGINT,groupname varchar(30),stype varchar(30),
	m1 varchar(20),m1cunt int,m1nums int,m1pric numeric(18,2),
	m2 varchar(20),m2cunt int,m2nums int,m2pric numeric(18,2),
	m3 varchar(20),m3cunt int,m3nums int,m3pric numeric(18,2),
	m4 varchar(20),m4cunt int,m4nums int,m4pric numeric(18,2),
	m5 varchar(20),m5cunt int,m5nums int,m5pric numeric(18,2),
	m6 varchar(20),m6cunt int,m6nums int,m6pric numeric(18,2),
	m7 varchar(20),m7cunt int,m7nums int,m7pric numeric(18,2),
	mnums int,mcunt int,msums numeric(18,2),
	numcost numeric(7,2),cuntcost numeric(7,2),priccost numeric(7,2),
    storder int
)

IF OBJECT_ID('tempdb..#temp_formtype')<>0 DROP TABLE #temp_formtype
CREATE TABLE #temp_formtype
(
	groupname varchar(30),
	stvalue varchar(30),
    storder int
)
insert into #temp_formtype(groupname,stvalue,storder)
select groupname='1、款式类别分析',stvalue,storder from #stype
insert into #temp_formtype(groupname,stvalue,storder)
select groupname='2、上下装分析（不含饰品）',stvalue,storder from #ftype

insert into #temp_tb(depot_id,groupname,stype,storder)
select depot_id as depotid,groupname,stvalue,storder
from
(
	select b.depot_id,a.*
	from #temp_formtype a,u_indent b,#bill c
	where b.id=c.billid
) aa
group by depot_id,groupname,stvalue,storder
order by depot_id,groupname,storder

--更新货期字段
if OBJECT_ID('tempdb..#dhhq')<>0 drop table #dhhq
create table #dhhq(orid int IDENTITY(1,1),stvalue varchar(30))
insert into #dhhq(stvalue)
select stvalue from #hq group by stvalue order by MAX(storder)
update a set a.m1=b.stvalue from #temp_tb a,#dhhq b where b.orid=1
update a set a.m2=b.stvalue from #temp_tb a,#dhhq b where b.orid=2
update a set a.m3=b.stvalue from #temp_tb a,#dhhq b where b.orid=3
update a set a.m4=b.stvalue from #temp_tb a,#dhhq b where b.orid=4
update a set a.m5=b.stvalue from #temp_tb a,#dhhq b where b.orid=5
update a set a.m6=b.stvalue from #temp_tb a,#dhhq b where b.orid=6
update a set a.m7=b.stvalue from #temp_tb a,#dhhq b where b.orid=7

DECLARE @field VARCHAR(30)
IF OBJECT_ID('tempdb..#indentsub')<>0 DROP TABLE #indentsub
SELECT aa.depot_id,aa.styleid,nums = SUM(aa.nums),sums = SUM(ISNULL(aa.nums,0) * ISNULL(aa.s_price,0)),
		stycount = MAX(CASE WHEN ISNULL(aa.styleid,'')<>'' THEN 1 ELSE 0 END),
		stype = @field,ftype = @field,hq = @field
INTO #indentsub
FROM (
	SELECT a.depot_id,e.brand_id,e.styleid,f.colorid,sum(b.nums) nums,max(b.x_price) as s_price 
	FROM dbo.u_indent a
	INNER JOIN dbo.u_indentsub b ON a.id=b.code
	INNER JOIN dbo.b_clothing c ON c.id=b.clothing_id
	INNER JOIN #bill d ON a.id=d.billid
	INNER JOIN dbo.b_style e ON e.id=c.style_id
	INNER JOIN dbo.b_color f ON f.id=c.color_id
	WHERE ISNULL(b.nums,0)<>0
	GROUP BY a.depot_id,e.brand_id,e.styleid,f.colorid
) aa 
INNER JOIN (
	SELECT t1.brand_id,t1.styleid,t1.colorid,MAX(t1.st_column_xuhao) AS storder
	FROM dbo.c_ata_indent_stylesub t1
	GROUP BY t1.brand_id,t1.styleid,t1.colorid
) AS bb ON bb.brand_id = aa.brand_id AND bb.styleid = aa.styleid AND bb.colorid = aa.colorid
WHERE aa.brand_id=@filter_brand_id
GROUP BY aa.depot_id,aa.styleid
ORDER BY aa.depot_id,MAX(bb.storder)

--更新订货数据款式中的类别、分析字段、货期 
set @sql='
	update a set a.stype=c.stvalue 
	from #indentsub a,b_style b,#stype c
	where a.styleid=b.styleid and isnull(b.'+@stype+','''')=c.stlabel
	'
exec(@sql)
set @sql='
	update a set a.ftype=c.stvalue 
	from #indentsub a,b_style b,#ftype c
	where a.styleid=b.styleid and isnull(b.'+@ftype+','''')=c.stlabel
	'
exec(@sql)
set @sql='
	update a set a.hq=c.stvalue 
	from #indentsub a,b_style b,#hq c
	where a.styleid=b.styleid and isnull(b.'+@hq+','''')=c.stlabel
	'
exec(@sql)

--更新主表，按货期汇总分析
if OBJECT_ID('tempdb..#dhstype')<>0 drop table #dhstype
select depot_id,stype,hq,nums=sum(nums),sums=sum(sums),stycunt=sum(stycount)
into #dhstype
from #indentsub 
group by depot_id,stype,hq

update a set a.m1cunt=b.stycunt,a.m1nums=b.nums,a.m1pric=b.sums from #temp_tb a,#dhstype b 
where a.depot_id=b.depot_id and a.groupname='1、款式类别分析'  and a.stype=b.stype and a.m1=b.hq

update a set a.m2cunt=b.stycunt,a.m2nums=b.nums,a.m2pric=b.sums from #temp_tb a,#dhstype b 
where a.depot_id=b.depot_id and a.groupname='1、款式类别分析'  and a.stype=b.stype and a.m2=b.hq

update a set a.m3cunt=b.stycunt,a.m3nums=b.nums,a.m3pric=b.sums from #temp_tb a,#dhstype b 
where a.depot_id=b.depot_id and a.groupname='1、款式类别分析'  and a.stype=b.stype and a.m3=b.hq

update a set a.m4cunt=b.stycunt,a.m4nums=b.nums,a.m4pric=b.sums from #temp_tb a,#dhstype b 
where a.depot_id=b.depot_id and a.groupname='1、款式类别分析'  and a.stype=b.stype and a.m4=b.hq

update a set a.m5cunt=b.stycunt,a.m5nums=b.nums,a.m5pric=b.sums from #temp_tb a,#dhstype b 
where a.depot_id=b.depot_id and a.groupname='1、款式类别分析'  and a.stype=b.stype and a.m5=b.hq

update a set a.m6cunt=b.stycunt,a.m6nums=b.nums,a.m6pric=b.sums from #temp_tb a,#dhstype b 
where a.depot_id=b.depot_id and a.groupname='1、款式类别分析'  and a.stype=b.stype and a.m6=b.hq

update a set a.m7cunt=b.stycunt,a.m7nums=b.nums,a.m7pric=b.sums from #temp_tb a,#dhstype b 
where a.depot_id=b.depot_id and a.groupname='1、款式类别分析'  and a.stype=b.stype and a.m7=b.hq

if OBJECT_ID('tempdb..#dhftype')<>0 drop table #dhftype
select depot_id,ftype,hq,nums=sum(nums),sums=sum(sums),stycunt=sum(stycount)
into #dhftype
from #indentsub 
group by depot_id,ftype,hq

update a set a.m1cunt=b.stycunt,a.m1nums=b.nums,a.m1pric=b.sums from #temp_tb a,#dhftype b 
where a.depot_id=b.depot_id and a.groupname='2、上下装分析（不含饰品）'  and a.stype=b.ftype and a.m1=b.hq

update a set a.m2cunt=b.stycunt,a.m2nums=b.nums,a.m2pric=b.sums from #temp_tb a,#dhftype b 
where a.depot_id=b.depot_id and a.groupname='2、上下装分析（不含饰品）'  and a.stype=b.ftype and a.m2=b.hq

update a set a.m3cunt=b.stycunt,a.m3nums=b.nums,a.m3pric=b.sums from #temp_tb a,#dhftype b 
where a.depot_id=b.depot_id and a.groupname='2、上下装分析（不含饰品）'  and a.stype=b.ftype and a.m3=b.hq

update a set a.m4cunt=b.stycunt,a.m4nums=b.nums,a.m4pric=b.sums from #temp_tb a,#dhftype b 
where a.depot_id=b.depot_id and a.groupname='2、上下装分析（不含饰品）'  and a.stype=b.ftype and a.m4=b.hq

update a set a.m5cunt=b.stycunt,a.m5nums=b.nums,a.m5pric=b.sums from #temp_tb a,#dhftype b 
where a.depot_id=b.depot_id and a.groupname='2、上下装分析（不含饰品）'  and a.stype=b.ftype and a.m5=b.hq

update a set a.m6cunt=b.stycunt,a.m6nums=b.nums,a.m6pric=b.sums from #temp_tb a,#dhftype b 
where a.depot_id=b.depot_id and a.groupname='2、上下装分析（不含饰品）'  and a.stype=b.ftype and a.m6=b.hq

update a set a.m7cunt=b.stycunt,a.m7nums=b.nums,a.m7pric=b.sums from #temp_tb a,#dhftype b 
where a.depot_id=b.depot_id and a.groupname='2、上下装分析（不含饰品）'  and a.stype=b.ftype and a.m7=b.hq

update #temp_tb set mnums=ISNULL(m1nums,0)+ISNULL(m2nums,0)+ISNULL(m3nums,0)+ISNULL(m4nums,0)+ISNULL(m5nums,0)+ISNULL(m6nums,0)+ISNULL(m7nums,0),
	mcunt=ISNULL(m1cunt,0)+ISNULL(m2cunt,0)+ISNULL(m3cunt,0)+ISNULL(m4cunt,0)+ISNULL(m5cunt,0)+ISNULL(m6cunt,0)+ISNULL(m7cunt,0),
	msums=ISNULL(m1pric,0)+ISNULL(m2pric,0)+ISNULL(m3pric,0)+ISNULL(m4pric,0)+ISNULL(m5pric,0)+ISNULL(m6pric,0)+ISNULL(m7pric,0)
	
update a set a.numcost=(case when ISNULL(b.nums,0)=0 then 0 else convert(numeric(12,2),a.mnums)/convert(numeric(12,2),b.nums) end)*100,
	a.cuntcost=(case when ISNULL(b.cunts,0)=0 then 0 else convert(numeric(12,2),a.mcunt)/convert(numeric(12,2),b.cunts) end)*100,
	a.priccost=(case when ISNULL(b.prics,0)=0 then 0 else convert(numeric(12,2),a.msums)/convert(numeric(12,2),b.prics) end)*100
from #temp_tb a,
(
	select depot_id,groupname,nums=SUM(mnums),cunts=SUM(mcunt),prics=SUM(msums)
	from #temp_tb 
	group by depot_id,groupname
) b where a.depot_id=b.depot_id and a.groupname=b.groupname

SELECT cast(a.storder as int) as xuhao,c.f_name AS fullname,b.depotid,b.s_name,a.*,
htname =
(
    CASE WHEN ISNULL(b.st_finan_code,'')='1' THEN
		(SELECT MAX(compact_name) from dbo.c_ata_indent_compact where ISNULL(ischeck,0)=1 AND brand_id=@filter_brand_id)
	ELSE
		(SELECT MAX(compact_name) from dbo.c_ata_indent_compact where ISNULL(ischeck,0)=0 AND brand_id=@filter_brand_id)
	END
)
INTO {0}
FROM #temp_tb a
INNER JOIN b_depot b ON a.depot_id=b.id
INNER JOIN b_merchant c ON b.merchant_id=c.id
WHERE groupname='1、款式类别分析'
order by cast(a.storder as int)

SELECT cast(a.storder as int) as xuhao,c.f_name AS fullname,b.depotid,b.s_name,a.*,
htname =
(
    CASE WHEN ISNULL(b.st_finan_code,'')='1' THEN
		(SELECT MAX(compact_name) from dbo.c_ata_indent_compact where ISNULL(ischeck,0)=1 AND brand_id=@filter_brand_id)
	ELSE
		(SELECT MAX(compact_name) from dbo.c_ata_indent_compact where ISNULL(ischeck,0)=0 AND brand_id=@filter_brand_id)
	END
)
INTO {1}
FROM #temp_tb a
INNER JOIN b_depot b ON a.depot_id=b.id
INNER JOIN b_merchant c ON b.merchant_id=c.id
WHERE groupname<>'1、款式类别分析'
order by cast(a.storder as int)

create clustered index idx_system_xuhao1 on {0}(xuhao)

create clustered index idx_system_xuhao2 on {1}(xuhao)");

            // #temp_tb gets one row per depot with bills, per group label and per category value,
            // and m1 to m7 carry up to seven period names in showorder. #indentsub holds per depot
            // and style code the quantity, the amount (each color's quantity times the largest
            // x_price of that color), and stycount 1, so summing stycount counts styles. Figures
            // go into the column whose period equals the style's. numcost, cuntcost and priccost
            // give each row's percentage of its depot and group total: mnums 30 against 120 gives
            // 25.00, and a zero total gives 0. Group one goes to {0}, the rest to {1}.
            db.Execute(string.Format(sb.ToString(), main_table, sub_table1),
                new
                {
                    filter_brand_id = obj.GetString("filter_brand_id"),
                    filter_depot_id = obj.GetString("filter_depot_id"),
                    filter_begdate = obj.GetString("filter_begdate"),
                    filter_enddate = obj.GetString("filter_enddate"),
                    chk = obj.GetInt32("filter_chk")
                });

            //获取某个配置下的快速进货品种分析
            StringBuilder sb1 = new StringBuilder();
            // Bills here are selected directly by u_indent.depot_id, so no #dpt is read. #tb gets
            // one row per depot with bills and per active group_name in c_ata_indent_type, plus
            // nine size headers in showorder. Each ordered style is given a category by matching
            // b_style.st_xl to the looksub name of an active type row. This is a fixed column,
            // unlike the 'filds' column of the first script. A style matching no type keeps a NULL
            // stype and adds to no #tb row.
            sb1.AppendLine(@"
if object_id('tempdb..#bill')<>0 drop table #bill
if object_id('tempdb..#dpt')<>0 drop table #dpt
create table #bill(id BIGINT)

if @chk=0 --计算包含审核的单据
BEGIN
	insert #bill
	select a.id 
	FROM u_indent a
	where a.depot_id=@filter_depot_id
        and isnull(chk_sure,0)>0 and isnull(sure,0)=0
		and convert(char(10),chk_date,126) between @filter_begdate and @filter_enddate
		and a.d_type=0
END
if @chk=1 --计算登帐的单据
BEGIN
	insert #bill
	select id 
	FROM u_indent a
	where a.depot_id=@filter_depot_id
	    and isnull(sure,0)>0
		and convert(char(10),sure_date,126) between @filter_begdate and @filter_enddate
		and a.d_type=0
END

--创建分析的表
if OBJECT_ID('tempdb..#tb')<>0 drop table #tb
create table #tb
(
	depot_id BIGINT,stype varchar(30),s1 int,s2 int,s3 int,s4 int,s5 int,s6 int,s7 int,s8 int,s9 int,sall int,scount int,
	s_1 varchar(20),s_2 varchar(20),s_3 varchar(20),s_4 varchar(20),
	s_5 varchar(20),s_6 varchar(20),s_7 varchar(20),s_8 varchar(20),s_9 varchar(20)
)
insert into #tb(depot_id,stype)
select aa.depot_id,bb.stvalue 
from 
(
	select depot_id 
	from u_indent a
	INNER JOIN #bill b ON a.id=b.id
) aa
INNER JOIN (
	SELECT b.group_name AS stvalue,b.showorder AS storder
	FROM dbo.c_ata_indent_type b 
	where b.states=1
) bb ON 1=1
group by aa.depot_id,bb.stvalue
order by aa.depot_id,max(bb.storder)

--整理订货数据
declare @tempf varchar(30)
IF OBJECT_ID('tempdb..#indentsub')<>0 DROP TABLE #indentsub 
SELECT t1.depot_id,t1.style_id,t1.sizename,t1.nums,t1.stype
INTO #indentsub
FROM (
    SELECT a.depot_id,b1.brand_id,c.style_id,e.show_sizename AS sizename,b1.styleid,b2.colorid,sum(b.nums) as nums,@tempf as stype
    FROM u_indent a
    INNER JOIN dbo.u_indentsub b on a.id=b.code
    INNER JOIN dbo.b_clothing c on c.id=b.clothing_id
    INNER JOIN dbo.b_style b1 ON b1.id=c.style_id
    INNER JOIN dbo.b_color b2 ON b2.id=c.color_id
    INNER JOIN #bill d on a.id=d.id
    INNER JOIN dbo.c_ata_indent_size e on e.brand_id = b1.brand_id and e.size_id=c.size_id
    group by a.depot_id,b1.brand_id,c.style_id,e.show_sizename,b1.styleid,b2.colorid
) AS t1
INNER JOIN (
	SELECT a.brand_id,a.styleid AS stvalue,a.colorid,a.st_column_xuhao AS storder 
	FROM c_ata_indent_stylesub a
) AS t2 ON t1.brand_id=t2.brand_id AND t1.styleid=t2.stvalue and t1.colorid=t2.colorid
WHERE ISNULL(t1.nums,0)<>0 AND t1.brand_id=@filter_brand_id

--创建尺码列表
if object_id('tempdb..#size')<>0 drop table #size
create table #size(orid int identity(1,1),s_name varchar(20))
insert into #size(s_name) 
select show_sizename 
from c_ata_indent_size 
WHERE states=1 AND brand_id=@filter_brand_id
order by showorder
update a set a.s_1=b.s_name from #tb a,#size b where b.orid=1
update a set a.s_2=b.s_name from #tb a,#size b where b.orid=2
update a set a.s_3=b.s_name from #tb a,#size b where b.orid=3
update a set a.s_4=b.s_name from #tb a,#size b where b.orid=4
update a set a.s_5=b.s_name from #tb a,#size b where b.orid=5
update a set a.s_6=b.s_name from #tb a,#size b where b.orid=6
update a set a.s_7=b.s_name from #tb a,#size b where b.orid=7
update a set a.s_8=b.s_name from #tb a,#size b where b.orid=8
update a set a.s_9=b.s_name from #tb a,#size b where b.orid=9

--整理订货数并整理款式类别
update aa set aa.stype=bb.stvalue 
FROM #indentsub aa,
(
	SELECT c.id AS style_id,b.name,a.group_name AS stvalue
	FROM dbo.c_ata_indent_type a
	INNER JOIN dbo.b_looksub b ON a.styletype_id=b.id 
	LEFT JOIN dbo.b_style c ON c.st_xl=b.name	
	WHERE a.states=1
) bb where aa.style_id=bb.style_id

if OBJECT_ID('tempdb..#dhstype')<>0 drop table #dhstype		
select depot_id,stype,sizename,nums=SUM(nums) 
into #dhstype 
from #indentsub 
group by depot_id,stype,sizename
update a set a.s1=b.nums from #tb a,#dhstype b where a.s_1=b.sizename and a.depot_id =b.depot_id and a.stype=b.stype
update a set a.s2=b.nums from #tb a,#dhstype b where a.s_2=b.sizename and a.depot_id =b.depot_id and a.stype=b.stype
update a set a.s3=b.nums from #tb a,#dhstype b where a.s_3=b.sizename and a.depot_id =b.depot_id and a.stype=b.stype
update a set a.s4=b.nums from #tb a,#dhstype b where a.s_4=b.sizename and a.depot_id =b.depot_id and a.stype=b.stype
update a set a.s5=b.nums from #tb a,#dhstype b where a.s_5=b.sizename and a.depot_id =b.depot_id and a.stype=b.stype
update a set a.s6=b.nums from #tb a,#dhstype b where a.s_6=b.sizename and a.depot_id =b.depot_id and a.stype=b.stype
update a set a.s7=b.nums from #tb a,#dhstype b where a.s_7=b.sizename and a.depot_id =b.depot_id and a.stype=b.stype
update a set a.s8=b.nums from #tb a,#dhstype b where a.s_8=b.sizename and a.depot_id =b.depot_id and a.stype=b.stype
update a set a.s9=b.nums from #tb a,#dhstype b where a.s_9=b.sizename and a.depot_id =b.depot_id and a.stype=b.stype
update #tb set sall=ISNULL(s1,0)+ISNULL(s2,0)+ISNULL(s3,0)+ISNULL(s4,0)+ISNULL(s5,0)+ISNULL(s6,0)+ISNULL(s7,0)+ISNULL(s8,0)+ISNULL(s9,0)

--更新款数
if OBJECT_ID('tempdb..#ks')<>0 drop table #ks		
SELECT depot_id,stype,COUNT(style_id)as ks into #ks
FROM
(
	select depot_id,stype,style_id 
	FROM #indentsub 
	GROUP by depot_id,stype,style_id
) aa group by depot_id,stype
UPDATE a set a.scount=b.ks from #tb a,#ks b where a.depot_id=b.depot_id and a.stype=b.stype

SELECT cast(b.storder as int) as storder,c.depotid,c.s_name AS depot_name,a.*
INTO {0}
FROM #tb a
INNER JOIN (
	select a.group_name AS stvalue,max(a.showorder) storder from dbo.c_ata_indent_type a where a.states=1
	group by a.group_name
) b ON a.stype=b.stvalue
INNER JOIN dbo.b_depot c ON c.id=a.depot_id
ORDER by a.depot_id,cast(b.storder as int)

create clustered index idx_system_xuhao1 on {0}(storder)");

            // After quantities are placed by size name, sall adds the nine size columns with NULL
            // as 0. scount counts distinct style ids per depot and category, so a style ordered in
            // three sizes counts once. Each category takes the largest showorder of its group_name
            // as storder, which orders and clusters sub_table2, filled through {0}.
            db.Execute(string.Format(sb1.ToString(), sub_table2),
                new
                {
                    filter_brand_id = obj.GetString("filter_brand_id"),
                    filter_depot_id = obj.GetString("filter_depot_id"),
                    filter_begdate = obj.GetString("filter_begdate"),
                    filter_enddate = obj.GetString("filter_enddate"),
                    chk = obj.GetInt32("filter_chk")
                });

            #region 获取三大货期,开始标识
            // The third script builds a fixed three-row table: the gold-style, ordered-style and
            // unordered-style rows with tborder 1 to 3. It spreads them across up to seven
            // delivery periods. Period names come from c_ata_indent_date.group_name, whereas the
            // first script used analysis_name. They are numbered by IDENTITY in showorder. A loop
            // of dynamic UPDATEs copies period i into s_i of all three rows. An eighth period gets
            // no column, and missing periods leave NULL.
            StringBuilder str = new StringBuilder();
            // #sty lists every style-color whose period column matches a period label. That column
            // is named by st_date in 'filds', and the stylesub row must be of the brand with a
            // non-empty st_dp_xuhao. The column name has to be spliced into the text, so the brand
            // is bound through sp_executesql as @brand_id. #indentsub keeps only order lines of
            // selected bills for those style-colors and brings in the #sty columns, including the
            // period name stvalue.
            str.AppendLine(@"declare @sql varchar(8000)
--建立货期分析标题
IF OBJECT_ID('tempdb.dbo.#hq_003')<>0 DROP TABLE #hq_003
SELECT b.name stlabel,a.group_name AS stvalue,cast(a.showorder as int) AS storder 
INTO #hq_003
FROM dbo.c_ata_indent_date AS a
INNER JOIN dbo.b_looksub b ON a.date_id=b.id
WHERE a.states=1

IF OBJECT_ID('tempdb.dbo.#hq_0031')<>0 DROP TABLE #hq_0031
CREATE TABLE #hq_0031(hq VARCHAR(22),hqorder INT IDENTITY(1,1))
INSERT INTO #hq_0031(hq) 
SELECT stvalue 
FROM #hq_003 
GROUP BY stvalue 
ORDER BY max(storder)

--建立表格	
if object_id('tempdb.dbo.#dhstysub_003')<>0 drop table #dhstysub_003 
create table #dhstysub_003
(
	dtype varchar(30),
	s_a1 int,s_a2 int,s_a3 int,s_a4 int,s_a5 int,s_a6 int,s_a7 int,s_asall int, --款数
	s_b1 int,s_b2 int,s_b3 int,s_b4 int,s_b5 int,s_b6 int,s_b7 int,s_bsall int, --订货数
	s_c1 numeric(18,2),s_c2 numeric(18,2),s_c3 numeric(18,2),s_c4 numeric(18,2),
	s_c5 numeric(18,2),s_c6 numeric(18,2),s_c7 numeric(18,2),s_csall numeric(18,2), --订货金额
	s_1 varchar(20),s_2 varchar(20),s_3 varchar(20),s_4 varchar(20),
	s_5 varchar(20),s_6 varchar(20),s_7 varchar(20), --标题
	tborder int
)
	
--初始化表格
insert into #dhstysub_003(dtype,tborder) values('黄金款',1)
insert into #dhstysub_003(dtype,tborder) values('已订款',2)
insert into #dhstysub_003(dtype,tborder) values('未订款',3)

--设置货期标题
declare @i int,@f varchar(30)
set @i=1
while @i<=7
begin
	set @f = ltrim(rtrim(str(@i)))
	set @sql = 'update #dhstysub_003 set s_'+@f+'=(select hq from #hq_0031 where hqorder='+@f+')'
	execute(@sql)
	set @i = @i + 1
end; 

--按店铺计算订单数据
if object_id('tempdb.dbo.#bill')<>0 drop table #bill
create table #bill(id BIGINT)

if @chk=0 --计算包含审核的单据
BEGIN
	insert into #bill
	select id 
	FROM u_indent a
	where a.depot_id=@filter_depot_id
		and isnull(chk_sure,0)>0 and isnull(sure,0)=0
		and convert(char(10),chk_date,126) between @filter_begdate and @filter_enddate
		and a.d_type=0
end
if @chk=1 --计算登帐的单据
BEGIN
	insert into #bill
	select id 
	FROM u_indent a
	where a.depot_id=@filter_depot_id
		and isnull(sure,0)>0
		and convert(char(10),sure_date,126) between @filter_begdate and @filter_enddate
		and a.d_type=0
end

--初始化要查询的款式
declare @toname varchar(22) --货期字段
set @toname=(SELECT max(st_date) FROM dbo.c_ata_indent_param where name='filds')

if object_id('tempdb.dbo.#sty')<>0 drop table #sty
create table #sty(stlabel varchar(32),stvalue varchar(32),st_xb varchar(32),style_id bigint,color_id bigint)
set @sql='select b.stlabel,b.stvalue,a.st_sex as st_xb,a.id as style_id,d.id as color_id
from b_style a
inner join #hq_003 b on a.'+@toname+'=b.stlabel
inner join c_ata_indent_stylesub c on a.styleid=c.styleid
inner join b_color d on d.colorid=c.colorid
where c.brand_id=@brand_id AND ISNULL(c.st_dp_xuhao,'''')!=''''
'
declare @stysql nvarchar(4000)
set @stysql=@sql
insert into #sty execute sp_executesql @stysql,N'@brand_id nvarchar(50)',@brand_id=@filter_brand_id

--初始化订单子表单据，只计算黄金款的单据
IF OBJECT_ID('tempdb.dbo.#indentsub')<>0 DROP TABLE #indentsub
SELECT a.*
INTO #indentsub
FROM 
(
	SELECT f.brand_id,f.styleid,e.colorid,a.code,d.*,a.nums,a.nums*a.s_price as sums  
	FROM dbo.u_indentsub a
	INNER JOIN #bill b ON a.code=b.id
	INNER JOIN dbo.b_clothing c ON c.id=a.clothing_id
	INNER JOIN #sty d ON d.style_id=c.style_id and d.color_id=c.color_id
	INNER JOIN dbo.b_style f ON f.id=c.style_id
	INNER JOIN dbo.b_color e ON e.id=c.color_id
) AS a
INNER JOIN 
(
	SELECT t1.brand_id,t1.styleid,t1.colorid 
	FROM dbo.c_ata_indent_stylesub AS t1
) AS b ON b.brand_id = a.brand_id AND a.styleid=b.styleid AND b.colorid = a.colorid
WHERE a.brand_id=@filter_brand_id

--建立一维表
IF OBJECT_ID('tempdb.dbo.#hq_003st_xb')<>0 DROP TABLE #hq_003st_xb
CREATE TABLE #hq_003st_xb
(
	hqorder int,hq varchar(32),
	stycnt_1 int,stynums_1 int,stysums_1 numeric(18,2),
	stycnt_2 int,stynums_2 int,stysums_2 numeric(18,2),
	stycnt_3 int,stynums_3 int,stysums_3 numeric(18,2)
)
INSERT INTO #hq_003st_xb(hqorder,hq) 
SELECT hqorder,hq 
FROM #hq_0031

--计算总款数
update aa set aa.stycnt_1=bb.stycnt_1
from #hq_003st_xb aa,
(
	select stvalue,count(style_id) as stycnt_1 
	FROM #sty 
	GROUP by stvalue
) bb where aa.hq=bb.stvalue

--计算已订款
update aa set aa.stycnt_2=bb.stycnt_2,aa.stynums_2=bb.stynums_2,aa.stysums_2=bb.stysums_2
from #hq_003st_xb aa,
(
	SELECT stvalue,count(style_id) AS stycnt_2,sum(nums) AS stynums_2,sum(sums) AS stysums_2
	FROM
	(	
		SELECT style_id,max(stvalue) AS stvalue,sum(nums) AS nums,sum(sums) AS sums 
		FROM #indentsub 
		GROUP by style_id
    ) a 
    GROUP BY stvalue
) bb where aa.hq=bb.stvalue
	
--计算未订款式
update #hq_003st_xb set stycnt_3=isnull(stycnt_1,0)-isnull(stycnt_2,0)

--汇总数据到总表
set @i = 1
set @sql=''
while @i<=7
begin
	set @f = ltrim(rtrim(str(@i)))
	set @sql='update a set a.s_a'+@f+'=b.stycnt_1,a.s_b'+@f+'=b.stynums_1,a.s_c'+@f+'=b.stysums_1 from #dhstysub_003 a,#hq_003st_xb b where b.hqorder='+@f+' and tborder=1
					update a set a.s_a'+@f+'=b.stycnt_2,a.s_b'+@f+'=b.stynums_2,a.s_c'+@f+'=b.stysums_2 from #dhstysub_003 a,#hq_003st_xb b where b.hqorder='+@f+' and tborder=2
					update a set a.s_a'+@f+'=b.stycnt_3,a.s_b'+@f+'=b.stynums_3,a.s_c'+@f+'=b.stysums_3 from #dhstysub_003 a,#hq_003st_xb b where b.hqorder='+@f+' and tborder=3'
	execute (@sql)
	set @i = @i + 1
end;

--合计
update #dhstysub_003 set s_asall=isnull(s_a1,0)+isnull(s_a2,0)+isnull(s_a3,0)+isnull(s_a4,0)+isnull(s_a5,0)+isnull(s_a6,0)+isnull(s_a7,0)
update #dhstysub_003 set s_bsall=isnull(s_b1,0)+isnull(s_b2,0)+isnull(s_b3,0)+isnull(s_b4,0)+isnull(s_b5,0)+isnull(s_b6,0)+isnull(s_b7,0)
update #dhstysub_003 set s_csall=isnull(s_c1,0)+isnull(s_c2,0)+isnull(s_c3,0)+isnull(s_c4,0)+isnull(s_c5,0)+isnull(s_c6,0)+isnull(s_c7,0)

select * 
INTO {0}
from #dhstysub_003 
order by tborder

create clustered index idx_system_xuhao1 on {0}(tborder)");

            // stycnt_1 counts #sty rows per period, one per style-color. stycnt_2 counts distinct
            // styles with order lines and carries their quantities and amounts. stycnt_3 is the
            // difference, so 12 and 9 give 3. The second loop copies period i's figures into s_ai,
            // s_bi and s_ci of the matching tborder row. The sall columns add the seven periods
            // with NULL as 0. {0} is sub_table3, clustered on tborder.
            db.Execute(string.Format(str.ToString(), sub_table3),
                new
                {
                    filter_brand_id = obj.GetString("filter_brand_id"),
                    filter_depot_id = obj.GetString("filter_depot_id"),
                    filter_begdate = obj.GetString("filter_begdate"),
                    filter_enddate = obj.GetString("filter_enddate"),
                    chk = obj.GetInt32("filter_chk")
                });
            #endregion
        }

        /// <summary>
        /// 合同打印工具之三大分析价格(三)，按客户简称汇总
        /// </summary>
        /// <param name="db"></param>
        /// <param name="main_table"></param>
        /// <param name="obj"></param>
        public void GetIndentCompactAnalysisByMerchant(DbBase db, string main_table, string sub_table1, string sub_table2,
            string sub_table3, CloudParamEntity p, DbObject obj)
        {
            // Same three analyses as GetIndentCompactAnalysisByDepot. Here bills come from depots
            // listed in #dpt whose parentid is @filter_merchant_id, and tables are keyed by
            // merchant. Output names are concatenated into the text rather than formatted, so
            // literal braces need no doubling.
            SqlBuilderEntity s = new SqlBuilderEntity(db);
            // All three scripts of this method join #dpt on id without creating it, so each new
            // builder gets this call before its text.
            s.AddPowerDepot(p);
            // Bill selection differs from the depot version only in going through #dpt and the
            // depot-parent test. The 'filds' check with early RETURN, the category tables, the
            // seven period columns, the dynamic-column updates and the percentage shares work the
            // same way. Rows of #temp_tb and #indentsub are keyed by the parentid of the
            // b_merchant record named on each bill header (u_indent.merchant_id). A bill whose
            // merchant record is missing drops out of both.
            s.AppendLine(@"
DECLARE @sql varchar(8000),@stype varchar(30),@ftype varchar(30),@hq varchar(30)

--读取款式资料中的对应字段，如货期，类型，分析
set @stype=(SELECT st_type FROM dbo.c_ata_indent_param where name='filds')
if @stype is null
begin
	return
end
set @ftype=(SELECT st_analysis FROM dbo.c_ata_indent_param where name='filds')
if @ftype is null
begin
	return
end
set @hq=(SELECT st_date FROM dbo.c_ata_indent_param where name='filds')
if @hq is null
begin
	return
END;

IF object_id('tempdb..#bill')<>0 drop table #bill
CREATE TABLE #bill(billid char(22))

IF @chk=0 --计算包含审核的单据
BEGIN
	INSERT #bill
	SELECT a.id 
	FROM u_indent a
	INNER JOIN #dpt b ON a.depot_id=b.id
	INNER JOIN dbo.b_depot c ON c.id=b.id
	WHERE c.parentid=@filter_merchant_id
	    AND ISNULL(chk_sure,0)>0 AND ISNULL(sure,0)=0
		AND CONVERT(VARCHAR(10),chk_date,126) between @filter_begdate and @filter_enddate
		AND a.d_type=0
END
if @chk=1 --计算登帐的单据
BEGIN
	INSERT #bill
	SELECT a.id 
	FROM u_indent a
	INNER JOIN #dpt b ON a.depot_id=b.id
	INNER JOIN dbo.b_depot c ON c.id=b.id
	WHERE c.parentid=@filter_merchant_id
	    AND ISNULL(sure,0)>0
		AND CONVERT(VARCHAR(10),sure_date,126) BETWEEN @filter_begdate AND @filter_enddate
        AND a.d_type=0
END

--整出订货数据，注，此报表显示所有订货会款式按选定的类别进行汇总
IF OBJECT_ID('tempdb..#stype')<>0 DROP TABLE #stype
SELECT b.name AS stlabel,a.group_name AS stvalue,a.showorder AS storder
INTO #stype
FROM dbo.c_ata_indent_type a
INNER JOIN dbo.b_looksub b ON a.styletype_id=b.id
WHERE a.states=1

IF OBJECT_ID('tempdb..#ftype')<>0 DROP TABLE #ftype
SELECT b.name AS stlabel,a.group_name AS stvalue,a.showorder AS storder
INTO #ftype
FROM dbo.c_ata_indent_analysis a
INNER JOIN dbo.b_looksub b ON a.analysis_id=b.id
WHERE a.states=1

if OBJECT_ID('tempdb..#hq')<>0 drop table #hq
SELECT b.name AS stlabel,a.analysis_name AS stvalue,a.showorder AS storder
INTO #hq
FROM dbo.c_ata_indent_date a
INNER JOIN dbo.b_looksub b ON a.date_id=b.id
WHERE a.states=1

IF OBJECT_ID('tempdb..#temp_tb')<>0 DROP TABLE #temp_tb
CREATE TABLE #temp_tb  
(
	merchant_id BIGINT,groupname varchar(30),stype varchar(30),
	m1 varchar(20),m1cunt int,m1nums int,m1pric numeric(18,2),
	m2 varchar(20),m2cunt int,m2nums int,m2pric numeric(18,2),
	m3 varchar(20),m3cunt int,m3nums int,m3pric numeric(18,2),
	m4 varchar(20),m4cunt int,m4nums int,m4pric numeric(18,2),
	m5 varchar(20),m5cunt int,m5nums int,m5pric numeric(18,2),
	m6 varchar(20),m6cunt int,m6nums int,m6pric numeric(18,2),
	m7 varchar(20),m7cunt int,m7nums int,m7pric numeric(18,2),
	mnums int,mcunt int,msums numeric(18,2),
	numcost numeric(7,2),cuntcost numeric(7,2),priccost numeric(7,2),
    storder int
)

IF OBJECT_ID('tempdb..#temp_formtype')<>0 DROP TABLE #temp_formtype
CREATE TABLE #temp_formtype
(
	groupname varchar(30),
	stvalue varchar(30),
    storder int
)
insert into #temp_formtype(groupname,stvalue,storder)
select groupname='1、款式类别分析',stvalue,storder from #stype
insert into #temp_formtype(groupname,stvalue,storder)
select groupname='2、上下装分析（不含饰品）',stvalue,storder from #ftype

insert into #temp_tb(merchant_id,groupname,stype,storder)
select merchant_id,groupname,stvalue,storder
from
(
	SELECT c.parentid AS merchant_id,e.groupname,stvalue,storder
	FROM u_indent a
    inner join #bill b on a.id=b.billid
    inner join b_merchant c on c.id=a.merchant_id
    inner join #temp_formtype AS e on 1=1
	GROUP BY c.parentid,e.groupname,stvalue,storder
) aa
group by merchant_id,groupname,stvalue,storder
order by merchant_id,groupname,storder

--更新货期字段
if OBJECT_ID('tempdb..#dhhq')<>0 drop table #dhhq
create table #dhhq(orid int IDENTITY(1,1),stvalue varchar(30))
insert into #dhhq(stvalue)
select stvalue from #hq group by stvalue order by MAX(storder)
update a set a.m1=b.stvalue from #temp_tb a,#dhhq b where b.orid=1
update a set a.m2=b.stvalue from #temp_tb a,#dhhq b where b.orid=2
update a set a.m3=b.stvalue from #temp_tb a,#dhhq b where b.orid=3
update a set a.m4=b.stvalue from #temp_tb a,#dhhq b where b.orid=4
update a set a.m5=b.stvalue from #temp_tb a,#dhhq b where b.orid=5
update a set a.m6=b.stvalue from #temp_tb a,#dhhq b where b.orid=6
update a set a.m7=b.stvalue from #temp_tb a,#dhhq b where b.orid=7

--整出订货数据包含所有参与订货的款式
if object_id('tempdb..#dhdpt')<>0 drop table #dhdpt
select cc.parentid AS merchant_id,a2.stvalue as styleid,storder=max(a2.storder)
into #dhdpt
from u_indent a1
inner join u_indentsub b1 on a1.id=b1.code
inner join dbo.b_clothing b2 on b2.id=b1.clothing_id
inner join dbo.b_style b3 on b3.id=b2.style_id
inner join (
	select a.styleid as stvalue,a.st_column_xuhao as storder 
	from c_ata_indent_stylesub a
) a2 on b3.styleid=a2.stvalue
inner join #bill a3 on a3.billid=a1.id
INNER JOIN dbo.b_merchant cc ON cc.id=a1.merchant_id
where isnull(b1.nums,0)<>0
group by cc.parentid,a2.stvalue

DECLARE @field VARCHAR(30)
IF OBJECT_ID('tempdb..#indentsub')<>0 DROP TABLE #indentsub
SELECT t1.merchant_id,t1.styleid,nums = SUM(t1.nums),sums = SUM(ISNULL(t1.nums,0) * ISNULL(t1.s_price,0)),
		stycount = MAX(CASE WHEN ISNULL(t1.styleid,'')<>'' THEN 1 ELSE 0 END),
		stype = @field,ftype = @field,hq = @field
INTO #indentsub
FROM (
	SELECT cc.parentid AS merchant_id,e.brand_id,e.styleid,f.colorid,sum(b.nums) nums,max(b.x_price) as s_price 
	FROM dbo.u_indent a
	INNER JOIN dbo.u_indentsub b ON a.id=b.code
	INNER JOIN dbo.b_clothing c ON c.id=b.clothing_id
	INNER JOIN #bill d ON a.id=d.billid
	INNER JOIN dbo.b_style e ON e.id=c.style_id
	INNER JOIN dbo.b_color f ON f.id=c.color_id
    INNER JOIN dbo.b_merchant cc ON cc.id=a.merchant_id
	WHERE ISNULL(b.nums,0)<>0
	GROUP BY cc.parentid,e.brand_id,e.styleid,f.colorid
) t1 
INNER JOIN (
	SELECT t1.brand_id,t1.styleid,t1.colorid,MAX(t1.st_column_xuhao) AS storder
	FROM dbo.c_ata_indent_stylesub t1
	GROUP BY t1.brand_id,t1.styleid,t1.colorid
) AS t2 ON t2.brand_id = t1.brand_id AND t2.styleid = t1.styleid AND t2.colorid = t1.colorid
WHERE t1.brand_id=@filter_brand_id
GROUP BY t1.merchant_id,t1.styleid
ORDER BY t1.merchant_id

--更新订货数据款式中的类别、分析字段、货期 
set @sql='
	update a set a.stype=c.stvalue 
	from #indentsub a,b_style b,#stype c
	where a.styleid=b.styleid and isnull(b.'+@stype+','''')=c.stlabel
	'
exec(@sql)
set @sql='
	update a set a.ftype=c.stvalue 
	from #indentsub a,b_style b,#ftype c
	where a.styleid=b.styleid and isnull(b.'+@ftype+','''')=c.stlabel
	'
exec(@sql)
set @sql='
	update a set a.hq=c.stvalue 
	from #indentsub a,b_style b,#hq c
	where a.styleid=b.styleid and isnull(b.'+@hq+','''')=c.stlabel
	'
exec(@sql)

--更新主表，按货期汇总分析
if OBJECT_ID('tempdb..#dhstype')<>0 drop table #dhstype
select merchant_id,stype,hq,nums=sum(nums),sums=sum(sums),stycunt=sum(stycount)
into #dhstype
from #indentsub 
group by merchant_id,stype,hq

update a set a.m1cunt=b.stycunt,a.m1nums=b.nums,a.m1pric=b.sums from #temp_tb a,#dhstype b 
where a.merchant_id=b.merchant_id and a.groupname='1、款式类别分析'  and a.stype=b.stype and a.m1=b.hq

update a set a.m2cunt=b.stycunt,a.m2nums=b.nums,a.m2pric=b.sums from #temp_tb a,#dhstype b 
where a.merchant_id=b.merchant_id and a.groupname='1、款式类别分析'  and a.stype=b.stype and a.m2=b.hq

update a set a.m3cunt=b.stycunt,a.m3nums=b.nums,a.m3pric=b.sums from #temp_tb a,#dhstype b 
where a.merchant_id=b.merchant_id and a.groupname='1、款式类别分析'  and a.stype=b.stype and a.m3=b.hq

update a set a.m4cunt=b.stycunt,a.m4nums=b.nums,a.m4pric=b.sums from #temp_tb a,#dhstype b 
where a.merchant_id=b.merchant_id and a.groupname='1、款式类别分析'  and a.stype=b.stype and a.m4=b.hq

update a set a.m5cunt=b.stycunt,a.m5nums=b.nums,a.m5pric=b.sums from #temp_tb a,#dhstype b 
where a.merchant_id=b.merchant_id and a.groupname='1、款式类别分析'  and a.stype=b.stype and a.m5=b.hq

update a set a.m6cunt=b.stycunt,a.m6nums=b.nums,a.m6pric=b.sums from #temp_tb a,#dhstype b 
where a.merchant_id=b.merchant_id and a.groupname='1、款式类别分析'  and a.stype=b.stype and a.m6=b.hq

update a set a.m7cunt=b.stycunt,a.m7nums=b.nums,a.m7pric=b.sums from #temp_tb a,#dhstype b 
where a.merchant_id=b.merchant_id and a.groupname='1、款式类别分析'  and a.stype=b.stype and a.m7=b.hq

if OBJECT_ID('tempdb..#dhftype')<>0 drop table #dhftype
select merchant_id,ftype,hq,nums=sum(nums),sums=sum(sums),stycunt=sum(stycount)
into #dhftype
from #indentsub 
group by merchant_id,ftype,hq

update a set a.m1cunt=b.stycunt,a.m1nums=b.nums,a.m1pric=b.sums from #temp_tb a,#dhftype b 
where a.merchant_id=b.merchant_id and a.groupname='2、上下装分析（不含饰品）'  and a.stype=b.ftype and a.m1=b.hq

update a set a.m2cunt=b.stycunt,a.m2nums=b.nums,a.m2pric=b.sums from #temp_tb a,#dhftype b 
where a.merchant_id=b.merchant_id and a.groupname='2、上下装分析（不含饰品）'  and a.stype=b.ftype and a.m2=b.hq

update a set a.m3cunt=b.stycunt,a.m3nums=b.nums,a.m3pric=b.sums from #temp_tb a,#dhftype b 
where a.merchant_id=b.merchant_id and a.groupname='2、上下装分析（不含饰品）'  and a.stype=b.ftype and a.m3=b.hq

update a set a.m4cunt=b.stycunt,a.m4nums=b.nums,a.m4pric=b.sums from #temp_tb a,#dhftype b 
where a.merchant_id=b.merchant_id and a.groupname='2、上下装分析（不含饰品）'  and a.stype=b.ftype and a.m4=b.hq

update a set a.m5cunt=b.stycunt,a.m5nums=b.nums,a.m5pric=b.sums from #temp_tb a,#dhftype b 
where a.merchant_id=b.merchant_id and a.groupname='2、上下装分析（不含饰品）'  and a.stype=b.ftype and a.m5=b.hq

update a set a.m6cunt=b.stycunt,a.m6nums=b.nums,a.m6pric=b.sums from #temp_tb a,#dhftype b 
where a.merchant_id=b.merchant_id and a.groupname='2、上下装分析（不含饰品）'  and a.stype=b.ftype and a.m6=b.hq

update a set a.m7cunt=b.stycunt,a.m7nums=b.nums,a.m7pric=b.sums from #temp_tb a,#dhftype b 
where a.merchant_id=b.merchant_id and a.groupname='2、上下装分析（不含饰品）'  and a.stype=b.ftype and a.m7=b.hq

update #temp_tb set mnums=ISNULL(m1nums,0)+ISNULL(m2nums,0)+ISNULL(m3nums,0)+ISNULL(m4nums,0)+ISNULL(m5nums,0)+ISNULL(m6nums,0)+ISNULL(m7nums,0),
	mcunt=ISNULL(m1cunt,0)+ISNULL(m2cunt,0)+ISNULL(m3cunt,0)+ISNULL(m4cunt,0)+ISNULL(m5cunt,0)+ISNULL(m6cunt,0)+ISNULL(m7cunt,0),
	msums=ISNULL(m1pric,0)+ISNULL(m2pric,0)+ISNULL(m3pric,0)+ISNULL(m4pric,0)+ISNULL(m5pric,0)+ISNULL(m6pric,0)+ISNULL(m7pric,0)
	
update a set a.numcost=(case when ISNULL(b.nums,0)=0 then 0 else convert(numeric(12,2),a.mnums)/convert(numeric(12,2),b.nums) end)*100,
	a.cuntcost=(case when ISNULL(b.cunts,0)=0 then 0 else convert(numeric(12,2),a.mcunt)/convert(numeric(12,2),b.cunts) end)*100,
	a.priccost=(case when ISNULL(b.prics,0)=0 then 0 else convert(numeric(12,2),a.msums)/convert(numeric(12,2),b.prics) end)*100
from #temp_tb a,
(
	select merchant_id,groupname,nums=SUM(mnums),cunts=SUM(mcunt),prics=SUM(msums)
	from #temp_tb 
	group by merchant_id,groupname
) b where a.merchant_id=b.merchant_id and a.groupname=b.groupname
	
SELECT cast(a.storder as int) as xuhao,c.merchantid,c.f_name as fullname,c.s_name as shutname,a.*,
htname =
(
    CASE WHEN ISNULL(c.st_mail,'')='1' THEN
		(SELECT MAX(compact_name) from dbo.c_ata_indent_compact where ISNULL(ischeck,0)=1 AND brand_id=@filter_brand_id)
	ELSE
		(SELECT MAX(compact_name) from dbo.c_ata_indent_compact where ISNULL(ischeck,0)=0 AND brand_id=@filter_brand_id)
	END
)
INTO " + main_table + @"
FROM #temp_tb a
INNER JOIN b_merchant c on c.id=a.merchant_id
WHERE groupname='1、款式类别分析'
order by cast(a.storder as int)

SELECT cast(a.storder as int) as xuhao,c.merchantid,c.f_name as fullname,c.s_name as shutname,a.*,
htname =
(
   CASE WHEN ISNULL(c.st_mail,'')='1' THEN
		(SELECT MAX(compact_name) from dbo.c_ata_indent_compact where ISNULL(ischeck,0)=1 AND brand_id=@filter_brand_id)
	ELSE
		(SELECT MAX(compact_name) from dbo.c_ata_indent_compact where ISNULL(ischeck,0)=0 AND brand_id=@filter_brand_id)
	END
)
INTO " + sub_table1 + @"
FROM #temp_tb a
INNER JOIN b_merchant c on c.id=a.merchant_id
WHERE groupname<>'1、款式类别分析'
order by cast(a.storder as int)

create clustered index idx_system_xuhao1 on " + main_table + @"(xuhao)

create clustered index idx_system_xuhao2 on " + sub_table1 + @"(xuhao)");

            // htname is chosen by the merchant's st_mail flag instead of a depot's st_finan_code.
            // main_table and sub_table1 also carry merchant code, full name and short name. If a
            // 'filds' column name is NULL, neither table is created.
            s.Execute(new
            {
                filter_brand_id = obj.GetString("filter_brand_id"),
                filter_merchant_id = obj.GetString("filter_merchant_id"),
                filter_begdate = obj.GetString("filter_begdate"),
                filter_enddate = obj.GetString("filter_enddate"),
                chk = obj.GetInt32("filter_chk")
            });


            //获取某个配置下的快速进货品种分析
            s = new SqlBuilderEntity(db);
            // The per-size script joins #dpt too, hence the repeated call on the fresh builder.
            s.AddPowerDepot(p);
            // #tb has one row per parent of the bills' merchant records and per active style type,
            // and #indentsub groups quantities by that same parent. Categories come from
            // b_style.st_xl as in the depot version. Sizes fill s1 to s9 by show_sizename, and
            // scount counts distinct styles. The result goes to sub_table2 with merchant code,
            // short and full name, clustered on storder.
            s.AppendLine(@"
if object_id('tempdb..#bill')<>0 drop table #bill
create table #bill(id BIGINT)

if @chk=0 --计算包含审核的单据
BEGIN
	insert #bill
	select a.id 
	FROM u_indent a
	INNER JOIN #dpt b ON a.depot_id=b.id
	INNER JOIN dbo.b_depot c ON c.id=b.id
	WHERE c.parentid=@filter_merchant_id
        and isnull(chk_sure,0)>0 and isnull(sure,0)=0
		and convert(char(10),chk_date,126) between @filter_begdate and @filter_enddate
		and a.d_type=0
END
if @chk=1 --计算登帐的单据
BEGIN
	insert #bill
	select a.id 
	FROM u_indent a
	INNER JOIN #dpt b ON a.depot_id=b.id
	INNER JOIN dbo.b_depot c ON c.id=b.id
	WHERE c.parentid=@filter_merchant_id
		and isnull(sure,0)>0
		and convert(char(10),sure_date,126) between @filter_begdate and @filter_enddate
		and a.d_type=0
END

--创建分析的表
if OBJECT_ID('tempdb..#tb')<>0 drop table #tb
create table #tb
(
	merchant_id BIGINT,stype varchar(30),s1 int,s2 int,s3 int,s4 int,s5 int,s6 int,s7 int,s8 int,s9 int,sall int,scount int,
	s_1 varchar(20),s_2 varchar(20),s_3 varchar(20),s_4 varchar(20),
	s_5 varchar(20),s_6 varchar(20),s_7 varchar(20),s_8 varchar(20),s_9 varchar(20)
)
insert into #tb(merchant_id,stype)
select aa.merchant_id,bb.stvalue 
from 
(
	select c.parentid AS merchant_id
	from u_indent a
	inner join #bill b on a.id=b.id
	INNER JOIN dbo.b_merchant c ON a.merchant_id=c.id
	GROUP BY c.parentid
) aa
INNER JOIN (
	SELECT b.group_name AS stvalue,b.showorder AS storder
	FROM dbo.c_ata_indent_type b 
	where b.states=1
) bb ON 1=1
group by aa.merchant_id,bb.stvalue
order by aa.merchant_id,max(bb.storder)

--整理订货数据
declare @tempf varchar(30)
IF OBJECT_ID('tempdb..#indentsub')<>0 DROP TABLE #indentsub 
SELECT t1.* 
INTO #indentsub
FROM 
(
    SELECT f.parentid AS merchant_id,b1.brand_id,c.style_id,b1.styleid,b2.colorid,
           e.show_sizename AS sizename,SUM(b.nums) as nums,@tempf as stype 
    FROM u_indent a
    INNER JOIN dbo.u_indentsub b on a.id=b.code
    INNER JOIN dbo.b_clothing c on c.id=b.clothing_id
    INNER JOIN dbo.b_style b1 ON b1.id=c.style_id
    INNER JOIN dbo.b_color b2 ON b2.id=c.color_id
    INNER JOIN #bill d on a.id=d.id
    INNER JOIN dbo.c_ata_indent_size e on e.brand_id = b1.brand_id and e.size_id=c.size_id
    INNER JOIN dbo.b_merchant f on f.id=a.merchant_id
    group by f.parentid,b1.brand_id,c.style_id,b1.styleid,b2.colorid,e.show_sizename
) AS t1
INNER JOIN (
	SELECT a.brand_id,a.styleid AS stvalue,a.colorid,a.st_column_xuhao AS storder 
	FROM c_ata_indent_stylesub a
) AS t2 ON t1.brand_id=t2.brand_id AND t1.styleid=t2.stvalue AND t1.colorid=t2.colorid
WHERE ISNULL(t1.nums,0)<>0 AND t1.brand_id=@filter_brand_id

--创建尺码列表
if object_id('tempdb..#size')<>0 drop table #size
create table #size(orid int identity(1,1),s_name varchar(20))
insert into #size(s_name) 
select show_sizename 
from c_ata_indent_size 
WHERE states=1 AND brand_id = @filter_brand_id
order by showorder

update a set a.s_1=b.s_name from #tb a,#size b where b.orid=1
update a set a.s_2=b.s_name from #tb a,#size b where b.orid=2
update a set a.s_3=b.s_name from #tb a,#size b where b.orid=3
update a set a.s_4=b.s_name from #tb a,#size b where b.orid=4
update a set a.s_5=b.s_name from #tb a,#size b where b.orid=5
update a set a.s_6=b.s_name from #tb a,#size b where b.orid=6
update a set a.s_7=b.s_name from #tb a,#size b where b.orid=7
update a set a.s_8=b.s_name from #tb a,#size b where b.orid=8
update a set a.s_9=b.s_name from #tb a,#size b where b.orid=9

--整理订货数并整理款式类别
update aa set aa.stype=bb.stvalue 
FROM #indentsub aa,
(
	SELECT c.id AS style_id,b.name,a.group_name AS stvalue
	FROM dbo.c_ata_indent_type a
	INNER JOIN dbo.b_looksub b ON a.styletype_id=b.id 
	LEFT JOIN dbo.b_style c ON c.st_xl=b.name	
	WHERE a.states=1
) bb where aa.style_id=bb.style_id

if OBJECT_ID('tempdb..#dhstype')<>0 drop table #dhstype		
select merchant_id,stype,sizename,nums=SUM(nums) into #dhstype from #indentsub group by merchant_id,stype,sizename
update a set a.s1=b.nums from #tb a,#dhstype b where a.s_1=b.sizename and a.merchant_id =b.merchant_id and a.stype=b.stype
update a set a.s2=b.nums from #tb a,#dhstype b where a.s_2=b.sizename and a.merchant_id =b.merchant_id and a.stype=b.stype
update a set a.s3=b.nums from #tb a,#dhstype b where a.s_3=b.sizename and a.merchant_id =b.merchant_id and a.stype=b.stype
update a set a.s4=b.nums from #tb a,#dhstype b where a.s_4=b.sizename and a.merchant_id =b.merchant_id and a.stype=b.stype
update a set a.s5=b.nums from #tb a,#dhstype b where a.s_5=b.sizename and a.merchant_id =b.merchant_id and a.stype=b.stype
update a set a.s6=b.nums from #tb a,#dhstype b where a.s_6=b.sizename and a.merchant_id =b.merchant_id and a.stype=b.stype
update a set a.s7=b.nums from #tb a,#dhstype b where a.s_7=b.sizename and a.merchant_id =b.merchant_id and a.stype=b.stype
update a set a.s8=b.nums from #tb a,#dhstype b where a.s_8=b.sizename and a.merchant_id =b.merchant_id and a.stype=b.stype
update a set a.s9=b.nums from #tb a,#dhstype b where a.s_9=b.sizename and a.merchant_id =b.merchant_id and a.stype=b.stype
update #tb set sall=ISNULL(s1,0)+ISNULL(s2,0)+ISNULL(s3,0)+ISNULL(s4,0)+ISNULL(s5,0)+ISNULL(s6,0)+ISNULL(s7,0)+ISNULL(s8,0)+ISNULL(s9,0)

--更新款数
if OBJECT_ID('tempdb..#ks')<>0 drop table #ks		
SELECT merchant_id,stype,COUNT(style_id)as ks into #ks
FROM
(
	select merchant_id,stype,style_id 
	FROM #indentsub 
	GROUP by merchant_id,stype,style_id
) aa group by merchant_id,stype
UPDATE a set a.scount=b.ks from #tb a,#ks b where a.merchant_id=b.merchant_id and a.stype=b.stype

SELECT cast(b.storder as int) as storder,d.merchantid,d.s_name AS shutname,d.f_name as fullname,a.* 
INTO " + sub_table2 + @"
FROM #tb a
INNER JOIN (
	select a.group_name AS stvalue,max(a.showorder) storder from dbo.c_ata_indent_type a where a.states=1
	group by a.group_name
) b ON a.stype=b.stvalue
inner join b_merchant d on d.id=a.merchant_id
ORDER by a.merchant_id,cast(b.storder as int)

create clustered index idx_system_xuhao1 on " + sub_table2 + "(storder)");

            // @chk 0 takes audited unposted bills by audit date and 1 takes posted bills by
            // posting date. Other values leave #bill empty, so sub_table2 is created with no rows.
            s.Execute(new
            {
                filter_brand_id = obj.GetString("filter_brand_id"),
                filter_merchant_id = obj.GetString("filter_merchant_id"),
                filter_begdate = obj.GetString("filter_begdate"),
                filter_enddate = obj.GetString("filter_enddate"),
                chk = obj.GetInt32("filter_chk")
            });

            #region 获取三大货期,开始标识
            // A third builder for the period summary, because the previous one already holds the
            // complete per-size script.
            s = new SqlBuilderEntity(db);
            // Bill selection in this script joins #dpt, so the call is required here as well.
            s.AddPowerDepot(p);
            // Differs from the depot version in two ways: bills come through #dpt and the
            // depot-parent filter, and #indentsub also requires a non-empty st_dp_xuhao on the
            // stylesub row it joins. The three fixed rows, the seven period columns and the
            // counting rules are otherwise the same. The result has no merchant column; it
            // describes the whole selection.
            s.AppendLine(@"declare @sql varchar(8000)
--建立货期分析标题
IF OBJECT_ID('tempdb.dbo.#hq_003')<>0 DROP TABLE #hq_003
SELECT b.name stlabel,a.group_name AS stvalue,a.showorder AS storder 
INTO #hq_003
FROM dbo.c_ata_indent_date AS a
INNER JOIN dbo.b_looksub b ON a.date_id=b.id
WHERE a.states=1

IF OBJECT_ID('tempdb.dbo.#hq_0031')<>0 DROP TABLE #hq_0031
CREATE TABLE #hq_0031(hq VARCHAR(22),hqorder INT IDENTITY(1,1))
INSERT INTO #hq_0031(hq) 
SELECT stvalue 
FROM #hq_003 
GROUP BY stvalue 
ORDER BY max(storder)

--建立表格	
if object_id('tempdb.dbo.#dhstysub_003')<>0 drop table #dhstysub_003 
create table #dhstysub_003
(
	dtype varchar(30),
	s_a1 int,s_a2 int,s_a3 int,s_a4 int,s_a5 int,s_a6 int,s_a7 int,s_asall int, --款数
	s_b1 int,s_b2 int,s_b3 int,s_b4 int,s_b5 int,s_b6 int,s_b7 int,s_bsall int, --订货数
	s_c1 numeric(18,2),s_c2 numeric(18,2),s_c3 numeric(18,2),s_c4 numeric(18,2),
	s_c5 numeric(18,2),s_c6 numeric(18,2),s_c7 numeric(18,2),s_csall numeric(18,2), --订货金额
	s_1 varchar(20),s_2 varchar(20),s_3 varchar(20),s_4 varchar(20),
	s_5 varchar(20),s_6 varchar(20),s_7 varchar(20), --标题
	tborder int
)
	
--初始化表格
insert into #dhstysub_003(dtype,tborder) values('黄金款',1)
insert into #dhstysub_003(dtype,tborder) values('已订款',2)
insert into #dhstysub_003(dtype,tborder) values('未订款',3)

--设置货期标题
declare @i int,@f varchar(30)
set @i=1
while @i<=7
begin
	set @f = ltrim(rtrim(str(@i)))
	set @sql = 'update #dhstysub_003 set s_'+@f+'=(select hq from #hq_0031 where hqorder='+@f+')'
	execute(@sql)
	set @i = @i + 1
end; 

--按店铺计算订单数据
if object_id('tempdb.dbo.#bill')<>0 drop table #bill
create table #bill(id BIGINT)

if @chk=0 --计算包含审核的单据
BEGIN
	insert into #bill
	select a.id 
	FROM u_indent a
	INNER JOIN #dpt b ON a.depot_id=b.id
	INNER JOIN dbo.b_depot c ON c.id=b.id
	WHERE c.parentid=@filter_merchant_id
		and isnull(chk_sure,0)>0 and isnull(sure,0)=0
		and convert(char(10),chk_date,126) between @filter_begdate and @filter_enddate
		and a.d_type=0
end
if @chk=1 --计算登帐的单据
BEGIN
	insert into #bill
	select a.id 
	FROM u_indent a
	INNER JOIN #dpt b ON a.depot_id=b.id
	INNER JOIN dbo.b_depot c ON c.id=b.id
	WHERE c.parentid=@filter_merchant_id
		and isnull(sure,0)>0
		and convert(char(10),sure_date,126) between @filter_begdate and @filter_enddate
		and a.d_type=0
end

--初始化要查询的款式
declare @toname varchar(22) --货期字段
set @toname=(SELECT max(st_date) FROM dbo.c_ata_indent_param where name='filds')

if object_id('tempdb.dbo.#sty')<>0 drop table #sty
create table #sty(stlabel varchar(32),stvalue varchar(32),st_xb varchar(32),style_id bigint,color_id bigint)
set @sql='select b.stlabel,b.stvalue,a.st_sex as st_xb,a.id as style_id,d.id as color_id
from b_style a
inner join #hq_003 b on a.'+@toname+'=b.stlabel
inner join c_ata_indent_stylesub c on a.styleid=c.styleid
inner join b_color d on d.colorid=c.colorid
where c.brand_id=@brand_id AND ISNULL(c.st_dp_xuhao,'''')!='''''
declare @stysql nvarchar(4000)
set @stysql=@sql
insert into #sty execute sp_executesql @stysql,N'@brand_id nvarchar(50)',@brand_id=@filter_brand_id

--初始化订单子表单据，只计算黄金款的单据
IF OBJECT_ID('tempdb.dbo.#indentsub')<>0 DROP TABLE #indentsub
SELECT a.*
INTO #indentsub
FROM 
(
	SELECT f.brand_id,f.styleid,e.colorid,a.code,d.*,a.nums,a.nums*a.s_price as sums  
	FROM dbo.u_indentsub a
	INNER JOIN #bill b ON a.code=b.id
	INNER JOIN dbo.b_clothing c ON c.id=a.clothing_id
	INNER JOIN #sty d ON d.style_id=c.style_id and c.color_id=d.color_id
	INNER JOIN dbo.b_style f ON f.id=c.style_id
	INNER JOIN dbo.b_color e ON e.id=c.color_id
) AS a
INNER JOIN 
(
	SELECT t1.brand_id,t1.styleid,t1.colorid 
	FROM dbo.c_ata_indent_stylesub AS t1
	WHERE ISNULL(t1.st_dp_xuhao,'')!=''
) AS b ON b.brand_id = a.brand_id AND a.styleid=b.styleid AND b.colorid = a.colorid
WHERE a.brand_id=@filter_brand_id

--建立一维表
IF OBJECT_ID('tempdb.dbo.#hq_003st_xb')<>0 DROP TABLE #hq_003st_xb
CREATE TABLE #hq_003st_xb
(
	hqorder int,hq varchar(32),
	stycnt_1 int,stynums_1 int,stysums_1 numeric(18,2),
	stycnt_2 int,stynums_2 int,stysums_2 numeric(18,2),
	stycnt_3 int,stynums_3 int,stysums_3 numeric(18,2)
)
INSERT INTO #hq_003st_xb(hqorder,hq) 
SELECT hqorder,hq 
FROM #hq_0031

--计算总款数
update aa set aa.stycnt_1=bb.stycnt_1
from #hq_003st_xb aa,
(
	select stvalue,count(style_id) as stycnt_1 
	FROM #sty 
	GROUP by stvalue
) bb where aa.hq=bb.stvalue

--计算已订款
update aa set aa.stycnt_2=bb.stycnt_2,aa.stynums_2=bb.stynums_2,aa.stysums_2=bb.stysums_2
from #hq_003st_xb aa,
(
	SELECT stvalue,count(style_id) AS stycnt_2,sum(nums) AS stynums_2,sum(sums) AS stysums_2
	FROM
	(	
		SELECT style_id,max(stvalue) AS stvalue,sum(nums) AS nums,sum(sums) AS sums 
		FROM #indentsub 
		GROUP by style_id
    ) a 
    GROUP BY stvalue
) bb where aa.hq=bb.stvalue
	
--计算未订款式
update #hq_003st_xb set stycnt_3=isnull(stycnt_1,0)-isnull(stycnt_2,0)

--汇总数据到总表
set @i = 1
set @sql=''
while @i<=7
begin
	set @f = ltrim(rtrim(str(@i)))
	set @sql='update a set a.s_a'+@f+'=b.stycnt_1,a.s_b'+@f+'=b.stynums_1,a.s_c'+@f+'=b.stysums_1 from #dhstysub_003 a,#hq_003st_xb b where b.hqorder='+@f+' and tborder=1
					update a set a.s_a'+@f+'=b.stycnt_2,a.s_b'+@f+'=b.stynums_2,a.s_c'+@f+'=b.stysums_2 from #dhstysub_003 a,#hq_003st_xb b where b.hqorder='+@f+' and tborder=2
					update a set a.s_a'+@f+'=b.stycnt_3,a.s_b'+@f+'=b.stynums_3,a.s_c'+@f+'=b.stysums_3 from #dhstysub_003 a,#hq_003st_xb b where b.hqorder='+@f+' and tborder=3'
	execute (@sql)
	set @i = @i + 1
end;

--合计
update #dhstysub_003 set s_asall=isnull(s_a1,0)+isnull(s_a2,0)+isnull(s_a3,0)+isnull(s_a4,0)+isnull(s_a5,0)+isnull(s_a6,0)+isnull(s_a7,0)
update #dhstysub_003 set s_bsall=isnull(s_b1,0)+isnull(s_b2,0)+isnull(s_b3,0)+isnull(s_b4,0)+isnull(s_b5,0)+isnull(s_b6,0)+isnull(s_b7,0)
update #dhstysub_003 set s_csall=isnull(s_c1,0)+isnull(s_c2,0)+isnull(s_c3,0)+isnull(s_c4,0)+isnull(s_c5,0)+isnull(s_c6,0)+isnull(s_c7,0)

select * 
INTO " + sub_table3 + @"
from #dhstysub_003 
order by tborder

create clustered index idx_system_xuhao1 on " + sub_table3 + "(tborder)");

            // Binds the merchant and date filters. With @chk other than 0 or 1 #bill stays empty,
            // the three rows are still written, and the first and third rows both show the
            // configured style counts.
            s.Execute(new
            {
                filter_brand_id = obj.GetString("filter_brand_id"),
                filter_merchant_id = obj.GetString("filter_merchant_id"),
                filter_begdate = obj.GetString("filter_begdate"),
                filter_enddate = obj.GetString("filter_enddate"),
                chk = obj.GetInt32("filter_chk")
            });
            #endregion
        }
    }
}
