/*
 * Serves the API calls that list, insert, renumber, delete, edit and bulk-import style rows. Each
 * call opens its own DbBase from self, reads request values through self.Get, hands them to a new
 * DAIndentStyle and returns a CloudDataEntity. Data is filled only by the two queries and by the
 * import, which returns the temporary table name. Adding and deleting are two-step: the sequence
 * numbers are shifted first, then the row is inserted or removed. The Excel import keeps the file
 * path inside the configured upload folder, loads the sheet into a temporary table, then moves
 * that table into the main data.
 */
using System;
using Cloud.Public;
using Cloud.Public.Entity;
using DALTENIA.TelriNix.DataAccess;
using Cloud.Public.Domain;
using Cloud.DataService.BusinessLogic;

namespace DALTENIA.TelriNix.BusinessLogic
{
    [ApiAttr("示例品牌订货会-款式")]
    public class BLIndentStyle : BaseBusiness
    {

        /// <summary>
        /// Passes the whole request parameter set to the data layer as the query input and
        /// serializes the result to JSON into Data.
        /// </summary>
        [ApiAttr("business.indentstyle.item.get", "查询订货会款式")]
        public CloudDataEntity GetIndentStyle()
        {
            CloudDataEntity ce = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAIndentStyle da = new DAIndentStyle();
                ce.Data = JsonHelper.ModelToJson(da.GetIndentStyle(db, self.Params));
            }
            return ce;
        }

