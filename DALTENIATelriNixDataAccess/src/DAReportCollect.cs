/*
 * Builds and runs SQL that pages through confirmed bills, reads bill header totals, and reads or
 * edits bill detail lines. Each pager method has the same shape. It writes a SELECT with joins
 * into a StringBuilder, then adds a `sure>0` filter and a sure_date range. It then adds optional
 * EXISTS filters, each switched on when a flag in the CloudParamEntity equals "1". Finally it
 * stores the text in pt.Sql and an ordering in pt.PrimaryKey, and passes pt with named parameters
 * to PageQuery. Methods that take a tablename let one routine serve several tables, and the "2"
 * variants also handle the get_ price columns. The class keeps no state between calls.
 */
namespace DALTENIA.TelriNix.DataAccess
{
    using Cloud.Public;
    using Cloud.Public.Entity;
    using System.Text;

    public class DAReportCollect
    {
        /// <summary>
        /// Pages through every row of the named table, with no filter. Rows are ordered by
        /// updatetime ascending.
        /// </summary>
        public DbPageTable GetArchivesPager(DbFactory db, DbPageTable pt, CloudParamEntity p, string tablename)
        {
            StringBuilder builder = new StringBuilder();
            // The table name is formatted straight into the SQL text, so it must be a valid table
            // reference. Only values can travel as parameters, so the name cannot be passed as
            // one.
            builder.AppendLine(string.Format("SELECT * FROM {0} (NOLOCK) ", tablename));
            pt.Sql = builder.ToString();
            // PrimaryKey receives a column plus sort direction, not just a column name. Every
            // pager in this class sets it the same way.
            pt.PrimaryKey = "updatetime asc";
            return db.PageQuery(pt, new { });
        }

        /// <summary>
        /// Pages through rows of the named table whose SURE_DATE lies within begdate and enddate,
        /// ordered by code ascending.
        /// </summary>
        public DbPageTable GetBillsPager(DbFactory db, DbPageTable pt, CloudParamEntity p, string tablename, string begdate, string enddate)
        {
            StringBuilder builder = new StringBuilder();
            // BETWEEN includes both ends, so rows dated exactly at begdate or enddate are
            // returned.
            builder.AppendLine(string.Format("SELECT * FROM {0} (NOLOCK) WHERE SURE_DATE BETWEEN @begdate AND @enddate ", tablename));
            pt.Sql = builder.ToString();
            pt.PrimaryKey = "code asc";
            // The anonymous object's property names must match the @begdate and @enddate
            // placeholders, because those names are how the values are bound.
            return db.PageQuery(pt, new { begdate = begdate, enddate = enddate });
        }

        /// <summary>
        /// Returns the quantity and amount totals of one header row, found by ID.
        /// </summary>
        public DbObject GetMainItem(DbFactory db, string tablename, string id)
        {
            // ISNULL turns NULL totals into 0. For example, a row with ZNUMS NULL and SPSUMS 150
            // comes back as znums 0 and spsums 150.
            string sql = string.Format("\r\n--更新明细\r\nSELECT ISNULL(ZNUMS,0) AS znums,ISNULL(SPSUMS,0) AS spsums \r\nFROM {0}\r\nWHERE ID=@id \r\n", tablename);
            return db.QueryItem(sql, new { id = id });
        }

        /// <summary>
        /// Same as GetMainItem, but also returns getspsums, again with NULL read as 0.
        /// </summary>
        public DbObject GetMainItem2(DbFactory db, string tablename, string id)
        {
            string sql = string.Format("\r\n--更新明细\r\nSELECT ISNULL(ZNUMS,0) AS znums,ISNULL(SPSUMS,0) AS spsums,ISNULL(GETSPSUMS,0) AS getspsums \r\nFROM {0}\r\nWHERE ID=@id \r\n", tablename);
            return db.QueryItem(sql, new { id = id });
        }

