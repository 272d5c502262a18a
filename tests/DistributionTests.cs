/*
 * Tests for the first-level distribution API actions, run through Api.Run with canned result sets.
 * Each test passes an api name, its params and a rows list of result sets that the action's reads
 * are expected to receive in call order. It then checks the response (Success, Message, Data,
 * Response) and the database call log (Db) for the writes, SQL text, parameters and transaction
 * bracketing. The helpers States, None and Info build the state, empty and bill-header rows that
 * most bill actions read first.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DALTENIA.TelriNix.Tests
{
    /// <summary>First-level distribution (一级分货): jobs J16-J25, BLDistribution over DADistribution.</summary>
    public class DistributionTests
    {
        /// <summary>
        /// One-row result set carrying only a bill state; 0 is what the draft-only actions accept,
        /// and 1 is what posting and unaudit accept.
        /// </summary>
        static object[] States(int states) => new[] { new { states } };
        /// <summary>
        /// Empty result set, used where a check query must find nothing for the action to go on.
        /// </summary>
        static readonly object[] None = new object[0];
        /// <summary>
        /// Bill header row read first by business.ata.fh.edit: draft bill B1 on distribution
        /// warehouse FH1.
        /// </summary>
        static readonly object[] Info = new[] { new { id = "B1", states = 0, setdepot_id = "FH1" } };

        /// <summary>
        /// Returns the SQL of the index-th logged call of the given kind with all whitespace runs
        /// collapsed to one space and trimmed, so Contains and Equal can match multi-line SQL as
        /// one line.
        /// </summary>
        static string Sql(JObject result, string call, int index = 0) => Regex.Replace((string)result.Db(call)[index]["sql"], @"\s+", " ").Trim();

        [Fact]
        public void J16_RegionDptEdit_SavesOrderStatusAndTypes()
        {
            // The single empty result set lets the region-store clash check find nothing, so the
            // edit goes on to the update.
            var result = Api.Run(new { api = "business.ata.regiondpt.edit", @params = new { id = "r1", depot_id = "D1", d_types = "0,1", showorder = 2, states = 1 }, rows = new[] { None } });

            Assert.True(result.Success());
            Assert.Equal("0,1", (string)result.Db("Query").Single()["params"]["d_types"]);
            var update = result.Db("Update").Single();
            Assert.Equal("u_fh_regiondpt", (string)update["table"]);
            // Only showorder, states and d_types are written; id and depot_id are used only in the
            // where clause or not at all.
            Assert.Equal(JObject.FromObject(new { showorder = 2, states = 1, d_types = "0,1" }), update["params"]["set"]);
            Assert.Equal("r1", (string)update["params"]["where"]["id"]);
        }

        [Fact]
        public void J17_RegionDptSubSet_MergesTheChosenStoresAndListsThem()
        {
            // rows: the region's d_types, then two empty checks (no self-reference, no clash),
            // then the store list returned after the merge.
            var result = Api.Run(new
            {
                api = "business.ata.regiondptsub.set",
                @params = new { id = "r1", depot_id = "D1" },
                rows = new object[] { new[] { new { d_types = "0,1" } }, None, None, new[] { new { id = "x1" }, new { id = "x2" } } },
            });

            Assert.True(result.Success());
            Assert.Equal(new[] { "x1", "x2" }, result.Data().Select(r => (string)r["id"]));
            // The third read (index 2) is the clash check, and it gets the region's stored d_types
            // "0,1" from the first row rather than anything from params.
            Assert.Equal("0,1", (string)result.Db("Query")[2]["params"]["d_types"]);
            var merge = result.Db("Execute").Single();
            Assert.Contains("MERGE INTO u_fh_regiondptsub", (string)merge["sql"]);
            Assert.Contains("power_dpt1001", (string)merge["sql"]);
            // The merge is bound only to the region id and the current user; the user name
            // "tester" comes from the test harness.
            Assert.Equal(JObject.FromObject(new { id = "r1", username = "tester" }), merge["params"]);
        }

        [Fact]
        public void J18_FHDptSet_MergesTheChosenWarehousesAndListsThem()
        {
            // No params are needed; the one result set is the warehouse list read back after the
            // merge.
            var result = Api.Run(new { api = "business.ata.fhdpt.set", @params = new { }, rows = new[] { new[] { new { id = "f1" }, new { id = "f2" } } } });

            Assert.Equal(new[] { "f1", "f2" }, result.Data().Select(r => (string)r["id"]));
            Assert.Contains("MERGE INTO u_fh_fhdpt", Sql(result, "Execute"));
            Assert.Equal("tester", (string)result.Db("Execute")[0]["params"]["username"]);
            Assert.Contains("FROM u_fh_fhdpt", Sql(result, "Query"));
        }

        [Fact]
        public void J19_FHStylePage_PagesThePoolByStyleCode()
        {
            // Rows are given out of order (C3, A1, B2) so the test can show the page is sorted by
            // style code before slicing.
            var result = Api.Run(new
            {
                api = "business.ata.fhstyle.page.get",
                @params = new { pageindex = 1, pagesize = 2 },
                rows = new[] { new[] { new { id = "p3", styleid = "C3" }, new { id = "p1", styleid = "A1" }, new { id = "p2", styleid = "B2" } } },
            });

            // Page 1 of size 2 over the sorted A1, B2, C3 gives p1 and p2, while RecordCount still
            // counts all three rows.
            Assert.Equal(new[] { "p1", "p2" }, result.Data().Select(r => (string)r["id"]));
            Assert.Equal(3, (int)result.Response()["RecordCount"]);
            Assert.Contains("FROM u_fh_fhstyle", Sql(result, "PageQuery"));
        }

        [Fact]
        public void J20_ArgsSave_ReplacesTheListInOneTransaction()
        {
            // The second name holds a single quote so the test can check it is doubled in the
            // generated SQL.
            var result = Api.Run(new { api = "business.ata.args.save", @params = new object[] { new { d_type = 0, name = "订货" }, new { d_type = 1, name = "O'N" } } });

            Assert.True(result.Success());
            // Delete-all and the batched insert run as two Executes inside one transaction, so a
            // failed insert can't leave the list empty.
            Assert.Equal(new[] { "BeginTransaction", "Execute", "Execute", "Commit" }, result.Db().Select(e => (string)e["call"]));
            Assert.Equal("delete from u_fh_args", Sql(result, "Execute"));
            var insert = Sql(result, "Execute", 1);
            // Each row becomes its own values(...) clause in one SQL batch, with a new id, the
            // d_type, the quoted name, the server time and the user.
            Assert.Contains("values(dbo.func_newid(),0,'订货',getdate(),'tester');", insert);
            // O'N is written as 'O''N', the SQL escaping of the quote.
            Assert.Contains("values(dbo.func_newid(),1,'O''N',getdate(),'tester');", insert);
        }

        [Fact]
        public void J21_NewBill_IsInsertedUnderTheNamesTheListReads()
        {
            // No rows are supplied: saving a new bill needs no reads before its insert.
            var result = Api.Run(new { api = "business.ata.fh.bill.save", @params = new { setdepot_id = "FH1", comment = "c", selltype = "1" } });

            Assert.True(result.Success());
            var values = (JObject)result.Db("Insert").Single()["params"];
            Assert.Equal("u_fh_quota", (string)result.Db("Insert")[0]["table"]);
            // The id returned to the caller equals the inserted id, and the code returned equals
            // the one given to the bill-number generator.
            Assert.Equal((string)result.Data()["id"], (string)values["id"]);
            Assert.Equal((string)result.Data()["code"], (string)result.Db("DASystemFormBill.GetID").Single()["params"]["code"]);
            Assert.Equal(0, (int)values["dtype"]);
            Assert.NotNull(values["cr_date"]);
            // The header uses dtype and cr_date; these two asserts check that the alternative
            // spellings d_type and crdate are not written.
            Assert.Null(values["d_type"]);
            Assert.Null(values["crdate"]);

            // The inserted row is fed back as the list's result, so the bill list must read the
            // same column names the save wrote.
            var list = Api.Run(new { api = "business.ata.fh.bills.get", @params = new { pageindex = 1, pagesize = 20, filter_style = "1" }, rows = new[] { new[] { values } } });
            Assert.Contains("a.dtype=0", Sql(list, "PageQuery"));
            // filter_style "1" switches the list to bills that have style lines, through an exists
            // over u_fh_quotastyle.
            Assert.Contains("FROM dbo.u_fh_quotastyle a WHERE exists(", Sql(list, "PageQuery"));
            Assert.Equal((string)values["id"], (string)list.Data().Single()["id"]);
        }

        [Fact]
        public void J22_Calc_SyncsTheStylesWithSelectionAndPoolInOneTransaction()
        {
            // The draft state (0) lets the calc go ahead.
            var result = Api.Run(new { api = "business.ata.fh.bill.calc", @params = new { id = "B1", depot_id = "FH1" }, rows = new[] { States(0) } });

            Assert.True(result.Success());
            // One state read, then a single Execute holding the whole sync, bracketed by
            // BeginTransaction and Commit.
            Assert.Equal(new[] { "Query", "BeginTransaction", "Execute", "Commit" }, result.Db().Select(e => (string)e["call"]));
            var sql = Sql(result, "Execute");
            // The batch merges the bill's styles from u_fh_fhstyle and deletes lines from
            // u_fh_quotasub in the same statement, so both happen together.
            Assert.Contains("MERGE INTO u_fh_quotastyle", sql);
            Assert.Contains("u_fh_fhstyle", sql);
            Assert.Contains("delete from u_fh_quotasub", sql);
            // The bill id is bound as @code.
            Assert.Equal("B1", (string)result.Db("Execute")[0]["params"]["code"]);
        }

        [Fact]
        public void J23_StyleSubSave_ReplacesTheRegionLinesAndReturnsTheTotal()
        {
            // Region R1 saves k1=3 and k2=2 for style s1 on bill B1.
            var result = Api.Run(new
            {
                api = "business.ata.fh.stylesub.save",
                @params = new { id = "B1", style_id = "ST1", style_code = "s1", setdepot_id = "FH1", depot_id = "R1", color_id = "C1", subs = new[] { new { depot_id = "R1", clothing_id = "k1", nums = 3 }, new { depot_id = "R1", clothing_id = "k2", nums = 2 } } },
                rows = new object[]
                {
                    States(0),
                    new object[] { new { clothing_id = "k1", typename = "可配", nums = 4 }, new { clothing_id = "k2", typename = "可配", nums = 6 },
                                   new { depot_id = "R1", clothing_id = "k1", typename = "欠分", nums = 3 }, new { depot_id = "R1", clothing_id = "k2", typename = "欠分", nums = 5 } },
                    new[] { new { nums = 5 } },
                    new[] { new { clothing_id = "k1", bc_nums = 3 } },
                },
            });

            Assert.True(result.Success());
            Assert.Equal("5", (string)result.Response()["Data"]);
            Assert.Equal("k1", (string)JArray.Parse(result.Message())[0]["clothing_id"]);
            var save = result.Db("Execute").Single();
            // Region and clothing ids are written into the SQL literally, while bill and style
            // code stay bound as @code and @style_code.
            Assert.Contains("values(dbo.func_newid(),@code,@style_code,'R1','k1',3);", (string)save["sql"]);
            Assert.Contains("values(dbo.func_newid(),@code,@style_code,'R1','k2',2);", (string)save["sql"]);
            // The same batch also recomputes b_nums on a set a.b_nums= update.
            Assert.Contains("set a.b_nums=", (string)save["sql"]);
            Assert.Equal(JObject.FromObject(new { code = "B1", style_id = "ST1", style_code = "s1", depot_id = "R1", color_id = "C1" }), save["params"]);
            // Everything is committed once.
            Assert.Single(result.Db("Commit"));
        }

        [Fact]
        public void J24_Post_CreatesAConfirmedTransferPerRegionInsideOneTransaction()
        {
            // Posting (登账) an audited bill with lines in two regions.
            var result = Api.Run(new
            {
                api = "business.ata.fh.edit",
                @params = new { id = "B1", typename = "登账", date = "2026-03-06", dpk = true },
                rows = new object[]
                {
                    Info, States(1), new[] { new { id = "q1" } }, None, None,
                    new[] { new { id = "B1", setdepot_id = "FH1", setmerchant_id = "M0", selltype = "1" } },
                    new[] { new { id = "s1", style_id = "ST1" } },
                    new[] { new { style_code = "s1", depot_id = "R1", merchant_id = "M1", clothing_id = "k1", nums = 3 },
                            new { style_code = "s1", depot_id = "R2", merchant_id = "M2", clothing_id = "k1", nums = 2 } },
                },
            });

            Assert.True(result.Success());
            var log = result.Db();
            int begin = log.FindIndex(e => (string)e["call"] == "BeginTransaction"), commit = log.FindIndex(e => (string)e["call"] == "Commit");
            // The commit must be the very last logged call, so nothing runs after the transaction
            // closes.
            Assert.True(begin >= 0 && commit == log.Count - 1);
            // Each call to the bill-number generator gives one transfer id; two regions give two.
            var moves = result.Db("DASystemFormBill.GetID").Select(e => (string)e["params"]["id"]).ToList();
            Assert.Equal(2, moves.Count);
            Assert.Equal(2, result.Db("Execute").Count(e => ((string)e["sql"]).Contains("insert into u_move(")));
            foreach (var move in moves)
            {
                // All calls logged with a billId equal to this transfer, in order: refreshed
                // twice, then checked, confirmed (ChkSure, Sure) and read back (GetSure).
                var calls = log.Where(e => (string)e["params"]?["billId"] == move).Select(e => (string)e["call"]);
                Assert.Equal(new[] { "BLRefreshSummary.RefreshMove", "BLStylePriceRefreshPublic.RefreshPricePublic", "BLArchivesStyle.GetStyleQuotadp",
                    "BLRefreshSummary.RefreshMove", "BLStylePriceRefreshPublic.RefreshPricePublic", "BLFormCheckCommon.GetMoveset",
                    "DSMove.ChkSure", "DSMove.Sure", "DSMove.GetSure" }, calls);
            }
            Assert.Equal(2, result.Db("BLFormCheckCommon.CheckLockzmDate").Count);
            // The log entries from BeginTransaction up to just before Commit hold 22 dotted
            // (non-raw-SQL) calls, and the whole log also holds 22, so every one of them runs
            // inside the transaction.
            Assert.Equal(22, log.Skip(begin).Take(commit - begin).Count(e => ((string)e["call"]).Contains('.')));
            Assert.Equal(22, log.Count(e => ((string)e["call"]).Contains('.')));
            var update = result.Db("Update").Single();
            // After the transfers the bill's own state becomes 2.
            Assert.Equal(2, (int)update["params"]["set"]["states"]);
            Assert.Equal("B1", (string)update["params"]["where"]["id"]);
        }

        [Fact]
        public void J25_DetailReport_GivesSizesAndRows()
        {
            var result = Api.Run(new
            {
                api = "business.ata.fh.mxb.get",
                @params = new { id = "B1", depot_id = "FH1" },
                rows = new object[] { new[] { new { sizeid = "S" }, new { sizeid = "M" } }, new[] { new { depotid = "R1", bd_total = 3 }, new { depotid = "R2", bd_total = 2 } } },
            });

            // The first result set becomes the size header list and the second the per-region
            // rows.
            Assert.Equal(new[] { "S", "M" }, result.Data()["sizes"].Select(r => (string)r["sizeid"]));
            Assert.Equal(new[] { 3, 2 }, result.Data()["datas"].Select(r => (int)r["bd_total"]));
            // Every query is bound to the bill id as @code; depot_id is not checked.
            Assert.All(result.Db("Query"), e => Assert.Equal("B1", (string)e["params"]["code"]));
        }

        [Theory]
        [InlineData("business.ata.fh.bill.calc", "非草稿状态的单不允许操作！")]
        [InlineData("business.ata.fh.selectstyle", "非草稿状态的单不允许编辑！")]
        [InlineData("business.ata.fh.styles.del", "非草稿状态的单不允许删除！")]
        [InlineData("business.ata.billfhstyle.del", "非草稿状态的单不允许编辑！")]
        [InlineData("business.ata.fh.bill.refresh", "非草稿状态的单不允许编辑！")]
        [InlineData("business.ata.fh.stylesub.save", "非草稿状态的单不允许编辑！")]
        [InlineData("business.ata.autofh.save", "非草稿状态的单不允许编辑！")]
        [InlineData("business.ata.autofh2.save", "非草稿状态的单不允许编辑！")]
        [InlineData("business.ata.fh.del", "非草稿状态的单不允许删除！")]
        public void EditingActions_RefuseANonDraftBillAndWriteNothing(string api, string message)
        {
            // State 1 makes the bill non-draft; subs is an empty JSON array string so
            // stylesub.save gets past its own parsing.
            var result = Api.Run(new { api, @params = new { id = "B1", depot_id = "FH1", subs = "[]" }, rows = new[] { States(1) } });

            Assert.False(result.Success());
            Assert.Equal(message, result.Message());
            // The only logged call is the state read; the refusal comes before any write.
            Assert.Single(result.Db());
        }

        [Theory]
        [InlineData("审核", 1, "非草稿状态的单不允许审核！")]
        [InlineData("登账", 0, "非审核状态的单不允许登账！")]
        [InlineData("反审核", 0, "非审核状态的单不允许反审核！")]
        public void StateActions_RefuseTheWrongStateAndWriteNothing(string typename, int states, string message)
        {
            // 审核 needs state 0, while 登账 and 反审核 need state 1; each row gives the wrong one.
            var result = Api.Run(new { api = "business.ata.fh.edit", @params = new { id = "B1", typename }, rows = new[] { Info, States(states) } });

            Assert.Equal(message, result.Message());
            // Db with several names returns calls of any of these kinds; none may appear.
            Assert.Empty(result.Db("Update", "BeginTransaction", "Execute"));
        }

        [Theory]
        [InlineData("审核", 0, 1)]
        [InlineData("反审核", 1, 0)]
        public void AuditAndUnaudit_SetTheState(string typename, int before, int after)
        {
            // One line and two empty limit checks follow the state, so audit or unaudit passes its
            // checks.
            var rows = new object[] { Info, States(before), new[] { new { id = "q1" } }, None, None };
            var result = Api.Run(new { api = "business.ata.fh.edit", @params = new { id = "B1", typename, date = "2026-03-05" }, rows });

            Assert.True(result.Success());
            var set = result.Db("Update").Single()["params"]["set"];
            Assert.Equal(after, (int)set["states"]);
        }

        [Theory]
        [InlineData(false, false, false, "没有明细，不允许操作！")]
        [InlineData(true, true, false, "分货仓库的可配库存超出：A100")]
        [InlineData(true, false, true, "分货数不能超出欠分数!\r\n区域仓：R1\r\n款式编码：A100\r\n颜色编码：01\r\n尺码编码：M\r\n")]
        public void AuditAndPost_RefuseABillWithoutLinesOrOverItsLimits(bool lines, bool overStock, bool overShortfall, string message)
        {
            // Both audit and post run the same line and limit checks, each from its own required
            // state.
            foreach (var typename in new[] { "审核", "登账" })
            {
                // The last three result sets are the lines, the over-stock check and the
                // over-shortfall check, in that order.
                var rows = new object[]
                {
                    Info, States(typename == "审核" ? 0 : 1), lines ? new[] { new { id = "q1" } } : None,
                    overStock ? new[] { new { styleid = "A100" } } : None,
                    overShortfall ? new[] { new { depotid = "R1", styleid = "A100", colorid = "01", sizeid = "M" } } : None,
                };
                // The first failing check wins: lines, then stock, then shortfall, which matches
                // the expected messages.
                var result = Api.Run(new { api = "business.ata.fh.edit", @params = new { id = "B1", typename }, rows });

                Assert.Equal(message, result.Message());
                Assert.Empty(result.Db("Update", "BeginTransaction"));
            }
        }

        [Theory]
        [InlineData(-1, 5, 0, "输入的数据不能为负数！")]
        [InlineData(4, 3, 0, "分货数不能超出欠分数")]
        [InlineData(4, 9, 1, "分货数不能超出分货仓的可配数")]
        [InlineData(3, 9, 1, null)]
        public void StyleSubSave_LimitsToShortfallAndStockLessOtherRegions(int nums, int shortfall, int otherRegion, string message)
        {
            // One line for R1, clothing k1, with the given amount.
            var result = Api.Run(new
            {
                api = "business.ata.fh.stylesub.save",
                @params = new { id = "B1", style_id = "ST1", style_code = "s1", setdepot_id = "FH1", depot_id = "R1", color_id = "C1", subs = new[] { new { depot_id = "R1", clothing_id = "k1", nums } } },
                rows = new object[]
                {
                    States(0),
                    new object[] { new { depot_id = "FH1", clothing_id = "k1", typename = "可配", nums = 4 }, new { depot_id = "R2", clothing_id = "k1", typename = "分货", nums = otherRegion },
                                   new { depot_id = "R1", clothing_id = "k1", typename = "分货", nums = 2 }, new { depot_id = "R1", clothing_id = "k1", typename = "欠分", nums = shortfall } },
                    new[] { new { nums } },
                },
            });

            Assert.Equal(message == null, result.Success());
            if (message != null) Assert.Equal(message, result.Message());
            // A refused save writes nothing, and an accepted one writes one Execute.
            Assert.Equal(message == null ? 1 : 0, result.Db("Execute").Count);
        }

        [Fact]
        public void AutoByShortfallShare_TopsUpEachRegionFromWhatStockIsLeft()
        {
            var result = Api.Run(new
            {
                api = "business.ata.autofh.save",
                @params = new { id = "B1", depot_id = "FH1" },
                rows = new object[]
                {
                    States(0),
                    new object[] { new { depot_id = "101", clothing_id = "901", 分货 = 2, 欠分 = 4 }, new { depot_id = "102", clothing_id = "901", 分货 = 3, 欠分 = 6 },
                                   new { depot_id = "103", clothing_id = "902", 欠分 = 2 }, new { depot_id = "104", clothing_id = "903", 欠分 = 2 } },
                    new[] { new { clothing_id = "901", p_num = 3 }, new { clothing_id = "902", p_num = 5 } },
                },
            });

            Assert.True(result.Success());
            // Proportional Execute, then two reads, then one top-up Execute, all inside the
            // transaction.
            Assert.Equal(new[] { "Query", "BeginTransaction", "Execute", "Query", "Query", "Execute", "Commit" }, result.Db().Select(e => (string)e["call"]));
            // The first pass gives each region FLOOR(its share of the total shortfall × stock).
            Assert.Contains("FLOOR((a.nums*1.00/b.sum_nums)*v.p_num)", Sql(result, "Execute"));
            var regions = Sql(result, "Query", 1);
            Assert.Contains("c on (a.id = c.clothing_id and f.id=c.depot_id)", regions);
            // The second read seeds a 欠分 row of 0 in #tmp before building its dynamic SQL.
            Assert.Contains("insert into #tmp(typename,nums) values('欠分',0) declare @sql", regions);
            var topUp = Sql(result, "Execute", 1);
            // 901: 101 is 4 - 2 = 2 short and gets the full 2 from the 3 left.
            Assert.Contains("set a.nums=a.nums+2 from u_fh_quotasub a where a.code=@code and a.depot_id='101' and a.clothing_id='901'", topUp);
            // The remaining 1 piece of 901 goes to 102, though it is still 3 short.
            Assert.Contains("a.nums=a.nums+1", topUp);
            // 903 has no stock, so no line is written for it. 902 gets a new line for 103 at its
            // full shortfall of 2, linked to the bill's style through b_clothing.
            Assert.Contains("@code,b.id,'103','902',2 from b_clothing a inner join u_fh_quotastyle b on(a.style_id=b.style_id and b.code=@code) where a.id='902'", topUp);
            Assert.DoesNotContain("903", topUp);
        }

        [Fact]
        public void AutoByRegionOrder_GivesEarlierRegionsFirstAndReplacesTheLines()
        {
            var result = Api.Run(new
            {
                api = "business.ata.autofh2.save",
                @params = new { id = "B1", depot_id = "FH1" },
                rows = new object[]
                {
                    States(0),
                    new[] { new { depot_id = "101", style_code = "501", clothing_id = "901", nums = 2 }, new { depot_id = "102", style_code = "501", clothing_id = "901", nums = 4 },
                            new { depot_id = "103", style_code = "501", clothing_id = "901", nums = 1 } },
                    new[] { new { clothing_id = "901", p_num = 5 } },
                },
            });

            Assert.True(result.Success());
            // The bill's lines are all deleted before the new ones are inserted.
            Assert.Equal("delete from u_fh_quotasub where code=@code", Sql(result, "Execute"));
            var insert = Sql(result, "Execute", 1);
            Assert.Contains("@code,'501','101','901',2", insert);
            // 101 takes 2 of the 5, and 102 gets the 3 left, not its 4.
            Assert.Contains("@code,'501','102','901',3", insert);
            // Nothing is left for 103, so it gets no line.
            Assert.DoesNotContain("103", insert);
        }

        [Theory]
        [InlineData("business.ata.regiondpt.del", true, "操作失败，已有分货单据使用过此仓，单据编号：FQ1")]
        [InlineData("business.ata.fhdpt.del", false, "操作失败，已有调拨单据使用过此仓，单据编号：FQ1")]
        public void WarehouseDelete_IsRefusedWhileABillUsesIt(string api, bool byDistributionBill, string message)
        {
            var used = new[] { new { code = "FQ1" } };
            // Regions are checked against distribution bills in the first read. Warehouses are
            // checked in the second, after an empty first result.
            var result = Api.Run(new { api, @params = new { ids = "a@b" }, rows = byDistributionBill ? new object[] { used } : new object[] { None, used } });

            Assert.Equal(message, result.Message());
            // The '@'-separated ids "a@b" reach every query as "a,b".
            Assert.All(result.Db(), e => Assert.Equal("a,b", (string)e["params"]["ids"]));
            Assert.DoesNotContain(result.Db(), e => ((string)e["sql"]).Contains("delete from"));
        }

        [Theory]
        [InlineData("business.ata.regiondptsub.set", true, "区域仓的需求店铺里不能设置本区域仓！")]
        [InlineData("business.ata.regiondptsub.set", false, "\r\n计算方式相同的需求店铺不能出现在两个区域仓的需求店铺内。\r\n区域仓：R2\r\n店铺：S9\r\n计算方式：补货单\r\n")]
        [InlineData("business.ata.regiondpt.edit", false, "\r\n计算方式相同的需求店铺不能出现在两个区域仓的需求店铺内。\r\n区域仓：R2\r\n店铺：S9\r\n计算方式：补货单\r\n")]
        public void RegionStores_RefuseTheRegionItselfAndAStoreTwiceForOneType(string api, bool itself, string message)
        {
            // A row showing store S9 already under region R2 for d_type 1, which the message shows
            // as 补货单.
            var clash = new[] { new { regiondepotid = "R2", depotid = "S9", d_type = 1 } };
            // edit checks clashes in its first read, while set reads d_types first and then either
            // the self-reference check (a non-empty row refuses) or, after it comes back empty,
            // the clash check.
            var rows = api.EndsWith(".edit") ? new object[] { clash }
                : itself ? new object[] { new[] { new { d_types = "0,1" } }, new[] { new { x = 1 } } }
                : new object[] { new[] { new { d_types = "0,1" } }, None, clash };
            var result = Api.Run(new { api, @params = new { id = "r1", depot_id = "D1", d_types = "1" }, rows });

            Assert.Equal(message, result.Message());
            Assert.Empty(result.Db("Execute", "Update"));
        }

        [Theory]
        [InlineData("business.ata.args.save", "没有需要保存的数据！")]
        [InlineData("business.ata.fhstyle.del", "分货款式加入之后不允许移除。")]
        public void RefusedOutright_WriteNothing(string api, string message)
        {
            // Both actions refuse before any read: args.save has no list to save, and fhstyle.del
            // refuses every removal.
            var result = Api.Run(new { api, @params = new { ids = "p1" } });

            Assert.Equal(message, result.Message());
            Assert.Empty(result.Db());
        }
    }
}
