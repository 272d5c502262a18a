/*
 * Exposes API endpoints that list, sync, edit, clear and toggle the analysis fields of order-fair
 * style categories. Each handler opens a DbBase in a using block, so the connection is released
 * even if a data call throws. The work itself goes to a fresh DAIndentAnalysis. The list and sync
 * handlers first read the style attribute row and pass its st_analysis value on, so both work from
 * that one stored setting. The edit and state handlers both write through SaveIndentAnalysis, each
 * with a different anonymous object of columns.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using DALTENIA.TelriNix.DataAccess;

namespace DALTENIA.TelriNix.BusinessLogic {
    /// <summary>
    /// 订货会款式类别字段
    /// </summary>
    [ApiAttr("示例订货会-分析字段")]
    public class BLIndentAnalysis : BaseBusiness {
        /// <summary>
        /// 查询订货会订单款式类别字段
        /// </summary>
        [ApiAttr("business.indentanalysis.item.get", "查询订货会订单款式类别字段")]
        public CloudDataEntity GetIndentAnalysis() {
            var root = new CloudDataEntity();
            using (DbBase db = self.GetDbBase()) {
                var pro = new DAIndentAnalysis();
                DbObject stAttribute = pro.GetStyleAttribute(db);//获取款式分类
                // The request parameters are passed on unchanged as the filter, and the resulting
                // array is serialized to JSON before it is placed in Data.
                root.Data = JsonHelper.ModelToJson<DbArray>(pro.GetIndentAnalysis(db, stAttribute.GetString("st_analysis"), self.Params));
            }
            return root;
        }
        /// <summary>
        /// 同步订货会订单款式类别字段
        /// </summary>
        [ApiAttr("business.indentanalysis.item.add", "同步订货会订单款式类别字段")]
        public CloudDataEntity AddIndentAnalysis() {
            var root = new CloudDataEntity();
            using (DbBase db = self.GetDbBase()) {
                var pro = new DAIndentAnalysis();
                DbObject stAttribute = pro.GetStyleAttribute(db);//获取款式分类
                // Syncing reads nothing from the request; root is returned with no Data set.
                pro.AddIndentAnalysis(db, stAttribute.GetString("st_analysis"));
            }
            return root;
        }
        /// <summary>
        /// 修改订货会订单款式类别字段
        /// </summary>
        [ApiAttr("business.indentanalysis.item.edit", "修改订货会订单款式类别字段")]
        public CloudDataEntity SaveIndentAnalysis() {
            var root = new CloudDataEntity();
            using (DbBase db = self.GetDbBase()) {
                var pro = new DAIndentAnalysis();

                var id = self.Get("id").Value;
                var group = self.Get("group_name").Value;
                var showorder = self.Get("showorder").Value;

                self.CheckStringParams("系统编号", id, true, 301);
                self.CheckStringParams("分组名称", group, true, 301);

                // Only group_name and showorder are written; showorder is not checked, so an empty
                // value reaches SaveIndentAnalysis as is.
                var target = new {
                    group_name = group,
                    showorder = showorder,
                };
                pro.SaveIndentAnalysis(db, target, id);

            }
            return root;
        }
        /// <summary>
        /// 清空订货会款式类别字段
        /// </summary>
        [ApiAttr("business.indentanalysis.item.clean", "清空订货会款式类别字段")]
        public CloudDataEntity CleanIndentAnalysis() {
            var root = new CloudDataEntity();
            using (DbBase db = self.GetDbBase()) {
                var pro = new DAIndentAnalysis();
                pro.CleanIndentAnalysis(db);
            }
            return root;
        }
        /// <summary>
        /// 修改订货会款式类别字段状态
        /// </summary>
        [ApiAttr("business.indentanalysis.states.edit", "修改订货会款式类别字段状态")]
        public CloudDataEntity EditIndentAnalysisStates() {
            var root = new CloudDataEntity();
            using (DbBase db = self.GetDbBase()) {
                var data = new DAIndentAnalysis();

                var id = self.Get("id").Value;
                self.CheckStringParams("系统编号", id, true, 301);

                // states is read with AsInt32 and is the only column written, through the same
                // save routine the edit handler uses.
                var target = new {
                    states = self.Get("states").AsInt32,
                };
                data.SaveIndentAnalysis(db, target, id);
            }
            return root;
        }
    }
}
