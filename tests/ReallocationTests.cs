/*
 * Exercises the regional reallocation bill through Api.Run: creating and listing it, recalculating
 * its regions and styles, saving per-size quantities against the source region's stock, and the
 * audit and posting state changes. Each request supplies rows, the canned answers to the
 * endpoint's reads in the order it makes them. The tests then inspect the recorded calls by kind:
 * Query, Execute, Update, transaction markers and module calls. Draft, Audited and None answer the
 * bill's state read with state 0, state 1 and nothing. Refusals are checked both by their message
 * and by the absence of writes.
 */
using System.Linq;
using Xunit;

namespace DALTENIA.TelriNix.Tests
{
    /// <summary>Regional reallocation (区域仓分货调整), jobs J31-J34, BLFHTZ.</summary>
    public class ReallocationTests
    {
        static readonly object[] Draft = { new { states = 0 } };
        static readonly object[] Audited = { new { states = 1 } };
        static readonly object[] None = new object[0];

        // Available stock of the source region RA, as GetRegionDptSizeDetail answers it.
        static readonly object[] Stock =
        {
            new { clothing_id = "K1", styleid = "A100", colorid = "01", sizeid = "S", nums = 10 },
            new { clothing_id = "K2", styleid = "A100", colorid = "01", sizeid = "M", nums = 6 },
        };

        /// <summary>
        /// Builds the stylesub.save params for bill B1, whose source region is RA; each entry in
        /// subs is one region and size quantity, and each is checked against Stock.
        /// </summary>
        static object SaveSubs(params object[] subs) => new
        {
            id = "B1", style_id = "ST1", style_code = "S1", setdepot_id = "RA", depot_id = "R1", color_id = "C1", subs,
        };

        [Fact]
        public void J31_NewBill_IsInsertedUnderTheNamesItsReadersUse()
        {
            // With no id in params a new bill is created: one Insert into u_fh_quota, and the id
            // and code returned to the caller must be the ones written.
            var result = Api.Run(new { api = "business.ata.tz.bill.save", @params = new { setdepot_id = "RA", comment = "c" } });

            Assert.True(result.Success());
            var insert = result.Db("Insert").Single();
            Assert.Equal("u_fh_quota", (string)insert["table"]);
            var values = insert["params"];
            Assert.Equal((string)result.Data()["id"], (string)values["id"]);
            Assert.Equal((string)result.Data()["code"], (string)values["code"]);
            Assert.Equal(2, (int)values["dtype"]); // the list reads a.dtype=2
            Assert.Equal("RA", (string)values["setdepot_id"]);
            Assert.Equal("tester", (string)values["cr_name"]);
            Assert.NotNull(values["cr_date"]);
            // Bill numbering goes through DASystemFormBill.GetID, and the test pins the formType
            // it is asked for.
            Assert.Equal("sys_0922", (string)result.Db("DASystemFormBill.GetID").Single()["params"]["formType"]);
        }

        [Fact]
        public void J31_EditedBill_IsUpdatedAndTheListFiltersOnAdjustments()
        {
            // With an id, the same endpoint updates instead: setdepot_id goes in the set part, the
            // id goes in the where part, and nothing is inserted.
            var edit = Api.Run(new { api = "business.ata.tz.bill.save", @params = new { id = "B1", code = "T1", setdepot_id = "RB", comment = "c" } });
            var update = edit.Db("Update").Single()["params"];
            Assert.Equal("RB", (string)update["set"]["setdepot_id"]);
            Assert.Equal("B1", (string)update["where"]["id"]);
            Assert.Empty(edit.Db("Insert"));

            var list = Api.Run(new
            {
                api = "business.ata.tz.bills.get",
                @params = new { pageindex = 1, pagesize = 10, filter_states = "0", filter_style = "1" },
                rows = new[] { new[] { new { id = "B1", cr_date = "2026-12-01" }, new { id = "B2", cr_date = "2026-12-05" } } },
            });
            // B2, with the later cr_date, is returned ahead of B1, and RecordCount counts both
            // rows.
            Assert.Equal(new[] { "B2", "B1" }, list.Data().Select(r => (string)r["id"]));
            Assert.Equal(2, (int)list.Response()["RecordCount"]);
            // filter_style turns the paged SQL into an exists() over u_fh_quotastyle; a.dtype=2
            // keeps only reallocation bills, and the join on setdepot_id brings in the source
            // region.
            var sql = (string)list.Db("PageQuery").Single()["sql"];
            Assert.Contains("a.dtype=2", sql);
            Assert.Contains("a.setdepot_id=b.id", sql);
            Assert.Contains("FROM dbo.u_fh_quotastyle a WHERE exists(", sql);
        }

