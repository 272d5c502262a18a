/*
 * Reads and saves the order-fair parameter settings that pick which style-attribute entries serve
 * as type, analysis and date. Saving expects each of st_type, st_analysis and st_date as a JSON
 * array and uses the id and code of its first element.
 */
using System;
using Cloud.Public;
using Cloud.Public.Entity;
using DALTENIA.TelriNix.DataAccess;

namespace DALTENIA.TelriNix.BusinessLogic
{
    /// <summary>
    /// 获取参数设置
    /// </summary>
    [ApiAttr("示例订货会-参数")]
    public class BLIndentParam : BaseBusiness { 
        /// <summary>
        /// 查询订货会参数设置
        /// </summary>
        [ApiAttr("business.indentparam.item.get", "查询订货会参数设置")]
        public CloudDataEntity GetIndentParam() {
            var root = new CloudDataEntity();
            using (DbBase db = self.GetDbBase()) {
                var pro = new DAIndentParam();               
                // Serialized through object rather than DbArray, so whatever shape GetIndentParam
                // returns passes through.
                root.Data = JsonHelper.ModelToJson<object>(pro.GetIndentParam(db));
            }
            return root;
        }

        /// <summary>
        /// 修改订货会参数设置
        /// </summary>
        [ApiAttr("business.indentparam.item.edit", "修改订货会参数设置")]
        public CloudDataEntity SaveIndentParam()
        {
            var root = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                var pro = new DAIndentParam();

                // Only element [0] of each array is used, and any further elements are ignored.
                DbObject st_type_params = JsonHelper.JsonToDbArray(self.Get("st_type").Value)[0];
                DbObject st_analysis_params = JsonHelper.JsonToDbArray(self.Get("st_analysis").Value)[0];
                DbObject st_date_params = JsonHelper.JsonToDbArray(self.Get("st_date").Value)[0];
                

                String st_id = st_type_params.GetString("id");
                String st_type = st_type_params.GetString("code");
                
                
                String analy_id = st_analysis_params.GetString("id");
                String st_analysis = st_analysis_params.GetString("code");

                String date_id = st_date_params.GetString("id");
                String st_date = st_date_params.GetString("code");
                
                // The arguments go in as the three ids first and then the three codes, which is
                // not the order in which they are read.
                pro.SaveIndentParam(db, st_id, analy_id, date_id, st_type, st_analysis, st_date);
            }
            return root;
        }

    
    
    }
}
