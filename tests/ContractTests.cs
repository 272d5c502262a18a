/*
 * Drives the contract-template, contract-print and analysis-print endpoints through Api.Run and
 * judges them only by the response and the database log that the dispatcher returns. Each request
 * runs as user 1001 unless it names one. Any rows or counts it lists are queued, in order, as the
 * answers to the endpoint's reads and writes. The tests pick log entries by call name (Insert,
 * Update, Query, Execute, Delete) and check table names, bound parameters and fragments of SQL
 * text. Two shared helpers check that every filter name a statement reads is bound, and that its
 * date branches come in audited-then-posted order.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DALTENIA.TelriNix.Tests
{
    /// <summary>J8-J10: contract templates, contract prints and the gold-style analysis prints.</summary>
    public class ContractTests
    {
        /// <summary>
        /// Sent as the id parameter. The dispatcher turns a nested object into its JSON text, so
        /// the endpoint receives id as the string {"filter_brand_id":"B1",...}. Its filter_chk "1"
        /// is what the print tests later expect to find bound as the integer chk 1.
        /// </summary>
        static readonly object Filter = new { filter_brand_id = "B1", filter_depot_id = "11", filter_merchant_id = "7", filter_begdate = "2024-03-01", filter_enddate = "2024-03-31", filter_chk = "1" };

        /// <summary>Every @filter_… and @chk the statement reads is bound by that name.</summary>
        static void AllReadNamesBound(JObject entry)
        {
            var bound = ((JObject)entry["params"]).Properties().Select(p => p.Name);
            // Takes each @filter_… or @chk reference once. The \b keeps @chk from matching the
            // start of a longer name such as @chk_date, and filter_\w+ does not catch that name
            // either, so such names are not checked.
            var read = Regex.Matches((string)entry["sql"], @"@(filter_\w+|chk)\b").Select(m => m.Groups[1].Value).Distinct();
            // Except compares names ordinally, so a bound name that differs only in case from the
            // one in the SQL counts as missing. Bound names that the SQL never reads are allowed.
            Assert.Empty(read.Except(bound));
        }

        /// <summary>The audited branch filters on the audit date, the posted branch on the posting date.</summary>
        static void PostedBySureDate(JObject entry) =>
            Assert.Equal(new[] { "chk_date", "sure_date" }, Regex.Matches((string)entry["sql"], @"(chk_date|sure_date),\s*126\)").Select(m => m.Groups[1].Value));

        /// <summary>
        /// Both APIs accept handle add, but only save carries the brand and the clause text. For
        /// edit, the header's brand_id and the clause's compact_a come back null.
        /// </summary>
        [Theory]
        [InlineData("business.indentcompact.item.save", "B1", "a")]
        [InlineData("business.indentcompact.item.edit", null, null)]
        public void J8_AddTemplate_InsertsHeaderThenClauseLinkedByCompactId(string api, string brand, string clause)
        {
            var result = Api.Run(new { api, @params = new { handle = "add", compact_name = "合同", compact_head = "甲方", brand_id = "B1", compact_a = "a" } });

            Assert.True(result.Success());
            // Keeps only the Insert calls, in the order they ran, so index 0 must be the header
            // and index 1 the clause row. Each entry holds the table under table and the bound
            // values under params.
            var inserts = result.Db("Insert");
            Assert.Equal(new[] { "c_ata_indent_compact", "c_ata_indent_compactsub" }, inserts.Select(e => (string)e["table"]));
            var head = inserts[0]["params"];
            Assert.Equal(0, (int)head["ischeck"]);
            Assert.Equal(brand, (string)head["brand_id"]);
            // The clause row is tied to its header by compact_id carrying the header's generated
            // id, not by indentcompact_id.
            Assert.Equal((string)head["id"], (string)inserts[1]["params"]["compact_id"]);
            Assert.Null(inserts[1]["params"]["indentcompact_id"]);
            Assert.Equal(clause, (string)inserts[1]["params"]["compact_a"]);
        }

        /// <summary>
        /// An empty brand leaves brand_id out of the update. A queued row for the default check
        /// makes the toggle statement clear ischeck, and an empty answer makes it set ischeck.
        /// </summary>
        [Theory]
        [InlineData("", true, false, "ischeck=0")]
        [InlineData("B2", false, true, "ischeck=1")]
        public void J8_SaveEdit_KeepsBrandWhenEmptyAndTogglesDefaultByOtherDefault(string brand, bool otherDefault, bool brandSet, string toggle)
        {
            // rows is a list of result sets. With otherDefault, one set holding one row is queued
            // for the endpoint's only Query; otherwise that Query gets an empty set.
            var result = Api.Run(new
            {
                api = "business.indentcompact.item.save",
                @params = new { handle = "edit", id = "c1", brand_id = brand, compact_name = "合同", compact_a = "a2" },
                rows = otherDefault ? new[] { new[] { new { x = 1 } } } : new object[0],
            });

            Assert.True(result.Success());
            var log = result.Db("Update", "Query", "Execute");
            // The exact call order is: header update, default check, toggle, then clause update.
            Assert.Equal(new[] { "Update", "Query", "Execute", "Update" }, log.Select(e => (string)e["call"]));
            // A key missing from set reads as null, which is how the empty brand shows up here.
            Assert.Equal(brandSet, log[0]["params"]["set"]["brand_id"] != null);
            Assert.Equal("c1", (string)log[0]["params"]["where"]["id"]);
            Assert.Contains(toggle, (string)log[2]["sql"]);
            Assert.Equal("c_ata_indent_compactsub", (string)log[3]["table"]);
            Assert.Equal("c1", (string)log[3]["params"]["where"]["compact_id"]);
            Assert.Equal("a2", (string)log[3]["params"]["set"]["compact_a"]);
        }

        [Fact]
        public void J8_SetDefault_ClearsTheBrandsOtherTemplatesFirst()
        {
            var result = Api.Run(new { api = "business.indentcompact.states.edit", @params = new { id = "c2", ischeck = "1" } });

            var log = result.Db("Execute", "Update");
            // log[0] must be the clearing statement, so it runs before the update that sets this
            // template's ischeck. That update carries "1" as the string it was sent.
            Assert.Contains("SET ischeck=0", (string)log[0]["sql"]);
            Assert.Contains("a.id != @id", (string)log[0]["sql"]);
            Assert.Equal("1", (string)log[1]["params"]["set"]["ischeck"]);
            Assert.Equal("c2", (string)log[1]["params"]["where"]["id"]);
        }

        /// <summary>
        /// The first two rows test the handle of the two item APIs. The rest send an empty id,
        /// which each API must reject before any write; states.edit and item.del are sent an empty
        /// handle.
        /// </summary>
        [Theory]
        [InlineData("business.indentcompact.item.save", "copy", "c1", "未知的操作！")]
        [InlineData("business.indentcompact.item.edit", "", "c1", "未知的操作！")]
        [InlineData("business.indentcompact.item.save", "edit", "", "系统编号")]
        [InlineData("business.indentcompact.item.edit", "edit", "", "系统编号")]
        [InlineData("business.indentcompact.states.edit", "", "", "系统编号")]
        [InlineData("business.indentcompact.item.del", "", "", "系统编号")]
        public void J8_UnknownHandleOrMissingId_FailsAndWritesNothing(string api, string handle, string id, string message)
        {
            var result = Api.Run(new { api, @params = new { handle, id, compact_name = "合同" } });

            // A thrown exception reaches the response as Success false with its own message,
            // unwrapped from the reflection wrapper. The log up to the failure is still returned.
            Assert.False(result.Success());
            Assert.Contains(message, result.Message());
            // Only these four calls count as writes here; reads and other logged calls may still
            // appear.
            Assert.Empty(result.Db("Insert", "Update", "Execute", "Delete"));
        }

        /// <summary>
        /// Only the merchant print starts its batches with the #dpt depot-permission preamble.
        /// </summary>
        [Theory]
        [InlineData("business.indentcompact.print.depot.get", false)]
        [InlineData("business.indentcompact.print.merchant.get", true)]
        public void J9_ContractPrint_BuildsHeaderAndLineTablesOfOneBase(string api, bool powerDepot)
        {
            var result = Api.Run(new { api, @params = new { id = Filter } });

            Assert.True(result.Success());
            var data = result.Data();
            var main = (string)data["main_table"];
            Assert.EndsWith("M", main);
            // The line table's name is the header table's name with its trailing M replaced by S;
            // for example, abcM gives abcS.
            Assert.Equal(main.TrimEnd('M') + "S", (string)data["sub_table"]);
            var batches = result.Db("Execute");
            // There is one Execute per table: the header batch first, then the line batch.
            Assert.Equal(2, batches.Count);
            Assert.Contains("INTO " + main, (string)batches[0]["sql"]);
            Assert.Contains("INTO " + data["sub_table"], (string)batches[1]["sql"]);
            foreach (var b in batches)
            {
                Assert.Equal(powerDepot, ((string)b["sql"]).StartsWith("if object_id('tempdb..#dpt')<>0 drop table #dpt;"));
                // The string filter_chk "1" must arrive bound as the integer 1 under the name chk.
                Assert.Equal(1, (int)b["params"]["chk"]);
                Assert.Equal("B1", (string)b["params"]["filter_brand_id"]);
                AllReadNamesBound(b);
                // The regex must find exactly two date conversions, chk_date then sure_date, such
                // as convert(char(10),chk_date,126) followed by convert(char(10),sure_date,126). A
                // third match or a swapped order fails.
                PostedBySureDate(b);
            }
        }

        /// <summary>
        /// Only "0" takes the audited branch (sure equal to 0, filtered on chk_date). Both empty
        /// and "1" take the posted branch (sure above 0, filtered on sure_date).
        /// </summary>
        [Theory]
        [InlineData("business.indentcompact.depot.get", "0", "chk_date")]
        [InlineData("business.indentcompact.depot.get", "", "sure_date")]
        [InlineData("business.indentcompact.merchant.get", "0", "chk_date")]
        [InlineData("business.indentcompact.merchant.get", "1", "sure_date")]
        public void J9_OrderTotals_FilterChkChoosesAuditedOrPostedAndBindsTheDates(string api, string chk, string dateColumn)
        {
            // One result set of two rows is queued for the single Query, and the endpoint must
            // return those rows in that order as its data.
            var result = Api.Run(new
            {
                api,
                @params = new { filter_chk = chk, filter_begdate = "2024-03-01", filter_enddate = "2024-03-31" },
                rows = new[] { new[] { new { id = "11", brand_id = "B1", znums = 5 }, new { id = "12", brand_id = "B1", znums = 3 } } },
            });

            Assert.Equal(new[] { "11", "12" }, result.Data().Select(r => (string)r["id"]));
            var query = result.Db("Query").Single();
            var sql = (string)query["sql"];
            Assert.StartsWith("if object_id('tempdb..#dpt')<>0 drop table #dpt;", sql);
            // The depot-permission table name ends in the user id, here the 1001 that Api.Run
            // supplies by default.
            Assert.Contains("power_dpt1001", sql);
            Assert.Contains(chk == "0" ? "ISNULL(sure,0)=0" : "ISNULL(sure,0)>0", sql);
            Assert.Contains("convert(char(10)," + dateColumn + ",126) between @filter_begdate and @filter_enddate", sql);
            Assert.Contains("max(h.s_name) as merchant_name", sql);
            // The dates stay the strings that were sent, because the dispatcher parses JSON with
            // date parsing turned off.
            Assert.Equal("2024-03-01", (string)query["params"]["filter_begdate"]);
            Assert.Equal("2024-03-31", (string)query["params"]["filter_enddate"]);
        }

        /// <summary>
        /// The same depot/merchant split as the contract print, but over four tables.
        /// </summary>
        [Theory]
        [InlineData("business.indentcompact.print.depot.analy.get", false)]
        [InlineData("business.indentcompact.print.merchant.analy.get", true)]
        public void J10_AnalysisPrint_BuildsFourTablesOfOneBase(string api, bool powerDepot)
        {
            var result = Api.Run(new { api, @params = new { id = Filter } });

            Assert.True(result.Success());
            var data = result.Data();
            var tables = new[] { "main_table", "sub_table", "sub_table2", "sub_table3" }.Select(k => (string)data[k]).ToArray();
            var baseName = tables[0].TrimEnd('M');
            // The four names share one base; for example, baseM, baseS, baseD and baseA for main,
            // sub, sub2 and sub3.
            Assert.Equal(new[] { "M", "S", "D", "A" }.Select(s => baseName + s), tables);
            var batches = result.Db("Execute");
            // Three batches: the first fills both M and S, the second fills D and the third fills
            // A.
            Assert.Equal(3, batches.Count);
            Assert.Contains("INTO " + tables[0], (string)batches[0]["sql"]);
            Assert.Contains("INTO " + tables[1], (string)batches[0]["sql"]);
            Assert.Contains("INTO " + tables[2], (string)batches[1]["sql"]);
            Assert.Contains("INTO " + tables[3], (string)batches[2]["sql"]);
            foreach (var b in batches)
            {
                Assert.Equal(powerDepot, ((string)b["sql"]).StartsWith("if object_id('tempdb..#dpt')<>0 drop table #dpt;"));
                Assert.Equal(1, (int)b["params"]["chk"]);
                AllReadNamesBound(b);
                PostedBySureDate(b);
            }
        }
    }
}