        /// <summary>
        /// Returns all rows of the named table whose CODE is in the given list.
        /// </summary>
        public DbArray GetBillDetail(DbFactory db, string tablename, string ids)
        {
            // ids is pasted verbatim inside IN(...), so the caller must pass a comma-separated
            // list already written as SQL literals, such as 1,2,3. An empty string produces IN(),
            // which SQL Server rejects as a syntax error.
            string sql = string.Format("SELECT * FROM {0} (NOLOCK) WHERE CODE IN({1})", tablename, ids);
            return db.Query(sql, new { });
        }

        /// <summary>
        /// Pages through confirmed u_indepot bills with their supplier and depot codes and names.
        /// Supplier, depot and style filters can be switched on.
        /// </summary>
        public DbPageTable GetBillsPagerIndepot(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder builder = new StringBuilder();
            // LEFT JOINs keep a bill even when its supplier or depot row is missing. In that case
            // supplierid, suppliername, depotid and depotname come back NULL.
            builder.AppendLine("SELECT \r\na.id,\r\na.states,\r\na.code,\r\na.selltype,\r\nc.supplierid,\r\nc.s_name as suppliername,\r\nd.depotid as depotid,\r\nd.s_name as depotname,\r\na.znums,\r\na.spsums,\r\na.cr_name,\r\na.chk_name,\r\na.sure_name,\r\na.cr_date,\r\na.chk_date,\r\na.sure_date\r\nFROM u_indepot a\r\nLEFT JOIN b_supplier c on a.supplier_id=c.id\r\nLEFT JOIN b_depot d on a.depot_id=d.id\r\n\r\n");
            // The sure>0 condition is the base WHERE clause. Every later filter is appended with
            // AND, so this line must stay first.
            builder.AppendLine(" WHERE a.sure>0 ");
            // The two date placeholders are always present, so filter_begdate and filter_enddate
            // must always be supplied in p.
            builder.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
            // A filter is added only when its flag value is exactly "1". Any other value,
            // including an empty one, leaves the filter out.
            if (p.Get("filter_supplier").Value == "1")
            {
                // The string returned by GetSupplier is placed inside EXISTS(...), so it must be a
                // subquery correlated on the column name passed to it, here a.supplier_id.
                builder.AppendFormat(" and EXISTS({0})", p.GetSupplier(1, "a.supplier_id"));
            }
            if (p.Get("filter_dpt").Value == "1")
            {
                builder.AppendFormat(" and EXISTS({0})", p.GetDepot(1, "a.depot_id"));
            }
            if (p.Get("filter_style").Value == "1")
            {
                // A bill passes the style filter when at least one of its u_indepotstyle rows
                // (linked by aa.code = a.id) has a style that satisfies the GetStyle subquery. TOP
                // 1 does not change the result, since EXISTS only tests whether any row is
                // returned.
                builder.AppendFormat(" AND EXISTS(SELECT top 1 aa.code FROM dbo.u_indepotstyle aa WHERE EXISTS({0}) AND aa.code=a.id)", p.GetStyle(1, "aa.style_id"));
            }
            // Newlines from AppendLine and the spaces at the start of each appended clause keep
            // the fragments from running together. Take this into account before changing how the
            // clauses are joined.
            pt.Sql = builder.ToString();
            pt.PrimaryKey = "sure_date desc";
            // Only the two dates are bound as parameters. The optional filters carry their values
            // inside the SQL text returned by the GetSupplier, GetDepot and GetStyle calls.
            return db.PageQuery(pt, new { filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value });
        }

