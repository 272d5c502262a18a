/*
 * Keeps the c_ata_indent_date list in step with the b_looksub entries whose code equals a supplied
 * style attribute. GetStyleAttribute reads the saved 'code' parameter row, GetIndentDate lists the
 * entries, and AddIndentDate rebuilds the whole table from b_looksub. SaveIndentDate edits one row
 * by id, and CleanIndentDate empties the table.
 */
using System.Text;
using System.Data.SqlClient;
using Cloud.Public;
using Cloud.Public.Entity;

namespace DALTENIA.TelriNix.DataAccess
{
    public class DAIndentDate
    {
        #region  日期-列表
        /// <summary>
        /// Returns the 'code' row that DAIndentParam.SaveIndentParam writes, holding the code
        /// values saved for each column.
        /// </summary>
        public DbObject GetStyleAttribute(DbBase db)
        {
            var sql = new StringBuilder();
            sql.AppendLine("SELECT * FROM dbo.c_ata_indent_param where name='code'");

            return db.QueryItem(sql.ToString(), new { });
        }

        /// <summary>
        /// The inner join drops any row whose date_id no longer matches a b_looksub entry with that
        /// code. filter_states "0" or "1" narrows by state, and any other value applies no filter.
        /// </summary>
        public DbArray GetIndentDate(DbBase db, string styleattr, CloudParamEntity p)
        {
            var sql = new StringBuilder();
            sql.AppendLine(@"SELECT a.id,a.states,b.name AS date_name,a.group_name,a.analysis_name,CONVERT(VARCHAR(50),a.showorder) AS showorder
FROM c_ata_indent_date a
INNER JOIN b_looksub b ON a.date_id=b.id AND code=@styleattr
where 1=1");
            if (p.CheckParameter("filter_states"))
            {
                if (p.Get("filter_states").Value == "0")
                {
                    sql.AppendLine(" AND a.states=0");
                }
                if (p.Get("filter_states").Value == "1")
                {
                    sql.AppendLine(" AND a.states=1");
                }
            }
            // ISNULL puts rows with no showorder after every numbered row, assuming real orders
            // stay below 999999.
            sql.AppendLine("ORDER BY ISNULL(a.showorder,999999),ISNULL(b.showorder,999999),lookid");

            return db.Query(sql.ToString(), new { styleattr });
        }

        public void AddIndentDate(DbBase db, string styleattr)
        {
            // The table is emptied first, so the NOT MATCHED branch inserts every b_looksub row
            // with that code, all at state 0 with both names set from b.name. Any edits made
            // earlier are lost.
            db.Execute(@"
DELETE c_ata_indent_date

MERGE INTO c_ata_indent_date AS a
USING
(
	SELECT * FROM dbo.b_looksub t1 where code=@styleattr
) AS b ON a.date_id=b.id
WHEN NOT MATCHED
THEN INSERT(id,states,date_id,group_name,analysis_name)
VALUES(dbo.func_newid(),0,b.id,b.name,b.name);", new { styleattr });
        }

        public void SaveIndentDate(DbBase db, object data, string id)
        {
            db.Update("c_ata_indent_date", data, new { id = id });
        }

        public void CleanIndentDate(DbBase db)
        {
            db.Execute("DELETE c_ata_indent_date");
        }
        #endregion
    }
}
