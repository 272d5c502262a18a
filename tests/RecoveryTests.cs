/*
 * Exercises the recovery bill through Api.Run: creation and listing, choosing styles, saving
 * per-region size quantities against each region's available stock, automatic recovery, and the
 * audit and posting changes that create transfers from the regions back to the warehouse. Requests
 * supply rows as canned answers to the endpoint's reads in order. The delete case also supplies
 * counts, which it reads as the rows a delete affected. The tests then check the recorded calls.
 * Two endpoints are also declared on BLSecondFHStyle, so RunCopy swaps the dispatcher's registered
 * method to run each copy under the same request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cloud.Host;
using Cloud.Public;
using DALTENIA.TelriNix.BusinessLogic;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DALTENIA.TelriNix.Tests
{
    /// <summary>Recovery (分货回收): jobs J35-J39, BLFHReturn over DAFHReturn.</summary>
    public class RecoveryTests
    {
        /// <summary>
        /// Answers a state read with one row holding the given state.
        /// </summary>
        static object[] States(int states) => new[] { new { states } };

        /// <summary>Runs the request through the dispatcher with its API name served by <paramref name="type"/>'s copy.</summary>
        static JObject RunCopy(Type type, object request)
        {
            // Reads the dispatcher's private static endpoints map by reflection; the map ties each
            // API name to the method serving it.
            var endpoints = (Dictionary<string, MethodInfo>)typeof(Dispatcher).GetField("endpoints", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var api = (string)JObject.FromObject(request)["api"];
            var served = endpoints[api];
            // Checks that the API is currently served by one of the two copies before anything is
            // swapped.
            Assert.Contains(served.DeclaringType, new[] { typeof(BLFHReturn), typeof(BLSecondFHStyle) });
            // The lock keeps RunCopy callers from swapping the map at the same time, and the
            // finally puts the registered method back even if the run throws.
            lock (endpoints)
            {
                // Picks the public method of the given type whose ApiAttr names this API; Single
                // throws if there is none or more than one.
                endpoints[api] = type.GetMethods().Single(m => m.GetCustomAttribute<ApiAttr>()?.Api == api);
                try { return Api.Run(request); }
                finally { endpoints[api] = served; }
            }
        }

        [Fact]
        public void J35_NewBill_IsInsertedUnderTheNamesTheListReads()
        {
            // With no id, a new recovery bill is inserted with dtype 1, state 0 and the chosen
            // warehouse as setdepot_id.
            var result = Api.Run(new { api = "business.ata.hs.bill.save", @params = new { setdepot_id = "FD1", comment = "c" } });

            Assert.True(result.Success());
            var insert = result.Db("Insert").Single();
            Assert.Equal("u_fh_quota", (string)insert["table"]);
            Assert.Equal((string)result.Data()["id"], (string)insert["params"]["id"]);
            // The code handed back is the one passed to DASystemFormBill.GetID.
            Assert.Equal((string)result.Data()["code"], (string)result.Db("DASystemFormBill.GetID").Single()["params"]["code"]);
            Assert.Equal(1, (int)insert["params"]["dtype"]);
            Assert.Equal("tester", (string)insert["params"]["cr_name"]);
            Assert.Equal("FD1", (string)insert["params"]["setdepot_id"]);
            Assert.Equal(0, (int)insert["params"]["states"]);

            // The inserted row is fed back as the list's answer, and the paged SQL must select the
            // same columns it was written under.
            var list = Api.Run(new { api = "business.ata.hs.bills.get", @params = new { pageindex = 1, pagesize = 20, filter_style = "1" }, rows = new[] { new[] { insert["params"] } } });
            var sql = (string)list.Db("PageQuery").Single()["sql"];
            Assert.Contains("FROM dbo.u_fh_quotastyle a WHERE exists(", sql);
            Assert.Contains("a.dtype=1", sql);
            Assert.Contains("a.cr_name", sql);
            Assert.Contains("a.setdepot_id", sql);
            Assert.Equal(1, (int)list.Response()["RecordCount"]);
        }

        [Fact]
        public void J35_EditBill_WritesTheWarehouseAsSetdepotId()
        {
            // An edit writes the chosen warehouse only as setdepot_id; depot_id stays out of the
            // set.
            var result = Api.Run(new { api = "business.ata.hs.bill.save", @params = new { id = "B1", code = "C1", setdepot_id = "FD2", comment = "c" } });

            var update = result.Db("Update").Single();
            Assert.Equal("FD2", (string)update["params"]["set"]["setdepot_id"]);
            Assert.Null(update["params"]["set"]["depot_id"]);
            Assert.Equal("B1", (string)update["params"]["where"]["id"]);
            Assert.Empty(result.Db("Insert"));
        }

        [Theory]
        [InlineData(0, 3, true)]
        [InlineData(0, 0, false)]
        [InlineData(1, 3, false)]
        public void J35_Delete_OnlyDraftsAndRollsBackWhenNothingIsDeleted(int states, int deleted, bool ok)
        {
            // counts gives the delete's affected rows. A draft with 3 deleted commits. A draft
            // with 0 deleted rolls back with the delete-failed message. State 1 is refused before
            // any Execute.
            var result = Api.Run(new { api = "business.ata.hs.del", @params = new { id = "B1" }, rows = new[] { States(states) }, counts = new[] { deleted } });

            Assert.Equal(ok, result.Success());
            Assert.Equal(states == 0, result.Db("Execute").Count == 1);
            Assert.Equal(ok ? 1 : 0, result.Db("Commit").Count);
            if (states == 0 && !ok) { Assert.Equal("删除失败！", result.Message()); Assert.Single(result.Db("Rollback")); }
            if (states > 0) Assert.Equal("非草稿状态的单不允许删除！", result.Message());
        }

        [Theory]
        [InlineData(0, "power.dbo.power_sty1001", "depot_id")]
        [InlineData(1, "from u_fh_quotastyle as power", "setdepot_id")]
        [InlineData(2, null, null)]
        public void J36_SelectStyle_MergesByTypeAndListsTheBillStyles(int type, string source, string depotParam)
        {
            var styles = new[] { new { id = "QS1", style_id = "S1" }, new { id = "QS2", style_id = "S2" } };
            // Types 0 and 1 read the state first. Type 2 gets only the styles answer, so it makes
            // no state read and no merge.
            var rows = type < 2 ? new object[] { States(0), styles } : new object[] { styles };
            var result = Api.Run(new { api = "business.ata.hs.selectstyle", @params = new { id = "B1", depot_id = "FD1", type }, rows });

            Assert.Equal(new[] { "QS1", "QS2" }, result.Data().Select(s => (string)s["id"]));
            // Type 0 merges from power.dbo.power_sty1001 keyed by depot_id, and type 1 merges from
            // the bill's own styles keyed by setdepot_id. Both take FD1 from depot_id in params.
            var merge = result.Db("Execute").SingleOrDefault();
            Assert.Equal(source == null, merge == null);
            if (merge == null) return;
            Assert.Contains(source, (string)merge["sql"]);
            Assert.Contains("\n0 as db_nums,", (string)merge["sql"]); // the sources that no join supplies
            Assert.Contains("\n0 as hs_nums--", (string)merge["sql"]);
            Assert.Equal("FD1", (string)merge["params"][depotParam]);
            Assert.Equal("B1", (string)merge["params"]["id"]);
        }

        [Theory]
        [InlineData(typeof(BLFHReturn))]
        [InlineData(typeof(BLSecondFHStyle))]
        public void J36_BillStyleDelete_BothCopiesDeleteTheListedStylesAndTheirLines(Type copy)
        {
            // ids mixes @ separators and quotes, so QS1@'QS2' must arrive as QS1,QS2 for either
            // copy.
            var result = RunCopy(copy, new { api = "business.ata.billhsstyle.del", @params = new { id = "B1", ids = "QS1@'QS2'" }, rows = new[] { States(0) } });

            Assert.True(result.Success());
            var delete = result.Db("Query")[1];
            // One statement removes both the styles and their size lines.
            Assert.Contains("delete from u_fh_quotastyle", (string)delete["sql"]);
            Assert.Contains("delete from u_fh_quotasub", (string)delete["sql"]);
            Assert.Equal("QS1,QS2", (string)delete["params"]["ids"]);
        }

        [Theory]
        [InlineData("business.ata.hs.selectstyle", 1, "非草稿状态的单不允许编辑！")]
        [InlineData("business.ata.hs.bill.calc", 1, "非草稿状态的单不允许操作！")]
        [InlineData("business.ata.hs.styles.del", 2, "非草稿状态的单不允许删除！")]
        [InlineData("business.ata.billhsstyle.del", 1, "非草稿状态的单不允许编辑！")]
        [InlineData("business.ata.hs.bill.refresh", 2, "非草稿状态的单不允许编辑！")]
        [InlineData("business.ata.hs.stylesub.save", 1, "非草稿状态的单不允许编辑！")]
        [InlineData("business.ata.autohs.save", 2, "非草稿状态的单不允许编辑！")]
        [InlineData("business.ata.autohs.save", null, "单据不存在！")]
        public void Editing_IsRefusedUnlessTheBillIsADraft(string api, int? states, string message)
        {
            // With no rows, the state read finds nothing, which autohs.save reports as a missing
            // bill.
            var rows = states == null ? new object[0] : new object[] { States(states.Value) };
            var result = Api.Run(new { api, @params = new { id = "B1", depot_id = "FD1", type = 0, ids = "QS1", subs = new object[0] }, rows });

            Assert.Equal(message, result.Message());
            // Only the state read is recorded: no transaction is opened and nothing executes.
            Assert.Empty(result.Db("Execute", "BeginTransaction"));
            Assert.Single(result.Db());
        }

        /// <summary>
        /// This is the available-stock answer: R1 has k1 of K1 and k2 of K2, and R2's 50 of K2 must
        /// not count toward R1.
        /// </summary>
        static object Detail(int k1, int k2) => new[]
        {
            new { depot_id = "R1", clothing_id = "K1", typename = "可配", nums = k1 },
            new { depot_id = "R1", clothing_id = "K2", typename = "可配", nums = k2 },
            new { depot_id = "R2", clothing_id = "K2", typename = "可配", nums = 50 },
        };

        /// <summary>
        /// Builds a stylesub.save request for style S1 (code QS1) in region R1 of bill B1, with the
        /// given answers to its reads.
        /// </summary>
        static object StyleSub(object subs, params object[] rows) => new
        {
            api = "business.ata.hs.stylesub.save",
            @params = new { id = "B1", style_id = "S1", style_code = "QS1", setdepot_id = "FD1", depot_id = "R1", color_id = "C1", subs },
            rows,
        };

        [Fact]
        public void J37_SaveQuantities_ReplacesTheRegionLinesAndReturnsTheStyleTotal()
        {
            // K1 at 3 is within its 4, K2 at 6 equals its 6, and K3 at 0 needs no stock and gets
            // no insert.
            var subs = new[] { new { depot_id = "R1", clothing_id = "K1", nums = 3 }, new { depot_id = "R1", clothing_id = "K2", nums = 6 }, new { depot_id = "R1", clothing_id = "K3", nums = 0 } };
            var result = Api.Run(StyleSub(subs, States(0), Detail(4, 6), new[] { new { nums = 9 } }));

            Assert.True(result.Success());
            // The final read answers 9, which matches 3 + 6, and the total comes back as the
            // string "9".
            Assert.Equal("9", (string)result.Response()["Data"]);
            var save = result.Db("Execute").Single();
            var sql = (string)save["sql"];
            // Lines are replaced for every clothing id of this style and color, and only the
            // non-zero sizes get an insert.
            Assert.Contains("clothing_id in(select a.id from b_clothing a where a.style_id=@style_id and a.color_id=@color_id)", sql);
            Assert.Contains("@style_code,'R1','K1',3);", sql);
            Assert.Contains("@style_code,'R1','K2',6);", sql);
            Assert.DoesNotContain("'K3'", sql);
            // The statement's parameters are exactly these five, and the bill id travels as code.
            Assert.True(JToken.DeepEquals(JObject.FromObject(new { code = "B1", style_id = "S1", style_code = "QS1", depot_id = "R1", color_id = "C1" }), save["params"]));
            // The state and stock reads come before the transaction, and the total is read after
            // the Commit.
            Assert.Equal(new[] { "Query", "Query", "BeginTransaction", "Execute", "Commit", "Query" }, result.Db().Select(e => (string)e["call"]));
        }

        [Theory]
        [InlineData("K2", 7)]   // beyond the region's available stock (another region's stock does not count)
        [InlineData("K9", 1)]   // no available stock in the region at all
        public void J37_SaveQuantities_BeyondTheRegionsAvailableStockIsRefused(string clothing, int nums)
        {
            // K1 at 4 sits exactly at its limit, so the refusal comes from the second line: K2 at
            // 7 is over its 6 even though R2 holds 50, and K9 has no stock row at all.
            var subs = new[] { new { depot_id = "R1", clothing_id = "K1", nums = 4 }, new { depot_id = "R1", clothing_id = clothing, nums } };
            var result = Api.Run(StyleSub(subs, States(0), Detail(4, 6)));

            Assert.Equal("回收数不能超出区域仓的可配数", result.Message());
            Assert.Empty(result.Db("Execute", "BeginTransaction"));
        }

        [Fact]
        public void J37_SaveOneSize_DeletesOnlyThatSize()
        {
            // A zero quantity on one size whose id holds a quote deletes only that clothing id's
            // line, with the quote doubled, and inserts nothing.
            var result = Api.Run(StyleSub(new[] { new { depot_id = "R1", clothing_id = "K'1", nums = 0 } }, States(0), Detail(4, 6)));

            var sql = (string)result.Db("Execute").Single()["sql"];
            Assert.Contains("depot_id=@depot_id and clothing_id='K''1';", sql);
            Assert.DoesNotContain("insert into", sql);
        }

        [Fact]
        public void J37_AutoRecovery_TakesAllAvailableStockOfTheActiveRegions()
        {
            // Auto recovery takes p_num as the quantity for the regions in u_fh_regiondpt with
            // states=1 and merges the result into the bill's lines.
            var result = Api.Run(new { api = "business.ata.autohs.save", @params = new { id = "B1", depot_id = "FD1" }, rows = new[] { States(0) } });

            var merge = result.Db("Execute").Single();
            Assert.Contains("v.p_num AS nums", (string)merge["sql"]);
            Assert.Contains("from u_fh_regiondpt where states=1", (string)merge["sql"]);
            Assert.Contains("MERGE INTO u_fh_quotasub", (string)merge["sql"]);
            Assert.Equal("B1", (string)merge["params"]["code"]);
        }

        [Theory]
        [InlineData("审核", 0, 1, 1)]
        [InlineData("反审核", 1, 0, 0)]
        public void J38_AuditAndUnaudit_SetTheStatesThatPostingReads(string typename, int from, int to, int sure)
        {
            // Audit needs a state-0 read, one line and an empty over-stock answer; unaudit reads
            // only the state.
            var rows = from == 0 ? new object[] { States(from), new[] { new { id = "L1" } }, new object[0] } : new object[] { States(from) };
            var result = Api.Run(new { api = "business.ata.hs.edit", @params = new { id = "B1", typename, date = "2024-03-05" }, rows });

            Assert.True(result.Success());
            var update = result.Db("Update").Single();
            // sure moves with states: 1 after audit, 0 after unaudit.
            Assert.Equal(to, (int)update["params"]["set"]["states"]);
            Assert.Equal(sure, (int)update["params"]["set"]["sure"]);
            Assert.Equal("B1", (string)update["params"]["where"]["id"]);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void J38_Post_CreatesAConfirmedTransferFromEachRegionBackToTheWarehouse(bool dpk)
        {
            // Rows: state 1, one line, an empty over-stock answer, a bill head with warehouse FD1
            // and merchant M0, two styles, and lines in R1 (two sizes) and R2 (one size).
            var result = Api.Run(new
            {
                api = "business.ata.hs.edit",
                @params = new { id = "B1", typename = "登账", date = "2024-03-06", dpk },
                rows = new object[]
                {
                    States(1), new[] { new { id = "L1" } }, new object[0],
                    new[] { new { id = "B1", setdepot_id = "FD1", setmerchant_id = "M0" } },
                    new[] { new { id = "QS1", style_id = "S1" }, new { id = "QS2", style_id = "S2" } },
                    new[]
                    {
                        new { style_code = "QS1", depot_id = "R1", clothing_id = "K1", nums = 3, merchant_id = "M1" },
                        new { style_code = "QS1", depot_id = "R1", clothing_id = "K2", nums = 6, merchant_id = "M1" },
                        new { style_code = "QS2", depot_id = "R2", clothing_id = "K5", nums = 2, merchant_id = "M2" },
                    },
                },
            });

            Assert.True(result.Success());
            // There is one transfer per source region, R1 and R2, and each is numbered with the
            // same form type.
            var bills = result.Db("DASystemFormBill.GetID").Select(e => (string)e["params"]["id"]).ToList();
            Assert.Equal(2, bills.Count);
            Assert.All(result.Db("DASystemFormBill.GetID"), e => Assert.Equal("分货退回", (string)e["params"]["formType"]));
            var inserts = result.Db("Execute").Select(e => (string)e["sql"]).ToList();
            // Each head opens with its new id and 0, then the bill id, 11, and the region's
            // merchant and depot ahead of the warehouse and its merchant.
            Assert.Contains($"values('{bills[0]}',0,", inserts[0]);
            Assert.Contains(",'B1',11,'M1','R1','FD1','M0',", inserts[0]);
            Assert.Contains(",'B1',11,'M2','R2','FD1','M0',", inserts[1]);
            // The third Execute holds every style and line insert: two styles and three sizes.
            Assert.Equal(2, inserts[2].Split("insert into u_movestyle").Length - 1);
            Assert.Equal(3, inserts[2].Split("insert into u_movesub").Length - 1);
            foreach (var module in new[] { "BLRefreshSummary.RefreshMove", "BLStylePriceRefreshPublic.RefreshPricePublic", "BLArchivesStyle.GetStyleQuotadp", "DSMove.ChkSure", "DSMove.Sure", "DSMove.GetSure" })
            {
                // Calls per transfer: each DSMove call once; GetStyleQuotadp once with dpk and
                // never without; the two refresh modules twice with dpk and once without. With two
                // transfers and dpk, each refresh module is therefore called 4 times.
                var calls = module.StartsWith("DSMove") ? 1 : module.StartsWith("BLArchives") ? (dpk ? 1 : 0) : (dpk ? 2 : 1);
                Assert.Equal(bills.SelectMany(b => Enumerable.Repeat(b, calls)), result.Db(module).Select(e => (string)e["params"]["billId"]));
            }
            // Posting leaves the bill at state 2, and Commit is the last call.
            Assert.Equal(2, (int)result.Db("Update").Single()["params"]["set"]["states"]);
            Assert.Equal("Commit", (string)result.Db().Last()["call"]);
        }

        [Theory]
        [InlineData("审核", 1, "非草稿状态的单不允许审核！")]
        [InlineData("审核", 0, "没有明细，不允许操作！")]
        [InlineData("审核", 0, "区域仓库的可配库存超出：ST-01")]
        [InlineData("登账", 0, "非审核状态的单不允许登账！")]
        [InlineData("登账", 1, "区域仓库的可配库存超出：ST-01")]
        [InlineData("反审核", 2, "非审核状态的单不允许反审核！")]
        [InlineData("反登账", 2, "不允许反登账！")]
        public void J38_AuditAndPost_RefusalsWriteNothing(string typename, int states, string message)
        {
            // Rows: the state, the lines (empty only in the no-lines case), and a stock-check row
            // that names ST-01 as over stock.
            var lines = message.StartsWith("没有明细") ? new object[0] : new[] { new { id = "L1" } };
            var result = Api.Run(new
            {
                api = "business.ata.hs.edit",
                @params = new { id = "B1", typename },
                rows = new object[] { States(states), lines, new[] { new { clothing_id = "K1", styleid = "ST-01" } } },
            });

            Assert.Equal(message, result.Message());
            // Posting from state 1 is refused on the same stock row, so the stock check runs again
            // at posting, before any transaction.
            Assert.Empty(result.Db("Update", "Execute", "BeginTransaction"));
        }

        [Theory]
        [InlineData(typeof(BLFHReturn))]
        [InlineData(typeof(BLSecondFHStyle))]
        public void J39_DetailReport_BothCopiesReturnSizesAndFigures(Type copy)
        {
            // The first read answers the sizes and the second answers the per-style, per-region
            // figures.
            var result = RunCopy(copy, new
            {
                api = "business.ata.hs.mxb.get",
                @params = new { id = "B1" },
                rows = new object[]
                {
                    new[] { new { sizeid = "S" }, new { sizeid = "M" } },
                    new[] { new { styleid = "ST-01", depotid = "R01", bd_total = 9 }, new { styleid = "ST-02", depotid = "R02", bd_total = 2 } },
                },
            });

            Assert.Equal(new[] { "S", "M" }, result.Data()["sizes"].Select(s => (string)s["sizeid"]));
            Assert.Equal(new[] { 9, 2 }, result.Data()["datas"].Select(s => (int)s["bd_total"]));
            var queries = result.Db("Query");
            Assert.Equal(2, queries.Count);
            Assert.All(queries, q => Assert.Equal("B1", (string)q["params"]["code"]));
            // Both reads take the bill id as code, and the figures query builds its size columns
            // as 'bd_' plus each size id.
            Assert.Contains("'bd_'+f.sizeid", (string)queries[1]["sql"]);
        }
    }
}
