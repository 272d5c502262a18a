/*
 * Serves the API endpoints of a goods distribution module. It maintains region warehouses and
 * their demand shops, distribution warehouses, distribution styles and distribution quota bills,
 * which are stored as u_fh_quota with u_fh_quotastyle and u_fh_quotasub rows. Each endpoint reads
 * request values through the inherited self context and opens a DbBase, plus a DbPower when the
 * data layer needs the permission database and current user. It then delegates to DADistribution
 * and returns JSON in a CloudDataEntity. Edits are guarded by getstates, and multi-statement
 * writes run between BeginTransaction and Commit. Posting a bill turns its positive sub rows into
 * one move bill per target depot, then refreshes, validates and confirms each one.
 */
using System;
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using Cloud.Public.Tool;
using System.Text;

namespace DALTENIA.TelriNix.BusinessLogic
{
    //分货管理（入驻）
    [ApiAttr("华锦分货")]
    public class BLDistribution : BaseBusiness
    {
        /// <summary>
        /// 分页查询一级分货单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.fh.bills.get", "一级分货-分页查询一级分货单")]
        public CloudDataEntity GetBillListPager()
        {
            CloudDataEntity result = new CloudDataEntity();
            DbPageTable pageTable = new DbPageTable();
            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();

                // pageindex and pagesize come from the raw request and are converted with ToInt32.
                // The whole self.Params collection is also passed on, so the data layer can apply
                // any filter fields the client sent.
                pageTable.PageIndex = self.Get("pageindex").ToInt32();
                pageTable.PageSize = self.Get("pagesize").ToInt32();
                // pageTable is replaced by the object GetBillsPager returns, so the page data and
                // the total count are read from that returned instance.
                pageTable = da.GetBillsPager(db, pageTable, self.Params);
            }
            // Serialization runs after the using block has disposed the connection, so it relies
            // on pageTable.Data already holding the fetched rows.
            result.Data = pageTable.Data.ModelTofastJSON<DbArray>();
            result.RecordCount = pageTable.RecordCount;
            return result;
        }
        /// <summary>
        /// 查询区域仓
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.regiondpt.query", "查询区域仓")]
        public CloudDataEntity GetRegionDpt()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();
                // typename must be exactly "all" or "enable". Any other value leaves ar as the
                // empty DbArray, so the client gets an empty JSON array rather than an error.
                string type = self.GetDbObject.GetString("typename");
                DbArray ar = new DbArray();
                if (type == "all")
                    ar = da.GetRegionDpt(db);
                else if (type == "enable")
                    ar = da.GetRegionDptEnable(db);
                //订货的中文
                foreach (DbObject obj in ar)
                {
                    // d_types holds the bill-type codes as digits. The loop adds a readable
                    // d_typesname field to every row without changing d_types itself.
                    string cname = obj.GetString("d_types");
                    // Each digit is replaced by its bill-type name while separators stay in place,
                    // so "0,2" becomes "订货单,铺货单". The chained replacements cannot disturb each
                    // other because no replacement text contains a digit.
                    cname = cname.Replace("0", "订货单").Replace("1", "补货单").Replace("2", "铺货单").Replace("3", "代销单").Replace("4", "买断单");
                    obj.Set("d_typesname", cname);
                }

