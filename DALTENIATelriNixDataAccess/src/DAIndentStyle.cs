/*
 * Manages the per-brand style list in c_ata_indent_stylesub, ordered by the xuhao position column,
 * and loads it from an Excel sheet. TransferData copies the sheet into a work table and returns
 * its column count. AddIndentStyleExcelTool then uses that count to replace the brand's styles
 * with the work table's rows. The two xuhao methods shift positions so that one style can be
 * inserted or deleted in the middle of the list.
 */
using System;
using System.Data;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using System.Data.OleDb;
using System.Data.SqlClient;

namespace DALTENIA.TelriNix.DataAccess
{
    /// <summary>
    /// 款式
    /// </summary>
    public class DAIndentStyle
    {
        public DbArray GetIndentStyle(DbBase db, CloudParamEntity p)
        {
            var sql = new StringBuilder();
            sql.AppendLine("SELECT * FROM c_ata_indent_stylesub WHERE brand_id = @brand_id ORDER BY xuhao");

            return db.Query(sql.ToString(), new { brand_id = p.Get("brand_id").Value });
        }

        /// <summary>
        /// Unlike DAIndentSize.GetIndentSize, this returns only the sizes marked state 1 for the
        /// brand.
        /// </summary>
        public DbArray GetIndentSize(DbBase db, CloudParamEntity p)
        {
            var sql = new StringBuilder();
            sql.AppendLine("SELECT * FROM c_ata_indent_size WHERE brand_id=@brand_id AND states=1 ORDER BY showorder");

            return db.Query(sql.ToString(), new { brand_id = p.Get("brand_id").Value });
        }

        /// <summary>
        /// Makes room after position xuhao. With rows at 1 to 5 and xuhao 3, rows 4 and 5 move to 5
        /// and 6, so position 4 is free for the new row.
        /// </summary>
        public void UpdateIndentStyleXuhaoAdd(DbBase db, string xuhao, string brand_id)
        {
            db.Execute("UPDATE dbo.c_ata_indent_stylesub SET xuhao=xuhao+1 WHERE xuhao > @xuhao AND brand_id=@brand_id", new { xuhao = xuhao, brand_id = brand_id });
        }

        /// <summary>
        /// The brand comes from the row with this id. This must run before DeleteIndentStyle: once
        /// that row is gone the subquery yields NULL and no row matches.
        /// </summary>
        public void UpdateIndentStyleXuhaoDel(DbBase db, string xuhao, string id)
        {
            db.Execute("UPDATE dbo.c_ata_indent_stylesub SET xuhao=xuhao-1 WHERE xuhao > @xuhao AND brand_id=(SELECT brand_id FROM dbo.c_ata_indent_stylesub WHERE id=@id)", new { xuhao = xuhao, id = id });
        }

        public void AddIndentStyle(DbBase db, object data)
        {
            db.Insert("c_ata_indent_stylesub", data);
        }

        public void DeleteIndentStyle(DbBase db, string id)
        {
            db.Delete("c_ata_indent_stylesub", new { id = id });
        }

        public void CleanIndentStyle(DbBase db, string brand_id)
        {
            db.Execute("DELETE c_ata_indent_stylesub where brand_id=@brand_id", new { brand_id = brand_id });
        }

        public void SaveIndentStyle(DbBase db, object data, string id)
        {
            db.Update("c_ata_indent_stylesub", data, new { id = id });
        }

