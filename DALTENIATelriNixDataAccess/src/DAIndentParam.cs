/*
 * Stores the indent settings as exactly two rows in c_ata_indent_param: a 'filds' row holding the
 * chosen ids and a 'code' row holding the matching codes.
 */
using System.Text;
using System.Data.SqlClient;
using Cloud.Public;
using Cloud.Public.Entity;

namespace DALTENIA.TelriNix.DataAccess
{
    public class DAIndentParam
    {
        #region  系列和参数
        public object GetIndentParam(DbBase db)
        {
            var sql = new StringBuilder();
            // Reads only the 'filds' row. The 'code' row is read by the GetStyleAttribute methods.
            sql.AppendLine("select top 1 * from c_ata_indent_param where name ='filds' ");

            return db.QueryItem(sql.ToString(), new { });
        }

        public void SaveIndentParam(DbBase db, string st_type_id, string st_analysis_id, string st_date_id, string st_type_code, string st_analysis_code, string st_date_code)
        {
            // Deleting everything before the two inserts keeps one row per name, so QueryItem and
            // top 1 find a single match.
            db.Execute("delete c_ata_indent_param");
            db.Insert("c_ata_indent_param", new { name = "filds", st_type = st_type_id, st_analysis = st_analysis_id, st_date = st_date_id });
            db.Insert("c_ata_indent_param", new { name = "code", st_type = st_type_code, st_analysis = st_analysis_code, st_date = st_date_code });
        }
        #endregion
    }
}
