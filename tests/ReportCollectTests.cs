/*
 * Drives the report-collect API through Api.Run and checks what it returns and the Db call log.
 * Each request names the api and its params, and may give canned rows that its data calls receive
 * in order. Each Db log entry records one database or service call with its connection, call name,
 * SQL and parameters. Archive sync and bill sync read pages from SOURCE_F100 and write them into
 * business. The pager, line query and update endpoints are checked by the SQL and the calls they
 * log. Each AM8 push runs one stored procedure.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DALTENIA.TelriNix.Tests
{
    public class ReportCollectTests
    {
        /// <summary>
        /// Builds n anonymous rows whose id is the prefix plus a four-digit index, so Rows(3) gives
        /// s0000, s0001 and s0002. The updatetime, sys_row_number and show_order columns exist so
        /// the tests can see which columns a sync drops.
        /// </summary>
        static object[] Rows(int n, string prefix = "s") => Enumerable.Range(0, n)
            .Select(i => (object)new { id = prefix + i.ToString("D4"), updatetime = i.ToString("D5"), sys_row_number = i + 1, show_order = i }).ToArray();

        /// <summary>
        /// Runs archive sync for one step, giving each page fetch its own copy of the same n-row
        /// answer; the assertions show each copy is cut down to the page being asked for.
        /// </summary>
        static JObject Archives(string step, int n, int answers) =>
            Api.Run(new { api = "business.ata.reportcollect.archives.sync", @params = new { stepname = step }, rows = Enumerable.Repeat(Rows(n), answers) });

        [Fact]
        public void J11_ArchivesSync_CopiesEveryPageFromTheSourceAndTruncatesOnce()
        {
            // 2500 rows at 1000 per page: page 1 takes s0000-s0999, page 2 takes s1000-s1999 and
            // page 3 the last 500. That short page ends the loop, so there are three fetches and
            // three inserts.
            var result = Archives("1.供应商档案", 2500, 3);

            Assert.Equal("===记录数：2500 条", result.Message());
            var pages = result.Db("PageQuery");
            Assert.Equal(3, pages.Count);
            Assert.All(pages, p => Assert.Equal("SOURCE_F100", (string)p["connection"]));
            Assert.Contains("FROM b_supplier", (string)pages[0]["sql"]);
            // One truncate for the whole copy, not one per page; a truncate before each page would
            // leave only the last 500 rows.
            Assert.Equal("TRUNCATE TABLE b_supplier", ((string)result.Db("Execute").Single()["sql"]).Trim());
            var inserts = result.Db("InsertDbArry");
            Assert.All(inserts, i => Assert.Equal(("business", "b_supplier"), ((string)i["connection"], (string)i["table"])));
            Assert.Equal(new[] { 1000, 1000, 500 }, inserts.Select(i => i["params"]["rows"].Count()));
            Assert.Equal("s1000", (string)inserts[1]["params"]["rows"][0]["id"]);
            // Archive rows reach the target with only id; updatetime, sys_row_number and
            // show_order are all dropped.
            Assert.Equal(new[] { "id" }, ((JObject)inserts[2]["params"]["rows"][0]).Properties().Select(p => p.Name));
        }

        /// <summary>
        /// Fetches equal full pages of 1000 plus one more fetch. 2000 rows gives 2 + 1 = 3 fetches,
        /// while 0 rows stops on the first, short fetch.
        /// </summary>
        [Theory]
        [InlineData(2000, 3, 2)] // a full last page costs one more, empty, fetch
        [InlineData(0, 1, 0)]    // nothing at the source: the old copy is neither truncated nor replaced
        public void ArchivesSync_FetchesWhileAPageComesBackFull(int count, int fetches, int inserts)
        {
            var result = Archives("2.颜色档案", count, fetches);

            Assert.Equal($"===记录数：{count} 条", result.Message());
            Assert.Equal(fetches, result.Db("PageQuery").Count);
            Assert.Equal(inserts, result.Db("InsertDbArry").Count);
            // The truncate goes with inserting: it happens exactly when at least one page was
            // inserted.
            Assert.Equal(inserts > 0 ? 1 : 0, result.Db("Execute").Count);
        }

        /// <summary>
        /// The archive name lacks part of its listed name, and the bill step belongs to the pager's
        /// list, not to bill sync's. Each sync checks stepname against its own list and fails,
        /// naming the step, before any database call.
        /// </summary>
        [Theory]
        [InlineData("business.ata.reportcollect.archives.sync", "1.供应商")]
        [InlineData("business.ata.reportcollect.bill.sync", "4.同区调拨发货单")]
        public void Sync_WithAStepNameNotInItsListFailsBeforeAnyCall(string api, string step)
        {
            var result = Api.Run(new { api, @params = new { stepname = step, begdate = "2024-03-01", enddate = "2024-03-02" } });

            Assert.False(result.Success());
            Assert.Contains(step, result.Message());
            Assert.Empty(result.Db());
        }

        [Fact]
        public void J12_BillSync_ReplacesTheWindowWithHeadersAndDetailsFromTheSource()
        {
            // Full timestamps go unchanged into the PageQuery and the delete, while the message
            // shows only the date part, 2024-03-01.
            var p = new { stepname = "1.生产入库单", begdate = "2024-03-01 00:00:00", enddate = "2024-03-05 23:59:59" };
            // Three answers in order: headers h0000 and h0001 for the window, then one style row
            // and three sub rows for the two detail queries.
            var result = Api.Run(new
            {
                api = "business.ata.reportcollect.bill.sync",
                @params = p,
                rows = new[] { Rows(2, "h"), Rows(1, "st"), Rows(3, "sb") },
            });

            Assert.Equal("===记录数：2 条，时间2024-03-01", result.Message());
            var page = result.Db("PageQuery").Single();
            Assert.Equal(("SOURCE_F100", p.begdate, p.enddate), ((string)page["connection"], (string)page["params"]["begdate"], (string)page["params"]["enddate"]));
            // A single Execute on business removes the window's style lines and sub lines through
            // their headers' ids, then the headers by SURE_DATE, all with the request's begdate
            // and enddate.
            var delete = result.Db("Execute").Single();
            Assert.Equal("business", (string)delete["connection"]);
            Assert.Contains("DELETE FROM u_indepotstyle WHERE CODE IN(SELECT AA.ID FROM u_indepot AA", (string)delete["sql"]);
            Assert.Contains("DELETE FROM u_indepotsub WHERE", (string)delete["sql"]);
            Assert.Contains("DELETE FROM u_indepot WHERE SURE_DATE BETWEEN @begdate AND @enddate", (string)delete["sql"]);
            Assert.Equal(p.enddate, (string)delete["params"]["enddate"]);
            var details = result.Db("Query");
            Assert.All(details, d => Assert.Equal("SOURCE_F100", (string)d["connection"]));
            // The second detail query is built from the fetched header ids joined into the IN
            // list.
            Assert.Equal("SELECT * FROM u_indepotsub (NOLOCK) WHERE CODE IN(h0000,h0001)", (string)details[1]["sql"]);
            var inserts = result.Db("InsertDbArry");
            // Inserted in the order headers, style, sub, holding 2, 1 and 3 rows taken from the
            // three answers.
            Assert.Equal(new[] { "u_indepot", "u_indepotstyle", "u_indepotsub" }, inserts.Select(i => (string)i["table"]));
            Assert.Equal(new[] { 2, 1, 3 }, inserts.Select(i => i["params"]["rows"].Count()));
            // headers keep show_order; details lose it; both lose updatetime
            Assert.Equal(new[] { "id", "show_order" }, ((JObject)inserts[0]["params"]["rows"][0]).Properties().Select(x => x.Name));
            // Sub rows keep sys_row_number, which the header rows in turn drop.
            Assert.Equal(new[] { "id", "sys_row_number" }, ((JObject)inserts[2]["params"]["rows"][0]).Properties().Select(x => x.Name));
        }

        [Fact]
        public void BillSync_EmptyWindowDeletesNothing()
        {
            // With no rows given, the header page comes back empty, so the call log is the one
            // PageQuery. No delete runs, and the window's existing bills stay in place.
            var result = Api.Run(new
            {
                api = "business.ata.reportcollect.bill.sync",
                @params = new { stepname = "8.销售单", begdate = "2024-03-01", enddate = "2024-03-01" },
            });

            Assert.Equal("===记录数：0 条，时间2024-03-01", result.Message());
            Assert.Equal(new[] { "PageQuery" }, result.Db().Select(e => (string)e["call"]));
        }

        [Fact]
        public void J13_BillsPager_GivesTheRequestedPageNewestFirstWithTheFilters()
        {
            // Three bills for a two-row page: newest first by sure_date gives m2 (03-04), m3
            // (03-03), m1 (03-02). Page 1 holds the first two, and RecordCount still counts all
            // three.
            var result = Api.Run(new
            {
                api = "business.ata.reportcollect.bills.pager",
                @params = new { stepname = "4.同区调拨发货单", pageindex = "1", pagesize = "2", filter_begdate = "2024-03-01", filter_enddate = "2024-03-31", filter_setdpt = "1", filter_style = "1" },
                rows = new[] { new[] { new { id = "m1", sure_date = "2024-03-02" }, new { id = "m2", sure_date = "2024-03-04" }, new { id = "m3", sure_date = "2024-03-03" } } },
            });

            Assert.Equal(new[] { "m2", "m3" }, result.Data().Select(r => (string)r["id"]));
            Assert.Equal(3, (int)result.Response()["RecordCount"]);
            var page = result.Db("PageQuery").Single();
            Assert.Equal("business", (string)page["connection"]);
            Assert.Contains("FROM u_move a", (string)page["sql"]);
            // filter_setdpt checks power rows against setdepot_id and not depot_id, and
            // filter_style adds the u_movestyle subquery.
            Assert.Contains("power.id=a.setdepot_id", (string)page["sql"]);
            Assert.Contains("FROM dbo.u_movestyle aa", (string)page["sql"]);
            Assert.DoesNotContain("power.id=a.depot_id", (string)page["sql"]);
            Assert.Equal("2024-03-31", (string)page["params"]["filter_enddate"]);
        }

        /// <summary>
        /// Inventory steps share u_inventory and differ only in the d_type filter. A null filter
        /// stands for a step with no pager query, giving no PageQuery and null Data.
        /// </summary>
        [Theory]
        [InlineData("9.盘点单", "a.d_type IN(0,1)")]
        public void BillsPager_InventoryStepsDifferOnlyByType(string step, string filter)
        {
            var result = Api.Run(new { api = "business.ata.reportcollect.bills.pager", @params = new { stepname = step, pageindex = "1", pagesize = "10" } });

            var pages = result.Db("PageQuery");
            if (filter == null) { Assert.Empty(pages); Assert.Equal(JValue.CreateNull(), result.Data()); return; }
            Assert.Contains("FROM u_inventory a", (string)pages.Single()["sql"]);
            Assert.Contains(filter, (string)pages.Single()["sql"]);
        }

        [Theory]
        [InlineData("5.跨区调拨发货单", "u_msellsub", true)]
        [InlineData("7.退货收货", "u_outindentsub", false)]
        public void J13_SubQuery_ListsTheBillLinesFromTheStepsTable(string step, string table, bool getPrices)
        {
            var result = Api.Run(new
            {
                api = "business.ata.reportcollect.sub.query",
                @params = new { stepname = step, id = "b1" },
                rows = new[] { new[] { new { id = "l1" }, new { id = "l2" } } },
            });

            Assert.Equal(new[] { "l1", "l2" }, result.Data().Select(r => (string)r["id"]));
            var query = result.Db("Query").Single();
            Assert.Contains($"FROM {table} A", (string)query["sql"]);
            Assert.Equal("b1", (string)query["params"]["id"]);
            Assert.Equal(getPrices, ((string)query["sql"]).Contains("a.get_s_price"));
        }

        [Fact]
        public void J14_SubUpdate_CrossRegionLineIsSavedThenTheBillReTotalled()
        {
            // Params arrive as strings and are parsed: nums becomes 3, discount 0.9, and the
            // prices 90.0 and 80.0. get_discount, which is not sent, defaults to 1.0.
            var result = Api.Run(new
            {
                api = "business.ata.reportcollect.sub.update",
                @params = new { stepname = "5.跨区调拨发货单", id = "l1", billid = "ms1", nums = "3", discount = "0.9", s_price = "90", get_s_price = "80" },
                rows = new[] { new[] { new { znums = 4, spsums = 350, getspsums = 310 } } },
            });

            Assert.Equal(310, (int)result.Data()["getspsums"]);
            var calls = result.Db();
            // Order matters: the line is saved, then the refresh runs for bill ms1, and only after
            // it is the header reread. Data is the row that read returns, so getspsums is 310.
            Assert.Equal(new[] { "Execute", "BLRefreshSummary.RefreshMsell", "Query" }, calls.Select(c => (string)c["call"]));
            Assert.Contains("FROM u_msellsub A", (string)calls[0]["sql"]);
            Assert.Equal(new JObject { ["id"] = "l1", ["nums"] = 3, ["discount"] = 0.9, ["s_price"] = 90.0, ["get_discount"] = 1.0, ["get_s_price"] = 80.0 },
                calls[0]["params"]);
            Assert.Equal("ms1", (string)calls[1]["params"]["billId"]);
            Assert.Contains("GETSPSUMS", (string)calls[2]["sql"]);
            Assert.Equal("ms1", (string)calls[2]["params"]["id"]);
        }

        /// <summary>
        /// The step's main table names both its line table (main plus sub) and its refresh. Step 13
        /// has no entry: it still succeeds but makes no call.
        /// </summary>
        [Theory]
        [InlineData("1.生产入库单", "u_indepot", "RefreshIndepot")]
        [InlineData("8.销售单", "u_retail", "RefreshRetail")]
        [InlineData("11.库存调整单", "u_inventory", "RefreshInventory")]
        [InlineData("13.店铺凭证", null, null)]
        public void SubUpdate_StepNamePicksTheLineTableAndTheRefresh(string step, string main, string refresh)
        {
            var result = Api.Run(new
            {
                api = "business.ata.reportcollect.sub.update",
                @params = new { stepname = step, id = "l1", billid = "b1", nums = "2", discount = "1", s_price = "50" },
            });

            Assert.True(result.Success());
            var calls = result.Db();
            if (main == null) { Assert.Empty(calls); return; }
            Assert.Contains($"FROM {main}sub A", (string)calls[0]["sql"]);
            Assert.Equal("BLRefreshSummary." + refresh, (string)calls[1]["call"]);
            // The reread targets the main table itself; GETSPSUMS is read only for the
            // cross-region step.
            Assert.Contains($"FROM {main}\r\n", (string)calls[2]["sql"]);
            Assert.DoesNotContain("GETSPSUMS", (string)calls[2]["sql"]);
        }

        /// <summary>
        /// Each header update writes one column of one header table, picked by the api and the
        /// step. The params carry all three values, so the test shows that only the right one is
        /// set. A step the api does not cover succeeds with no call.
        /// </summary>
        [Theory]
        [InlineData("business.ata.reportcollect.supplier.update", "2.商品退厂单", "u_outdepot", "supplier_id", "SUP9")]
        [InlineData("business.ata.reportcollect.getdpt.update", "11.库存调整单", "u_inventory", "depot_id", "D07")]
        [InlineData("business.ata.reportcollect.setdpt.update", "6.退货发货", "u_outindentset", "setdepot_id", "D03")]
        [InlineData("business.ata.reportcollect.supplier.update", "3.发货单", null, null, null)]
        [InlineData("business.ata.reportcollect.setdpt.update", "8.销售单", null, null, null)]
        public void J14_HeaderUpdates_WriteTheOneColumnOfTheStepsHeader(string api, string step, string table, string column, string value)
        {
            var result = Api.Run(new
            {
                api,
                @params = new { stepname = step, id = "h1", supplier_id = "SUP9", depot_id = "D07", setdepot_id = "D03" },
            });

            Assert.True(result.Success());
            var updates = result.Db("Update");
            if (table == null) { Assert.Empty(result.Db()); return; }
            var update = updates.Single();
            Assert.Equal(table, (string)update["table"]);
            Assert.Equal(new JObject { [column] = value }, update["params"]["set"]);
            Assert.Equal("h1", (string)update["params"]["where"]["id"]);
        }

        /// <summary>
        /// Each AM8 push is a single Execute of its procedure on business, and it returns null
        /// Data.
        /// </summary>
        [Theory]
        [InlineData("business.ata.am8.retailbyday.sync", "EXEC dbo.proc_F100RetailToAm8ByDay")]
        [InlineData("business.ata.am8.retailbyall.sync", "EXEC dbo.proc_F100RetailToAm8ByAll")]
        public void J15_AM8Push_RunsItsProcedureOnTheBusinessConnection(string api, string sql)
        {
            var result = Api.Run(new { api, counts = new[] { 37 } });

            Assert.True(result.Success());
            Assert.Null(result.Response()["Data"].ToObject<string>());
            var exec = result.Db().Single();
            Assert.Equal(("business", "Execute", sql), ((string)exec["connection"], (string)exec["call"], (string)exec["sql"]));
        }
    }
}
