/*
 * Tests for the order-fair setup API actions (indent params, types, groups, sizes, styles and
 * Excel import) run through Api.Run. Each test sends params and, where needed, canned result sets.
 * It then checks the response and the logged database calls (Db) for table names, SQL fragments
 * and bound values. Several tests assert an empty log to show that validation fails before any
 * database call.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace DALTENIA.TelriNix.Tests
{
    /// <summary>Order-fair setup, jobs J1-J7.</summary>
    public class FairSetupTests
    {
        [Fact]
        public void J1_ParamEdit_SavesBothRowsUnderTheNamesTheReadersRead()
        {
            // Each of the three param fields is a list of {id, code} pairs, and only the first
            // pair of each appears in the rows written.
            var result = Api.Run(new
            {
                api = "business.indentparam.item.edit",
                @params = new
                {
                    st_type = new[] { new { id = "st_kind", code = "L01" }, new { id = "other", code = "X" } },
                    st_analysis = new[] { new { id = "st_series", code = "L02" } },
                    st_date = new[] { new { id = "st_period", code = "L03" } },
                },
            });

            Assert.True(result.Success());
            // The whole parameter table is cleared first, then the rows are re-inserted.
            Assert.Equal("delete c_ata_indent_param", (string)result.Db("Execute").Single()["sql"]);
            var rows = result.Db("Insert").Select(e => e["params"].ToString(Newtonsoft.Json.Formatting.None));
            // Two rows: 'filds' holds the chosen field ids and 'code' holds their codes; st_type's
            // second pair ("other") is dropped.
            Assert.Equal(new[]
            {
                "{\"name\":\"filds\",\"st_type\":\"st_kind\",\"st_analysis\":\"st_series\",\"st_date\":\"st_period\"}",
                "{\"name\":\"code\",\"st_type\":\"L01\",\"st_analysis\":\"L02\",\"st_date\":\"L03\"}",
            }, rows);
        }

        [Fact]
        public void J2_IndentTypeSync_RebuildsFromTheCodeRowStyleCategory()
        {
            // The only read returns the 'code' parameter row, whose st_type L01 drives the sync.
            var result = Api.Run(new
            {
                api = "business.indenttype.item.add",
                rows = new[] { new[] { new { name = "code", st_type = "L01" } } },
            });

            Assert.True(result.Success());
            var sync = result.Db("Execute").Single();
            Assert.Contains("MERGE INTO c_ata_indent_type", (string)sync["sql"]);
            Assert.Equal("L01", (string)sync["params"]["styleattr"]);
        }

        // J3 and J4: each list reads its own column of the 'code' parameter row.
        [Theory]
        [InlineData("business.indentanalysis.item.get", "st_analysis", "FROM c_ata_indent_analysis")]
        [InlineData("business.indentdate.item.get", "st_date", "FROM c_ata_indent_date")]
        public void J3_J4_GroupList_FiltersOnItsCodeRowColumn(string api, string column, string table)
        {
            // Parameter row carrying a distinct code per column, so the test can tell which one
            // each list binds.
            var code = new Newtonsoft.Json.Linq.JObject { ["name"] = "code", ["st_type"] = "L01", ["st_analysis"] = "L02", ["st_date"] = "L03" };
            var result = Api.Run(new
            {
                api,
                rows = new object[] { new[] { code }, new[] { new { id = "g1" }, new { id = "g2" } } },
            });

            Assert.True(result.Success());
            Assert.Equal(new[] { "g1", "g2" }, result.Data().Select(r => (string)r["id"]));
            // The second query (index 1) is the list read; the first fetches the code row.
            var list = result.Db("Query")[1];
            Assert.Contains(table, (string)list["sql"]);
            Assert.Equal((string)code[column], (string)list["params"]["styleattr"]);
        }

        [Fact]
        public void J5_IndentSizeEdit_UpdatesLabelAndOrderOfThatSize()
        {
            var result = Api.Run(new
            {
                api = "business.indentsize.item.edit",
                @params = new { id = "s1", show_sizename = "均码", showorder = "2" },
            });

            Assert.True(result.Success());
            var update = result.Db("Update").Single();
            Assert.Equal("c_ata_indent_size", (string)update["table"]);
            Assert.Equal("均码", (string)update["params"]["set"]["show_sizename"]);
            Assert.Equal("2", (string)update["params"]["set"]["showorder"]);
            Assert.Equal("s1", (string)update["params"]["where"]["id"]);
        }

        [Fact]
        public void J5_IndentSizeSync_MatchesEachSizeWithinItsBrand()
        {
            // Syncing sizes needs no params or rows.
            var result = Api.Run(new { api = "business.indentsize.item.add" });

            Assert.True(result.Success());
            Assert.Contains(") AS b ON a.size_id=b.id AND a.brand_id=b.brand_id", (string)result.Db("Execute").Single()["sql"]);
        }

        [Fact]
        public void J6_IndentStyleAdd_ShiftsLaterStylesAndInsertsUnderId()
        {
            var result = Api.Run(new
            {
                api = "business.indentstyle.item.add",
                @params = new { brand_id = "b1", xuhao = "2" },
            });

            Assert.True(result.Success());
            var shift = result.Db("Execute").Single();
            Assert.Contains("SET xuhao=xuhao+1 WHERE xuhao > @xuhao AND brand_id=@brand_id", (string)shift["sql"]);
            Assert.Equal("2", (string)shift["params"]["xuhao"]);
            Assert.Equal("b1", (string)shift["params"]["brand_id"]);
            var row = result.Db("Insert").Single()["params"];
            // The new id is a 22-character string; st_id is left unset.
            Assert.Equal(22, ((string)row["id"]).Length);
            Assert.Null(row["st_id"]);
            // Inserted after position 2, so it takes position 3 once the styles above 2 have moved
            // up by one.
            Assert.Equal(3, (int)row["xuhao"]);
            Assert.Equal("b1", (string)row["brand_id"]);
            Assert.Equal("tester", (string)row["st_user"]);
        }

        // J7: the sheet name is read from a real workbook in the upload folder (UploadPath); the OleDb
        // ACE provider then fails on this machine. A workbook outside that folder is not opened.
        [Theory]
        [InlineData(true, "OleDb")]
        [InlineData(false, "地址路径不在上传目录内！")]
        public void J7_ExcelImport_ReadsTheSheetThenStopsAtTheProvider(bool inUploadFolder, string message)
        {
            // A random name keeps runs apart.
            var name = Path.GetRandomFileName() + ".xlsx";
            // The accepted case uses the upload folder under the test's base directory; the other
            // uses the temp folder.
            var folder = inUploadFolder ? Path.Combine(System.AppContext.BaseDirectory, "upload") : Path.GetTempPath();
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, name);
            WriteWorkbook(path, "款式");
            try
            {
                // Inside the upload folder only the bare file name is sent, since it is resolved
                // there; outside, the full temp path is sent and refused.
                var result = Api.Run(new { api = "business.indentstyle.excel.add", @params = new { fileurl = inUploadFolder ? name : path, brand_id = "b1" } });

                Assert.False(result.Success());
                Assert.Contains(message, result.Message());
                // Either way no database call happens, since the import stops before writing.
                Assert.Empty(result.Db());
            }
            finally { File.Delete(path); }
        }

        /// <summary>
        /// Writes a minimal .xlsx zip: a workbook naming one sheet, its relationship to sheet1.xml,
        /// and a sheet with one inline-string cell A1 = ST01.
        /// </summary>
        static void WriteWorkbook(string path, string sheet)
        {
            const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            const string rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            // Local helper that writes one XML part as a zip entry; each writer is disposed before
            // the next part.
            void Part(string name, string xml) { using var w = new StreamWriter(zip.CreateEntry(name).Open()); w.Write(xml); }
            Part("xl/workbook.xml", $"<workbook xmlns=\"{main}\" xmlns:r=\"{rel}\"><sheets><sheet name=\"{sheet}\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
            Part("xl/_rels/workbook.xml.rels", $"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"{rel}/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
            Part("xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"{main}\"><sheetData><row r=\"1\"><c r=\"A1\" t=\"inlineStr\"><is><t>ST01</t></is></c></row></sheetData></worksheet>");
        }

        [Theory]
        [InlineData("business.indentsize.item.get", "0", " AND a.states=0")]
        [InlineData("business.indentsize.item.get", "2", null)]
        [InlineData("business.indentanalysis.item.get", "1", " AND a.states=1")]
        [InlineData("business.indentdate.item.get", "0", " AND a.states=0")]
        [InlineData("business.indenttype.item.get", "0", " AND a.states=0")]
        public void FilterStates_NarrowsOnlyOnZeroOrOne(string api, string filter, string expected)
        {
            // Size lists need no reads first, while the others first read the 'code' parameter
            // row.
            var result = Api.Run(new
            {
                api,
                @params = new { brand_id = "b1", filter_states = filter },
                rows = api.Contains("indentsize") ? new object[0] : new object[] { new[] { new { name = "code" } } },
            });

            // The last query is the list read itself.
            var sql = (string)result.Db("Query").Last()["sql"];
            // Only "0" and "1" add a states filter, and "2" adds none.
            if (expected == null) Assert.DoesNotContain("a.states=", sql); else Assert.Contains(expected, sql);
            if (api.Contains("indentsize")) Assert.Equal("b1", (string)result.Db("Query").Last()["params"]["brand_id"]);
        }

        // Required fields: a missing one fails with its caption before anything reaches the database.
        [Theory]
        [InlineData("business.indenttype.item.edit", "{\"id\":\"t1\"}", "分组名称")]
        [InlineData("business.indentanalysis.item.edit", "{\"group_name\":\"上衣\"}", "系统编号")]
        [InlineData("business.indentdate.item.edit", "{\"id\":\"d1\",\"group_name\":\"一波\"}", "分析字段")]
        [InlineData("business.indentdate.states.edit", "{\"states\":\"1\"}", "系统编号")]
        [InlineData("business.indentsize.item.edit", "{\"id\":\"s1\"}", "显示尺码")]
        [InlineData("business.indentstyle.item.edit", "{\"styleid\":\"ST01\"}", "系统编号")]
        [InlineData("business.indentstyle.states.edit", "{\"states\":\"1\"}", "系统编号")]
        [InlineData("business.indentstyle.item.clean", "{}", "品牌")]
        [InlineData("business.indentstyle.excel.add", "{\"brand_id\":\"b1\"}", "地址路径")]
        public void RequiredField_MissingFailsBeforeAnyWrite(string api, string json, string caption)
        {
            // Each JSON lacks exactly the field whose caption is expected in the message.
            var result = Api.Run(new { api, @params = Newtonsoft.Json.Linq.JObject.Parse(json) });

            Assert.False(result.Success());
            Assert.Contains(caption, result.Message());
            Assert.Empty(result.Db());
        }

        // J6: delete, edit and state change all find the style row by its id.
        [Theory]
        [InlineData("business.indentstyle.item.del", "Delete")]
        [InlineData("business.indentstyle.item.edit", "Update")]
        [InlineData("business.indentstyle.states.edit", "Update")]
        public void IndentStyleRow_IsFoundById(string api, string call)
        {
            // id, xuhao and states are all sent, so each of the three actions finds what it needs.
            var result = Api.Run(new { api, @params = new { id = "x2", xuhao = "2", states = "1" } });

            Assert.True(result.Success());
            var write = result.Db(call).Single();
            Assert.Equal("c_ata_indent_stylesub", (string)write["table"]);
            // Delete binds id directly, while the updates put it under where.
            Assert.Equal("x2", (string)(call == "Delete" ? write["params"]["id"] : write["params"]["where"]["id"]));
            if (call != "Delete") return;
            var shift = result.Db("Execute").Single();
            // Deleting closes the gap: styles after the deleted one move down by one within its
            // brand, found through the deleted row's id.
            Assert.Contains("SET xuhao=xuhao-1 WHERE xuhao > @xuhao AND brand_id=(SELECT brand_id FROM dbo.c_ata_indent_stylesub WHERE id=@id)", (string)shift["sql"]);
            Assert.Equal("x2", (string)shift["params"]["id"]);
        }
    }
}