        [Theory]
        [InlineData(0, true)]
        [InlineData(1, false)]
        public void J31_Delete_OnlyADraft(int states, bool deleted)
        {
            // The single rows entry answers the state read. State 0 lets the one delete Execute
            // run. State 1 stops the call with the draft-only message and records no Execute.
            var result = Api.Run(new { api = "business.ata.tz.del", @params = new { id = "B1" }, rows = new[] { new[] { new { states } } } });

            Assert.Equal(deleted, result.Success());
            Assert.Equal(deleted ? 1 : 0, result.Db("Execute").Count);
            if (!deleted) Assert.Equal("非草稿状态的单不允许删除！", result.Message());
            else Assert.Contains("delete from u_fh_quota where id=@id", (string)result.Db("Execute")[0]["sql"]);
        }

        [Fact]
        public void J31_OpenBill_ReadsStylesAgainstTheSourceRegion()
        {
            var result = Api.Run(new
            {
                api = "business.ata.tz.bill.get",
                @params = new { id = "B1" },
                rows = new object[] { new[] { new { id = "B1", setdepot_id = "RA" } }, new[] { new { style_id = "ST1" }, new { style_id = "ST2" } } },
            });

            Assert.Equal(2, result.Data()["styles"].Count());
            // The second read lists the bill's styles. It takes the bill id as code and takes
            // setdepot_id from the head row returned by the first read.
            var styles = result.Db("Query")[1]["params"];
            Assert.Equal("B1", (string)styles["code"]);
            Assert.Equal("RA", (string)styles["setdepot_id"]);
        }

        [Fact]
        public void J32_Calc_SyncsRegionsAndStylesThenCleansOrphanLines()
        {
            var result = Api.Run(new { api = "business.ata.tz.bill.calc", @params = new { id = "B1", depot_id = "RA" }, rows = new[] { Draft } });

            Assert.True(result.Success());
            // The state read happens before the transaction opens, and all three writes fall
            // inside that one transaction, which ends in Commit.
            Assert.Equal(new[] { "Query", "BeginTransaction", "Execute", "Execute", "Execute", "Commit" }, result.Db().Select(e => (string)e["call"]));
            var writes = result.Db("Execute");
            // The first write merges regions from power.dbo.power_dpt1001 into u_fh_quotadpt for
            // source region RA and bill B1; the two later writes are keyed by the bill id passed
            // as code.
            Assert.Contains("power.dbo.power_dpt1001", (string)writes[0]["sql"]);
            Assert.Contains("merge into u_fh_quotadpt", (string)writes[0]["sql"]);
            Assert.Equal("RA", (string)writes[0]["params"]["depot_id"]);
            Assert.Equal("B1", (string)writes[0]["params"]["id"]);
            Assert.All(writes.Skip(1), w => Assert.Equal("B1", (string)w["params"]["code"]));
        }

        [Theory]
        [InlineData("business.ata.tz.bill.calc")]
        [InlineData("business.ata.tz.bill.refresh")]
        [InlineData("business.ata.tz.dpts.del")]
        [InlineData("business.ata.tz.styles.del")]
        [InlineData("business.ata.tzstyle.del")]
        [InlineData("business.ata.tz.stylesub.save")]
        public void J32_J33_ANonDraftBill_IsNotChanged(string api)
        {
            // Audited answers the state read with 1, so each listed endpoint must stop after that
            // one Query, before any transaction or write. The params carry ids, subs and depot_id
            // so that one request shape serves all six endpoints.
            var result = Api.Run(new { api, @params = new { id = "B1", depot_id = "RA", ids = "S1@S2", subs = None }, rows = new[] { Audited } });

            Assert.False(result.Success());
            Assert.StartsWith("非草稿状态的单不允许", result.Message());
            Assert.Equal(new[] { "Query" }, result.Db().Select(e => (string)e["call"]));
        }