        /// <summary>
        /// Pages through confirmed u_inventory bills whose d_type is among d_types, with depot and
        /// style filters available.
        /// </summary>
        public DbPageTable GetBillsPagerInventory(DbBase db, DbPageTable pt, CloudParamEntity p, string d_types)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("SELECT \r\na.id,\r\na.states,\r\na.code,\r\na.selltype,\r\nd.depotid as depotid,\r\nd.s_name as depotname,\r\na.znums,\r\na.spsums,\r\na.cr_name,\r\na.chk_name,\r\na.sure_name,\r\na.cr_date,\r\na.chk_date,\r\na.sure_date\r\nFROM u_inventory a\r\nLEFT JOIN b_depot d on a.depot_id=d.id\r\n\r\n");
            // d_types is inserted verbatim into IN(...), with the same rules as ids in
            // GetBillDetail. For example, "1,2" keeps bills whose d_type is 1 or 2.
            builder.AppendLine(string.Format(" WHERE a.sure>0 AND a.d_type IN({0}) ", d_types));
            builder.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
            if (p.Get("filter_dpt").Value == "1")
            {
                builder.AppendFormat(" and EXISTS({0})", p.GetDepot(1, "a.depot_id"));
            }
            if (p.Get("filter_style").Value == "1")
            {
                // The style filter checks u_inventorystyle, using the same header-to-detail link
                // as the other pagers: aa.code = a.id.
                builder.AppendFormat(" AND EXISTS(SELECT top 1 aa.code FROM dbo.u_inventorystyle aa WHERE EXISTS({0}) AND aa.code=a.id)", p.GetStyle(1, "aa.style_id"));
            }
            pt.Sql = builder.ToString();
            pt.PrimaryKey = "sure_date desc";
            return db.PageQuery(pt, new { filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value });
        }

        /// <summary>
        /// Pages through confirmed u_move bills, showing both the setdepot (alias c) and the depot
        /// (alias d) with their codes and names.
        /// </summary>
        public DbPageTable GetBillsPagerMove(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder builder = new StringBuilder();
            // b_depot is joined twice under different aliases, so each side of the bill gets its
            // own depot code and name columns.
            builder.AppendLine("SELECT \r\na.id,\r\na.states,\r\na.code,\r\na.selltype,\r\nc.depotid as setdepotid,\r\nc.s_name as setdepotname,\r\nd.depotid as depotid,\r\nd.s_name as depotname,\r\na.znums,\r\na.spsums,\r\na.cr_name,\r\na.chk_name,\r\na.sure_name,\r\na.cr_date,\r\na.chk_date,\r\na.sure_date\r\nFROM u_move a\r\nLEFT JOIN b_depot c on a.setdepot_id=c.id\r\nLEFT JOIN b_depot d on a.depot_id=d.id\r\n\r\n");
            builder.AppendLine(" WHERE a.sure>0 ");
            builder.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
            // filter_setdpt limits the bills on setdepot_id through GetSetdpt, and filter_getdpt
            // limits them on depot_id through GetGetdpt. Each flag can be switched on by itself,
            // independently of the other.
            if (p.Get("filter_setdpt").Value == "1")
            {
                builder.AppendFormat(" and EXISTS({0})", p.GetSetdpt(1, "a.setdepot_id"));
            }
            if (p.Get("filter_getdpt").Value == "1")
            {
                builder.AppendFormat(" and EXISTS({0})", p.GetGetdpt(1, "a.depot_id"));
            }
            if (p.Get("filter_style").Value == "1")
            {
                // The style filter checks u_movestyle, linked to the bill by aa.code = a.id.
                builder.AppendFormat(" AND EXISTS(SELECT top 1 aa.code FROM dbo.u_movestyle aa WHERE EXISTS({0}) AND aa.code=a.id)", p.GetStyle(1, "aa.style_id"));
            }
            pt.Sql = builder.ToString();
            pt.PrimaryKey = "sure_date desc";
            return db.PageQuery(pt, new { filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value });
        }

