/*
 * Keeps compact records per brand, each with child rows in c_ata_indent_compactsub linked by
 * compact_id. The ischeck flag marks a compact within its brand. EditIndentCompactByNo sets or
 * clears it on the given row depending on whether a sibling of the same brand is already checked.
 * EditIndentCompactStates clears it on every sibling. Calling EditIndentCompactStates before
 * EditIndentCompactByNo therefore leaves the given row as the only checked one of its brand.
 */
using System.Text;
using Cloud.Public;

namespace DALTENIA.TelriNix.DataAccess
{
    public class DAIndentCompact
    {
        public DbArray GetIndentCompact(DbBase db)
        {
            StringBuilder sb = new StringBuilder();

            // The inner join leaves out compacts whose brand_id has no row in view_brand.
            sb.AppendLine(@"SELECT a.id,b.id AS brand_id,b.name AS brand_name,a.compact_name,a.compact_head,a.ischeck 
FROM dbo.c_ata_indent_compact a
INNER JOIN dbo.view_brand b ON a.brand_id=b.id");

            return db.Query(sb.ToString(),
                new
                {

                });
        }

        public DbArray GetIndentCompactSub(DbBase db,string id)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(@"SELECT id,compact_a,compact_b,compact_c
FROM dbo.c_ata_indent_compactsub a
WHERE a.compact_id=@id");

            return db.Query(sb.ToString(),
                new
                {
                    id=id
                });
        }

        public void AddIndentCompact(DbBase db, object data)
        {
            db.Insert("c_ata_indent_compact", data);
        }

        public void AddIndentCompactSub(DbBase db, object data_sub)
        {
            db.Insert("c_ata_indent_compactsub", data_sub);
        }

        public void EditIndentCompactByNo(DbBase db, string id)
        {
            // Example: brand X has rows A (checked) and B. Passing B finds A checked, so B is set
            // to 0. Passing A finds no other checked row, so A is set to 1.
            if(db.ExistsSql(@"SELECT TOP 1 1 FROM c_ata_indent_compact a
WHERE a.brand_id = (SELECT brand_id FROM c_ata_indent_compact WHERE id = @id)
AND a.id != @id AND ischeck=1",new { id = id }))
            {
                db.Execute(@"UPDATE a SET ischeck=0 
FROM c_ata_indent_compact a
WHERE a.brand_id = (SELECT brand_id FROM c_ata_indent_compact WHERE id = @id)
AND a.id = @id", new { id = id });
            }
            else
            {
                db.Execute(@"UPDATE a SET ischeck=1 
FROM c_ata_indent_compact a
WHERE a.brand_id = (SELECT brand_id FROM c_ata_indent_compact WHERE id = @id)
AND a.id = @id", new { id = id });
            }
        }

        public void EditIndentCompactStates(DbBase db,string id)
        {
            //更改其他开启状态为关闭
            db.Execute("UPDATE a SET ischeck=0 FROM c_ata_indent_compact a\r\nWHERE a.brand_id = (SELECT brand_id FROM c_ata_indent_compact WHERE id = @id)\r\nAND a.id != @id", new { id = id });
        }

        public void EditIndentCompact(DbBase db, object data, string id)
        {
            db.Update("c_ata_indent_compact", data, new { id = id });
        }

        public void DelIndentCompact(DbBase db, string id)
        {
            db.Delete("c_ata_indent_compact", new { id = id });
            // Child rows are removed by compact_id, so every sub row of this compact goes with its
            // header.
            db.Delete("c_ata_indent_compactsub", new { compact_id = id });
        }

        public void EditIndentCompactSub(DbBase db,object data,string id)
        {
            // The key is compact_id, not the sub row id, so data is written to every sub row of
            // the given compact.
            db.Update("c_ata_indent_compactsub", data, new { compact_id = id });
        }
    }
}