        [Fact]
        public void J32_DeleteStyles_TakesTheIdsSeparatedByAt()
        {
            // ids arrives separated by @ and reaches the delete as a comma list, so S1@S2 becomes
            // S1,S2; the delete runs as the second Query, after the state read.
            var result = Api.Run(new { api = "business.ata.tzstyle.del", @params = new { id = "B1", ids = "S1@S2" }, rows = new[] { Draft } });

            Assert.True(result.Success());
            var delete = result.Db("Query")[1];
            Assert.Equal("S1,S2", (string)delete["params"]["ids"]);
            Assert.Contains("delete from u_fh_quotasub", (string)delete["sql"]);
        }

        [Fact]
        public void J32_MissingBill_IsReported()
        {
            // No rows are supplied, so the state read finds no bill and the missing-bill message
            // comes back.
            var result = Api.Run(new { api = "business.ata.tz.dpts.del", @params = new { id = "B9" } });

            Assert.Equal("单据不存在！", result.Message());
        }

        [Fact]
        public void J33_SaveQuantities_ForTwoRegionsWithinStock()
        {
            // Rows in read order are the state, RA's stock, one quantity read for each saved line
            // (the second keyed by R2), then the style total. Each saved quantity is added to its
            // read value and compared with stock. K1 gives 3 + 4 = 7, within 10. K2 gives 2 + 4 =
            // 6, exactly its stock of 6. Both pass, and the returned total is 5.
            var result = Api.Run(new
            {
                api = "business.ata.tz.stylesub.save",
                @params = SaveSubs(new { depot_id = "R1", clothing_id = "K1", nums = 3 }, new { depot_id = "R2", clothing_id = "K2", nums = 2 }),
                rows = new object[] { Draft, Stock, new[] { new { nums = 4 } }, new[] { new { nums = 4 } }, new[] { new { nums = 5 } } },
            });

            Assert.True(result.Success());
            Assert.Equal(5, (int)result.Data());
            var reads = result.Db("Query");
            Assert.Equal("RA", (string)reads[1]["params"]["depot_id"]); // the source region's stock
            Assert.Equal("R2", (string)reads[3]["params"]["depot_id"]); // the other regions' lines on this bill
            var save = result.Db("Execute").Single();
            // Both lines go into one Execute as literal values, with the bill id and style code
            // passed as parameters.
            Assert.Contains("values(dbo.func_newid(),@code,@style_code,'R1','K1',3);", (string)save["sql"]);
            Assert.Contains("values(dbo.func_newid(),@code,@style_code,'R2','K2',2);", (string)save["sql"]);
            Assert.Equal("B1", (string)save["params"]["code"]);
            Assert.Equal("S1", (string)save["params"]["style_code"]);
            // Commit is the second-to-last recorded call, so the lines are committed before the
            // request's final call.
            Assert.Equal("Commit", (string)result.Db()[result.Db().Count - 2]["call"]);
        }

        /// <summary>
        /// K2 (size M) has a stock of 6. In the first case 7 + 0 = 7 and in the second 3 + 4 = 7;
        /// both are one over, so the message gives a difference of -1 with style, color and size.
        /// K9 has no stock row at all, so its message carries no detail.
        /// </summary>
        [Theory]
        [InlineData("K2", 7, 0, "调整数不能超出区域仓的可配数,差异：-1\n[款式编号]A100\n[颜色]01\n[尺码]M")]
        [InlineData("K2", 3, 4, "调整数不能超出区域仓的可配数,差异：-1\n[款式编号]A100\n[颜色]01\n[尺码]M")]
        [InlineData("K9", 1, 0, "调整数不能超出区域仓的可配数")]
        public void J33_QuantityBeyondTheSourceRegionsStock_IsRefused(string clothing, int nums, int otherRegions, string message)
        {
            var result = Api.Run(new
            {
                api = "business.ata.tz.stylesub.save",
                @params = SaveSubs(new { depot_id = "R1", clothing_id = clothing, nums }),
                rows = new object[] { Draft, Stock, new[] { new { nums = otherRegions } } },
            });

            Assert.Equal(message, result.Message());
            Assert.Empty(result.Db("Execute"));
        }

