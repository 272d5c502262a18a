/*
 * Keeps one c_ata_indent_size row for each size and brand pair, each with its own state, display
 * name and order. AddIndentSize adds any missing pairs, GetIndentSize lists one brand's rows, and
 * EditIndentSize changes one row by id.
 */
using System.Text;
using System.Data.SqlClient;
using Cloud.Public;
using Cloud.Public.Entity;

namespace DALTENIA.TelriNix.DataAccess
{
    /// <summary>
    /// 尺码段
    /// </summary>
    public class DAIndentSize
    {
        public DbArray GetIndentSizeBrand(DbBase db, CloudParamEntity p)
        {
            var sql = new StringBuilder();
            sql.AppendLine("SELECT id,code as brandid,name AS brand_name FROM view_brand WHERE 1=1");

            return db.Query(sql.ToString(), new { });
        }

        /// <summary>
        /// The LEFT JOIN keeps rows whose size has left b_size, with their size columns null.
        /// brand_id must be present in p. filter_states "0" or "1" narrows by state, and other
        /// values leave all rows.
        /// </summary>
        public DbArray GetIndentSize(DbBase db, CloudParamEntity p)
        {
            var sql = new StringBuilder();
            sql.AppendLine(@"SELECT a.id,a.states,a.show_sizename,b.sizeid,b.sizename,CONVERT(VARCHAR(50),a.showorder) AS showorder
FROM c_ata_indent_size a
LEFT JOIN dbo.b_size b ON a.size_id=b.id
WHERE 1=1 AND a.brand_id=@brand_id");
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
            // Rows with no showorder come last, then ties fall back to the size's own order and
            // sizeid.
            sql.AppendLine("ORDER BY ISNULL(a.showorder,999999),ISNULL(b.showorder,999999),b.sizeid");

            return db.Query(sql.ToString(), new { brand_id = p.Get("brand_id").Value });
        }

        public void AddIndentSize(DbBase db)
        {
            // Pairs every size with every brand (ON 1=1) and inserts only the pairs not already
            // present, so running it again keeps earlier edits. For example, 3 sizes and 2 brands
            // give 6 pairs. New rows start at state 0 with show_sizename taken from sizename.
            db.Execute(@"MERGE INTO c_ata_indent_size AS a
USING
(
	SELECT t1.id,t1.sizename,t2.id AS brand_id
	FROM dbo.b_size t1
	INNER JOIN dbo.view_brand t2 ON 1=1
) AS b ON a.size_id=b.id AND a.brand_id=b.brand_id
WHEN NOT MATCHED
THEN INSERT(id,states,show_sizename,size_id,brand_id)
VALUES(dbo.func_newid(),0,b.sizename,b.id,b.brand_id);");
        }

        public void EditIndentSize(DbBase db, object data, string id)
        {
            db.Update("c_ata_indent_size", data, new { id = id });
        }
    }
}