        /// <summary>
        /// Pages through confirmed u_msell bills. The query matches GetBillsPagerMove but reads a
        /// different table and also returns getspsums.
        /// </summary>
        public DbPageTable GetBillsPagerMsell(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder builder = new StringBuilder();
            // getspsums is the header counterpart of the get_ columns read by GetMainItem2,
            // QueryBillSubs2 and UpdateBillSub2.
            builder.AppendLine("SELECT \r\na.id,\r\na.states,\r\na.code,\r\na.selltype,\r\nc.depotid as setdepotid,\r\nc.s_name as setdepotname,\r\nd.depotid as depotid,\r\nd.s_name as depotname,\r\na.znums,\r\na.spsums,\r\na.getspsums,\r\na.cr_name,\r\na.chk_name,\r\na.sure_name,\r\na.cr_date,\r\na.chk_date,\r\na.sure_date\r\nFROM u_msell a\r\nLEFT JOIN b_depot c on a.setdepot_id=c.id\r\nLEFT JOIN b_depot d on a.depot_id=d.id\r\n\r\n");
            builder.AppendLine(" WHERE a.sure>0 ");
            builder.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
            if (p.Get("filter_setdpt").Value == "1")
            {
                builder.AppendFormat(" and EXISTS({0})", p.GetSetdpt(1, "a.setdepot_id"));
            }
            if (p.Get("filter_getdpt").Value == "1")
            {
                builder.AppendFormat(" and EXISTS({0})", p.GetGetdpt(1, "a.depot_id"));
            }
            if (p.Get("filter_style").Value == "1")
            {
                // The style filter checks u_msellstyle, linked to the bill by aa.code = a.id.
                builder.AppendFormat(" AND EXISTS(SELECT top 1 aa.code FROM dbo.u_msellstyle aa WHERE EXISTS({0}) AND aa.code=a.id)", p.GetStyle(1, "aa.style_id"));
            }
            pt.Sql = builder.ToString();
            pt.PrimaryKey = "sure_date desc";
            return db.PageQuery(pt, new { filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value });
        }

        /// <summary>
        /// Pages through confirmed u_outdepot bills. The columns and filters match
        /// GetBillsPagerIndepot, applied to this table and its style detail table.
        /// </summary>
        public DbPageTable GetBillsPagerOutdepot(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("SELECT \r\na.id,\r\na.states,\r\na.code,\r\na.selltype,\r\nc.supplierid,\r\nc.s_name as suppliername,\r\nd.depotid as depotid,\r\nd.s_name as depotname,\r\na.znums,\r\na.spsums,\r\na.cr_name,\r\na.chk_name,\r\na.sure_name,\r\na.cr_date,\r\na.chk_date,\r\na.sure_date\r\nFROM u_outdepot a\r\nLEFT JOIN b_supplier c on a.supplier_id=c.id\r\nLEFT JOIN b_depot d on a.depot_id=d.id\r\n\r\n");
            builder.AppendLine(" WHERE a.sure>0 ");
            builder.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
            // The supplier filter is correlated on a.supplier_id, which is the same column the
            // b_supplier join uses.
            if (p.Get("filter_supplier").Value == "1")
            {
                builder.AppendFormat(" and EXISTS({0})", p.GetSupplier(1, "a.supplier_id"));
            }
            if (p.Get("filter_dpt").Value == "1")
            {
                builder.AppendFormat(" and EXISTS({0})", p.GetDepot(1, "a.depot_id"));
            }
            if (p.Get("filter_style").Value == "1")
            {
                // The style filter checks u_outdepotstyle, linked to the bill by aa.code = a.id.
                builder.AppendFormat(" AND EXISTS(SELECT top 1 aa.code FROM dbo.u_outdepotstyle aa WHERE EXISTS({0}) AND aa.code=a.id)", p.GetStyle(1, "aa.style_id"));
            }
            pt.Sql = builder.ToString();
            pt.PrimaryKey = "sure_date desc";
            return db.PageQuery(pt, new { filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value });
        }