        [Fact]
        public void J33_SizeAndRegionViews_ReadTheBillAsCode()
        {
            // Both views get the same params; the bill id is passed as id but must reach the SQL
            // as @code.
            var p = new { id = "B1", style_id = "ST1", color_id = "C1", depot_id = "RA", colorid = "01", colorname = "红" };
            var sizes = Api.Run(new { api = "business.ata.tz.stylesub.get", @params = p, rows = new[] { new[] { new { S = 3 }, new { S = 10 } } } });
            var detail = Api.Run(new
            {
                api = "business.ata.tz.detail.get",
                @params = p,
                rows = new object[] { new[] { new { clothing_id = "K1" }, new { clothing_id = "K2" } }, new[] { new { depot_id = "R1" }, new { depot_id = "R2" } } },
            });

            // The returned rows hold no colorname, so each row must take the colorname given in
            // params.
            Assert.Equal(new[] { "红", "红" }, sizes.Data().Select(r => (string)r["colorname"]));
            Assert.Equal(2, detail.Data()["datas"].Count());
            // The size view's check uses its only read; the detail view's uses its second read,
            // which is the region read after the sizes.
            foreach (var read in new[] { sizes.Db("Query")[0], detail.Db("Query")[1] })
            {
                Assert.Contains("sub.code=@code", (string)read["sql"]);
                Assert.Equal("B1", (string)read["params"]["code"]);
            }
        }

        [Fact]
        public void J34_Post_MakesOneConfirmedTransferPerTargetRegion()
        {
            // Rows: state 1, one line, an empty over-stock answer, the bill head, its two styles,
            // then three lines spread over target regions R1 and R2. dpk is set, which brings in
            // the style quota call.
            var result = Api.Run(new
            {
                api = "business.ata.tz.edit",
                @params = new { id = "B1", typename = "登账", date = "2026-12-13", dpk = true },
                rows = new object[]
                {
                    Audited, new[] { new { id = "L1" } }, None,
                    new[] { new { id = "B1", setdepot_id = "RA", setmerchant_id = "MA" } },
                    new[] { new { id = "S1", style_id = "ST1" }, new { id = "S2", style_id = "ST2" } },
                    new[]
                    {
                        new { style_code = "S1", depot_id = "R1", merchant_id = "M1", clothing_id = "K1", nums = 3 },
                        new { style_code = "S2", depot_id = "R1", merchant_id = "M1", clothing_id = "K3", nums = 1 },
                        new { style_code = "S1", depot_id = "R2", merchant_id = "M2", clothing_id = "K2", nums = 2 },
                    },
                },
            });

            Assert.True(result.Success());
            // There is one transfer per distinct target region: R1 holds two lines and R2 one, so
            // GetID is called twice.
            var moves = result.Db("DASystemFormBill.GetID").Select(e => (string)e["params"]["id"]).ToList();
            Assert.Equal(2, moves.Count);
            var heads = result.Db("Execute").Take(2).Select(e => (string)e["sql"]).ToList();
            // Each transfer head carries the bill id and the source merchant and region (MA, RA),
            // followed by the target region and merchant.
            Assert.Contains("'B1',12,'MA','RA','R1','M1'", heads[0]);
            Assert.Contains("'B1',12,'MA','RA','R2','M2'", heads[1]);
            // All three lines of both transfers are inserted by the third Execute, after the two
            // heads.
            var lines = (string)result.Db("Execute")[2]["sql"];
            Assert.Equal(3, lines.Split("insert into u_movesub").Length - 1);
            // Each of these module calls is made once per transfer, in transfer order.
            foreach (var call in new[] { "BLFormCheckCommon.GetMoveset", "DSMove.ChkSure", "DSMove.Sure", "DSMove.GetSure", "BLArchivesStyle.GetStyleQuotadp" })
                Assert.Equal(moves, result.Db(call).Select(e => (string)e["params"]["billId"]));
            // With dpk set there are two refresh calls per transfer, so 2 × 2 = 4.
            Assert.Equal(4, result.Db("BLRefreshSummary.RefreshMove").Count);
            Assert.Equal(4, result.Db("BLStylePriceRefreshPublic.RefreshPricePublic").Count);
            // The lock-date check is made against the source region only.
            Assert.All(result.Db("BLFormCheckCommon.CheckLockzmDate"), e => Assert.Equal("RA", (string)e["params"]["depotId"]));
            var posted = result.Db("Update").Single()["params"];
            Assert.Equal(2, (int)posted["set"]["states"]);
            // Setting the bill to state 2 is the last write, and Commit follows it as the final
            // call.
            Assert.Equal(new[] { "Update", "Commit" }, result.Db().TakeLast(2).Select(e => (string)e["call"]));
        }