                result.Data = JsonHelper.ModelToJson<DbArray>(ar);
            }
            return result;
        }
        /// <summary>
        /// 设置区域仓
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.regiondpt.set", "设置区域仓")]
        public CloudDataEntity SetRegionDpt()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbPower pwdb = self.GetDbPower())
            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();
                // Neither this method nor the request names the warehouses to add. The data layer
                // receives the permission database name and the current user and decides what to
                // insert from those.
                da.SetRegionDpt(db, pwdb.Database, self.UserId, self.UserName);
                // After the change, the full region-warehouse list is re-read and returned, so the
                // client can redraw its grid from the server state.
                DbArray ar = da.GetRegionDpt(db);
                result.Data = JsonHelper.ModelToJson<DbArray>(ar);
            }
            return result;
        }
        /// <summary>
        /// 删除 区域仓
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.regiondpt.del", "删除区域仓")]
        public CloudDataEntity DelRegionDpt()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();
                // The client sends ids joined by '@', and they are turned into a comma list, so
                // "a@b" becomes "a,b".
                string ids = self.GetDbObject.GetString("ids").Replace('@', ',');
                //判定区域仓是否有使用
                checkBillUseDpt(ids);
                da.DelRegionDpt(db, ids);
            }
            return result;
        }
        /// <summary>
        /// 检查区域仓的使用情况
        /// </summary>
        /// <param name="ids"></param>
        private void checkBillUseDpt(string ids)
        {
            // The two lookups run in a fixed order, distribution bills first and then move bills.
            // Only the code of the first matching bill is put in the message, even when several
            // bills match.
            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();
                DbArray ar = da.getFHBillUseDpt(db, ids);
                if (ar.Count > 0)
                    throw new Exception("操作失败，已有分货单据使用过此仓，单据编号：" + ar[0].GetString("code"));

                ar = da.getBillUseDpt(db, ids);
                if (ar.Count > 0)
                    throw new Exception("操作失败，已有调拨单据使用过此仓，单据编号：" + ar[0].GetString("code"));

            }
        }
        /// <summary>
        /// 查询分货参数
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.args.query", "查询分货参数")]
        public CloudDataEntity GetArgs()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();
                // All distribution parameters are returned as one JSON array. No request values
                // are read.
                result.Data = JsonHelper.ModelToJson<DbArray>(da.GetArgs(db));
            }
            return result;
        }
        /// <summary>
        ///保存分货参数
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.args.save", "保存分货参数")]
        public CloudDataEntity SetArgs()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();

                StringBuilder sb = new StringBuilder();
                // GetDbArray is the array body of the request. A null body fails here before
                // anything is deleted, but an empty, non-null list passes and yields an empty
                // insert script.
                System.Collections.Generic.List<DbObject> ls = self.GetDbArray;
                if (ls == null)
                    throw new Exception("没有需要保存的数据！");

                foreach (DbObject obj in ls)
                {
                    // Each posted row becomes one insert statement. The id comes from
                    // dbo.func_newid() and cr_date from the server's getdate(). d_type is
                    // formatted as an integer, and the text values pass through sqlstr before
                    // being placed inside quotes.
                    sb.Append(string.Format("insert into u_fh_args(id,d_type,name,cr_date,cr_name) values(dbo.func_newid(),{0},'{1}',getdate(),'{2}');", obj.GetInt32("d_type"), sqlstr(obj.GetString("name")), sqlstr(self.UserName)));
                }
                // Saving is a full replace: every existing parameter row is deleted and the new
                // set is inserted. Both steps share one transaction, so they are committed
                // together at Commit.
                db.BeginTransaction();
                da.DelArgs(db);
                da.AddArgs(db, sb.ToString());
                db.Commit();
            }
            return result;
        }
        /// <summary>
        /// 查询区域仓下属的计算店铺
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.regiondptsub.query", "查询区域仓下属的计算店铺")]
        public CloudDataEntity GetRegionDptsub()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();

                // The id field here is the region warehouse record's id, and the demand shops
                // under that record are returned.
                string depot_id = self.GetDbObject.GetString("id");
                result.Data = JsonHelper.ModelToJson<DbArray>(da.GetRegionDptsub(db, depot_id));
            }
            return result;
        }
        /// <summary>
        /// 保存区域仓
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.regiondpt.edit", "修改区域仓")]
        public CloudDataEntity SaveRegionDpt()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();

                // showorder is read as a raw object, so whatever value or null the client sent is
                // passed to the update unchanged.
                object obj = self.GetDbObject.GetValue("showorder");
                int states = self.GetDbObject.GetInt32("states");
                string id = self.GetDbObject.GetString("id");
                string depot_id = self.GetDbObject.GetString("depot_id");
                string d_types = self.GetDbObject.GetString("d_types");

                //检查区域仓设置的计算方式不能和需求店铺的计算方式相同。
                DbArray ck = da.checkShopsInOtherRegion(db, id, depot_id, d_types);
                if (ck.Count > 0)
                {
                    DbObject ckobj = ck[0];
                    int cktype = ckobj.GetInt32("d_type");
                    string ckstr = "";
                    // The d_type codes 0 to 4 are mapped to bill-type names for the message. Any
                    // other code leaves ckstr empty, and the exception is thrown regardless.
                    if (cktype == 0)
                        ckstr = "订货单";
                    else if (cktype == 1)
                        ckstr = "补货单";
                    else if (cktype == 2)
                        ckstr = "铺货单";
                    else if (cktype == 3)
                        ckstr = "代销单";
                    else if (cktype == 4)
                        ckstr = "买断单";

                    throw new Exception(string.Format("\r\n计算方式相同的需求店铺不能出现在两个区域仓的需求店铺内。\r\n区域仓：{0}\r\n店铺：{1}\r\n计算方式：{2}\r\n",
                         ckobj.GetString("regiondepotid"), ckobj.GetString("depotid"), ckstr));
                }

                // Only showorder, states and d_types are written. depot_id is read solely for the
                // conflict check.
                var p = new { showorder = obj, states = states, d_types = d_types };
                da.SaveRegionDpt(db, p, id);
            }
            return result;
        }
        /// <summary>
        /// 设置区域仓下属的计算店铺
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.regiondptsub.set", "设置区域仓下属的计算店铺")]
        public CloudDataEntity SetRegionDptsub()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbPower pwdb = self.GetDbPower())
            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();

                string id = self.GetDbObject.GetString("id");
                string depot_id = self.GetDbObject.GetString("depot_id");
                // The calculation types are taken from the stored region warehouse record, not
                // from the request. The conflict check therefore compares against what is saved.
                string d_types = da.GetRegionDpt(db, id).GetString("d_types");
                //区域仓设置入自己的时候 退出
                if (da.checkSelectedHasRegion(db, pwdb.Database, self.UserId, depot_id))
                {
                    throw new Exception("区域仓的需求店铺里不能设置本区域仓！");
                }
                //检查区域仓设置的计算方式不能和需求店铺的计算方式相同。
                DbArray ck = da.checkSelectedShopsInOtherRegion(db, pwdb.Database, self.UserId, id, depot_id, d_types);
                if (ck.Count > 0)
                {
                    DbObject ckobj = ck[0];
                    int cktype = ckobj.GetInt32("d_type");
                    string ckstr = "";
                    if (cktype == 0)
                        ckstr = "订货单";
                    else if (cktype == 1)
                        ckstr = "补货单";
                    else if (cktype == 2)
                        ckstr = "铺货单";
                    else if (cktype == 3)
                        ckstr = "代销单";
                    else if (cktype == 4)
                        ckstr = "买断单";

                    throw new Exception(string.Format("\r\n计算方式相同的需求店铺不能出现在两个区域仓的需求店铺内。\r\n区域仓：{0}\r\n店铺：{1}\r\n计算方式：{2}\r\n",
                        ckobj.GetString("regiondepotid"), ckobj.GetString("depotid"), ckstr));
                }
                // The subordinate shops are saved only after both checks pass, and the refreshed
                // shop list of this region warehouse is returned.
                da.SetRegionDptsub(db, pwdb.Database, self.UserId, self.UserName, id);
                DbArray ar = da.GetRegionDptsub(db, id);
                result.Data = JsonHelper.ModelToJson<DbArray>(ar);

            }
            return result;
        }
        /// <summary>
        /// 删除
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.regiondptsub.del", "删除区域仓的计算店铺")]
        public CloudDataEntity DelRegionDptsub()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();

                // Unlike deleting a region warehouse, deleting its demand shops runs no usage
                // check.
                string ids = self.GetDbObject.GetString("ids").Replace('@', ',');
                da.DelRegionDptsub(db, ids);
            }
            return result;
        }
        //分货管理

        /// <summary>
        /// 分货仓
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.fhdpt.query", "查询分货仓")]
        public CloudDataEntity GetFHDpt()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();
                // As in GetRegionDpt, typename selects "all" or "enable". Any other value leaves
                // result.Data unset.
                string type = self.GetDbObject.GetString("typename");
                if (type == "all")
                    result.Data = JsonHelper.ModelToJson<DbArray>(da.GetFHDptAll(db));
                else if (type == "enable")
                    result.Data = JsonHelper.ModelToJson<DbArray>(da.GetFHDptEnable(db));
            }
            return result;
        }
        /// <summary>
        /// 删除 分货仓
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.fhdpt.del", "删除分货仓")]
        public CloudDataEntity DelFHDpt()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();
                string ids = self.GetDbObject.GetString("ids").Replace('@', ',');
                // The same usage check as for region warehouses applies here. A distribution
                // warehouse referenced by any distribution bill or move bill stops the delete.
                checkBillUseDpt(ids);
                da.DelFHDpt(db, ids);

            }
            return result;
        }

        /// <summary>
        /// 设置 分货仓
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.fhdpt.set", "设置分货仓")]
        public CloudDataEntity SetFHDpt()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbPower pwdb = self.GetDbPower())
            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();
                // The warehouses to add are resolved in the data layer from the permission
                // database and the current user. The full list is returned afterwards.
                da.SetFHDpt(db, pwdb.Database, self.UserId, self.UserName);
                DbArray ar = da.GetFHDptAll(db);
                result.Data = JsonHelper.ModelToJson<DbArray>(ar);
            }
            return result;
        }
        /// <summary>
        /// 保存分货仓
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.fhdpt.edit", "修改分货仓")]
        public CloudDataEntity SaveFHDpt()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();

                object obj = self.GetDbObject.GetValue("showorder");
                int states = self.GetDbObject.GetInt32("states");
                string id = self.GetDbObject.GetString("id");
                // Only showorder and states can be changed through this endpoint.
                var p = new { showorder = obj, states = states };
                da.SaveFHDpt(db, p, id);
            }
            return result;
        }

        /// <summary>
        /// 分页查询分货款式
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.fhstyle.page.get", "分页查询分货款式")]
        public CloudDataEntity GetFHStylePager()
        {
            CloudDataEntity result = new CloudDataEntity();
            DbPageTable pageTable = new DbPageTable();
            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();

                pageTable.PageIndex = self.Get("pageindex").ToInt32();
                pageTable.PageSize = self.Get("pagesize").ToInt32();
                // Paging and filtering follow the same pattern as GetBillListPager, with the whole
                // request params collection passed to the data layer.
                pageTable = da.GetFHStylePager(db, pageTable, self.Params);
            }
            result.Data = pageTable.Data.ModelTofastJSON<DbArray>();
            result.RecordCount = pageTable.RecordCount;
            return result;
        }
        /// <summary>
        /// 设置分货款式
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.fhstyle.set", "设置分货款式")]
        public CloudDataEntity SetFHStyle()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbPower pwdb = self.GetDbPower())
            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();
                da.SetFHStyle(db, pwdb.Database, self.UserId, self.UserName);
                // After adding styles, the method returns page 1 with 100 rows, filtered by the
                // request params, whatever page the client was showing.
                DbPageTable pageTable = new DbPageTable();
                pageTable.PageIndex = 1;
                pageTable.PageSize = 100;
                pageTable = da.GetFHStylePager(db, pageTable, self.Params);
                result.Data = pageTable.Data.ModelTofastJSON<DbArray>();
                result.RecordCount = pageTable.RecordCount;

            }
            return result;
        }
        /// <summary>
        ///删除分款
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.fhstyle.del", "删除分货款式")]
        public CloudDataEntity DelFHStyle()
        {
            // This endpoint exists only to refuse. It throws on every call, so styles cannot be
            // removed once they have been added.
            throw new Exception("分货款式加入之后不允许移除。");
        }
        /// <summary>
        ///获取分货单及款式
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.fh.bill.get", "分货管理-获取分获单")]
        public CloudDataEntity GetFHBill()
        {
            CloudDataEntity result = new CloudDataEntity();
            string id = self.GetDbObject.GetString("id");
            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();
                // The bill is looked up by the request id. The style query then uses the id and
                // setdepot_id of the returned record, not the request values.
                DbObject obj = da.GetBillInfo(db, id);
                DbObject resultobj = new DbObject();
                if (obj != null)
                {
                    DbArray styles = da.GetFHStyle(db, obj.GetString("id"), obj.GetString("setdepot_id"));
                    resultobj.Set("main", obj);
                    resultobj.Set("styles", styles);
                    result.Data = JsonHelper.ModelToJson<DbObject>(resultobj);
                }
                else
                {
                    // An unknown id is not an error here. Data is set to an empty string, and the
                    // client has to check for that.
                    result.Data = "";
                }
            }
            return result;
        }

        /// <summary>
        ///保存新增的分货单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.fh.bill.save", "分货管理-保存新增的分货单")]
        public CloudDataEntity SaveFHBill()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();
                DASystemFormBill dabill = new DASystemFormBill();
                string id = string.Empty;
                string code = string.Empty;

                id = self.GetDbObject.GetString("id");
                code = self.GetDbObject.GetString("code");
                string setdepot_id = self.GetDbObject.GetString("setdepot_id");
                string comment = self.GetDbObject.GetString("comment");
                string selltype = self.GetDbObject.GetString("selltype");

                // A non-empty id means the bill exists, so only setdepot_id, comment and selltype
                // are updated. The code sent by the client is echoed back unchanged.
                if (!string.IsNullOrEmpty(id))
                {
                    da.UpdateFHBill(db, new
                    {
                        setdepot_id = setdepot_id,
                        comment = comment,
                        selltype = selltype,
                    }, id);
                }
                else
                {
                    // New bills get a fresh id and a code from GetID for the quota form type. They
                    // are created in draft state as region distribution bills, with chk_sure and
                    // sure set to 0 and the creator and date taken from the context.
                    id = self.NewId;
                    code = dabill.GetID(db, EnumFormType.enum_u_fh_quota, self.UserId, id);
                    var obj = new
                    {
                        id = id,
                        states = (int)enum_u_fh_quota_states.草稿,
                        dtype = enum_u_fh_quota_d_type.区域分货,
                        code = code,
                        setdepot_id = setdepot_id,
                        cr_name = self.UserName,
                        cr_date = self.GetDate,
                        chk_sure = 0,
                        sure = 0,
                        comment = comment,
                        selltype = selltype,
                    };
                    da.SaveFHBill(db, obj);
                }

                // Both paths return the id and code, so after the first save the client can keep
                // editing the same bill.
                DbObject obj1 = new DbObject();
                obj1.Set("id", id);
                obj1.Set("code", code);
                result.Data = JsonHelper.ModelToJson<DbObject>(obj1);
            }
            return result;
        }

        /// <summary>
        ///选择款式
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.fh.selectstyle", "分货管理-选择款式")]
        public CloudDataEntity FHSelectStyle()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbPower pwdb = self.GetDbPower())
            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();
                string id = self.GetDbObject.GetString("id");
                string depot_id = self.GetDbObject.GetString("depot_id");
                // type picks the action. 0 adds styles from the user's selection, 1 refreshes
                // their quantities, and any other value only re-reads the styles.
                int type = self.GetDbObject.GetInt32("type");
                self.CheckStringParams("单据id", id, true, 301);
                self.CheckStringParams("分货仓", depot_id, true, 301);
                // Only the editing types 0 and 1 require a draft bill. Any state above 0 rejects
                // them, and getstates also throws if the bill does not exist.
                if (type < 2)
                {
                    if (getstates("u_fh_quota", id) > 0)
                    {
                        throw new Exception("非草稿状态的单不允许编辑！");
                    }
                }
                if (type == 0)
                {
                    da.FHSelectStyle(db, pwdb.Database, self.UserId, self.UserName, id, depot_id);
                }
                else if (type == 1)
                {
                    da.FHRefreshStyleNums(db, pwdb.Database, self.UserId, self.UserName, id, depot_id);
                }
                // In every case the current style list of the bill for this distribution warehouse
                // is returned.
                DbArray styles = da.GetFHStyle(db, id, depot_id);
                result.Data = JsonHelper.ModelToJson<DbArray>(styles);
            }
            return result;
        }

        /// <summary>
        ///取得分货明细
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.fh.stylesub.get", "分货管理-获取款式明细")]
        public CloudDataEntity GetStyleSizeDetail()
        {
            CloudDataEntity result = new CloudDataEntity();


            using (DbPower pwdb = self.GetDbPower())
            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();
                string id = self.GetDbObject.GetString("id");
                string style_id = self.GetDbObject.GetString("style_id");
                string color_id = self.GetDbObject.GetString("color_id");
                string depot_id = self.GetDbObject.GetString("depot_id");

                self.CheckStringParams("单据id", id, true, 301);
                self.CheckStringParams("款式id", style_id, true, 301);
                self.CheckStringParams("color_id", color_id, true, 301);
                self.CheckStringParams("分货仓", depot_id, true, 301);

                // All four ids were checked first, so the detail query runs only once each one is
                // present.
                DbArray styles = da.GetStyleSizeDetail(db, id, style_id, depot_id, color_id);
                result.Data = JsonHelper.ModelToJson<DbArray>(styles);
            }
            return result;
        }
        /// <summary>
        ///获取本单的分货明细(包括本店的在内)
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.fh.detail.get", "分货管理-获取本单的分货明细")]
        public CloudDataEntity GetRegionFHDetail()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbPower pwdb = self.GetDbPower())
            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();
                string id = self.GetDbObject.GetString("id");
                string style_id = self.GetDbObject.GetString("style_id");
                string depot_id = self.GetDbObject.GetString("depot_id");
                string color_id = self.GetDbObject.GetString("color_id");

                // The result entity is replaced by the one getDetail builds, which also performs
                // the parameter checks.
                result = getDetail(db, id, style_id, depot_id, color_id);


            }
            return result;
        }
        /// <summary>
        /// Gathers four datasets into one JSON object: sykps and sizes for the style and color, all
        /// region warehouses, and the per-region detail of the bill. The client can build its grid
        /// from a single response. It reuses the caller's connection and throws on a missing
        /// parameter before any query runs.
        /// </summary>
        private CloudDataEntity getDetail(DbBase db, string id, string style_id, string depot_id, string color_id)
        {
            CloudDataEntity result = new CloudDataEntity();
            self.CheckStringParams("单据id", id, true, 301);
            self.CheckStringParams("款式id", style_id, true, 301);
            self.CheckStringParams("分货仓", depot_id, true, 301);
            self.CheckStringParams("颜色id", color_id, true, 301);
            DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();
            DbArray sykps = da.GetStyleColorSYKP(db, id, depot_id, style_id, color_id);
            DbArray sizes = da.GetStyleSize(db, style_id, color_id);
            DbArray regiondpts = da.GetRegionDpt(db);
            DbArray datas = da.GetRegionFHDetail(db, id, depot_id, style_id, color_id);

            DbObject datao = new DbObject();
            datao.Set("sykps", sykps);
            datao.Set("sizes", sizes);
            datao.Set("regiondpts", regiondpts);
            datao.Set("datas", datas);
            result.Data = JsonHelper.ModelToJson<DbObject>(datao);
            return result;

        }
        /// <summary>
        ///保存款式明细
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.fh.stylesub.save", "分货管理-保存款式明细")]
        public CloudDataEntity SaveStyleSizeDetail()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbPower pwdb = self.GetDbPower())
            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();
                string id = self.GetDbObject.GetString("id");
                string style_id = self.GetDbObject.GetString("style_id");
                string style_code = self.GetDbObject.GetString("style_code");
                string setdepot_id = self.GetDbObject.GetString("setdepot_id");
                string depot_id = self.GetDbObject.GetString("depot_id");
                string color_id = self.GetDbObject.GetString("color_id");
                // subs arrives as a JSON string. Each parsed row is expected to carry clothing_id,
                // nums and depot_id.
                DbArray arrs = self.Get("subs").Value.JsonToDbArray();

                self.CheckStringParams("单据id", id, true, 301);
                if (getstates("u_fh_quota", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许编辑！");
                }
                //---检查
                DbArray qfnumslist = da.GetRegionFHDetail(db, id, setdepot_id, style_id, color_id);
                foreach (DbObject obj in arrs)
                {
                    int nums = obj.GetInt32("nums");
                    string clothing_id = obj.GetString("clothing_id");
                    // Rows with nums 0 skip validation. They are later deleted and not
                    // re-inserted, which clears that size.
                    if (nums != 0)
                    {
                        if (nums < 0)
                            throw new Exception("输入的数据不能为负数！");
                        // The owed check matches this depot and clothing. A missing owed row
                        // rejects any positive quantity. With 5 owed, nums 6 throws and nums 5
                        // passes.
                        DbObject qfobj = qfnumslist.Find(delegate (DbObject p) { return (p.GetString("depot_id") == depot_id && p.GetString("clothing_id") == clothing_id && p.GetString("typename") == "欠分"); });
                        if (qfobj == null || qfobj.GetInt32("nums") < nums)
                            throw new Exception("分货数不能超出欠分数");

                        DbObject kpobj = qfnumslist.Find(delegate (DbObject p) { return (p.GetString("clothing_id") == clothing_id && p.GetString("typename") == "可配"); });
                        // The allocatable check adds only what other depots already hold, because
                        // this depot's rows for the item are about to be replaced. With 10
                        // allocatable and 7 held elsewhere, nums 4 gives 11 and throws, while nums
                        // 3 passes.
                        System.Collections.Generic.List<DbObject> fhothers = qfnumslist.FindAll(delegate (DbObject p) { return (p.GetString("clothing_id") == clothing_id && p.GetString("typename") == "分货"); });
                        int fhothersnum = 0;
                        if (fhothers != null)
                        {
                            foreach (DbObject fhobj in fhothers)
                            {
                                if (fhobj.GetString("depot_id") != depot_id)
                                    fhothersnum = fhothersnum + fhobj.GetInt32("nums");
                            }
                        }
                        if (kpobj == null || kpobj.GetInt32("nums") < nums + fhothersnum)
                            throw new Exception("分货数不能超出分货仓的可配数");

                    }
                }

                string savesql = "";
                // With one posted row, only that clothing's existing rows are deleted. With
                // several rows, every clothing of the style and color is cleared for the depot, so
                // sizes left out of the post are dropped.
                if (arrs.Count == 1)
                {
                    savesql = string.Format("delete from u_fh_quotasub where code=@code and style_code=@style_code and depot_id=@depot_id and clothing_id='{0}';", sqlstr(arrs[0].GetString("clothing_id")));
                }
                else
                {
                    savesql = "delete from u_fh_quotasub where code=@code and style_code=@style_code and depot_id=@depot_id and clothing_id in(select a.id from b_clothing a where a.style_id=@style_id and a.color_id=@color_id);";
                }

                // Only non-zero rows are re-inserted. Their depot_id is taken from each row, while
                // the delete above uses the @depot_id parameter.
                foreach (DbObject obj in arrs)
                {
                    if (obj.GetInt32("nums") != 0)
                        savesql += string.Format(@"
insert into u_fh_quotasub(id,code,style_code,depot_id,clothing_id,nums)
values(dbo.func_newid(),@code,@style_code,'{0}','{1}',{2});", sqlstr(obj.GetString("depot_id")), sqlstr(obj.GetString("clothing_id")), obj.GetInt32("nums"));
                }
                // The style row's b_nums is recomputed as the sum over all sub rows of that
                // style_code, across every depot, so the total stays consistent with the detail.
                savesql += @"
--刷新合计
update a 
set a.b_nums=(select sum(b.nums) from u_fh_quotasub b where b.code=@code and b.style_code=@style_code)
from u_fh_quotastyle a 
where a.id=@style_code;
";
                db.BeginTransaction();


                // The script references @code, @style_code, @depot_id, @style_id and @color_id.
                // SaveSub receives the values for them, and the delete and inserts are committed
                // together.
                da.SaveSub(db, savesql, id, style_id, style_code, depot_id, color_id);

                db.Commit();
                // After the commit, Data carries the bill's distributed total for the style as a
                // string, and MessageInfo carries the refreshed row data as JSON.
                DbObject obj1 = da.GetBCFH(db, id, style_id);
                result.Data = obj1.GetInt32("nums").ToString();

                DbArray rowdata = da.GetRowDatas(db, id, depot_id, style_id, color_id);
                result.MessageInfo = JsonHelper.ModelToJson<DbArray>(rowdata);
            }
            return result;
        }

        /// <summary>
        /// 获取区域仓的汇总
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.fh.regionsum.get", "分货管理-获取区域仓的汇总")]
        public CloudDataEntity GetRegionSum()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();
                string id = self.GetDbObject.GetString("id");
                string styleid = self.GetDbObject.GetString("style_id");
                string setdepot_id = self.GetDbObject.GetString("setdepot_id");
                string depot_id = self.GetDbObject.GetString("depot_id");
                string colorid = self.GetDbObject.GetString("color_id");

                // The six labels are fixed and give the row headings that the client uses to lay
                // out the summary grid next to the size columns.
                DbArray typenames = new DbArray();
                typenames.Add(new DbObject("typename", "总订货数"));
                typenames.Add(new DbObject("typename", "已分明细"));
                typenames.Add(new DbObject("typename", "欠分明细"));
                typenames.Add(new DbObject("typename", "可配库存"));
                typenames.Add(new DbObject("typename", "目前库存"));
                typenames.Add(new DbObject("typename", "总需求数"));

                DbObject res = new DbObject();
                res.Set("sizes", da.GetStyleSize(db, styleid, colorid));
                res.Set("typenames", typenames);
                res.Set("datas", da.GetRegionSum(db, id, setdepot_id, depot_id, styleid, colorid));

                // Linked bills come from two queries whose results are concatenated. The first
                // query does not take setdepot_id and the second does.
                DbArray linkbills = da.getRegionBills(db, styleid, depot_id, colorid);
                foreach (DbObject getbill in da.getRegionBills2(db, styleid, setdepot_id, depot_id, colorid))
                {
                    linkbills.Add(getbill);
                }
                res.Set("bills", linkbills);
                result.Data = JsonHelper.ModelToJson<DbObject>(res);

            }
            return result;
        }

        /// <summary>
        /// 删除单据款式
        /// </summary>
        /// <returns></returns>

        [ApiAttr("business.ata.billfhstyle.del", "删除单据款式")]
        public CloudDataEntity DelBillFHStyle()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();
                string id = self.GetDbObject.GetString("id");
                // id is used only for the draft check. The deletion itself goes by the ids list
                // alone.
                string ids = self.GetDbObject.GetString("ids").Replace('@', ',');

                if (getstates("u_fh_quota", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许编辑！");
                }
                da.DelBillFHStyle(db, ids);
            }
            return result;
        }
        /// <summary>
        ///按欠分比例自动分货
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.autofh.save", "按欠分比例自动分货")]
        public CloudDataEntity AutoFHSave()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbPower pwdb = self.GetDbPower())
            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();
                string id = self.GetDbObject.GetString("id");
                string depot_id = self.GetDbObject.GetString("depot_id");

                if (getstates("u_fh_quota", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许编辑！");
                }


                // The data-layer AutoFHSave runs first, inside the transaction. The detail and
                // allocatable reads that follow use the same connection and transaction, so they
                // see its effects.
                db.BeginTransaction();
                da.AutoFHSave(db, id, depot_id);

                System.Text.StringBuilder savesql = new System.Text.StringBuilder();
                // fhresult has one row per depot and clothing, with distributed ("分货") and owed
                // ("欠分") columns. kpresult holds the allocatable p_num per clothing.
                DbArray fhresult = da.GetRegionFHDetail(db, id, depot_id);


                DbArray kpresult = da.GetKP(db, id, depot_id);

                foreach (DbObject obj in fhresult)
                {
                    string clothing_id = obj.GetString("clothing_id");
                    int fh = obj.GetInt32("分货");
                    int qf = obj.GetInt32("欠分");

                    // kpobj is the shared allocatable row for the clothing. Its p_num is reduced
                    // in memory below, so later depots for the same item see only the remainder,
                    // and rows earlier in fhresult are served first.
                    DbObject kpobj = kpresult.Find(delegate (DbObject p) { return p.GetString("clothing_id") == clothing_id; });
                    int p_num = kpobj == null ? 0 : kpobj.GetInt32("p_num");

                    if (fh < qf && p_num > 0)
                    {
                        //当分货数小于欠分数的 尝试 自动分配。
                        int needfh = qf - fh;
                        if (needfh > 0)
                        {
                            //存在需求 
                            int akp = needfh < p_num ? needfh : p_num;

                            kpobj.Set("p_num", p_num - akp);

                            if (akp > 0)
                            {
                                // A non-zero distributed quantity means a sub row already exists,
                                // so its nums is increased. Otherwise a row is inserted, with
                                // style_code resolved by joining the clothing's style to the
                                // bill's u_fh_quotastyle row.
                                if (fh != 0)
                                {
                                    savesql.Append(string.Format(@"
update a
set a.nums=a.nums+{2}
from u_fh_quotasub a
where a.code=@code and a.depot_id='{0}' and a.clothing_id='{1}'
", sqlstr(obj.GetString("depot_id")), sqlstr(clothing_id), akp));
                                }
                                else
                                {
                                    savesql.Append(string.Format(@"
insert into u_fh_quotasub(id,code,style_code,depot_id,clothing_id,nums)
select dbo.func_newid(),@code,b.id,'{0}','{1}',{2}
from b_clothing a inner join u_fh_quotastyle b on(a.style_id=b.style_id and b.code=@code)
where a.id='{1}'
", sqlstr(obj.GetString("depot_id")), sqlstr(clothing_id), akp));
                                }

                            }
                        }
                    }
                }
                // All generated statements run as one batch, with @code bound to the bill id, and
                // are committed together with the data-layer step.
                db.Execute(savesql.ToString(), new { code = id });
                db.Commit();

            }
            return result;
        }
        /// <summary>
        ///按区域仓showorder优先自动分货
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.autofh2.save", "按区域仓showorder优先自动分货")]
        public CloudDataEntity AutoFHSaveByOrder()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();
                string id = self.GetDbObject.GetString("id");
                string depot_id = self.GetDbObject.GetString("depot_id");

                if (getstates("u_fh_quota", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许编辑！");
                }

                System.Text.StringBuilder savesql = new System.Text.StringBuilder();
                // Owed quantities are consumed in the order GetQFnums returns them, so that order
                // decides which region warehouse is served first.
                DbArray fhnums = da.GetQFnums(db, id, depot_id);

                DbArray kpresult = da.GetCurKP(db, id, depot_id);
                // curkps records, per clothing_id, how much stock this run has already handed out.
                // Unlike AutoFHSave, the kpresult rows are left unchanged.
                System.Collections.Generic.Dictionary<string, int> curkps = new System.Collections.Generic.Dictionary<string, int>();//存储已用的库存
                foreach (DbObject obj in fhnums)
                {
                    string fhdepot_id = obj.GetString("depot_id");
                    string style_code = obj.GetString("style_code");
                    string clothing_id = obj.GetString("clothing_id");
                    int nums = obj.GetInt32("nums");
                    int kpused = curkps.ContainsKey(clothing_id) ? curkps[clothing_id] : 0;


                    DbObject kpobj = kpresult.Find(delegate (DbObject p) { return p.GetString("clothing_id") == clothing_id; });
                    int p_num = kpobj == null ? 0 : kpobj.GetInt32("p_num");
                    if (p_num > 0 && p_num - kpused > 0 && nums > 0)
                    {
                        // Each row gets the smaller of the remaining stock and its need. With
                        // p_num 10, 6 already used and a need of 5, ak is 4 and usage reaches 10,
                        // so later rows for the item are skipped.
                        int ak = System.Math.Min(p_num - kpused, nums);
                        if (curkps.ContainsKey(clothing_id))
                        {
                            curkps[clothing_id] = curkps[clothing_id] + ak;
                        }
                        else
                        {
                            curkps.Add(clothing_id, ak);
                        }
                        savesql.Append(string.Format(@"
insert into u_fh_quotasub(id,code,style_code,depot_id,clothing_id,nums)
select dbo.func_newid(),@code,'{3}','{0}','{1}',{2}
", sqlstr(fhdepot_id), sqlstr(clothing_id), ak, sqlstr(style_code)));


                    }


                }
                // Every existing sub row of the bill is deleted before the inserts, so this run
                // replaces all earlier distribution, manual or automatic. The reads above happen
                // before the transaction starts.
                db.BeginTransaction();
                db.Execute("delete from u_fh_quotasub where code=@code", new { code = id });

                db.Execute(savesql.ToString(), new { code = id });
                db.Commit();
            }
            return result;
        }

        /// <summary>
        ///删除分货单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.fh.del", "删除")]
        public CloudDataEntity FHDel()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();
                string id = self.GetDbObject.GetString("id");
                if (getstates("u_fh_quota", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许删除！");
                }

                db.BeginTransaction();
                // r is the affected-row count. Zero means nothing was deleted, so the transaction
                // is rolled back and the call fails.
                int r = da.FHDel(db, id);
                if (r > 0)
                {
                    db.Commit();
                }
                else
                {
                    db.Rollback();
                    throw new Exception("删除失败！");
                }
            }
            return result;
        }

        /// <summary>
        ///刷新单据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.fh.bill.refresh", "刷新单据")]
        public CloudDataEntity RefreshBill()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbPower pwdb = self.GetDbPower())
            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();
                string id = self.GetDbObject.GetString("id");
                self.CheckStringParams("单据id", id, true, 301);
                if (getstates("u_fh_quota", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许编辑！");
                }
                // The refresh consists only of DelSub1 for the bill. Nothing is returned to the
                // client.
                da.DelSub1(db, id);
            }
            return result;
        }
        /// <summary>
        ///计算单据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.fh.bill.calc", "计算单据")]
        public CloudDataEntity Calc()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbPower pwdb = self.GetDbPower())
            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();
                string id = self.GetDbObject.GetString("id");
                string depot_id = self.GetDbObject.GetString("depot_id");
                self.CheckStringParams("单据id", id, true, 301);
                self.CheckStringParams("区域仓", depot_id, true, 301);


                if (getstates("u_fh_quota", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许操作！");
                }
                // Calc receives the permission database and user as well as the bill and region
                // warehouse, and its writes are committed as one transaction.
                db.BeginTransaction();
                da.Calc(db, pwdb.Database, self.UserId, self.UserName, id, depot_id);
                db.Commit();
            }
            return result;
        }

        /// <summary>
        /// 批量移除款式
        /// </summary>
        /// <returns></returns>

        [ApiAttr("business.ata.fh.styles.del", "批量删除款式")]
        public CloudDataEntity DelStyles()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbPower pwdb = self.GetDbPower())
            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();
                string id = self.GetDbObject.GetString("id");
                if (getstates("u_fh_quota", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许删除！");
                }
                // Like the other edits, this needs a draft bill. The styles to remove are decided
                // in the data layer from the permission database and user.
                da.DelSelectStyles(db, id, pwdb.Database, self.UserId, self.UserName);
            }
            return result;
        }


        /// <summary>
        ///分货单状态操作
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.fh.edit", "编辑状态")]
        public CloudDataEntity FHEdit()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();

                string id = self.GetDbObject.GetString("id");
                // typename selects the action: approve ("审核"), post ("登账"), unapprove ("反审核") or
                // unpost ("反登账"). An unknown value leaves r at 0, so the final check throws.
                string typename = self.GetDbObject.GetString("typename");
                // date becomes check_date on approve and set_date on post. It is also the date
                // checked against the lock date of the source warehouse.
                DateTime date = self.GetDbObject.GetDateTime("date");
                DateTime comment = self.GetDbObject.GetDateTime("comment");

                // dpk adds an extra style lookup, followed by a second refresh and pricing pass,
                // for each generated move bill.
                bool dpk = self.GetDbObject.GetBoolean("dpk");

                int r = 0;
                DbArray errlist = new DbArray();
                // The bill header is read once before the switch. Its setdepot_id scopes the
                // owed-quantity check.
                DbObject infoobj = da.GetBillInfo(db, id);
                switch (typename)
                {
                    case "审核":
                        // Approving needs a draft bill, at least one sub row, and passing both the
                        // allocatable and owed checks. Only then is the state set to 1 and the
                        // approver recorded.
                        if (getstates("u_fh_quota", id) > 0)
                        {
                            throw new Exception("非草稿状态的单不允许审核！");
                        }

                        if (getsubscnt("u_fh_quotasub", id) <= 0)
                        {
                            throw new Exception("没有明细，不允许操作！");
                        }

                        // Any returned row means the distribution warehouse's allocatable stock is
                        // exceeded. Only the first offending style is named.
                        errlist = checkpnum(id);
                        if (errlist.Count > 0)
                            throw new Exception("分货仓库的可配库存超出：" + errlist[0].GetString("styleid"));


                        errlist = checkqfnum(id, infoobj.GetString("setdepot_id"));
                        if (errlist.Count > 0)
                            throw new Exception(string.Format("分货数不能超出欠分数!\r\n区域仓：{0}\r\n款式编码：{1}\r\n颜色编码：{2}\r\n尺码编码：{3}\r\n", errlist[0].GetString("depotid"), errlist[0].GetString("styleid"), errlist[0].GetString("colorid"), errlist[0].GetString("sizeid")));


                        r = da.edit(db, new { states = 1, verifyed = 1, enabled = 0, check_name = self.UserName, check_date = date }, new { id = id });

                        break;
                    case "登账":
                        // Posting is allowed only from state 1, which is what approval sets. The
                        // same checks as in approval run again here against current data.
                        if (getstates("u_fh_quota", id) == 1)
                        {
                            if (getsubscnt("u_fh_quotasub", id) <= 0)
                            {
                                throw new Exception("没有明细，不允许操作！");
                            }

                            errlist = checkpnum(id);
                            if (errlist.Count > 0)
                                throw new Exception("分货仓库的可配库存超出：" + errlist[0].GetString("styleid"));


                            errlist = checkqfnum(id, infoobj.GetString("setdepot_id"));
                            if (errlist.Count > 0)
                                throw new Exception(string.Format("分货数不能超出欠分数!\r\n区域仓：{0}\r\n款式编码：{1}\r\n颜色编码：{2}\r\n尺码编码：{3}\r\n", errlist[0].GetString("depotid"), errlist[0].GetString("styleid"), errlist[0].GetString("colorid"), errlist[0].GetString("sizeid")));


                            //获得移库单
                            DASystemFormBill dabill = new DASystemFormBill();
                            System.Collections.Generic.List<string> createmove_ids = new System.Collections.Generic.List<string>(); //存储新创建单的id

                            // Each target depot with a positive quantity is mapped to its
                            // merchant. If a depot appears in several rows, the first merchant_id
                            // seen is kept.
                            System.Collections.Generic.Dictionary<string, string> depot_ids = new System.Collections.Generic.Dictionary<string, string>(); //存储目标仓及其商户
                            DbObject fhBillMain = db.Single("select a.*,b.merchant_id as setmerchant_id from u_fh_quota a left join b_depot b on a.setdepot_id=b.id where a.id=@id", new { id = id });
                            // Only styles that have at least one positive sub row are taken, which
                            // avoids empty style lines on the move bills.
                            DbArray styles = db.Query("select a.* from u_fh_quotastyle a where a.code=@code and exists(select 1 from u_fh_quotasub b where b.style_code=a.id and b.nums>0)", new { code = id });

                            DbArray fhsubs = db.Query("select a.*,b.merchant_id from u_fh_quotasub a left join b_depot b on a.depot_id=b.id where a.code=@code and a.nums>0", new { code = id });

                            foreach (DbObject obj in fhsubs)
                            {
                                if (!depot_ids.ContainsKey(obj.GetString("depot_id")))
                                {
                                    depot_ids.Add(obj.GetString("depot_id"), obj.GetString("merchant_id"));
                                }
                            }

                            // The transaction starts after the reads. Everything from move bill
                            // creation to the main bill update is committed together at the end of
                            // this branch.
                            db.BeginTransaction();
                            System.Text.StringBuilder msql1 = new System.Text.StringBuilder();
                            System.Text.StringBuilder msql2 = new System.Text.StringBuilder();
                            // One move bill is created per target depot. The source merchant and
                            // warehouse come from the quota bill, the target from the dictionary
                            // entry, the bill column holds the quota bill id, and all dates use
                            // self.GetDate.
                            foreach (System.Collections.Generic.KeyValuePair<string, string> item in depot_ids)
                            {
                                //加入创建的移仓单
                                string addmoveid = self.NewId;
                                createmove_ids.Add(addmoveid);
                                string addbillcode = dabill.GetID(db, EnumFormType.enum_u_move, self.UserId, addmoveid);

                                // The header SQL is rebuilt and executed for each depot, while
                                // detail SQL accumulates in msql2. That batch runs once, after
                                // every header row exists.
                                msql1.Clear();
                                msql1.Append(string.Format(@"
insert into u_move(id,states,code,bill,d_type,setmerchant_id,setdepot_id,depot_id,merchant_id,crdate,cr_date,cr_name,chk_date,chk_sure,chk_name,sure,getchk_sure,get_sure,set_date,comment,selltype)
values('{0}',0,'{1}','{2}',10,'{3}','{4}','{5}','{6}','{7}','{7}','{8}','{7}',0,'{8}',0,0,0,'{7}','区域分货','{9}');
"
                                   , addmoveid, sqlstr(addbillcode), sqlstr(id), sqlstr(fhBillMain.GetString("setmerchant_id")), sqlstr(fhBillMain.GetString("setdepot_id")), sqlstr(item.Key), sqlstr(item.Value)
                                   , self.GetDate, sqlstr(self.UserName), sqlstr(fhBillMain.GetString("selltype"))));

                                da.createMoveBill(db, msql1.ToString());
                                //创建移仓明细
                                for (int i = 0; i < styles.Count; i++)
                                {
                                    string movestyleid = self.NewId; ;
                                    // boxid follows the style's position in styles: i = 0 gives
                                    // L00001 and i = 11 gives L00012. The same style gets the same
                                    // boxid on every move bill, and numbers are skipped when a
                                    // depot has no rows for a style.
                                    string boxid = "L" + (i + 1).ToString().PadLeft(5, '0');
                                    //根据款式和目标仓获得要分配的款式明细.
                                    System.Collections.Generic.List<DbObject> stylesubs = fhsubs.FindAll(delegate (DbObject p) { return p.GetString("style_code") == styles[i].GetString("id") && item.Key == p.GetString("depot_id") && p.GetInt32("nums") > 0; });
                                    // A style line is written only when this depot has positive
                                    // rows for the style. Its prices are copied from b_style, with
                                    // the sale and receive prices taken from x_price and the
                                    // discounts set to 1.
                                    if (stylesubs != null && stylesubs.Count > 0)
                                    {
                                        msql2.Append(string.Format(@"
insert into u_movestyle(id,code,boxid,style_id,j_cost,j_price,x_price,s_price,discount,get_x_price,get_s_price,get_discount)
select '{0}','{1}','{2}','{3}',a.j_cost,a.j_price,a.x_price,a.x_price,1,a.x_price,a.x_price,1 from b_style a where a.id='{3}';
", movestyleid, addmoveid, boxid, sqlstr(styles[i].GetString("style_id"))));

                                        foreach (DbObject subobj in fhsubs)
                                        {
                                            // The quantity is not re-checked here, because the
                                            // fhsubs query already keeps only rows with nums above
                                            // 0.
                                            if (subobj.GetString("style_code") == styles[i].GetString("id") && item.Key == subobj.GetString("depot_id"))
                                            {
                                                string addmovesubid = self.NewId;

                                                msql2.Append(string.Format(@"
insert into u_movesub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,s_price,discount,get_x_price,get_s_price,get_discount)
select '{0}','{1}','{2}','{3}',{4},a.j_cost,a.j_price,a.x_price,a.x_price,1,a.x_price,a.x_price,1 from b_style a where a.id='{5}';
", addmovesubid, addmoveid, movestyleid, sqlstr(subobj.GetString("clothing_id")), subobj.GetInt32("nums"), sqlstr(styles[i].GetString("style_id"))));
                                            }
                                        }
                                    }
                                }
                            }
                            da.createMoveBill(db, msql2.ToString());
                            //刷新单据
                            Cloud.Public.BusinessLogic.domain.BLRefreshSummary blrefreshSummary = new Cloud.Public.BusinessLogic.domain.BLRefreshSummary();
                            Cloud.DataService.BusinessLogic.DSMove dsMove = new Cloud.DataService.BusinessLogic.DSMove(self.Params);
                            // Each created move bill is refreshed and priced. With dpk set, it
                            // then goes through the style lookup and is refreshed and priced a
                            // second time.
                            foreach (string bill_id in createmove_ids)
                            {

                                //刷新到账单
                                blrefreshSummary.RefreshMove(db, bill_id);
                                Cloud.Public.BusinessLogic.system.BLStylePriceRefreshPublic priceRefresh = new Cloud.Public.BusinessLogic.system.BLStylePriceRefreshPublic(self.Params);
                                priceRefresh.RefreshPricePublic(db, bill_id, 1022003);

                                if (dpk)
                                {
                                    //找款
                                    new Cloud.Public.BusinessLogic.archives.BLArchivesStyle().GetStyleQuotadp(db, bill_id, 1022003);
                                    //刷新一次
                                    blrefreshSummary.RefreshMove(db, bill_id);
                                    priceRefresh.RefreshPricePublic(db, bill_id, 1022003);
                                }
                            }
                            //验证单据
                            foreach (string bill_id in createmove_ids)
                            {

                                Cloud.Domain.BusinessLogic.business.BLFormCheckCommon pageLogicFormCheckCommon = new Cloud.Domain.BusinessLogic.business.BLFormCheckCommon(self.Params);
                                // The lock-date check runs for each move bill against the quota
                                // bill's source warehouse and the posting date.
                                pageLogicFormCheckCommon.CheckLockzmDate(db, fhBillMain.GetString("setdepot_id"), date);

                                //常规验证单据

                                Cloud.Public.Domain.business.FormCheckCommon formCheck = pageLogicFormCheckCommon.GetMoveset(db, bill_id);
                                // A non-zero tag means validation failed. The thrown message
                                // leaves this branch before Commit, so the posting is not
                                // committed.
                                if (formCheck.tag != 0)
                                {
                                    throw new Exception(ConvertTag2Msg(formCheck.tag));
                                }

                                // Each bill is confirmed in a fixed order: check confirmation,
                                // then confirmation, then receipt confirmation.
                                dsMove.ChkSure(db, bill_id, self.GetDate, "分货单登账自动生成");
                                dsMove.Sure(db, bill_id, self.GetDate, "分货单登账自动生成");
                                dsMove.GetSure(db, bill_id, self.GetDate, "自动收货确认");
                            }



                            //修改主单


                            r = da.edit(db, new
                            {
                                states = (int)enum_u_fh_quota_states.登账,
                                verifyed = 2,
                                enabled = 1,
                                exec = 1,
                                execer = self.UserName,
                                set_date = date
                            }, new { id = id });
                            // Before this commit, the main bill was set to the posted state with
                            // verifyed 2, exec 1, the executor's name and set_date. Its row count
                            // in r is checked after the switch.
                            db.Commit();


                        }
                        else
                        {
                            throw new Exception("非审核状态的单不允许登账！");
                        }


                        break;
                    case "反审核":
                        if (getstates("u_fh_quota", id) == 1)
                        {
                            // Unapproving returns an approved bill to draft. check_name and
                            // check_date are overwritten with the current user and the server
                            // time.
                            r = da.edit(db, new { states = (int)enum_u_fh_quota_states.草稿, verifyed = 0, enabled = 0, check_name = self.UserName, check_date = self.GetDate }, new { id = id });
                        }
                        else
                        {
                            throw new Exception("非审核状态的单不允许反审核！");
                        }
                        break;
                    case "反登账":
                        // Posted bills cannot be reversed through this endpoint. The request
                        // always fails.
                        throw new Exception("不允许反登账！");
                    default:
                        break;
                }
                // r is the affected-row count of the state update. A zero count, or an unhandled
                // typename, is reported as a failure.
                if (r <= 0)
                {
                    throw new Exception("操作失败！");
                }
            }
            return result;
        }
        /// <summary>
        /// Converts a move-bill validation tag into a message that starts with its number. It is
        /// only called for non-zero tags, and values outside -1 to 8 give a generic text.
        /// </summary>
        private string ConvertTag2Msg(int tag)
        {
            switch (tag)
            {
                case -1: return "-1异常";
                case 0: return "0通过";
                case 1: return "1可配库存不足";
                case 2: return "2参照数量超出";
                case 3: return "3装箱数量超出";
                case 4: return "4可用余额不足";
                case 5: return "5目前库存不足";
                case 6: return "6目前余额不足";
                case 7: return "7店铺已锁账";
                case 8: return "8超出目标库存";
                default: return "未知错误";

            }
        }

        /// <summary>
        ///取得分货明细表
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.fh.mxb.get", "分货管理-分货明细表")]
        public CloudDataEntity GetFHMXB()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DALTENIA.TelriNix.DataAccess.DADistribution da = new DALTENIA.TelriNix.DataAccess.DADistribution();
                string id = self.GetDbObject.GetString("id");
                string depot_id = self.GetDbObject.GetString("depot_id");

                // Returns the size columns and data rows for one bill and depot in one object,
                // which is the shape the detail table needs.
                DbObject o = new DbObject();
                o.Set("sizes", da.getFHMXBsizes(db, id, depot_id));
                o.Set("datas", da.getFHMXBdatas(db, id, depot_id));
                result.Data = JsonHelper.ModelToJson<DbObject>(o);
            }
            return result;
        }

        /// <summary>
        ///  检查分货单是否超额
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private DbArray checkpnum(string id)
        {
            // Opens its own connection, so the check does not run inside the caller's transaction
            // and does not see its uncommitted writes.
            DbArray ar = new DbArray();
            using (DbBase db = self.GetDbBase())
            {
                ar = new DALTENIA.TelriNix.DataAccess.DADistribution().checkpnum(db, id);
            }
            return ar;
        }
        /// <summary>
        ///  检查分货单是否超额
        /// </summary>
        /// <param name="id"></param>
        /// <param name="setdepot_id"></param>
        /// <returns></returns>
        private DbArray checkqfnum(string id, string setdepot_id)
        {
            // Uses a separate connection in the same way. setdepot_id limits the owed-quantity
            // check to the bill's distribution warehouse.
            DbArray ar = new DbArray();
            using (DbBase db = self.GetDbBase())
            {
                ar = new DALTENIA.TelriNix.DataAccess.DADistribution().checkqfnum(db, id, setdepot_id);
            }
            return ar;
        }

        /// <summary>
        /// Counts sub rows by loading all of them, so the cost grows with the size of the bill.
        /// </summary>
        private int getsubscnt(string tablename, string id)
        {
            using (DbBase db = self.GetDbBase())
            {
                DbArray ar = new DALTENIA.TelriNix.DataAccess.DADistribution().GetBillSubs(db, tablename, id);
                return ar.Count;
            }
        }
        /// <summary>
        /// A missing bill throws, so every state guard also rejects unknown ids. Callers treat any
        /// value above 0 as not draft and 1 as approved.
        /// </summary>
        private int getstates(string tablename, string id)
        {
            using (DbBase db = self.GetDbBase())
            {
                DbObject obj = new DALTENIA.TelriNix.DataAccess.DADistribution().GetBillStates(db, tablename, id);
                if (obj == null)
                {
                    throw new Exception("单据不存在！");
                }
                return obj.GetInt32("states");
            }
        }

        /// <summary>
        /// Doubles single quotes so a value can be placed between quotes in generated SQL: a'b
        /// becomes a''b. Null stays null, which string.Format writes as empty text, so '{0}'
        /// becomes ''.
        /// </summary>
        private static string sqlstr(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

    }
}
