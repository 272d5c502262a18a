/*
 * Exposes endpoints for the sizes shown on printed fair orders. It lists brands and sizes filtered
 * by the request parameters, runs a sync, and edits a size's display name, order and state. Unlike
 * the analysis and date handlers, it does not read the style attribute row first. The edit and
 * state handlers both update through EditIndentSize by id.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using DALTENIA.TelriNix.DataAccess;

namespace DALTENIA.TelriNix.BusinessLogic {
    /// <summary>
    /// 订货会订单尺码字段
    /// </summary>
    [ApiAttr("示例订货会-尺码")]
    public class BLIndentSize : BaseBusiness {
        /// <summary>
        /// 查询订货会订单打印尺码品牌
        /// </summary>
        [ApiAttr("business.indentsizebrand.item.get", "查询订货会订单打印尺码品牌")]
        public CloudDataEntity GetIndentSizeBrand() {
            var root = new CloudDataEntity();
            using (DbBase db = self.GetDbBase()) {
                var pro = new DAIndentSize();
                // Brands are queried separately from sizes, each with the full request parameters
                // as the filter.
                root.Data = JsonHelper.ModelToJson<DbArray>(pro.GetIndentSizeBrand(db, self.Params));
            }
            return root;
        }

        /// <summary>
        /// 查询订货会订单打印尺码
        /// </summary>
        [ApiAttr("business.indentsize.item.get", "查询订货会订单打印尺码")]
        public CloudDataEntity GetIndentSize() {
            var root = new CloudDataEntity();
            using (DbBase db = self.GetDbBase()) {
                var pro = new DAIndentSize();
                root.Data = JsonHelper.ModelToJson<DbArray>(pro.GetIndentSize(db, self.Params));
            }
            return root;
        }
        /// <summary>
        /// 同步订货会订单打印尺码
        /// </summary>
        [ApiAttr("business.indentsize.item.add", "同步订货会订单打印尺码")]
        public CloudDataEntity AddIndentSize() {
            var root = new CloudDataEntity();
            using (DbBase db = self.GetDbBase()) {
                var pro = new DAIndentSize();
                // The sync takes no request values and needs only the connection.
                pro.AddIndentSize(db);
            }
            return root;
        }
        /// <summary>
        /// 修改订货会订单打印尺码
        /// </summary>
        [ApiAttr("business.indentsize.item.edit", "修改订货会订单打印尺码")]
        public CloudDataEntity SaveIndentSize() {
            var root = new CloudDataEntity();
            using (DbBase db = self.GetDbBase()) {
                var pro = new DAIndentSize();

                var id = self.Get("id").Value;
                var show_sizename = self.Get("show_sizename").Value;                
                var showorder = self.Get("showorder").Value;

                self.CheckStringParams("系统编号", id, true, 301);
                // The shown size name must be present, while showorder is passed on without a
                // check.
                self.CheckStringParams("显示尺码", show_sizename, true, 301);

                var target = new {
                    show_sizename = show_sizename,
                    showorder = showorder,
                };
                pro.EditIndentSize(db, target, id);

            }
            return root;
        }
        /// <summary>
        /// 修改订货会尺码状态
        /// </summary>
        [ApiAttr("business.indentsize.states.edit", "修改订货会尺码状态")]
        public CloudDataEntity EditIndentSizeStates() {
            var root = new CloudDataEntity();
            using (DbBase db = self.GetDbBase()) {
                var data = new DAIndentSize();

                var id = self.Get("id").Value;
                self.CheckStringParams("系统编号", id, true, 301);

                // states is converted with AsInt32, and only that column is changed for the given
                // id.
                var target = new {
                    states = self.Get("states").AsInt32,
                };
                data.EditIndentSize(db, target, id);
            }
            return root;
        }
    }
}