        [Fact]
        public void J34_Audit_ChecksLinesAndStockThenMarksAudited()
        {
            var audit = new { id = "B1", typename = "审核", date = "2026-12-13" };
            // Audit reads the state, then the lines, then the over-stock check; an empty third
            // answer means no size exceeds the region's stock.
            var ok = Api.Run(new { api = "business.ata.tz.edit", @params = audit, rows = new[] { Draft, new[] { new { id = "L1" } }, None } });
            var set = ok.Db("Update").Single()["params"]["set"];
            Assert.Equal(1, (int)set["states"]);
            Assert.Equal("tester", (string)set["chk_name"]);
            // The over-stock query groups the bill's lines by clothing_id and filters the groups
            // with HAVING.
            Assert.Matches(@"where a\.code=@code\s+group by a\.clothing_id\s+HAVING", (string)ok.Db("Query")[2]["sql"]);

            var noLines = Api.Run(new { api = "business.ata.tz.edit", @params = audit, rows = new[] { Draft, None } });
            Assert.Equal("没有明细，不允许操作！", noLines.Message());

            // A row from the third read names an over-stocked style, and its styleid goes into the
            // message.
            var overStock = Api.Run(new
            {
                api = "business.ata.tz.edit",
                @params = audit,
                rows = new[] { Draft, new[] { new { id = "L1" } }, new object[] { new { clothing_id = "K1", styleid = "A100" } } },
            });
            Assert.Equal("区域仓库的可配库存超出：A100", overStock.Message());
            // Neither refusal writes the state.
            Assert.Empty(noLines.Db("Update").Concat(overStock.Db("Update")));
        }

        /// <summary>
        /// Each case starts from a state the change does not accept: audit from 1, post from 0,
        /// unaudit from 2. Unposting is refused outright.
        /// </summary>
        [Theory]
        [InlineData("审核", 1, "非草稿状态的单不允许审核！")]
        [InlineData("登账", 0, "非审核状态的单不允许登账！")]
        [InlineData("反审核", 2, "非审核状态的单不允许反审核！")]
        [InlineData("反登账", 2, "不允许反登账！")]
        public void J34_StateChange_FromTheWrongState_IsRefused(string typename, int states, string message)
        {
            var result = Api.Run(new { api = "business.ata.tz.edit", @params = new { id = "B1", typename }, rows = new[] { new[] { new { states } } } });

            Assert.Equal(message, result.Message());
            // No Update, no Execute and no transfer numbering may happen before the refusal.
            Assert.Empty(result.Db("Update", "Execute", "DASystemFormBill.GetID"));
        }

        [Fact]
        public void J34_Post_WithoutShopPackingSkipsTheStyleQuota()
        {
            // Without dpk, the single transfer to R1 skips the style quota call and gets one
            // refresh call instead of two.
            var result = Api.Run(new
            {
                api = "business.ata.tz.edit",
                @params = new { id = "B1", typename = "登账" },
                rows = new object[]
                {
                    Audited, new[] { new { id = "L1" } }, None, new[] { new { setdepot_id = "RA" } }, new[] { new { id = "S1", style_id = "ST1" } },
                    new[] { new { style_code = "S1", depot_id = "R1", clothing_id = "K1", nums = 3 } },
                },
            });

            Assert.True(result.Success());
            Assert.Empty(result.Db("BLArchivesStyle.GetStyleQuotadp"));
            Assert.Single(result.Db("BLRefreshSummary.RefreshMove"));
        }
    }
}
