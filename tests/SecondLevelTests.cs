/*
 * Exercises second-level distribution bills through Api.Run: creating and listing a bill, syncing
 * its shops and styles, and saving per-size quantities for a shop. It also covers auto-allocation,
 * audit, unaudit and posting into per-shop allocation bills, then pricing and confirming those
 * bills. The rows given to a call are the answers its queries get in order, so each test's row
 * list follows its handler's query sequence. The editing handlers checked in StateChecks read the
 * bill state first and refuse a wrong state before writing anything.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DALTENIA.TelriNix.Tests
{
    /// <summary>Second-level distribution (J26-J30): BLSecondFHStyle with DASecondFHStyle.</summary>
    public class SecondLevelTests
    {
        /// <summary>
        /// State answers for the first query of the editing handlers: 0 is draft and 1 audited.
        /// None is an empty answer, read as a missing bill or as no offending rows.
        /// </summary>
        static readonly object Draft = new[] { new { states = 0 } };
        static readonly object Audited = new[] { new { states = 1 } };
        static readonly object None = new object[0];

        static string Sql(JObject log) => (string)log["sql"];

        // ss.stylesub.save for shop D1, style S1 colour C1 of bill B2, region R1: 10 allocatable, 5 short per size.
        static JObject SaveSizes(bool p1001007, object subs, params object[] afterRegion) => Api.Run(new
        {
            api = "business.ata.ss.stylesub.save",
            @params = new { id = "B2", style_id = "S1", style_code = "QS1", setdepot_id = "R1", depot_id = "D1", color_id = "C1", subs },
            system = new { P1001007 = p1001007 },
            rows = new[]
            {
                Draft,
                new[] { new { clothing_id = "K1", nums = 10, styleid = "ST-01", colorid = "01", sizeid = "S" }, new { clothing_id = "K2", nums = 10, styleid = "ST-01", colorid = "01", sizeid = "M" } },
                new[] { new { clothing_id = "K1", nums = 5, styleid = "ST-01", colorid = "01", sizeid = "S" }, new { clothing_id = "K2", nums = 5, styleid = "ST-01", colorid = "01", sizeid = "M" } },
            }.Concat(afterRegion),
        });

        [Fact]
        public void J26_NewBill_IsInsertedUnderTheColumnsTheListReads()
        {
            // A new bill gets its id and code from GetID under its form type. It is inserted as
            // dtype 3 with states 0 (draft), the calling user as cr_name, and a cr_date.
            var result = Api.Run(new { api = "business.ata.ss.bill.save", @params = new { setdepot_id = "R1", comment = "春季", selltype = "1" } });

            var code = (string)result.Data()["code"];
            Assert.Equal("formSSTypeUFHQuota", (string)result.Db("DASystemFormBill.GetID").Single()["params"]["formType"]);
            var insert = result.Db("Insert").Single();
            Assert.Equal("u_fh_quota", (string)insert["table"]);
            var values = (JObject)insert["params"];
            Assert.Equal(new object[] { result.Data()["id"].ToString(), code, 3, 0, "tester", "R1" },
                new object[] { (string)values["id"], (string)values["code"], (int)values["dtype"], (int)values["states"], (string)values["cr_name"], (string)values["setdepot_id"] });
            Assert.NotNull(values["cr_date"]);

            // A separate listing call: its two canned rows come back newest cr_date first, B2 then
            // B1. The SQL limits to dtype 3 and, for filter_style, to bills with a u_fh_quotastyle
            // row.
            var list = Api.Run(new
            {
                api = "business.ata.ss.bills.get",
                @params = new { pageindex = 1, pagesize = 10, filter_style = "1" },
                rows = new[] { new[] { new { id = "B1", cr_date = "2024-03-01" }, new { id = "B2", cr_date = "2024-03-02" } } },
            });
            Assert.Equal(new[] { "B2", "B1" }, list.Data().Select(r => (string)r["id"]));
            var sql = Sql(list.Db("PageQuery").Single());
            Assert.Contains("FROM dbo.u_fh_quotastyle a WHERE exists(", sql);
            Assert.Contains("a.dtype=3", sql);
            Assert.Contains("a.cr_name", sql);
        }

        [Fact]
        public void J27_Calc_SyncsShopsAndStylesFromTheUsersSelectionAndCleansOrphans()
        {
            // Only the draft state is read. Then three Executes, all keyed on bill code B2, run in
            // a transaction that ends in Commit.
            var result = Api.Run(new { api = "business.ata.ss.bill.calc", @params = new { id = "B2", depot_id = "R1" }, rows = new[] { Draft } });

            Assert.True(result.Success());
            var exec = result.Db("Execute");
            Assert.Equal(3, exec.Count);
            // The first statement draws shops and styles from the power tables for region R1. The
            // second removes rows whose style_code is no longer selected. The third is scoped to
            // the region as setdepot_id.
            Assert.Contains("power.dbo.power_dpt1001", Sql(exec[0]));
            Assert.Contains("power.dbo.power_sty1001", Sql(exec[0]));
            Assert.Equal("R1", (string)exec[0]["params"]["depot_id"]);
            Assert.Contains("style_code not in", Sql(exec[1]));
            Assert.Equal("R1", (string)exec[2]["params"]["setdepot_id"]);
            Assert.All(exec, e => Assert.Equal("B2", (string)e["params"]["code"]));
            Assert.Equal("Commit", (string)result.Db().Last()["call"]);
        }

        [Fact]
        public void J28_SaveSizes_WritesEachSizeForTheShopAndReturnsTheStyleTotal()
        {
            // Sizes S and M are checked in turn, each with its own answers after the shared ones.
            // Every size must pass before any write, so both inserts land in the last Execute.
            var result = SaveSizes(false, new[] { new { sizeid = "S", depot_id = "D1", nums = 3 }, new { sizeid = "M", depot_id = "D1", nums = 4 } },
                new[] { new { id = "K1" } }, new[] { new { nums = 1 } }, new[] { new { nums = 2 } },
                new[] { new { id = "K2" } }, None, new[] { new { nums = 0 } }, new[] { new { nums = 7 } });

            Assert.True(result.Success());
            // Data is the style total from the final answer, 7, which matches the 3 + 4 just
            // saved.
            Assert.Equal("7", (string)result.Response()["Data"]);
            var last = result.Db("Execute").Last();
            Assert.Contains("'D1','K1',3)", Sql(last));
            Assert.Contains("'D1','K2',4)", Sql(last));
            Assert.Equal("QS1", (string)last["params"]["style_code"]);
            // Query 3 follows the state, allocatable and shortfall reads, and looks up the first
            // size by its sizeid.
            Assert.Equal("S", (string)result.Db("Query")[3]["params"]["sizeid"]);
        }

        [Fact]
        public void J28_ShopNums_TakeEachShopsSalesStockAndTransitFromItsOwnRow()
        {
            var result = Api.Run(new
            {
                api = "business.ata.ss.nums.get",
                @params = new { id = "SB1", style_id = "S1", color_id = "C1", depot_id = "R1" },
                rows = new object[]
                {
                    new[] { new { size_id = "Z1", clothing_id = "K1" } },
                    new[] { "需求明细", "库存明细", "未分明细" }.SelectMany(t => new[] { new { depot_id = "D1", typename = t }, new { depot_id = "D2", typename = t } }),
                    new[] { new { depot_id = "D1", retail_nums = 9, k_num = 5, zt_num = 2 }, new { depot_id = "D2", retail_nums = 4, k_num = 2, zt_num = 6 } },
                },
            });

            // Each of the six rows (three type names for each of D1 and D2) takes retail_nums,
            // k_num and zt_num from its own shop's row: D1 gets 9, 5, 2 and D2 gets 4, 2, 6.
            Assert.All(result.Data(), r => Assert.Equal((string)r["depot_id"] == "D1" ? new[] { 9, 5, 2 } : new[] { 4, 2, 6 },
                new[] { (int)r["retail_nums"], (int)r["k_num"], (int)r["zt_num"] }));
            Assert.Equal(6, result.Data().Count());
            // The per-shop figures are read last, filtered by the bill code SB1.
            Assert.Equal("SB1", (string)result.Db("Query").Last()["params"]["code"]);
        }

        [Fact]
        public void J29_Post_MakesOneDraftAllocationBillPerShopAndListsThem()
        {
            // Posting needs an audited bill. The answers then give the line check, two empty
            // answers, the bill header, the style map and the shop lines.
            var result = Api.Run(new
            {
                api = "business.ata.ss.edit",
                @params = new { id = "B2", typename = "登账", date = "2024-03-06", dpk = true },
                rows = new[]
                {
                    Audited, new[] { new { id = "L1" } }, None, None,
                    new[] { new { id = "B2", setdepot_id = "R1", setmerchant_id = "M0", selltype = "1", comment = "春季" } },
                    new[] { new { id = "QS1", style_id = "S1" }, new { id = "QS2", style_id = "S2" } },
                    new[]
                    {
                        new { style_code = "QS1", depot_id = "D1", merchant_id = "M1", clothing_id = "K1", nums = 3 },
                        new { style_code = "QS1", depot_id = "D2", merchant_id = "M2", clothing_id = "K1", nums = 1 },
                        new { style_code = "QS2", depot_id = "D2", merchant_id = "M2", clothing_id = "K3", nums = 2 },
                    },
                },
            });

            Assert.True(result.Success());
            // The lines split by shop: D1 has K1 x3, and D2 has K1 x1 and K3 x2. That gives two
            // bills, each carrying its shop's merchant.
            var ids = result.Data().Select(r => (string)r["id"]).ToArray();
            Assert.Equal(2, ids.Length);
            var heads = result.Db("Execute").Where(e => Sql(e).Contains("insert into u_quota(")).Select(Sql).ToList();
            Assert.Contains($"values('{ids[0]}','1',0,", heads[0]);
            Assert.Contains("'B2',1,'M0','R1','D1','M1'", heads[0]);
            Assert.Contains("'B2',1,'M0','R1','D2','M2'", heads[1]);
            Assert.Equal(2, result.Db("DASystemFormBill.GetID").Count);
            // Each new bill is refreshed twice and gets one GetStyleQuotadp call, in the order the
            // ids were returned.
            Assert.Equal(ids.SelectMany(i => new[] { i, i }), result.Db("BLRefreshSummary.RefreshQuota").Select(e => (string)e["params"]["billId"]));
            Assert.Equal(ids, result.Db("BLArchivesStyle.GetStyleQuotadp").Select(e => (string)e["params"]["billId"]));
            Assert.Equal(4, result.Db("BLStylePriceRefreshPublic.RefreshPricePublic").Count);
            // B2 is set to state 2 only after the shop bills are made, and then the transaction
            // commits.
            Assert.Equal(2, (int)result.Db("Update").Single()["params"]["set"]["states"]);
            Assert.Equal("Commit", (string)result.Db().Last()["call"]);
        }

        [Fact]
        public void J30_ConfirmAllocationBill_ChecksLockAndStockThenConfirms()
        {
            // A bill neither confirmed nor checked, with sure_quota set, goes through the
            // lock-date check for its region R1, then GetQuota, then ChkSure before Sure.
            var result = Api.Run(new
            {
                api = "business.ata.ss.quotabill.states.edit",
                @params = new { id = "Q1", sure_quota = true, date = "2024-03-07" },
                rows = new[] { new[] { new { id = "Q1", sure = 0, chk_sure = 0, setdepot_id = "R1" } } },
            });

            Assert.True(result.Success());
            Assert.Equal(new[] { "Query", "BLRefreshSummary.RefreshQuota", "BLFormCheckCommon.CheckLockzmDate", "BLFormCheckCommon.GetQuota", "DSQuota.ChkSure", "DSQuota.Sure" },
                result.Db().Select(e => (string)e["call"]));
            Assert.Equal("R1", (string)result.Db("BLFormCheckCommon.CheckLockzmDate").Single()["params"]["depotId"]);
            Assert.Equal("Q1", (string)result.Db("DSQuota.Sure").Single()["params"]["billId"]);
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(true, true)]
        public void SaveSizes_P1001007_SwitchesTheShortfallLimit(bool p1001007, bool saved)
        {
            // Size S asks for 6 against 5 short and 10 allocatable. With P1001007 off, the
            // shortfall caps it (5 − 6 = −1) and the save fails. With it on, only the allocatable
            // limit applies and 6 is saved.
            var result = SaveSizes(p1001007, new[] { new { sizeid = "S", depot_id = "D1", nums = 6 } },
                new[] { new { id = "K1" } }, new[] { new { nums = 1 } }, new[] { new { nums = 2 } }, new[] { new { nums = 6 } });

            Assert.Equal(saved, result.Success());
            // On failure, Data returns the size's previous quantity, the answer 1; on success it
            // returns the style total answer, 6.
            Assert.Equal(saved ? "6" : "1", (string)result.Response()["Data"]);
            Assert.Equal(saved, result.Db("Execute").Any());
            if (!saved) Assert.StartsWith("参数控制：P1001007 分货数不能超出欠分数,差异：-1", result.Message());
        }

        /// <summary>
        /// Negative quantities are refused outright, and 9 on size M breaks the region's
        /// allocatable limit. The message names the style, colour and size from the allocatable
        /// row.
        /// </summary>
        [Theory]
        [InlineData(-2, "不允许为负数！")]
        [InlineData(9, "分货数不能超出区域仓的可配数,差异：-1\n[款式编号]ST-01\n[颜色]01\n[尺码]M")]
        public void SaveSizes_SoftFailure_GivesThePreviousQuantityAndWritesNoSize(int nums, string message)
        {
            // The size that fails comes after one that passes; neither is saved.
            var result = SaveSizes(true, new[] { new { sizeid = "S", depot_id = "D1", nums = 3 }, new { sizeid = "M", depot_id = "D1", nums } },
                new[] { new { id = "K1" } }, None, None, new[] { new { id = "K2" } }, new[] { new { nums = 1 } }, new[] { new { nums = 2 } });

            Assert.False(result.Success());
            Assert.Equal(message, result.Message());
            Assert.Equal("1", (string)result.Response()["Data"]);
            // No Execute, not even for size S, which passed: all sizes are checked before the
            // single write.
            Assert.Empty(result.Db("Execute"));
        }

        [Fact]
        public void AutoAllocate_TopsUpShortShopsFromWhatStockIsLeft()
        {
            var result = Api.Run(new
            {
                api = "business.ata.ss.autofh.save",
                @params = new { id = "B2", depot_id = "R1" },
                rows = new[]
                {
                    Draft,
                    new[] { new { depot_id = "D1", clothing_id = "K1", 分货 = 2, 欠分 = 5 }, new { depot_id = "D2", clothing_id = "K1", 分货 = 0, 欠分 = 3 }, new { depot_id = "D1", clothing_id = "K2", 分货 = 4, 欠分 = 4 } },
                    new[] { new { clothing_id = "K1", p_num = 4 }, new { clothing_id = "K2", p_num = 9 } },
                },
            });

            // K1 has 4 left. D1 needs 5 − 2 = 3, so its line rises by 3. The last 1 goes to D2,
            // which has no line yet and gets an insert of 1. K2's shop already has 4 of 4, so K2
            // is untouched.
            var topUp = Sql(result.Db("Execute").Last());
            Assert.Contains("set a.nums=a.nums+3", topUp);
            Assert.Contains("select dbo.func_newid(),@code,b.id,'D2','K1',1", topUp);
            Assert.DoesNotContain("K2", topUp);
            // The first Execute is scoped to region R1, taken from depot_id.
            Assert.Equal("R1", (string)result.Db("Execute")[0]["params"]["depot_id"]);
        }

        [Theory]
        [InlineData("审核", 0, 1)]
        [InlineData("反审核", 1, 0)]
        public void AuditAndUnaudit_MoveTheBillBetweenDraftAndAudited(string typename, int before, int after)
        {
            // Audit makes three queries here (state, lines and the over-stock check), while
            // unaudit makes only the state read.
            var result = Api.Run(new
            {
                api = "business.ata.ss.edit",
                @params = new { id = "B2", typename, date = "2024-03-05" },
                system = new { P1001007 = true },
                rows = new[] { new[] { new { states = before } }, new[] { new { id = "L1" } }, None },
            });

            Assert.True(result.Success());
            var update = result.Db("Update").Single()["params"];
            Assert.Equal(after, (int)update["set"]["states"]);
            Assert.Equal("B2", (string)update["where"]["id"]);
            Assert.Equal(typename == "审核" ? 3 : 1, result.Db("Query").Count);
        }

        [Theory]
        [InlineData("business.ata.ss.del", 1, "非草稿状态的单不允许删除！")]
        [InlineData("business.ata.ss.stylesub.save", 1, "非草稿状态的单不允许编辑！")]
        [InlineData("business.ata.ss.autofh.save", 2, "非草稿状态的单不允许编辑！")]
        [InlineData("business.ata.ss.bill.calc", 1, "非草稿状态的单不允许操作！")]
        [InlineData("审核", 1, "非草稿状态的单不允许审核！")]
        [InlineData("登账", 0, "非审核状态的单不允许登账！")]
        [InlineData("反审核", 2, "非审核状态的单不允许反审核！")]
        [InlineData("business.ata.ss.quotabillsty.dis.edit", 2, "非草稿状态的单不允许操作！")]
        [InlineData("business.ata.ss.del", null, "单据不存在！")]
        public void StateChecks_RefuseTheWrongStateAndWriteNothing(string api, int? states, string message)
        {
            // Entries not starting with "business." are typenames for ss.edit. One params object
            // carries what any of these endpoints needs, and the single answer is the bill state
            // or, when states is null, no bill.
            var edit = !api.StartsWith("business.");
            var result = Api.Run(new
            {
                api = edit ? "business.ata.ss.edit" : api,
                @params = new { id = "B2", code = "Q1", depot_id = "R1", typename = api, subs = None, styles = new[] { new { style_code = "QS-A", discount = 0.8 } } },
                rows = new[] { states == null ? None : new[] { new { states } } },
            });

            Assert.False(result.Success());
            Assert.Equal(message, result.Message());
            // A refused call neither writes nor begins a transaction.
            Assert.Empty(result.Db("Execute", "Update", "BeginTransaction"));
        }

        [Theory]
        [InlineData("lines", "没有明细，不允许操作！")]
        [InlineData("stock", "区域仓库的可配库存超出：ST-01")]
        [InlineData("shortfall", "店铺欠分超出：ST-01")]
        public void Audit_RefusesABillWithoutLinesOrOverStockOrShortfall(string fault, string message)
        {
            // over serves both as the over-stock answer and as the shortfall answer, which comes
            // last. Each fault case swaps one answer, so the earlier checks pass and the named one
            // fails.
            var over = new[] { new { clothing_id = "K1", styleid = "ST-01" } };
            var result = Api.Run(new
            {
                api = "business.ata.ss.edit",
                @params = new { id = "B2", typename = "审核", date = "2024-03-05" },
                system = new { P1001007 = false },
                rows = new[] { Draft, fault == "lines" ? None : new[] { new { id = "L1" } }, fault == "stock" ? over : None, over },
            });

            Assert.False(result.Success());
            Assert.Equal(message, result.Message());
            Assert.Empty(result.Db("Update"));
            // The stock check is the third query, totalling the bill's lines per clothing_id with
            // a HAVING filter.
            if (fault == "stock") Assert.Matches(@"where a\.code=@code\s+group by a\.clothing_id\s+HAVING", Sql(result.Db("Query")[2]));
        }

        [Theory]
        [InlineData("订货折扣", "a.p_dh_dis*b.px_price")]
        [InlineData("补货折扣", "a.p_bh_dis*b.px_price")]
        [InlineData("铺货折扣", "a.p_ph_dis*b.px_price")]
        public void Markup_RepricesEachAllocationBillWithTheChosenMarkup(string typename, string markup)
        {
            // The typename picks which markup column multiplies px_price. Each bill in ids is
            // state-checked, repriced and refreshed in turn.
            var result = Api.Run(new
            {
                api = "business.ata.ss.quotabill.dis.edit",
                @params = new { typename, ids = new[] { new { id = "Q1" }, new { id = "Q2" } } },
                rows = new[] { Draft, Draft },
            });

            Assert.True(result.Success());
            Assert.All(result.Db("Execute"), e => Assert.Contains(markup, Sql(e)));
            Assert.Equal(new[] { "Q1", "Q2" }, result.Db("Execute").Select(e => (string)e["params"]["id"]));
            Assert.Equal(new[] { "Q1", "Q2" }, result.Db("BLRefreshSummary.RefreshQuota").Select(e => (string)e["params"]["billId"]));
        }

        [Theory]
        [InlineData(0.8, null)]
        [InlineData(1.5, "折扣范围0~1")]
        public void StyleDiscount_SetsPricesWithinZeroToOne(double discount, string message)
        {
            // A discount outside 0 to 1 on any style fails the whole call before any write;
            // otherwise one batch reprices every style.
            var result = Api.Run(new
            {
                api = "business.ata.ss.quotabillsty.dis.edit",
                @params = new { code = "Q1", styles = new[] { new { style_code = "QS-A", discount = 0.9 }, new { style_code = "QS-B", discount } } },
                rows = new[] { Draft },
            });

            Assert.Equal(message, result.Message());
            if (message != null) { Assert.Empty(result.Db("Execute")); return; }
            var sql = Sql(result.Db("Execute").Single());
            // Each style sets discount, and s_price as discount × x_price, on its u_quotastyle row
            // by id and on its u_quotasub lines by bill code and style code. CRs are stripped so
            // line endings do not matter.
            Assert.Contains("set a.discount=0.9,a.s_price=0.9 * a.x_price\nfrom u_quotastyle a\nwhere a.id='QS-A'", sql.Replace("\r", ""));
            Assert.Contains("a.discount=0.8,a.s_price=0.8 * a.x_price\nfrom u_quotasub a\nwhere a.code='Q1' and a.style_code='QS-B'", sql.Replace("\r", ""));
            Assert.Equal("Q1", (string)result.Db("BLRefreshSummary.RefreshQuota").Single()["params"]["billId"]);
        }

        [Theory]
        [InlineData(1, 0, true, "")]
        [InlineData(0, 1, true, "DSQuota.Sure")]
        [InlineData(0, 0, false, "")]
        public void Confirm_SkipsConfirmedBillsAndChecksOnlyWhenNotChecked(int sure, int chkSure, bool sureQuota, string confirms)
        {
            // sure = 1 skips everything, even the refresh. Otherwise the bill is refreshed, and
            // sure_quota gates confirming: ChkSure runs only when chk_sure is 0, then Sure runs.
            var result = Api.Run(new
            {
                api = "business.ata.ss.quotabill.states.edit",
                @params = new { id = "Q1", sure_quota = sureQuota, date = "2024-03-07" },
                rows = new[] { new[] { new { id = "Q1", sure, chk_sure = chkSure, setdepot_id = "R1" } } },
            });

            Assert.True(result.Success());
            Assert.Equal(confirms, string.Join(",", result.Db().Select(e => (string)e["call"]).Where(c => c.StartsWith("DSQuota"))));
            Assert.Equal(sure == 0, result.Db("BLRefreshSummary.RefreshQuota").Any());
        }

        [Fact]
        public void Confirm_MissingBill_FailsSoftly()
        {
            // No row is given for Q9, so the call fails without reaching any DSQuota step.
            var result = Api.Run(new { api = "business.ata.ss.quotabill.states.edit", @params = new { id = "Q9", sure_quota = true, date = "2024-03-07" } });

            Assert.False(result.Success());
            Assert.DoesNotContain(result.Db(), e => ((string)e["call"]).StartsWith("DSQuota"));
        }
    }
}