        /// <summary>
        /// Pages through confirmed u_outindent bills, with the same two-depot layout and filters as
        /// GetBillsPagerMove.
        /// </summary>
        public DbPageTable GetBillsPagerOutindent(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("SELECT \r\na.id,\r\na.states,\r\na.code,\r\na.selltype,\r\nc.depotid as setdepotid,\r\nc.s_name as setdepotname,\r\nd.depotid as depotid,\r\nd.s_name as depotname,\r\na.znums,\r\na.spsums,\r\na.cr_name,\r\na.chk_name,\r\na.sure_name,\r\na.cr_date,\r\na.chk_date,\r\na.sure_date\r\nFROM u_outindent a\r\nLEFT JOIN b_depot c on a.setdepot_id=c.id\r\nLEFT JOIN b_depot d on a.depot_id=d.id\r\n\r\n");
            builder.AppendLine(" WHERE a.sure>0 ");
            builder.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
            if (p.Get("filter_setdpt").Value == "1")
            {
                builder.AppendFormat(" and EXISTS({0})", p.GetSetdpt(1, "a.setdepot_id"));
            }
            if (p.Get("filter_getdpt").Value == "1")
            {
                builder.AppendFormat(" and EXISTS({0})", p.GetGetdpt(1, "a.depot_id"));
            }
            if (p.Get("filter_style").Value == "1")
            {
                // The style filter checks u_outindentstyle, linked to the bill by aa.code = a.id.
                builder.AppendFormat(" AND EXISTS(SELECT top 1 aa.code FROM dbo.u_outindentstyle aa WHERE EXISTS({0}) AND aa.code=a.id)", p.GetStyle(1, "aa.style_id"));
            }
            pt.Sql = builder.ToString();
            pt.PrimaryKey = "sure_date desc";
            return db.PageQuery(pt, new { filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value });
        }

        /// <summary>
        /// Pages through confirmed u_outindentset bills, with the same two-depot layout and filters
        /// as GetBillsPagerMove.
        /// </summary>
        public DbPageTable GetBillsPagerOutindentset(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("SELECT \r\na.id,\r\na.states,\r\na.code,\r\na.selltype,\r\nc.depotid as setdepotid,\r\nc.s_name as setdepotname,\r\nd.depotid as depotid,\r\nd.s_name as depotname,\r\na.znums,\r\na.spsums,\r\na.cr_name,\r\na.chk_name,\r\na.sure_name,\r\na.cr_date,\r\na.chk_date,\r\na.sure_date\r\nFROM u_outindentset a\r\nLEFT JOIN b_depot c on a.setdepot_id=c.id\r\nLEFT JOIN b_depot d on a.depot_id=d.id\r\n\r\n");
            builder.AppendLine(" WHERE a.sure>0 ");
            builder.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
            if (p.Get("filter_setdpt").Value == "1")
            {
                builder.AppendFormat(" and EXISTS({0})", p.GetSetdpt(1, "a.setdepot_id"));
            }
            if (p.Get("filter_getdpt").Value == "1")
            {
                builder.AppendFormat(" and EXISTS({0})", p.GetGetdpt(1, "a.depot_id"));
            }
            if (p.Get("filter_style").Value == "1")
            {
                // The style filter checks u_outindentsetstyle, linked to the bill by aa.code =
                // a.id.
                builder.AppendFormat(" AND EXISTS(SELECT top 1 aa.code FROM dbo.u_outindentsetstyle aa WHERE EXISTS({0}) AND aa.code=a.id)", p.GetStyle(1, "aa.style_id"));
            }
            pt.Sql = builder.ToString();
            pt.PrimaryKey = "sure_date desc";
            return db.PageQuery(pt, new { filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value });
        }

