/*
 * Reads and rebuilds the indent analysis rows through the DbBase passed into each method.
 * GetStyleAttribute returns the first parameter row named 'code'. GetIndentAnalysis and
 * AddIndentAnalysis take a style code and match it against b_looksub.code: one joins against those
 * rows, the other copies them in. AddIndentAnalysis empties the table and reseeds it, and
 * SaveIndentAnalysis then edits single rows by id.
 */
using System.Text;
using Cloud.Public;

namespace DALTENIA.TelriNix.DataAccess
{
    public class DAIndentAnalysis
    {
        public DbObject GetStyleAttribute(DbBase db)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("SELECT top 1 * FROM dbo.c_ata_indent_param where name='code'");
            return db.QueryItem(sb.ToString(),
                new
                {

                });
        }


        public DbArray GetIndentAnalysis(DbBase db, string styleattr, CloudParamEntity p)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"SELECT a.id,a.states,b.name AS analysis_name,a.group_name,CONVERT(VARCHAR(50),a.showorder) AS showorder
FROM c_ata_indent_analysis a
INNER JOIN b_looksub b ON a.analysis_id=b.id AND code=@styleattr
where 1=1");

            // Only the values "0" and "1" add a states filter. Any other value, or no
            // filter_states parameter, returns rows of every state.
            if (p.CheckParameter("filter_states"))
            {
                if (p.Get("filter_states").Value == "0")
                {
                    sb.AppendLine(" AND a.states=0");
                }

                if (p.Get("filter_states").Value == "1") //生成报表项
                {
                    sb.AppendLine(" AND a.states=1");
                }

            }

            // ISNULL with 999999 sorts rows with no showorder after the ordered ones, so
            // showorders 2, null, 1 come back as 1, 2, null; lookid breaks the remaining ties.
            sb.AppendLine(@"ORDER BY ISNULL(a.showorder,999999),ISNULL(b.showorder,999999),lookid");

            return db.Query(sb.ToString(),new {
                styleattr=styleattr
                });
        }

        public void AddIndentAnalysis(DbBase db,string styleattr)
        {
            // Because the table is emptied first, the MERGE finds no match and inserts one row per
            // b_looksub entry with this code, each with state 0 and its name copied into
            // group_name.
            db.Execute(@"
DELETE c_ata_indent_analysis

MERGE INTO c_ata_indent_analysis AS a
USING
(
	SELECT * FROM dbo.b_looksub t1 where code=@styleattr
) AS b ON a.analysis_id=b.id
WHEN NOT MATCHED
THEN INSERT(id,states,analysis_id,group_name)
VALUES(dbo.func_newid(),0,b.id,b.name);",new { styleattr=styleattr });
        }

        public void SaveIndentAnalysis(DbBase db, object data,string id)
        {
            db.Update("c_ata_indent_analysis", data, new { id = id });
        }

        public void CleanIndentAnalysis(DbBase db)
        {
            db.Execute("DELETE c_ata_indent_analysis");
        }
    }
}