        /// <summary>
        /// Same shape as GetIndentStyle, but for the size list.
        /// </summary>
        [ApiAttr("business.indentstyle.size.item.get", "查询订货会款式尺码")]
        public CloudDataEntity GetIndentSize()
        {
            CloudDataEntity ce = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAIndentStyle da = new DAIndentStyle();
                ce.Data = JsonHelper.ModelToJson(da.GetIndentSize(db, self.Params));
            }
            return ce;
        }

        /// <summary>
        /// Places the new row directly after position xuhao. The shift receives the raw xuhao
        /// string, while the insert stores AsInt32 + 1, so xuhao "3" gives the new row sequence 4.
        /// Shifting runs before the insert, so the new row does not exist yet and cannot be moved
        /// by the shift.
        /// </summary>
        [ApiAttr("business.indentstyle.item.add", "添加订货会款式")]
        public CloudDataEntity AddIndentStyle()
        {
            CloudDataEntity ce = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAIndentStyle da = new DAIndentStyle();

                //所有款式向后顺移一位
                da.UpdateIndentStyleXuhaoAdd(db, self.Get("xuhao").Value, self.Get("brand_id").Value);

                //插入新的款式
                var obj = new
                {
                    id = self.NewId,
                    brand_id = self.Get("brand_id").Value,
                    xuhao = self.Get("xuhao").AsInt32 + 1,
                    st_time = self.GetDate,
                    st_user = self.UserName,
                };

                da.AddIndentStyle(db, obj);
            }
            return ce;
        }

        /// <summary>
        /// Only this call, edit and the state change check their key with CheckStringParams before
        /// touching the data layer; add and delete pass request values unchecked.
        /// </summary>
        [ApiAttr("business.indentstyle.item.clean", "清空订货会款式")]
        public CloudDataEntity CleanIndentStyle()
        {
            CloudDataEntity ce = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                String brand_id = self.Get("brand_id").Value;

                self.CheckStringParams("品牌", brand_id, true, 301);
                DAIndentStyle da = new DAIndentStyle();
                da.CleanIndentStyle(db, brand_id);
            }
            return ce;
        }

        [ApiAttr("business.indentstyle.item.del", "删除订货会款式")]
        public CloudDataEntity DeleteIndentStyle()
        {
            CloudDataEntity ce = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAIndentStyle da = new DAIndentStyle();

                //修改当前款式删除之后，比如有：1，2，3，4，5。 删除3之后变成 1，2，3，4   后面几条全部往前移动一位
                da.UpdateIndentStyleXuhaoDel(db, self.Get("xuhao").Value, self.Get("id").Value);
                // Both steps use the same id parameter. The renumbering uses the caller-supplied
                // xuhao, not a value read from the stored row, and it runs before the row is
                // deleted.
                da.DeleteIndentStyle(db, self.Get("id").Value);
            }
            return ce;
        }

        [ApiAttr("business.indentstyle.item.edit", "修改订货会款式")]
        public CloudDataEntity SaveIndentStyle()
        {
            CloudDataEntity ce = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAIndentStyle da = new DAIndentStyle();
                String st_id = self.Get("id").Value;
                self.CheckStringParams("系统编号", st_id, true, 301);

                // st_time and st_user are stamped on the server, x_price is converted with
                // ToDecimal, and every other field is passed through as the raw request string.
                var obj = new
                {
                    st_attr=self.Get("st_attr").Value,
                    st_dp_xuhao = self.Get("st_dp_xuhao").Value,
                    st_column_xuhao = self.Get("st_column_xuhao").Value,
                    brand_name = self.Get("brand_name").Value,
                    st_year = self.Get("st_year").Value,
                    st_month = self.Get("st_month").Value,
                    st_type = self.Get("st_type").Value,
                    st_bd = self.Get("st_bd").Value,
                    st_pitch = self.Get("st_pitch").Value,
                    st_cloth = self.Get("st_cloth").Value,
                    st_dl = self.Get("st_dl").Value,
                    st_class = self.Get("st_class").Value,
                    styleid = self.Get("styleid").Value,
                    colorid = self.Get("colorid").Value,
                    x_price = self.Get("x_price").ToDecimal(),
                    size_range = self.Get("size_range").Value,
                    comment = self.Get("comment").Value,
                    st_type_name = self.Get("st_type_name").Value,
                    brand_id = self.Get("brand_id").Value,
                    st_time = self.GetDate,
                    st_user = self.UserName
                };
                da.SaveIndentStyle(db, obj, st_id);
            }
            return ce;
        }

        [ApiAttr("business.indentstyle.states.edit", "修改订货会款式状态")]
        public CloudDataEntity EditIndentStyleStates()
        {
            CloudDataEntity ce = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAIndentStyle da = new DAIndentStyle();
                String st_id = self.Get("id").Value;
                self.CheckStringParams("系统编号", st_id, true, 301);

                var obj = new
                {
                    states = self.Get("states").AsInt32
                };
                // Reuses the full-edit save with a one-field object, so only states and the id
                // travel to the data layer.
                da.SaveIndentStyle(db, obj, st_id);
            }
            return ce;
        }


        [ApiAttr("business.indentstyle.excel.add", "订货会款式Excel导入")]
        public CloudDataEntity AddIndentStyleExcelTool()
        {
            CloudDataEntity ce = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAIndentStyle da = new DAIndentStyle();
                String fileurl = self.Get("fileurl").Value;
                self.CheckStringParams("地址路径", fileurl, true, 301);
                // UploadPath is resolved against the application base directory, then fileurl
                // against that folder.
                String folder = System.IO.Path.GetFullPath(ConfigHelper.GetValue("UploadPath"), AppContext.BaseDirectory);
                String excel = System.IO.Path.GetFullPath(fileurl, folder);
                // The trimmed folder plus one separator is the required prefix, so a config value
                // that already ends in a separator still matches. For example, with folder
                // /app/upload, "a/b.xlsx" becomes /app/upload/a/b.xlsx and passes. "../x.xlsx"
                // becomes /app/x.xlsx and is rejected, and an absolute fileurl is checked as
                // given.
                if (!excel.StartsWith(System.IO.Path.TrimEndingDirectorySeparator(folder) + System.IO.Path.DirectorySeparatorChar))
                {
                    throw new ResultException("地址路径不在上传目录内！");
                }
                String sheetName = new ExcelTool().GetSheetName(excel);

                // The first step writes through the separate DbTemp connection string, not through
                // db.
                String databaseconnection = ConfigHelper.GetValue("DbTemp");
                String tablename = self.GetTempTable;
                //1、插入临时表
                int cout = da.TransferData(excel, sheetName, databaseconnection, tablename);
                // The caller receives the temporary table name; the row count from the first step
                // is passed on to the second.
                ce.Data = tablename;
                //2、将临时表中的数据转移到正式表
                da.AddIndentStyleExcelTool(db, tablename, cout, self.Params);
            }
            return ce;

        }



    }
}