        /// <summary>
        /// Pages through confirmed u_retail bills that have a single depot. Only the depot and
        /// style filters are available.
        /// </summary>
        public DbPageTable GetBillsPagerRetail(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("SELECT \r\na.id,\r\na.states,\r\na.code,\r\na.selltype,\r\nd.depotid as depotid,\r\nd.s_name as depotname,\r\na.znums,\r\na.spsums,\r\na.cr_name,\r\na.chk_name,\r\na.sure_name,\r\na.cr_date,\r\na.chk_date,\r\na.sure_date\r\nFROM u_retail a\r\nLEFT JOIN b_depot d on a.depot_id=d.id\r\n\r\n");
            builder.AppendLine(" WHERE a.sure>0 ");
            builder.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
            if (p.Get("filter_dpt").Value == "1")
            {
                builder.AppendFormat(" and EXISTS({0})", p.GetDepot(1, "a.depot_id"));
            }
            if (p.Get("filter_style").Value == "1")
            {
                // The style filter checks u_retailstyle, linked to the bill by aa.code = a.id.
                builder.AppendFormat(" AND EXISTS(SELECT top 1 aa.code FROM dbo.u_retailstyle aa WHERE EXISTS({0}) AND aa.code=a.id)", p.GetStyle(1, "aa.style_id"));
            }
            pt.Sql = builder.ToString();
            pt.PrimaryKey = "sure_date desc";
            return db.PageQuery(pt, new { filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value });
        }

        /// <summary>
        /// Pages through confirmed u_sell bills, with the same two-depot layout and filters as
        /// GetBillsPagerMove.
        /// </summary>
        public DbPageTable GetBillsPagerSell(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("SELECT \r\na.id,\r\na.states,\r\na.code,\r\na.selltype,\r\nc.depotid as setdepotid,\r\nc.s_name as setdepotname,\r\nd.depotid as depotid,\r\nd.s_name as depotname,\r\na.znums,\r\na.spsums,\r\na.cr_name,\r\na.chk_name,\r\na.sure_name,\r\na.cr_date,\r\na.chk_date,\r\na.sure_date\r\nFROM u_sell a\r\nLEFT JOIN b_depot c on a.setdepot_id=c.id\r\nLEFT JOIN b_depot d on a.depot_id=d.id\r\n\r\n");
            builder.AppendLine(" WHERE a.sure>0 ");
            builder.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
            if (p.Get("filter_setdpt").Value == "1")
            {
                builder.AppendFormat(" and EXISTS({0})", p.GetSetdpt(1, "a.setdepot_id"));
            }
            if (p.Get("filter_getdpt").Value == "1")
            {
                builder.AppendFormat(" and EXISTS({0})", p.GetGetdpt(1, "a.depot_id"));
            }
            if (p.Get("filter_style").Value == "1")
            {
                // The style filter checks u_sellstyle, linked to the bill by aa.code = a.id.
                builder.AppendFormat(" AND EXISTS(SELECT top 1 aa.code FROM dbo.u_sellstyle aa WHERE EXISTS({0}) AND aa.code=a.id)", p.GetStyle(1, "aa.style_id"));
            }
            pt.Sql = builder.ToString();
            pt.PrimaryKey = "sure_date desc";
            return db.PageQuery(pt, new { filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value });
        }

        /// <summary>
        /// Returns the detail lines of one bill, where CODE equals the given id. Each line comes
        /// with its item, style, color and size codes and names.
        /// </summary>
        public DbArray QueryBillSubs(DbFactory db, string tablename, string id)
        {
            // spsums is computed per line as s_price * nums. For example, 3 pieces at 49.5 give
            // 148.5. LEFT JOINs keep lines whose item is missing, and their NULL style codes sort
            // first under ascending order. The remaining lines sort by style code, then by the
            // color and size showorder values.
            string sql = string.Format("\r\nSELECT a.id,b.clothingid, c.styleid,c.s_name as stylename,d.colorid,d.colorname,e.sizeid,e.sizename,a.x_price,a.nums,a.discount,a.s_price,a.s_price*a.nums as spsums\r\nFROM {0} A LEFT JOIN B_CLOTHING B ON A.CLOTHING_ID=B.ID\r\nLEFT JOIN B_STYLE C ON B.STYLE_ID=C.ID\r\nLEFT JOIN B_COLOR D ON B.COLOR_ID=D.ID\r\nLEFT JOIN B_SIZE E ON B.SIZE_ID=E.ID\r\nWHERE A.CODE=@id\r\nORDER BY C.STYLEID ASC,D.SHOWORDER ASC,E.SHOWORDER ASC;\r\n", tablename);
            return db.Query(sql, new { id = id });
        }

