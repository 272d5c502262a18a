/*
 * Serves the API endpoints for recycle bills, which pull allocatable stock back from regional
 * depots into the bill's set depot. Each public method reads its request values from self, opens
 * database handles with using blocks, delegates the queries to DAFHReturn and returns a
 * CloudDataEntity whose Data is usually JSON. The private helpers getstates, getsubscnt and
 * checkpnum each open a connection of their own, and the editing endpoints call getstates first to
 * refuse bills that are no longer drafts. Posting a bill builds one u_move bill per regional depot
 * inside a single transaction, then refreshes and confirms each generated bill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cloud.Public.Entity;
using Cloud.Public;
using DALTENIA.TelriNix.DataAccess;

namespace DALTENIA.TelriNix.BusinessLogic
{
    /// <summary>
    /// The class-level attribute groups every endpoint below under one API heading, while each
    /// method's own ApiAttr supplies its route key and description.
    /// </summary>
    [ApiAttr("分货回收")]
    public class BLFHReturn : BaseBusiness
    {
        #region 分货单列表
        [ApiAttr("business.ata.hs.bills.get", "回收管理-分页查询回收单")]
        public CloudDataEntity GetBillListPager()
        {
            // The result is filled only after the using block ends, so the page data must already
            // be loaded by then.
            var result = new CloudDataEntity();
            var d_page = new DbPageTable();
            using (var dbf = self.GetDbBase())
            {
                var da = new DAFHReturn();
                // Both paging values come from the raw request, and ToInt32 converts them before
                // GetBillsPager uses the page object to bound its query.
                d_page.PageIndex = self.Get("pageindex").ToInt32();
                d_page.PageSize = self.Get("pagesize").ToInt32();
                // GetBillsPager returns the page object it is handed with Data and RecordCount
                // filled, and it also receives every request parameter, for use as filters.
                d_page = da.GetBillsPager(dbf, d_page, self.Params);
            }

            // This endpoint serializes with ModelTofastJSON, while the other endpoints use
            // ModelToJson.
            result.Data = JsonHelper.ModelTofastJSON(d_page.Data);
            // RecordCount is the total across all pages, which the client needs to draw its pager,
            // and not only the rows in this page.
            result.RecordCount = d_page.RecordCount;
            return result;
        }
        #endregion
        #region 获取单据
        [ApiAttr("business.ata.hs.bill.get", "回收管理-获取回收单")]
        public CloudDataEntity GetHSBill()
        {
            var result = new CloudDataEntity();
            var id = self.GetDbObject.GetString("id");
            using (var dbf = self.GetDbBase())
            {
                var da = new DAFHReturn();
                // A null main means no bill has this id, and that case is handled below by
                // returning an empty Data string instead of an error.
                var main = da.GetBillInfo(dbf, id);
                var r = new DbObject();
                if (main != null)
                {
                    // Style rows are keyed by the stored bill's own id and set depot rather than
                    // the request values, so the lines always match the header that was found.
                    var d_styles = da.GetHSStyle(dbf, main.GetString("id"), main.GetString("setdepot_id"));
                    r.Set("main", main);
                    r.Set("styles", d_styles);
                    result.Data = JsonHelper.ModelToJson(r);
                }
                else
                {
                    // Callers must treat an empty string as "bill not found", because no exception
                    // is raised here.
                    result.Data = "";
                }
            }
            return result;
        }
        #endregion
        #region 保存回收单
        [ApiAttr("business.ata.hs.bill.save", "回收管理-保存新增的回收单")]
        public CloudDataEntity SaveHSBill()
        {
            var result = new CloudDataEntity();
            using (var dbf = self.GetDbBase())
            {
                var da = new DAFHReturn();
                var da_chk = new Cloud.Public.DataAccess.system.DASystemFormBill();
                var id = string.Empty;
                var code = string.Empty;
                id = self.GetDbObject.GetString("id");
                code = self.GetDbObject.GetString("code");
                var depot_id = self.GetDbObject.GetString("setdepot_id");
                var comment = self.GetDbObject.GetString("comment");
                // A non-empty id means an edit. Only the set depot and comment are rewritten, and
                // the code sent by the client is returned unchanged.
                if (!string.IsNullOrEmpty(id))
                {
                    da.UpdateHSBill(dbf, new { setdepot_id = depot_id, comment = comment }, id);

                }
                else
                {
                    // A new bill gets a fresh id first, because GetID takes that id when it issues
                    // the document code for the 回收管理 form type.
                    id = self.NewId;
                    code = da_chk.GetID(dbf, EnumFormType.回收管理, self.UserId, id);
                    // New bills start as drafts with the 新建 type and unconfirmed flags. The draft
                    // checks in the other endpoints depend on this starting state.
                    var data = new
                    {
                        id = id,
                        states = (int)enum_u_fh_quota_states.草稿,
                        dtype = enum_u_fh_quota_d_type.新建,
                        code = code,
                        setdepot_id = depot_id,
                        cr_name = self.UserName,
                        cr_date = this.self.GetDate,
                        sure = (int)enum_b_invoice_sure.未确认,
                        get_sure = 0,
                        comment = comment
                    };
                    da.SaveHSBill(dbf, data);
                }

                // Both branches return the id and code, so after the first save the client can
                // switch to the update path by sending the id back.
                var r = new DbObject();
                r.Set("id", id);
                r.Set("code", code);
                result.Data = JsonHelper.ModelToJson(r);
            }
            return result;
        }
        #endregion

        #region 选择款式
        [ApiAttr("business.ata.hs.selectstyle", "回收管理-选择款式")]
        public CloudDataEntity HSSelectStyle()
        {
            var result = new CloudDataEntity();
            using (var power = self.GetDbPower())
            {
                using (var dbf = self.GetDbBase())
                {
                    var da = new DAFHReturn();
                    var id = self.GetDbObject.GetString("id");
                    var depot_id = self.GetDbObject.GetString("depot_id");
                    // The type value selects the action. 0 adds styles to the bill, 1 refreshes
                    // their quantities, and any other value only re-reads the style list.
                    var type = self.GetDbObject.GetInt32("type");
                    self.CheckStringParams("单据id", id);
                    self.CheckStringParams("分货仓", depot_id);
                    // The draft check runs only for types 0 and 1, which change data. For example,
                    // type 2 on a posted bill passes and just returns its styles.
                    if (type < 2 && getstates("u_fh_quota", id) > 0) { throw new Exception("非草稿状态的单不允许编辑！"); }
                    if (type == 0)
                    {
                        da.HSSelectStyle(dbf, power.Database, self.UserId, self.UserName, id, depot_id);
                    }
                    else if (type == 1)
                    {
                        da.HSRefreshStyleNums(dbf, power.Database, self.UserId, self.UserName, id, depot_id);
                    }


                    // All three modes end by returning the bill's current style list for this
                    // depot, so the client can redraw its grid from one response.
                    var list = da.GetHSStyle(dbf, id, depot_id);
                    result.Data = JsonHelper.ModelToJson(list);
                }
            }
            return result;
        }
        #endregion
        #region 下面的颜色尺寸列表

        [ApiAttr("business.ata.hs.stylesub.get", "回收管理-获取款式明细")]
        public CloudDataEntity GetStyleSizeDetail()
        {
            var result = new CloudDataEntity();
            using (var power = self.GetDbPower())
            {
                using (var dbf = self.GetDbBase())
                {
                    var da = new DAFHReturn();
                    var unit_id = self.GetDbObject.GetString("id");
                    var style_id = self.GetDbObject.GetString("style_id");
                    var color_id = self.GetDbObject.GetString("color_id");
                    var depot_id = self.GetDbObject.GetString("depot_id");
                    // CheckStringParams validates each required identifier before any query runs.
                    self.CheckStringParams("单据id", unit_id);
                    self.CheckStringParams("款式id", style_id);
                    self.CheckStringParams("color_id", color_id);
                    self.CheckStringParams("分货仓", depot_id);
                    var list = da.GetStyleSizeDetail(dbf, unit_id, style_id, depot_id, color_id);
                    result.Data = JsonHelper.ModelToJson(list);
                }
            }
            return result;
        }
        #endregion

        #region 获取下面网格尺码区域中的数量
        [ApiAttr("business.ata.hs.detail.get", "回收管理-获取本单的回收明细")]
        public CloudDataEntity GetRegionHSDetail()
        {
            var result = new CloudDataEntity();
            using (var power = self.GetDbPower())
            {
                using (var dbf = self.GetDbBase())
                {
                    var da = new DAFHReturn();
                    var id = self.GetDbObject.GetString("id");
                    var style_id = self.GetDbObject.GetString("style_id");
                    var depot_id = self.GetDbObject.GetString("depot_id"); 
                    var color_id = self.GetDbObject.GetString("color_id");

                    // The actual work is in getDetail, which also validates all four identifiers.
                    result = getDetail(dbf, id, style_id, depot_id, color_id);
                }
            }
            return result;
        }

        /// <summary>
        /// Gathers everything one style/colour grid needs into a single JSON object with four keys:
        /// sykps, sizes, regiondpts and datas. Each key comes from a separate DAFHReturn query on
        /// the caller's connection.
        /// </summary>
        private CloudDataEntity getDetail(DbBase db, string id, string style_id, string depot_id, string color_id)
        {
                    var result = new CloudDataEntity();
            self.CheckStringParams("单据id", id);
                    self.CheckStringParams("款式id", style_id);
                    self.CheckStringParams("分货仓", depot_id);
                    self.CheckStringParams("颜色id", color_id);
                    var da = new DAFHReturn();

                    //获取眼睛下面的可配库存
                    var left_list = da.GetStyleColorSYKP(db,id, depot_id, style_id, color_id);
                    //获取网格的列
                    var size_list = da.GetStyleSize(db, style_id, color_id);

                    // These rows become the grid's regional-depot columns, and the sizes above
                    // become its rows.
                    var columns = da.GetRegionDpt(db);

                    // These rows hold this bill's recycle quantities per depot and clothing item.
                    // SaveStyleSizeDetail reads the same query to find the 可配 rows it checks
                    // against.
                    var list = da.GetRegionHSDetail(db, id, style_id, color_id);
                    var data = new DbObject();
                    data.Set("sykps", left_list);
                    data.Set("sizes", size_list);
                    data.Set("regiondpts", columns);
                    data.Set("datas", list);
                    result.Data= JsonHelper.ModelToJson(data);
            
            return result;
        }

        #endregion

        #region 保存网格区域数据
        [ApiAttr("business.ata.hs.stylesub.save", "回收管理-保存款式明细")]
        public CloudDataEntity SaveStyleSizeDetail()
        {
            var result = new CloudDataEntity();
            using (var power = self.GetDbPower())
            {
                using (var dbf = self.GetDbBase())
                {
                    var da = new DAFHReturn();
                    var unit_id = self.GetDbObject.GetString("id");
                    var style_id = self.GetDbObject.GetString("style_id");
                    var style_code = self.GetDbObject.GetString("style_code");
                    var set_id = self.GetDbObject.GetString("setdepot_id");
                    var depot_id = self.GetDbObject.GetString("depot_id");
                    var color_id = self.GetDbObject.GetString("color_id");

                    // The subs parameter is a JSON array, and each element holds a clothing_id, a
                    // depot_id and a nums quantity.
                    var list = JsonHelper.JsonToDbArray(self.Get("subs").Value);

                    self.CheckStringParams("单据id", unit_id);
                    // This check runs before any data is read, so a non-draft bill is rejected
                    // even when every quantity is zero.
                    if (getstates("u_fh_quota", unit_id) > 0) { throw new Exception("非草稿状态的单不允许编辑！"); }

                    //获取本单的回收明细
                    var the_list = da.GetRegionHSDetail(dbf, unit_id, style_id, color_id);

                    // Validation runs over the whole list before any SQL is built, so one bad row
                    // rejects the entire save. Zero quantities skip the check because they only
                    // clear a cell.
                    foreach(var m in list)
                    {
                        int nums = m.GetInt32("nums");
                        var clothing_id = m.GetString("clothing_id");
                        if (nums != 0)
                        {
                            //查可配最大值
                            var the_row = the_list.Find(p =>
                                    p.GetString("depot_id") == depot_id &&
                                    p.GetString("clothing_id") == clothing_id &&
                                    p.GetString("typename") == "可配"
                                );
                            // The row is looked up by the request's depot_id together with the
                            // element's clothing_id. For example, if 可配 is 5 then nums 5 passes
                            // and nums 6 throws, and a missing 可配 row also throws.
                            if (the_row == null || the_row.GetInt32("nums") < nums) { throw new Exception("回收数不能超出区域仓的可配数"); }
                        }
                    }
                    //下面进行回收
                    var save_sql = "";
                    // A single element replaces just that clothing item's row. Any other count,
                    // including an empty list, clears every size of this style and colour for the
                    // depot before the inserts.
                    if (list.Count == 1)
                    {
                        // Single quotes inside the id are doubled by SqlText, so the value stays
                        // inside the quoted literal.
                        save_sql = string.Format("delete from u_fh_quotasub where code=@code and style_code=@style_code and depot_id=@depot_id and clothing_id='{0}';", SqlText(list[0].GetString("clothing_id")));
                    }
                    else
                    {
                        save_sql = "delete from u_fh_quotasub where code=@code and style_code=@style_code and depot_id=@depot_id and clothing_id in(select a.id from b_clothing a where a.style_id=@style_id and a.color_id=@color_id);";
                    }
                    
                    // Only non-zero quantities are re-inserted, so a cell saved as 0 stays deleted
                    // after the delete above.
                    foreach (var m in list)
                    {
                        if (m.GetInt32("nums") != 0)
                        {
                            // Each row gets its id from dbo.func_newid() on the database side, and
                            // its depot comes from the element itself rather than from the
                            // request.
                            save_sql += @"
insert into u_fh_quotasub(id,code,style_code,depot_id,clothing_id,nums)
values(dbo.func_newid(),@code,@style_code,'" + SqlText(m.GetString("depot_id")) + "','" + SqlText(m.GetString("clothing_id")) + "'," + m.GetInt32("nums").ToString() + ");";
                        }
                    }

                    // After the inserts, b_nums on the matching u_fh_quotastyle row is recomputed
                    // as the sum of all sub rows for that bill and style line, across every depot.
                    save_sql += @"
--刷新合计
update a 
set a.b_nums=(select sum(b.nums) from u_fh_quotasub b where b.code=@code and b.style_code=@style_code)
from u_fh_quotastyle a 
where a.id=@style_code;
";

                    // The deletes, inserts and total update run as one script inside one
                    // transaction, so a failure cannot leave a style with its rows cleared but not
                    // replaced.
                    dbf.BeginTransaction();
                    // The script's named placeholders correspond to the unit, style, style line,
                    // depot and colour values passed alongside it.
                    da.SaveSub(dbf, save_sql, unit_id, style_id, style_code, depot_id, color_id);
                    dbf.Commit();
                    // The returned value is read after the commit, so the client sees the regional
                    // total that includes this save.
                    var regionsum = da.GetBCNUMS(dbf, unit_id, style_id).GetInt32("nums");
                    result.Data = regionsum.ToString();
                }
            }
            return result;
        }

        /// <summary>
        /// Doubles every single quote and maps null to an empty string, so the value can be placed
        /// between quotes in the SQL text built in this class. For example, O'Neil becomes O''Neil.
        /// </summary>
        private static string SqlText(string value)
        {
            return (value ?? string.Empty).Replace("'", "''");
        }
        #endregion

        #region 批量删除款式
        [ApiAttr("business.ata.billhsstyle.del", "删除单据款式")]
        public CloudDataEntity DelBillHSStyle()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (var dbi = this.self.GetDbBase())
            {
                var da = new DAFHReturn();
                var id = self.GetDbObject.GetString("id");
                // The client separates ids with '@'. They are turned into a comma list, so "a@b@c"
                // becomes "a,b,c" before being passed on.
                var ids = self.GetDbObject.GetString("ids").Replace('@', ',');
                // getstates also throws "单据不存在" when the id matches no bill, so this line doubles
                // as an existence check.
                if (getstates("u_fh_quota", id) > 0) { throw new Exception("非草稿状态的单不允许编辑！"); }
                da.DelBillHSStyle(dbi, ids);
            }

            return result;
        }
        #endregion

        #region 按几天的可配自动回收 -------
        [ApiAttr("business.ata.autohs.save", "按可配自动回收")]
        public CloudDataEntity AutoHSSave()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (var dbi = this.self.GetDbPower())
            {
                using (var dbf = this.self.GetDbBase())
                {
                    var da = new DAFHReturn();
                    var id = self.GetDbObject.GetString("id");
                    var depot_id = self.GetDbObject.GetString("depot_id");
                    // depot_id is read here but only the bill id goes to AutoHSSave.
                    if (getstates("u_fh_quota", id) > 0) { throw new Exception("非草稿状态的单不允许编辑！"); }
                    da.AutoHSSave(dbf, id);
                }
            }
            return result;
        }
        #endregion

        #region 删除分货单
        [ApiAttr("business.ata.hs.del", "删除")]
        public CloudDataEntity HSDel()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (var dbf = self.GetDbBase())
            {
                DAFHReturn da = new DAFHReturn();
                var id = self.GetDbObject.GetString("id");
                if (getstates("u_fh_quota", id) > 0) { throw new Exception("非草稿状态的单不允许删除！"); }
                // The transaction is committed only when HSDel reports affected rows. Zero rows
                // roll back and surface as an error.
                dbf.BeginTransaction();
                if (da.HSDel(dbf, id) > 0)
                {
                    dbf.Commit();
                }
                else
                {
                    dbf.Rollback();
                    throw new Exception("删除失败！");
                }
            }
            return result;
        }
        #endregion

        #region 批量删除款式
        [ApiAttr("business.ata.hs.styles.del", "批量删除款式")]
        public CloudDataEntity DelStyles()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (var power = this.self.GetDbPower())
            {
                using (var dbi = this.self.GetDbBase())
                {
                    var da = new DAFHReturn();
                    var id = self.GetDbObject.GetString("id");
                    // The draft check uses its own connection, so it runs before and outside the
                    // deletion on dbi.
                    if (getstates("u_fh_quota", id) > 0) { throw new Exception("非草稿状态的单不允许删除！"); }
                    da.DelSelectStyles(dbi, id, power.Database, self.UserId, self.UserName);
                }
            }
            return result;
        } 
        #endregion

        #region 计算合计

        [ApiAttr("business.ata.hs.bill.calc", "计算单据")]
        public CloudDataEntity Calc()
        {
            var result = new CloudDataEntity();
            using (var power = self.GetDbPower())
            {
                using (var db = self.GetDbBase())
                {
                    var da = new DAFHReturn();
                    var id = self.GetDbObject.GetString("id");
                    var depot_id = self.GetDbObject.GetString("depot_id");
                    self.CheckStringParams("单据id", id);
                    self.CheckStringParams("区域仓", depot_id);
                    if (getstates("u_fh_quota", id) > 0) { throw new Exception("非草稿状态的单不允许操作！"); }
                    // Calc gets both the business connection and the power database, and
                    // everything it writes commits or fails together.
                    db.BeginTransaction();
                    da.Calc(db, power.Database, self.UserId, self.UserName, id, depot_id);
                    db.Commit();
                }
            }
            return result;
        }
        #endregion


        #region 刷新单据

        [ApiAttr("business.ata.hs.bill.refresh", "刷新单据")]
        public CloudDataEntity RefreshBill()
        {
            var result = new CloudDataEntity();
            using (var power = self.GetDbPower())
            {
                using (var db = self.GetDbBase())
                {

                    var da = new DAFHReturn();
                    var id = self.GetDbObject.GetString("id");
                    self.CheckStringParams("单据id", id);
                    // The edit check runs before the cleanup, so posted bills keep their lines.
                    if (getstates("u_fh_quota", id) > 0) { throw new Exception("非草稿状态的单不允许编辑！"); }
                    //清理无数款的款式
                    da.DelSub1(db, id);
                }
            }
            return result;
        }
        #endregion



        #region 编辑状态
        [ApiAttr("business.ata.hs.edit", "编辑状态")]
        public CloudDataEntity HSEdit()
        {
            var result = new CloudDataEntity();
            using (var dbi = self.GetDbBase())
            {
                var da = new DAFHReturn();

                var id = self.GetDbObject.GetString("id");
                var type = self.GetDbObject.GetString("typename");
                var date = self.GetDbObject.GetDateTime("date");
                var comment = self.GetDbObject.GetDateTime("comment");
                var dpk = self.GetDbObject.GetBoolean("dpk");
                // r collects the affected-row count from da.edit. It stays 0 when no branch
                // updates, and the check at the end turns that into "操作失败".
                int r = 0;
                var plist = new DbArray();
                switch (type)
                {
                    case "审核":
                        {
                            // Auditing needs a draft bill that has at least one sub row and no row
                            // flagged by checkpnum.
                            if (getstates("u_fh_quota", id) > 0) { throw new Exception("非草稿状态的单不允许审核！"); }
                            if (getsubscnt("u_fh_quotasub", id) <= 0) { throw new Exception("没有明细，不允许操作！"); }
                            plist = checkpnum(id);

                            // Only the first flagged row's styleid appears in the message, even
                            // when several rows are flagged.
                            if (plist.Count > 0) { throw new Exception("区域仓库的可配库存超出：" + plist[0].GetString("styleid")); }


                            // Auditing sets states to 1. The 登账 and 反审核 branches both require
                            // exactly that value.
                            r = da.edit(dbi, new { sure = (int)enum_b_invoice_sure.允许, get_sure = (int)enum_b_invoice_getsure.允许, states = 1, auname = self.UserName, exc_date = date },
                                new { id = id });
                        }
                        break;
                    case "登账":
                        {
                            // Posting is allowed only from state 1. Drafts and already posted
                            // bills both fall through to the error below.
                            if (getstates("u_fh_quota", id) == 1)
                            {

                                if (getsubscnt("u_fh_quotasub", id) <= 0)
                                {
                                    throw new Exception("没有明细，不允许操作！");
                                }
                                // Stock is checked again at posting time, because the stock can
                                // change between auditing and posting.
                                plist = checkpnum(id);
                                if (plist.Count > 0) { throw new Exception("区域仓库的可配库存超出：" + plist[0].GetString("styleid")); }

                                var da_chk = new Cloud.Public.DataAccess.system.DASystemFormBill();
                                //找出回收产生的单据ID
                                var idlist = new List<string>();
                                //创建目标仓与商家的对应关系
                                var depot_to_merchantid = new Dictionary<string, string>();
                                // The header read includes the set depot's merchant, which becomes
                                // the receiving merchant on every generated bill.
                                var q = dbi.Single(@"select a.*,b.merchant_id as setmerchant_id from u_fh_quota a left join b_depot b on a.setdepot_id=b.id where a.id=@id", new { id = id });
                                // Only style lines that still have a positive quantity are loaded,
                                // so styles whose sizes are all zero create no u_movestyle rows.
                                var styles = dbi.Query("select a.* from u_fh_quotastyle a where a.code=@code and exists(select 1 from u_fh_quotasub b where b.style_code=a.id and b.nums>0)", new { code = id });
                                // Every positive sub row is loaded with its depot's merchant. This
                                // one list drives both the depot grouping and the size inserts
                                // below.
                                var cstyle = dbi.Query(@"select a.*,b.merchant_id from u_fh_quotasub a left join b_depot b on a.depot_id=b.id where a.code=@code and a.nums>0", new { code = id });

                                // Each distinct regional depot is recorded once, with the merchant
                                // from its first row. Two depots produce two target bills.
                                foreach (var sm in cstyle)
                                {
                                    if (!depot_to_merchantid.ContainsKey(sm.GetString("depot_id")))
                                    {
                                        depot_to_merchantid.Add(sm.GetString("depot_id"), sm.GetString("merchant_id"));
                                    }
                                }

                                // The reads above run before the transaction starts. The writes
                                // from here on, including issuing document codes, commit together
                                // at the end.
                                dbi.BeginTransaction();
                                //先按目标仓分出单据

                                var createsql_main = new StringBuilder();
                                var createsql_style = new StringBuilder();

                                // One u_move bill is created per regional depot, with that depot
                                // as the sender and the recycle bill's set depot as the receiver.
                                foreach (var item in depot_to_merchantid)
                                {
                                    var des_move_id = self.NewId;
                                    idlist.Add(des_move_id);
                                    // The code is issued for the 分货退回 form type and is tied to the
                                    // new move id.
                                    var des_code = da_chk.GetID(dbi, EnumFormType.分货退回, self.UserId, des_move_id);
                                    createsql_main.Clear();
                                    // The current date fills {7}, which is reused for four date
                                    // columns. The recycle bill id is stored in bill, and the
                                    // comment is fixed to '区域回收'.
                                    createsql_main.Append(string.Format(@"
insert into u_move(id,states,code,bill,d_type,setmerchant_id,setdepot_id,depot_id,merchant_id,crdate,cr_date,cr_name,chk_date,chk_sure,chk_name,sure,getchk_sure,get_sure,set_date,comment)
values('{0}',0,'{1}','{2}',11,'{3}','{4}','{5}','{6}','{7}','{7}','{8}','{7}',0,'{8}',0,0,0,'{7}','区域回收');
", SqlText(des_move_id), SqlText(des_code), SqlText(id), SqlText(item.Value), SqlText(item.Key), SqlText(q.GetString("setdepot_id")), SqlText(q.GetString("setmerchant_id")), this.self.GetDate, SqlText(self.UserName)));
                                    da.createMoveBill(dbi, createsql_main.ToString());
                                    //创建款式

                                    for (int i = 0; i < styles.Count; i++)
                                    {
                                        // Box ids follow the style's position in the full style
                                        // list, so they can skip numbers. With styles A, B and C
                                        // where a depot has only A and C, the boxes are L00001 and
                                        // L00003.
                                        var movestyle_id = self.NewId; var box_id = "L" + (i + 1).ToString().PadLeft(5, '0');
                                        // Only this style's rows for the current depot with a
                                        // positive quantity decide whether a style line is created
                                        // at all.
                                        List<DbObject> the_sub = cstyle.FindAll(p => { return p.GetString("style_code") == styles[i].GetString("id") && item.Key == p.GetString("depot_id") && p.GetInt32("nums") > 0; });
                                        if (the_sub != null && the_sub.Count > 0)
                                        {
                                            // Prices come from b_style. The x price is copied into
                                            // the s price and both get_ prices, with discounts
                                            // fixed at 1.
                                            createsql_style.Append(string.Format(@"
insert into u_movestyle(id,code,boxid,style_id,j_cost,j_price,x_price,s_price,discount,get_x_price,get_s_price,get_discount)
select '{0}','{1}','{2}','{3}',a.j_cost,a.j_price,a.x_price,a.x_price,1,a.x_price,a.x_price,1 from b_style a where a.id='{3}';
", SqlText(movestyle_id), SqlText(des_move_id), SqlText(box_id), SqlText(styles[i].GetString("style_id"))));//创建款式

                                            //创建尺码
                                            foreach (var sm in cstyle)
                                            {
                                                // The query already kept only positive quantities,
                                                // so matching style line and depot is enough to
                                                // select the sizes.
                                                if (sm.GetString("style_code") == styles[i].GetString("id") && item.Key == sm.GetString("depot_id"))
                                                {
                                                    var csize_id = self.NewId;
                                                    createsql_style.Append(string.Format(@"
insert into u_movesub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,s_price,discount,get_x_price,get_s_price,get_discount)
select '{0}','{1}','{2}','{3}',{4},a.j_cost,a.j_price,a.x_price,a.x_price,1,a.x_price,a.x_price,1 from b_style a where a.id='{5}';
", SqlText(csize_id), SqlText(des_move_id), SqlText(movestyle_id), SqlText(sm.GetString("clothing_id")), sm.GetInt32("nums"),
SqlText(styles[i].GetString("style_id"))));

                                                }
                                            }
                                        }
                                    }
                                }

                                // The style and size inserts from every depot were appended to one
                                // builder that is never cleared, so they run as a single batch
                                // once all headers exist.
                                da.createMoveBill(dbi, createsql_style.ToString());
                                //刷新
                                var r_bill = new Cloud.Public.BusinessLogic.domain.BLRefreshSummary();
                                var dsmove = new Cloud.DataService.BusinessLogic.DSMove(self.Params);
                                // Each new bill gets its summary and prices refreshed first. When
                                // dpk is set, style quota data is written and both refreshes run
                                // again so the totals reflect it.
                                foreach (var billid in idlist)
                                {
                                    r_bill.RefreshMove(dbi, billid);
                                    Cloud.Public.BusinessLogic.system.BLStylePriceRefreshPublic p = new Cloud.Public.BusinessLogic.system.BLStylePriceRefreshPublic(this.self.Params);
                                    p.RefreshPricePublic(dbi, billid, (int)enum_pl_form_typeid.铺货单);
                                    //这里添加写入aquota
                                    if (dpk)
                                    {
                                        //这里写入aquota
                                        new Cloud.Public.BusinessLogic.archives.BLArchivesStyle().GetStyleQuotadp(dbi, billid, (int)enum_pl_form_typeid.铺货单);

                                        r_bill.RefreshMove(dbi, billid);

                                        p.RefreshPricePublic(dbi, billid, (int)enum_pl_form_typeid.铺货单);

                                    }
                                }
                                // Check, confirm and receipt are applied in that order, and only
                                // after every bill has been refreshed.
                                foreach (var billid in idlist)
                                {
                                    dsmove.ChkSure(dbi, billid, this.self.GetDate, "回收单登账自动生成");
                                    dsmove.Sure(dbi, billid, this.self.GetDate, "回收单登账自动生成");
                                    dsmove.GetSure(dbi, billid, this.self.GetDate, "自动收货确认");

                                }
                                // The recycle bill is marked as posted only after all of its move
                                // bills are confirmed, and then everything is committed at once.
                                r = da.edit(dbi, new { states = (int)enum_u_fh_quota_states.登账, sure = (int)enum_b_invoice_sure.允许, get_sure = (int)enum_b_invoice_getsure.允许, auname = self.UserName, exc_date = date },
                                        new { id = id });
                                dbi.Commit();

                            }
                            else
                            {
                                throw new Exception("非审核状态的单不允许登账！");
                            }
                        }
                        break;
                    case "反审核":
                        if (getstates("u_fh_quota", id) == 1)
                        {
                            // Un-auditing resets the confirmation flags and returns the bill to
                            // draft, which reopens it to the editing endpoints.
                            r = da.edit(dbi, new { sure = (int)enum_b_invoice_sure.未确认, get_sure = (int)enum_b_invoice_getsure.未确认, states = (int)enum_u_fh_quota_states.草稿, auname = self.UserName, exc_date = self.GetDate },
                                new { id = id });
                        }
                        else
                        {
                            throw new Exception("非审核状态的单不允许反审核！");
                        }
                        break;
                    case "反登账":
                        // Posting cannot be reversed through this endpoint. The request always
                        // fails here.
                        throw new Exception("不允许反登账！");
                    // An unknown typename leaves r at 0, so it ends in "操作失败" rather than being
                    // silently accepted.
                    default:
                        break;
                }
                if (r <= 0)
                {
                    throw new Exception("操作失败！");
                }
            }
            return result;
        }
        #endregion



        #region 回收明细表
        [ApiAttr("business.ata.hs.mxb.get", "回收管理-回收明细表")]
        public CloudDataEntity GetHSMXB()
        {
            var result = new CloudDataEntity();
            using (var dbf = self.GetDbBase())
            {
                var da = new DAFHReturn();
                var id = self.GetDbObject.GetString("id");
                var data = new DbObject();
                // The sizes become the column headers and the datas fill the rows, both for the
                // same bill id.
                data.Set("sizes", da.getHSMXBsizes(dbf, id));
                data.Set("datas", da.getHSMXBdatas(dbf, id));
                result.Data = JsonHelper.ModelToJson(data);
            }



            return result;
        }
        #endregion

        #region 校验
        /// <summary>
        /// Runs the stock check on a separate connection and returns the rows that exceed regional
        /// allocatable stock. An empty array means the bill passes.
        /// </summary>
        private DbArray checkpnum(string id)
        {
            var r = new DbArray();
            using (var dbf = self.GetDbBase())
            {
                var da = new DAFHReturn();
                r = da.checkpnum(dbf, id);
            }
            return r;
        }
        #endregion
        #region 私有方法
        /// <summary>
        /// Counts the bill's detail rows in the named table. Callers treat a count of zero or less
        /// as having no detail.
        /// </summary>
        int getsubscnt(string tablename, string id)
        {
            using (var dbi = self.GetDbBase())
            {
                var da = new DAFHReturn();
                return da.GetBillSubs(dbi, tablename, id).Count;
            }
        }
        /// <summary>
        /// Reads the state of the bill with the given id from the named table and throws when no
        /// such bill exists. The callers treat any value above 0 as non-draft and exactly 1 as
        /// audited.
        /// </summary>
        int getstates(string tablename, string id)
        {
            using (var dbi = self.GetDbBase())
            {
                var da = new DAFHReturn();
                var des = da.GetBillStates(dbi, tablename, id);
                if (des == null)
                {
                    throw new Exception("单据不存在！");
                }
                return des.GetInt32("states");
            }
        }
        #endregion
    }
}
