/*
 * Runs three endpoints through Api.Run with canned read answers, then checks the returned data and
 * the recorded database calls: the indent-type list and edit, and the region list whose
 * document-type codes come back as names.
 */
using System.Linq;
using Xunit;

namespace DALTENIA.TelriNix.Tests
{
    public class HostTests
    {
        [Fact]
        public void J2_IndentTypeList_FiltersOnTheCodeRowStyleCategory()
        {
            // The first rows entry answers the style-category read and the second answers the
            // list, so Db("Query")[1] is the list query, and its styleattr must carry the
            // STYLETYPE value read first.
            var result = Api.Run(new
            {
                api = "business.indenttype.item.get",
                @params = new { filter_states = "1" },
                rows = new object[]
                {
                    new[] { new { name = "code", st_type = "STYLETYPE" } },
                    new[] { new { id = "t1", group_name = "上衣" }, new { id = "t2", group_name = "裤子" } },
                },
            });

            Assert.True(result.Success());
            Assert.Equal(new[] { "t1", "t2" }, result.Data().Select(r => (string)r["id"]));
            var list = result.Db("Query")[1];
            Assert.Equal("STYLETYPE", (string)list["params"]["styleattr"]);
            Assert.Contains("AND a.states=1", (string)list["sql"]);
        }

        [Fact]
        public void J2_IndentTypeEdit_WithoutIdFailsAndWritesNothing()
        {
            // There is no id in params, so the edit must be refused before any Update is recorded.
            var result = Api.Run(new { api = "business.indenttype.item.edit", @params = new { group_name = "上衣" } });

            Assert.False(result.Success());
            Assert.Contains("系统编号", result.Message());
            Assert.Empty(result.Db("Update"));
        }

        [Fact]
        public void J16_RegionDptList_NamesTheDocumentTypes()
        {
            // d_types is a comma list of codes: "0,1" becomes two names joined by a comma, and "2"
            // becomes one name.
            var result = Api.Run(new
            {
                api = "business.ata.regiondpt.query",
                @params = new { typename = "all" },
                rows = new[] { new[] { new { id = "r1", d_types = "0,1" }, new { id = "r2", d_types = "2" } } },
            });

            Assert.Equal(new[] { "订货单,补货单", "铺货单" }, result.Data().Select(r => (string)r["d_typesname"]));
            Assert.Contains("FROM u_fh_regiondpt", (string)result.Db("Query").Single()["sql"]);
        }
    }
}