        /// <summary>
        /// Same as QueryBillSubs, but also returns get_x_price, get_discount, get_s_price and
        /// get_spsums. get_spsums is computed as get_s_price * nums.
        /// </summary>
        public DbArray QueryBillSubs2(DbFactory db, string tablename, string id)
        {
            string sql = string.Format("\r\nSELECT a.id,b.clothingid, c.styleid,c.s_name as stylename,d.colorid,d.colorname,e.sizeid,e.sizename,a.x_price,a.get_x_price,a.nums,\r\na.discount,a.s_price,a.s_price*a.nums as spsums,\r\na.get_discount,a.get_s_price,a.get_s_price*a.nums as get_spsums\r\nFROM {0} A LEFT JOIN B_CLOTHING B ON A.CLOTHING_ID=B.ID\r\nLEFT JOIN B_STYLE C ON B.STYLE_ID=C.ID\r\nLEFT JOIN B_COLOR D ON B.COLOR_ID=D.ID\r\nLEFT JOIN B_SIZE E ON B.SIZE_ID=E.ID\r\nWHERE A.CODE=@id\r\nORDER BY C.STYLEID ASC,D.SHOWORDER ASC,E.SHOWORDER ASC;\r\n", tablename);
            return db.Query(sql, new { id = id });
        }

        /// <summary>
        /// Sets the quantity, discount and price of one detail line, found by ID, and then removes
        /// lines whose quantity is zero.
        /// </summary>
        public void UpdateBillSub(DbFactory db, string tablename, string id, int nums, decimal discount, decimal s_price)
        {
            // The DELETE has no ID or CODE condition, so it removes every row of the table whose
            // NUMS is 0, not only the line just updated. Passing nums = 0 therefore deletes that
            // line. Header totals are not touched here.
            string sql = string.Format("\r\n--更新明细\r\nUPDATE A\r\nSET A.nums=@nums,A.DISCOUNT=@discount,A.s_price=@s_price\r\nFROM {0} A\r\nWHERE A.ID=@id;\r\n\r\n--删除明细为0的\r\nDELETE FROM {0} WHERE NUMS=0;\r\n", tablename);
            // Both statements are sent together in one Execute call, and the UPDATE runs before
            // the DELETE.
            db.Execute(sql, new { id = id, nums = nums, discount = discount, s_price = s_price });
        }

        /// <summary>
        /// Same as UpdateBillSub, but also sets GET_DISCOUNT and get_s_price. It runs the same
        /// table-wide delete of lines whose NUMS is 0.
        /// </summary>
        public void UpdateBillSub2(DbFactory db, string tablename, string id, int nums, decimal discount, decimal s_price, decimal get_discount, decimal get_s_price)
        {
            // The update and the delete run in that order within one Execute call, so a line set
            // to zero quantity is gone when the call returns.
            string sql = string.Format("\r\n--更新明细\r\nUPDATE A\r\nSET A.nums=@nums,A.DISCOUNT=@discount,A.s_price=@s_price,A.GET_DISCOUNT=@get_discount,A.get_s_price=@get_s_price\r\nFROM {0} A\r\nWHERE A.ID=@id;\r\n\r\n--删除明细为0的\r\nDELETE FROM {0} WHERE NUMS=0;\r\n", tablename);
            db.Execute(sql, new { id = id, nums = nums, discount = discount, s_price = s_price, get_discount = get_discount, get_s_price = get_s_price });
        }

        /// <summary>
        /// Passes the table name, the values to set and the row condition straight to
        /// DbFactory.Update, without checking or changing them.
        /// </summary>
        public void Update(DbFactory db, string tablename, object data, object where)
        {
            db.Update(tablename, data, where);
        }
    }
}