        /// <summary>
        /// With HDR=No the provider names the columns F1, F2 and so on, and it reads the header row
        /// as data. IMEX=1 reads mixed columns as text.
        /// </summary>
        public int TransferData(string excelFile, string sheetName, string connectionString, string temp_excel)
        {
            int columnCount = 0;
            DataSet dataSet = new DataSet();
            try
            {
                string excelConnectionString = "Provider = Microsoft.Ace.OLEDB.12.0;Data Source = " + excelFile + ";Extended Properties='Excel 12.0;HDR=No;IMEX=1;'";
                using OleDbConnection oleDbConnection = new OleDbConnection(excelConnectionString);
                oleDbConnection.Open();
                OleDbDataAdapter oleDbDataAdapter = new OleDbDataAdapter(string.Format("select * from [{0}$]", sheetName), excelConnectionString);
                oleDbDataAdapter.Fill(dataSet, temp_excel);
                oleDbConnection.Close();
                // Every sheet column becomes varchar(255). The xuhao identity column is added
                // last, so it numbers the copied rows in sheet order starting at 1.
                string createTableSql = string.Format("if not exists(select * from sysobjects where name = '{0}') create table {0}(", temp_excel);
                columnCount = dataSet.Tables[0].Columns.Count;
                foreach (DataColumn dataColumn in dataSet.Tables[0].Columns)
                {
                    createTableSql += string.Format("[{0}] varchar(255),", dataColumn.ColumnName);
                }
                createTableSql += "xuhao int identity(1,1) not null)";
                using (SqlConnection sqlConnection = new SqlConnection(connectionString))
                {
                    sqlConnection.Open();
                    SqlCommand sqlCommand = sqlConnection.CreateCommand();
                    sqlCommand.CommandText = createTableSql;
                    // The CREATE statement may run for at most 8 seconds.
                    sqlCommand.CommandTimeout = 8;
                    sqlCommand.ExecuteNonQuery();
                    sqlConnection.Close();
                }
                // This drops the sheet's header line. If the sheet is empty it throws, and the
                // catch block reports that.
                dataSet.Tables[0].Rows.RemoveAt(0);
                // SqlBulkCopy has no column mappings, so it maps by position. The n sheet columns
                // fill the first n table columns, and the server fills xuhao.
                using (SqlBulkCopy sqlBulkCopy = new SqlBulkCopy(connectionString))
                {
                    sqlBulkCopy.BatchSize = 1000;
                    sqlBulkCopy.NotifyAfter = 1000;
                    sqlBulkCopy.DestinationTableName = temp_excel;
                    sqlBulkCopy.WriteToServer(dataSet.Tables[0]);
                }
                return columnCount;
            }
            catch (Exception e)
            {
                // Any failure, whether from the file, the table creation or the copy, reaches the
                // caller as a ResultException carrying the message.
                throw new ResultException(e.Message);
            }
            finally
            {
                GC.Collect();
            }
        }

        /// <summary>
        /// count is TransferData's column count. F1 to F14 are fixed columns, and the last four
        /// sheet columns are read from the end. With count 20, x_price is F17, size_range F18,
        /// comment F19 and st_type_name F20, while F15 and F16 are not copied.
        /// </summary>
        public void AddIndentStyleExcelTool(DbBase db, string temp_excel, int count, CloudParamEntity p)
        {
            StringBuilder sql = new StringBuilder();
            // The brand's existing styles are deleted and replaced in the same batch. Each row
            // keeps its work-table xuhao, so the sheet order becomes the list order.
            sql.AppendLine(@"
DELETE c_ata_indent_stylesub WHERE brand_id=@brand_id

INSERT INTO c_ata_indent_stylesub(id, xuhao, st_attr, st_dp_xuhao, st_column_xuhao, brand_name, st_year, st_month, st_type, st_bd, st_pitch, st_cloth, st_dl, st_class, styleid, colorid, x_price, size_range, comment, st_type_name, cr_date, cr_name,brand_id)
SELECT dbo.func_id() AS id,
    xuhao,
    F1 AS st_attr,
    F2 AS st_dp_xuhao,
    F3 AS st_column_xuhao,
    F4 AS brand_name,
    F5 AS st_year,
    F6 AS st_month,
    F7 AS st_type,
    F8 AS st_bd,
    F9 AS st_pitch,
    F10 AS st_cloth,
    F11 AS st_dl,
    F12 AS st_class,
    F13 AS styleid,
    F14 AS colorid,");
            sql.AppendLine("F" + (count - 3).ToString() + " AS x_price,");
            sql.AppendLine("F" + (count - 2).ToString() + " AS size_range,");
            sql.AppendLine("F" + (count - 1).ToString() + " AS comment,");
            sql.AppendLine("F" + (count).ToString() + " AS st_type_name,GETDATE() AS cr_date,@cr_name AS cr_name,@brand_id AS brand_id");
            sql.AppendLine("FROM " + temp_excel + "");

            db.Query(sql.ToString(), new { cr_name = p.UserName, brand_id = p.Get("brand_id").Value });
        }
    }
}
