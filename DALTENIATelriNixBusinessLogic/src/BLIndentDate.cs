/*
 * Exposes endpoints for the delivery-date fields of fair orders, keyed on the st_date value of the
 * style attribute row. Listing and syncing first read that row. The edit and state handlers both
 * write through SaveIndentDate, each with a different set of columns. Each handler opens and
 * disposes its own DbBase.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using DALTENIA.TelriNix.DataAccess;

namespace DALTENIA.TelriNix.BusinessLogic {
    /// <summary>
    /// 订货会订单货期字段
    /// </summary>
    [ApiAttr("示例订货会-货期字段")]
    public class BLIndentDate : BaseBusiness {
        /// <summary>
        /// 查询订货会订单款式类别字段
        /// </summary>
        [ApiAttr("business.indentdate.item.get", "查询订货会订单款式类别字段")]
        public CloudDataEntity GetIndentDate() {
            var root = new CloudDataEntity();
            using (DbBase db = self.GetDbBase()) {
                var pro = new DAIndentDate();
                DbObject stAttribute = pro.GetStyleAttribute(db);//获取款式分类
                var newparams = self.Params;
                // st_date selects which style attribute the list is built from, and the request
                // parameters act as the filter.
                root.Data = JsonHelper.ModelToJson<DbArray>(pro.GetIndentDate(db, stAttribute.GetString("st_date"), newparams));
            }
            return root;
        }
        /// <summary>
        /// 同步订货会订单款式类别字段
        /// </summary>
        [ApiAttr("business.indentdate.item.add", "同步订货会订单款式类别字段")]
        public CloudDataEntity AddIndentDate() {
            var root = new CloudDataEntity();
            using (DbBase db = self.GetDbBase()) {
                var pro = new DAIndentDate();
                DbObject stAttribute = pro.GetStyleAttribute(db);//获取款式分类
                // Only st_date is used here; no request values are read.
                pro.AddIndentDate(db, stAttribute.GetString("st_date"));
            }
            return root;
        }
        /// <summary>
        /// 修改订货会订单款式类别字段
        /// </summary>
        [ApiAttr("business.indentdate.item.edit", "修改订货会订单款式类别字段")]
        public CloudDataEntity SaveIndentDate() {
            var root = new CloudDataEntity();
            using (DbBase db = self.GetDbBase()) {
                var pro = new DAIndentDate();

                var id = self.Get("id").Value;
                var group = self.Get("group_name").Value;
                var analysis = self.Get("analysis_name").Value;
                var showorder = self.Get("showorder").Value;

                self.CheckStringParams("系统编号", id, true, 301);
                self.CheckStringParams("分组名称", group, true, 301);
                // Unlike the analysis edit, this one also requires analysis_name, along with the
                // id and the group name.
                self.CheckStringParams("分析字段", analysis, true, 301);

                // showorder is passed without a check, so it may be empty.
                var target = new {
                    group_name = group,
                    analysis_name = analysis,
                    showorder = showorder,
                };
                pro.SaveIndentDate(db, target, id);

            }
            return root;
        }
        /// <summary>
        /// 清空订货会款式类别字段
        /// </summary>
        [ApiAttr("business.indentdate.item.clean", "清空订货会款式类别字段")]
        public CloudDataEntity CleanIndentDate() {
            var root = new CloudDataEntity();
            using (DbBase db = self.GetDbBase()) {
                var pro = new DAIndentDate();
                // No id or filter is passed, so CleanIndentDate alone decides what the clear
                // covers.
                pro.CleanIndentDate(db);
            }
            return root;
        }
        /// <summary>
        /// 修改订货会款式类别字段状态
        /// </summary>
        [ApiAttr("business.indentdate.states.edit", "修改订货会款式类别字段状态")]
        public CloudDataEntity EditIndentDateStates() {
            var root = new CloudDataEntity();
            using (DbBase db = self.GetDbBase()) {
                var data = new DAIndentDate();

                var id = self.Get("id").Value;
                self.CheckStringParams("系统编号", id, true, 301);

                // states is read as an integer and is the only column this handler changes.
                var target = new {
                    states = self.Get("states").AsInt32,
                };
                data.SaveIndentDate(db, target, id);
            }
            return root;
        }
    }
}
