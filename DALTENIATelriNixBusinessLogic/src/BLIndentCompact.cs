/*
 * Manages order-fair contract templates: a header row holding the name, head text, brand and
 * default flag, and a clause row that holds compact_a through compact_c. AddIndentCompact and
 * EditIndentCompact both branch on the handle parameter. With "add" they insert a header and then
 * its clause row, whose compact_id is the header id; with "edit" they update an existing header by
 * id. Any other handle value throws ResultException. The state handler calls
 * EditIndentCompactStates with the id before it writes ischeck for that template. Every handler
 * opens its own DbBase and disposes it on exit.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using DALTENIA.TelriNix.DataAccess;

namespace DALTENIA.TelriNix.BusinessLogic {
    /// <summary>
    /// 订货会合同模板配置
    /// </summary>
    [ApiAttr("示例订货会-合同模板配置")]
    public class BLIndentCompact : BaseBusiness {
        /// <summary>
        /// 合同模板配置资料
        /// </summary>
        [ApiAttr("business.indentcompact.item.get", "查询订货会合同模板配置")]
        public CloudDataEntity GetIndentCompact() {
            var root = new CloudDataEntity();
            using (DbBase db = self.GetDbBase()) {
                var data = new DAIndentCompact();
                // Lists template headers with no filter; no request parameters are passed.
                root.Data = JsonHelper.ModelToJson<DbArray>(data.GetIndentCompact(db));
            }
            return root;
        }
        /// <summary>
        /// 合同模板配置资料
        /// </summary>
        [ApiAttr("business.indentcompact.sub.get", "查询订货会合同模板配置明细")]
        public CloudDataEntity GetIndentCompactSub() {
            var root = new CloudDataEntity();
            using (DbBase db = self.GetDbBase()) {
                var data = new DAIndentCompact();
                var id = self.Get("id").Value;
                self.CheckStringParams("系统编号", id, true, 301);
                // Fetches the clause rows for the given template id, and only after the id has
                // gone through CheckStringParams.
                DbArray subs = data.GetIndentCompactSub(db, id);

                root.Data = JsonHelper.ModelToJson<DbArray>(subs);
            }
            return root;
        }
        /// <summary>
        ///添加订货会合同模板配置
        /// </summary>
        [ApiAttr("business.indentcompact.item.save", "添加订货会合同模板配置")]
        public CloudDataEntity AddIndentCompact() {
            var root = new CloudDataEntity();
            using (DbBase db = self.GetDbBase()) {
                var data = new DAIndentCompact();

                // handle chooses the branch and is compared with ==, so the match is exact and
                // case-sensitive: "Add" falls through to the error branch.
                var handle = self.Get("handle").Value;
                if (handle == "add") {
                    // ischeck starts at 0, so a newly added template is not marked as the default
                    // until the state handler sets it.
                    var info = new
                    {
                        id = self.NewId,
                        compact_name = self.Get("compact_name").Value,
                        compact_head = self.Get("compact_head").Value,
                        brand_id = self.Get("brand_id").Value,
                        ischeck = 0,
                    };
                    data.AddIndentCompact(db, info);

                    // The clause row is linked to its header through compact_id, so the
                    // header must be inserted first.
                    var infosub = new
                    {
                        id = self.NewId,
                        compact_id = info.id,
                        compact_a = self.Get("compact_a").Value,
                        compact_b = self.Get("compact_b").Value,
                        compact_c = self.Get("compact_c").Value,
                    };
                    data.AddIndentCompactSub(db, infosub);

                }
                else if (handle == "edit") {
                    // In edit mode the existing template id is required and no new ids are
                    // generated.
                    var id = self.Get("id").Value;
                    self.CheckStringParams("系统编号", id, true, 301);
                    // An empty brand_id sends the object without brand_id, so the update leaves
                    // out that column and keeps the stored brand instead of writing an empty
                    // string.
                    if (self.Get("brand_id").Value == "") {
                        var info = new
                        {
                            compact_name = self.Get("compact_name").Value,
                            compact_head = self.Get("compact_head").Value,
                        };
                        data.EditIndentCompact(db, info, id);
                    }
                    else {
                        var info = new
                        {
                            compact_name = self.Get("compact_name").Value,
                            compact_head = self.Get("compact_head").Value,
                            brand_id = self.Get("brand_id").Value,
                        };
                        data.EditIndentCompact(db, info, id);
                    }
                    // EditIndentCompactByNo runs on the same id after the header update and before
                    // the clause update.
                    data.EditIndentCompactByNo(db, id);

                    var infosub = new
                    {
                        compact_a = self.Get("compact_a").Value,
                        compact_b = self.Get("compact_b").Value,
                        compact_c = self.Get("compact_c").Value,
                    };
                    // The clause row is updated through the header id rather than a clause id,
                    // which matches the compact_id link set on insert.
                    data.EditIndentCompactSub(db, infosub, id);
                }
                else {

                    // Any handle other than "add" or "edit", including an empty one, ends here
                    // with nothing written.
                    throw new ResultException("未知的操作！");
                }
            }
            return root;
        }
        /// <summary>
        /// 修改订货会合同模板配置状态
        /// </summary>
        [ApiAttr("business.indentcompact.states.edit", "修改订货会合同模板配置状态")]
        public CloudDataEntity EditIndentCompactStates() {
            var root = new CloudDataEntity();
            using (DbBase db = self.GetDbBase()) {
                var data = new DAIndentCompact();

                var id = self.Get("id").Value;
                self.CheckStringParams("系统编号", id, true, 301);

                // ischeck is kept as the raw string value, unlike the integer 0 written on insert.
                var target = new {
                    ischeck = self.Get("ischeck").Value,
                };

                data.EditIndentCompactStates(db, id);//避免多个模板显示为默认

                // Runs after EditIndentCompactStates, so this template's flag is the last write in
                // the request.
                data.EditIndentCompact(db, target, id);
            }
            return root;
        }
        /// <summary>
        /// 删除订货会款式
        /// </summary>
        [ApiAttr("business.indentcompact.item.del", "删除订货会款式")]
        public CloudDataEntity CleanIndentCompact() {
            var root = new CloudDataEntity();
            using (DbBase db = self.GetDbBase()) {
                var data = new DAIndentCompact();

                var id = self.Get("id").Value;
                self.CheckStringParams("系统编号", id, true, 301);
                // Only the id is checked; the whole deletion is left to DelIndentCompact.
                data.DelIndentCompact(db, id);
            }
            return root;
        }
        /// <summary>
        ///修改订货会合同模板配置
        /// </summary>
        [ApiAttr("business.indentcompact.item.edit", "修改订货会合同模板配置")]
        public CloudDataEntity EditIndentCompact() {
            var root = new CloudDataEntity();
            using (DbBase db = self.GetDbBase()) {
                var data = new DAIndentCompact();

                var handle = self.Get("handle").Value;
                // This variant inserts the header without brand_id and the clause row with only
                // its id and compact_id, so the clause texts are left unset.
                if (handle == "add") {
                    var info = new
                    {
                        id = self.NewId,
                        compact_name = self.Get("compact_name").Value,
                        compact_head = self.Get("compact_head").Value,
                        ischeck = 0,
                    };
                    data.AddIndentCompact(db, info);

                    var infosub = new
                    {
                        id = self.NewId,
                        compact_id = info.id,
                    };
                    data.AddIndentCompactSub(db, infosub);
                }
                else if (handle == "edit") {
                    var id = self.Get("id").Value;
                    self.CheckStringParams("系统编号", id, true, 301);
                    var info = new
                    {
                        compact_name = self.Get("compact_name").Value,
                        compact_head = self.Get("compact_head").Value,
                    };
                    // This edit touches only the name and head text; brand and clauses stay as
                    // they are.
                    data.EditIndentCompact(db, info, id);
                }
                else {

                    throw new ResultException("未知的操作！");
                }
            }
            return root;
        }
    }
}
