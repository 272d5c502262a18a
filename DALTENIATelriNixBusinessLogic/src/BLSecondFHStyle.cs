/*
 * Runs the second-level goods-distribution bill kept in u_fh_quota. Style rows live in
 * u_fh_quotastyle and per-store, per-clothing quantities in u_fh_quotasub. Each endpoint reads its
 * inputs from self.GetDbObject or self.Get, opens a DbBase, hands the reads and writes to
 * DASecondFHStyle or DAFHReturn, and returns a CloudDataEntity whose Data is usually JSON. Most
 * endpoints that change a bill first call getstates and refuse when states is above 0. Quantity
 * scripts are built as text, with embedded strings passed through SqlText and the bill id bound as
 * @code, and run inside one transaction. Posting (登账) splits one bill into a u_quota bill per
 * store depot, which the later endpoints discount and confirm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic.domain;
using DALTENIA.TelriNix.DataAccess;
namespace DALTENIA.TelriNix.BusinessLogic
{
    /// <summary>
    /// 描述:二级分货
    /// </summary>
    [ApiAttr("二级分货（按款）")]
    public class BLSecondFHStyle : BaseBusiness
    {
        
        #region 二级分货（按款）
        /// <summary>
        /// 获取二级分货单
        /// </summary>
        /// <returns>二级分货单</returns>
        [ApiAttr("business.ata.ss.bill.get", "二级分货（按款）- 获取二级分货（按款）单")]
        public CloudDataEntity GetSSBill()
        {
            // The header goes under "main" and its style rows under "styles". When GetBillInfo
            // finds nothing, Data is an empty string rather than JSON, so callers must test for
            // that case before parsing.
            CloudDataEntity cde = new CloudDataEntity();

            String id = self.GetDbObject.GetString("id");
            // The id is validated before any connection is opened, so a missing id fails without
            // touching the database.
            self.CheckStringParams("单据id", id, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                DASecondFHStyle das = new DASecondFHStyle();
                DbObject o = das.GetBillInfo(db, id);

                DbObject result = new DbObject();
                if (o != null)
                {
                    // Style rows are fetched with the setdepot_id stored on the header, not with a
                    // depot sent by the caller.
                    DbArray a = das.GetSSStyle(db, id, o.GetString("setdepot_id"));
                    result.Set("main", o);
                    result.Set("styles", a);
                    cde.Data = JsonHelper.ModelToJson(result);
                }
                else
                {
                    cde.Data = "";
                }
            }
            return cde;
        }
        /// <summary>
        /// 保存新增的单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.ss.bill.save", "二级分货（按款）- 保存新增的单")]
        public CloudDataEntity SaveSSBill()
        {
            // One endpoint serves both create and update. A non-empty id rewrites setdepot_id,
            // comment and selltype on the existing bill. An empty id creates a new bill with a
            // freshly generated id and bill number.
            CloudDataEntity cde = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DASecondFHStyle das = new DASecondFHStyle();
                DASystemFormBill dsfb = new DASystemFormBill();
                // 接收参数

                var id = String.Empty;
                var code = string.Empty;
                id = self.GetDbObject.GetString("id");
                code = self.GetDbObject.GetString("code");
                var setdepotId = self.GetDbObject.GetString("setdepot_id");
                var comment = self.GetDbObject.GetString("comment");
                var selltype = self.GetDbObject.GetString("selltype");
                // On the update path, code is whatever the caller sent. It is echoed back
                // unchanged and never read from the database.
                if (!String.IsNullOrEmpty(id))
                {
                    das.UpdateSSBill(db, new
                    {
                        setdepot_id = setdepotId,
                        comment = comment,
                        selltype = selltype,
                    }, id);
                }
                else
                {
                    // The new id is generated before the bill number, because GetID receives it
                    // together with the form type formSSTypeUFHQuota and the user id.
                    id = this.self.NewId;
                    code = dsfb.GetID(db, EnumFormType.formSSTypeUFHQuota, this.self.UserId, id);
                    // A new bill starts in the 草稿 state with kp_check and blind_total at zero and
                    // dtype 3. Creator name and date come from the current session.
                    var model = new
                    {
                        id = id,
                        states = (int)enum_u_fh_quota_states.草稿,
                        dtype = 3,
                        code = code,
                        setdepot_id = setdepotId,
                        cr_name = this.self.UserName,
                        cr_date = this.self.GetDate,
                        kp_check = 0,
                        blind_total = 0,
                        comment = comment,
                        selltype = selltype,
                    };

                    das.SaveSSBill(db, model);
                }
                // Both branches return id and code. After a create, they are the newly generated
                // values the caller needs for later requests.
                DbObject result = new DbObject();
                result.Set("id", id);
                result.Set("code", code);
                cde.Data = JsonHelper.ModelToJson(result);
            }
            return cde;
        }
        /// <summary>
        /// 计算单据
        /// </summary>
        /// <returns>处理结果</returns>
        [ApiAttr("business.ata.ss.bill.calc", "二级分货（按款）- 计算单据")]
        public CloudDataEntity Calc()
        {
            // Calc needs both the bill id and the region depot. The calculation and the two
            // sub-row deletions run between BeginTransaction and Commit, so Commit is reached only
            // when all three calls return without throwing.
            CloudDataEntity cde = new CloudDataEntity();

            // The DbPower handle is opened only so that dbPower.Database can be passed to
            // das.Calc.
            using (DbPower dbPower = self.GetDbPower())
            {
                using (DbBase db = self.GetDbBase())
                {

                    DASecondFHStyle das = new DASecondFHStyle();

                    String id = self.GetDbObject.GetString("id");
                    String depot_id = self.GetDbObject.GetString("depot_id");

                    self.CheckStringParams("单据id", id, true, 301);
                    self.CheckStringParams("区域仓", depot_id, true, 301);

                    // getstates throws 单据不存在 for an unknown id. Any states above 0 stops the
                    // calculation here, before the transaction is opened.
                    if (this.getstates("u_fh_quota", id) > 0)
                    {
                        throw new Exception("非草稿状态的单不允许操作！"); ;
                    }

                    db.BeginTransaction();
                    das.Calc(db, dbPower.Database, self.UserId, self.UserName, id, depot_id);
                    // DelSub1 takes only the bill id, while DelSub2 also takes a depot.
                    // RefreshBill makes the same pair of calls but passes the header's setdepot_id
                    // instead of a depot from the request.
                    das.DelSub1(db, id);
                    das.DelSub2(db, id, depot_id);

                    db.Commit();
                }
            }
            return cde;
        }
        /// <summary>
        /// 批量删除店铺
        /// </summary>
        /// <returns>处理结果</returns>
        [ApiAttr("business.ata.ss.dpts.del", "批量删除店铺")]
        public CloudDataEntity DelDpts()
        {
            // Deletes the stores selected on the bill through DelSelectDpts, which also receives
            // the database name and current user. The id is not checked by CheckStringParams, but
            // getstates throws when no u_fh_quota row matches it. No transaction is opened at this
            // level.
            CloudDataEntity cde = new CloudDataEntity();

            using (DbPower dbPower = self.GetDbPower())
            {
                using (DbBase db = self.GetDbBase())
                {
                    DASecondFHStyle das = new DASecondFHStyle();
                    String id = self.GetDbObject.GetString("id");
                    if (this.getstates("u_fh_quota", id) > 0)
                    {
                        throw new Exception("非草稿状态的单不允许删除！"); ;
                    }
                    das.DelSelectDpts(db, id, dbPower.Database, self.UserId, self.UserName);
                }
            }
            return cde;
        }
        /// <summary>
        /// 批量删除款式
        /// </summary>
        /// <returns>处理结果</returns>
        [ApiAttr("business.ata.ss.styles.del", "批量删除款式")]
        public CloudDataEntity DelStyles()
        {
            // Mirrors DelDpts for styles. The bill must exist and not be above state 0, and then
            // DelSelectStyles receives the database name and current user.
            CloudDataEntity cde = new CloudDataEntity();

            using (DbPower dbPower = self.GetDbPower())
            {
                using (DbBase db = self.GetDbBase())
                {
                    DASecondFHStyle das = new DASecondFHStyle();
                    String id = self.GetDbObject.GetString("id");
                    if (this.getstates("u_fh_quota", id) > 0)
                    {
                        throw new Exception("非草稿状态的单不允许删除！"); ;
                    }
                    das.DelSelectStyles(db, id, dbPower.Database, self.UserId, self.UserName);
                }
            }
            return cde;
        }
        /// <summary>
        /// 刷新单据
        /// </summary>
        /// <returns>处理结果</returns>
        [ApiAttr("business.ata.ss.bill.refresh", "二级分货（按款）- 刷新单据")]
        public CloudDataEntity RefreshBill()
        {
            // Clears the bill's computed sub rows with DelSub1 and DelSub2, the same two calls
            // Calc makes after calculating, but without recalculating and without a transaction.
            CloudDataEntity cde = new CloudDataEntity();
            using (DbPower dbPower = self.GetDbPower())
            {
                using (DbBase db = self.GetDbBase())
                {
                    DASecondFHStyle das = new DASecondFHStyle();

                    String id = self.GetDbObject.GetString("id");
                    // The header is read here only to obtain setdepot_id for DelSub2.
                    DbObject obj = das.GetBillInfo(db, id);
                    self.CheckStringParams("单据id", id, true, 301);
                    if (this.getstates("u_fh_quota", id) > 0)
                    {
                        throw new Exception("非草稿状态的单不允许编辑！"); ;
                    }

                    das.DelSub1(db, id);
                    // getstates has already thrown 单据不存在 if u_fh_quota has no row for this id,
                    // which stops the call before obj is used here.
                    das.DelSub2(db, id, obj.GetString("setdepot_id"));
                }
            }
            return cde;
        }
        /// <summary>
        /// 按欠分比例自动分货
        /// </summary>
        /// <returns>处理结果</returns>
        [ApiAttr("business.ata.ss.autofh.save", "二级分货（按款）- 按欠分比例自动分货")]
        public CloudDataEntity AutoFHSave()
        {
            // Fills allocations automatically. das.AutoFHSave writes a first pass. Each row whose
            // allocation 分货 is still below its shortfall 欠分 is then topped up from the region
            // depot's remaining allocatable stock p_num. All top-ups run as one SQL batch inside
            // the same transaction, so the first pass and the top-ups commit together.
            CloudDataEntity cde = new CloudDataEntity();
            using (DbPower dbPower = self.GetDbPower())
            {
                using (DbBase db = self.GetDbBase())
                {
                    DASecondFHStyle das = new DASecondFHStyle();

                    String id = self.GetDbObject.GetString("id");
                    String depot_id = self.GetDbObject.GetString("depot_id");
                    if (this.getstates("u_fh_quota", id) > 0)
                    {
                        throw new Exception("非草稿状态的单不允许编辑！"); ;
                    }

                    db.BeginTransaction();
                    das.AutoFHSave(db, id, depot_id);
                    StringBuilder sb = new StringBuilder();
                    // Both reads run after AutoFHSave inside the open transaction. fhdata holds 分货
                    // and 欠分 per store and clothing, and kp holds p_num per clothing_id.
                    DbArray fhdata = das.GetFHDetail(db, id, depot_id);
                    DbArray kp = das.GetKP(db, id, depot_id);
                    foreach (var row in fhdata)
                    {
                        String clothing_id = row.GetString("clothing_id");
                        Int32 f = row.GetInt32("分货");
                        Int32 q = row.GetInt32("欠分");

                        // The stock row is found by clothing_id alone, so every store draws from
                        // the same in-memory p_num. Rows earlier in fhdata are served first, and
                        // later stores may receive nothing once the stock is used up.
                        DbObject kprow = kp.Find(p => p.GetString("clothing_id") == clothing_id);
                        Int32 kpnum = kprow == null ? 0 : kprow.GetInt32("p_num");
                        // Worked case: f=2, q=5, kpnum=2 gives x=3 and qq=min(3,2)=2. p_num drops
                        // to 0, and any later row for the same clothing fails the kpnum > 0 test.
                        if (f < q && kpnum > 0)
                        {
                            Int32 x = q - f;
                            Int32 qq = Math.Min(x, kpnum);//修改库存
                            kprow.Set("p_num", kpnum - qq);
                            if (qq > 0)
                            {
                                // This branch treats a non-zero 分货 as an existing u_fh_quotasub
                                // row and raises its nums by qq. A zero 分货 leads to inserting a
                                // new row instead.
                                if (f != 0)
                                {
                                    sb.Append(String.Format(@"
update a
set a.nums=a.nums+{2}
from u_fh_quotasub a
where a.code=@code and a.depot_id='{0}' and a.clothing_id='{1}'
", SqlText(row.GetString("depot_id")), SqlText(clothing_id), qq));
                                }
                                else
                                {
                                    // The inserted row takes style_code from the u_fh_quotastyle
                                    // row of this bill that matches the clothing's style. If the
                                    // bill has no such style row, the select returns nothing and
                                    // no row is inserted.
                                    sb.Append(String.Format(@"
insert into u_fh_quotasub(id,code,style_code,depot_id,clothing_id,nums)
select dbo.func_newid(),@code,b.id,'{0}','{1}',{2}
from b_clothing a inner join u_fh_quotastyle b on(a.style_id=b.style_id and b.code=@code)
where a.id='{1}'
", SqlText(row.GetString("depot_id")), SqlText(clothing_id), qq));
                                }
                            }
                        }
                    }
                    // @code is bound to the bill id once for the whole batch. Depot and clothing
                    // ids are embedded with their quotes doubled by SqlText, and qq is formatted
                    // as an integer.
                    db.Execute(sb.ToString(), new { code = id });
                    db.Commit();
                }
            }
            return cde;
        }
        /// <summary>
        /// 获取款明细
        /// </summary>
        /// <returns>款式尺码明细</returns>
        [ApiAttr("business.ata.ss.stylesub.get", "二级分货（按款）- 获取款式明细")]
        public CloudDataEntity GetStyleSizeDetail()
        {
            // Returns size-level rows for one bill, style, color and region depot. The requested
            // id, style, color and depot are all required.
            CloudDataEntity cde = new CloudDataEntity();
            using (DbPower dbPower = self.GetDbPower())
            {
                using (DbBase db = self.GetDbBase())
                {
                    DASecondFHStyle das = new DASecondFHStyle();
                    String id = self.GetDbObject.GetString("id");
                    String style_id = self.GetDbObject.GetString("style_id");
                    String color_id = self.GetDbObject.GetString("color_id");
                    String depot_id = self.GetDbObject.GetString("depot_id");
                    // colorid and colorname are not validated. Whatever the caller sends is copied
                    // onto every returned row by the loop below.
                    String colorid = self.GetDbObject.GetString("colorid");
                    String colorname = self.GetDbObject.GetString("colorname");

                    self.CheckStringParams("单据id", id, true, 301);
                    self.CheckStringParams("款式id", style_id, true, 301);
                    self.CheckStringParams("color_id", color_id, true, 301);
                    self.CheckStringParams("区域仓", depot_id, true, 301);
                    DbArray detail = das.GetStyleSizeDetail(db, id, style_id, depot_id, color_id);
                    foreach (var row in detail)//给编码和名称赋值
                    {
                        row.Set("colorid", colorid);
                        row.Set("colorname", colorname);
                    }
                    cde.Data = JsonHelper.ModelToJson(detail);
                }
            }
            return cde;
        }

        /// <summary>
        /// 查看本单的详情
        /// </summary>
        /// <returns>查看</returns>
        [ApiAttr("business.ata.ss.detail.get", "二级分货（按款）- 获取本单的明细")]
        public CloudDataEntity GetSSDetail()
        {
            // Returns the per-store rows from QueryQuotaStylec2 for one style and color, together
            // with a list of the size columns those rows carry. retail_days is passed through as
            // the days argument.
            CloudDataEntity cde = new CloudDataEntity();
            using (DbPower dbPower = self.GetDbPower())
            {
                using (DbBase db = self.GetDbBase())
                {
                    DASecondFHStyle das = new DASecondFHStyle();
                    String id = self.GetDbObject.GetString("id");
                    String style_id = self.GetDbObject.GetString("style_id");
                    String depot_id = self.GetDbObject.GetString("depot_id");
                    String color_id = self.GetDbObject.GetString("color_id");
                    Int32 days = self.GetDbObject.GetInt32("retail_days");

                    DbObject obj = new DbObject();
                    DbArray stylec = das.QueryQuotaStylec2(db, id, depot_id, style_id, color_id, days);

                    // The loop walks backwards so that RemoveAt never shifts a row that has not
                    // yet been checked. Rows whose depot_id equals the requested depot are
                    // dropped, leaving only the other depots.
                    for (int i = stylec.Count - 1; i >= 0; i--)
                    {
                        if (stylec[i].GetString("depot_id") == depot_id)
                        {
                            stylec.RemoveAt(i);
                        }
                    }

                    DbArray fs = new DbArray();

                    if (stylec.Count > 0)
                    {
                        // Column names come only from the first remaining row, so all rows are
                        // assumed to share its keys. Contains matches anywhere in the name: "1_M"
                        // is kept, "nums" is not, and "10_x" is kept through "0_". With no rows
                        // left, fs stays empty.
                        foreach (string k in stylec[0].Keys)
                        {
                            if (k.Contains("0_") || k.Contains("1_") || k.Contains("2_") || k.Contains("3_") || k.Contains("4_"))
                            {
                                DbObject o = new DbObject();
                                o.Set("fieldname", k);
                                fs.Add(o);
                            }
                        }
                    }

                    // fs and stylec are serialized to strings before the outer object is
                    // serialized, so the caller receives JSON text nested inside JSON and must
                    // parse it twice.
                    obj.Set("fs", JsonHelper.ModelToJson(fs));
                    obj.Set("stylec", JsonHelper.ModelToJson(stylec));
                    cde.Data = JsonHelper.ModelToJson(obj);
                }
            }
            return cde;
        }

        /// <summary>
        /// 查看本单的详情
        /// </summary>
        /// <returns>查看</returns>
        [ApiAttr("business.ata.ss.quotamxb.get", "二级分货（按款）- 获取分货明细")]
        public CloudDataEntity GetQuotaMXB()
        {
            // Performs the same depot filtering and column detection as GetSSDetail. The
            // difference is that it reads the whole bill for one depot through
            // QueryQuotaStylecMXB, with no style, color or retail-days filter.
            CloudDataEntity cde = new CloudDataEntity();
            using (DbPower dbPower = self.GetDbPower())
            {
                using (DbBase db = self.GetDbBase())
                {
                    DASecondFHStyle das = new DASecondFHStyle();
                    String id = self.GetDbObject.GetString("id");
                    String depot_id = self.GetDbObject.GetString("depot_id");

                    DbObject obj = new DbObject();
                    DbArray stylec = das.QueryQuotaStylecMXB(db, id, depot_id);

                    for (int i = stylec.Count - 1; i >= 0; i--)
                    {
                        if (stylec[i].GetString("depot_id") == depot_id)
                        {
                            stylec.RemoveAt(i);
                        }
                    }

                    DbArray fs = new DbArray();

                    if (stylec.Count > 0)
                    {
                        foreach (string k in stylec[0].Keys)
                        {
                            if (k.Contains("0_") || k.Contains("1_") || k.Contains("2_") || k.Contains("3_") || k.Contains("4_"))
                            {
                                DbObject o = new DbObject();
                                o.Set("fieldname", k);
                                fs.Add(o);
                            }
                        }
                    }

                    obj.Set("fs", JsonHelper.ModelToJson(fs));
                    obj.Set("stylec", JsonHelper.ModelToJson(stylec));
                    cde.Data = JsonHelper.ModelToJson(obj);
                }
            }
            return cde;
        }
        /// <summary>
        /// 点击获取-仓店款色尺码相关数量的详细信息
        /// </summary>
        /// <returns>抓取信息</returns>
        [ApiAttr("business.ata.ss.nums.get", "点击获取-仓店款色尺码相关数量的详细信息")]
        public CloudDataEntity GetNumsInfo()
        {
            // All four keys are required and are checked before a connection is opened.
            CloudDataEntity cde = new CloudDataEntity();
            DbObject obj = self.GetDbObject;
            var id = obj.GetString("id");
            var style_id = obj.GetString("style_id");
            var color_id = obj.GetString("color_id");
            var depot_id = obj.GetString("depot_id");
            self.CheckStringParams("id", id, true, 301);
            self.CheckStringParams("style_id", style_id, true, 301);
            self.CheckStringParams("color_id", color_id, true, 301);
            self.CheckStringParams("depot_id", depot_id, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                DASecondFHStyle das = new DASecondFHStyle();
                das.GetStyleSize(db, style_id, color_id);//揪出尺码来
                // The rows from GetNumsInfo are returned exactly as the data layer produces them.
                DbArray n = das.GetNumsInfo(db, id, style_id, color_id, depot_id);

                cde.Data = JsonHelper.ModelToJson(n);
            }
            return cde;
        }

        /// <summary>
        /// 保存款式明细
        /// </summary>
        /// <returns>本款分货合计</returns>
        [ApiAttr("business.ata.ss.stylesub.save", "二级分货（按款）- 保存款式明细")]
        public CloudDataEntity SaveStyleSizeDetail()
        {
            // Saves edited per-size quantities for one style and color. Each row is checked
            // against the region depot's allocatable quantity and, unless P1001007 is true,
            // against the store's shortfall. The first failing row returns Success false and
            // nothing is written. Rows that pass add a delete, an insert and a total refresh to
            // one script, which runs in a single transaction. Data then becomes the new style
            // total.
            CloudDataEntity cde = new CloudDataEntity();
            using (DbPower dbPower = self.GetDbPower())
            {
                using (DbBase db = self.GetDbBase())
                {
                    DASecondFHStyle das = new DASecondFHStyle();
                    String id = self.GetDbObject.GetString("id");
                    String style_id = self.GetDbObject.GetString("style_id");
                    String style_code = self.GetDbObject.GetString("style_code");
                    String setdepot_id = self.GetDbObject.GetString("setdepot_id");
                    String depot_id = self.GetDbObject.GetString("depot_id");
                    String color_id = self.GetDbObject.GetString("color_id");

                    // subs comes from the raw "subs" parameter. Each element is read for sizeid,
                    // depot_id and nums.
                    DbArray subs = JsonHelper.JsonToDbArray(self.Get("subs").Value);

                    self.CheckStringParams("单据id", id, true, 301);

                    if (this.getstates("u_fh_quota", id) > 0)
                    {
                        throw new Exception("非草稿状态的单不允许编辑！"); ;
                    }

                    // Both lists are read once before the loop and searched in memory by
                    // clothing_id for each row. The region list is keyed on setdepot_id and color;
                    // the shortfall list is keyed on setdepot_id, the store depot_id and style.
                    var piRegionDepot = das.GetRegionDptSizeDetail(db, id, setdepot_id, style_id, color_id);
                    var qfRegionDepot = das.GetDepotQFDetail(db, setdepot_id, depot_id, style_id);
                    StringBuilder sql = new StringBuilder();

                    foreach (var row in subs)
                    {
                        int nums = row.GetInt32("nums");
                        // Each size is resolved to its b_clothing id using style, color and the
                        // row's sizeid.
                        DbObject oclothing = db.Single(@"SELECT id from b_clothing a where a.style_id=@style_id and a.color_id=@color_id and a.sizeid=@sizeid;"
                          , new { style_id = style_id, color_id = color_id, sizeid = row.GetString("sizeid") });
                        String clothing_id = oclothing.GetString("id");
                        // org is the quantity currently saved for this store and clothing. Every
                        // rejection below puts its nums in Data, or "0" when no row is saved yet.
                        DbObject org = das.GetClothingDRSL(db, id, depot_id, clothing_id);
                        // The method returns at the first negative value. Rows before it have only
                        // been appended to the script, which never runs, so nothing from the
                        // request is saved.
                        if (nums < 0)
                        {
                            cde.Data = org == null ? "0" : org.GetString("nums");
                            cde.Success = false;
                            cde.MessageInfo = "不允许为负数！";
                            return cde;
                        }

                        // yf is the quantity already allocated elsewhere for this clothing, read
                        // with the row's own depot_id. Worked case: pinums=10, yf=7, nums=4 gives
                        // 11 > 10, so the row is rejected with 差异 10-4-7 = -1.
                        DbObject orow = das.GetYF(db, id, row.GetString("depot_id"), clothing_id);
                        DbObject piRow = piRegionDepot.Find(p => p.GetString("clothing_id") == clothing_id);
                        Int32 yf = orow == null ? 0 : orow.GetInt32("nums");
                        Int32 pinums = piRow == null ? 0 : piRow.GetInt32("nums");
                        if (yf + nums > pinums)
                        {
                            // With no region row, pinums is 0. Any positive total is then rejected
                            // with the shorter message, while nums 0 with yf 0 still passes.
                            if (piRow == null)
                            {
                                cde.Data = org == null ? "0" : org.GetString("nums");
                                cde.Success = false;
                                cde.MessageInfo = "分货数不能超出区域仓的可配数！";
                                return cde;
                            }
                            else
                            {
                                cde.Data = org == null ? "0" : org.GetString("nums");
                                cde.Success = false;
                                cde.MessageInfo = "分货数不能超出区域仓的可配数,差异：" + (pinums - nums - yf).ToString()
                                    + "\n[款式编号]" + piRow.GetString("styleid")
                                    + "\n[颜色]" + piRow.GetString("colorid")
                                    + "\n[尺码]" + piRow.GetString("sizeid");
                                return cde;
                            }
                        }

                        // The shortfall check runs only while P1001007 is false. Worked case:
                        // nums=6 and qfnums=4 is rejected with 差异 4-6 = -2. With no shortfall row,
                        // qfnums is 0 and any positive nums fails.
                        if (!this.self.SystemParams.GetBoolean("P1001007"))
                        {
                            DbObject qfrow = qfRegionDepot.Find(p => p.GetString("clothing_id") == clothing_id);
                            Int32 qfnums = qfrow == null ? 0 : qfrow.GetInt32("nums");
                            if (nums > qfnums)
                            {
                                if (qfrow == null)
                                {
                                    cde.Data = org == null ? "0" : org.GetString("nums");
                                    cde.Success = false;
                                    cde.MessageInfo = "参数控制：P1001007 分货数不能超出欠分数";
                                    return cde;
                                }
                                else
                                {
                                    cde.Data = org == null ? "0" : org.GetString("nums");
                                    cde.Success = false;
                                    cde.MessageInfo = "参数控制：P1001007 分货数不能超出欠分数,差异："
                                        + (qfnums - nums).ToString()
                                        + "\n[款式编号]" + qfrow.GetString("styleid")
                                        + "\n[颜色]" + qfrow.GetString("colorid")
                                        + "\n[尺码]" + qfrow.GetString("sizeid");
                                    return cde;
                                }
                            }
                        }

                        // The old row for this store, style and clothing is deleted before the new
                        // one is inserted. Saving therefore replaces the stored quantity rather
                        // than adding to it.
                        sql.Append(@"
delete from u_fh_quotasub where code=@code and style_code=@style_code and depot_id='" + SqlText(row.GetString("depot_id")) + "' and clothing_id='" + SqlText(clothing_id) + "'");
                        // Negative values have already returned above, so every row that reaches
                        // this point gets an insert, including rows whose nums is 0.
                        if (row.GetInt32("nums") >= 0)
                        {
                            sql.Append(@"
insert into u_fh_quotasub(id,code,style_code,depot_id,clothing_id,nums)
values(dbo.func_newid(),@code,@style_code,'" + SqlText(row.GetString("depot_id")) + "','" + SqlText(clothing_id) + "'," + row.GetInt32("nums").ToString() + ");");
                            // The total refresh is appended once per row and recomputes b_nums
                            // from all of the style's sub rows in this bill. Only the state after
                            // the last statement matters.
                            sql.Append(@"
--刷新合计
update a 
set a.b_nums=(select sum(b.nums) from u_fh_quotasub b where b.code=@code and b.style_code=@style_code)
from u_fh_quotastyle a 
where a.id=@style_code;
");
                        }
                    }
                    // sql stays empty only when subs is empty. In that case no transaction is
                    // opened and Data is left unset.
                    if (sql.Length > 0)
                    {
                        db.BeginTransaction();
                        // The script uses @code and @style_code, which are not bound here. SaveSub
                        // receives id and style_code alongside the script text.
                        das.SaveSub(db, sql.ToString(), id, style_id, style_code, depot_id, color_id);
                        db.Commit();

                        // The total is read after Commit, so it reflects the saved rows, and it is
                        // returned as a plain string rather than JSON.
                        Int32 nums2 = das.GetBCNUMS(db, id, style_id).GetInt32("nums");
                        cde.Data = nums2.ToString();
                    }
                }
            }
            return cde;
        }

        /// <summary>
        /// 编辑状态
        /// </summary>
        /// <returns>处理结果</returns>
        [ApiAttr("business.ata.ss.edit", "二级分货（按款）- 编辑状态")]
        public CloudDataEntity Edit()
        {
            // typename selects a state change. 审核 moves a bill not above state 0 to states 1 after
            // validation. 登账 works only from states 1; it generates u_quota bills and sets 登账. 反审核
            // returns a states-1 bill to 草稿. 反登账 is always refused. Any other typename leaves
            // result at 0, so the check at the end throws 操作失败.
            CloudDataEntity cde = new CloudDataEntity();
            using (DbBase dp = self.GetDbBase())
            {
                DASecondFHStyle p = new DASecondFHStyle();
                String id = self.GetDbObject.GetString("id");
                String type = self.GetDbObject.GetString("typename");
                // The date from the request becomes chk_date for 审核 and 登账. 反审核 uses the server
                // date instead.
                DateTime chk_date = self.GetDbObject.GetDateTime("date");
                DateTime cr_date = self.GetDbObject.GetDateTime("comment");
                // dpk turns on an extra GetStyleQuotadp pass, followed by a second refresh, for
                // each generated bill during 登账.
                Boolean dpk = self.GetDbObject.GetBoolean("dpk");
                Int32 result = 0;
                DbArray imdata = new DbArray();
                DbArray qfdata = new DbArray();
                switch (type)
                {
                    case "审核":
                        {
                            // 审核 requires a bill not above state 0 and at least one sub row. It
                            // also requires that checkpnum returns no rows and, unless P1001007 is
                            // true, that checkqfnum returns no rows. Only the first offending
                            // row's styleid is reported.
                            if (this.getstates("u_fh_quota", id) > 0)
                            {
                                throw new Exception("非草稿状态的单不允许审核！"); ;
                            }
                            if (this.getsubscnt("u_fh_quotasub", id) <= 0)
                            {
                                throw new Exception("没有明细，不允许操作！"); ;
                            }


                            imdata = this.checkpnum(id);
                            if (imdata.Count > 0)
                            {
                                throw new Exception("区域仓库的可配库存超出：" + imdata[0].GetString("styleid"));
                            }

                            if (!this.self.SystemParams.GetBoolean("P1001007"))
                            {
                                qfdata = this.checkqfnum(id);
                                if (qfdata.Count > 0)
                                {
                                    throw new Exception("店铺欠分超出：" + qfdata[0].GetString("styleid"));
                                }
                            }

                            // edit returns an affected-row count. A count of 0 falls through to
                            // the 操作失败 check at the end.
                            result = p.edit(dp,
                              new { chk_sure = 1, sure_quota = 1, states = 1, chk_name = self.UserName, chk_date = chk_date },
                              new { id = id });
                            break;
                        }
                    case "登账":
                        {
                            // 登账 requires states exactly 1 and repeats the 审核 checks against the
                            // current data before anything is generated.
                            if (this.getstates("u_fh_quota", id) == 1)
                            {
                                if (this.getsubscnt("u_fh_quotasub", id) <= 0)
                                {
                                    throw new Exception("没有明细，不允许操作！"); ;
                                }


                                imdata = this.checkpnum(id);
                                if (imdata.Count > 0)
                                {
                                    throw new Exception("区域仓库的可配库存超出：" + imdata[0].GetString("styleid"));
                                }

                                if (!this.self.SystemParams.GetBoolean("P1001007"))
                                {
                                    qfdata = this.checkqfnum(id);
                                    if (qfdata.Count > 0)
                                    {
                                        throw new Exception("店铺欠分超出：" + qfdata[0].GetString("styleid"));
                                    }
                                }

                                var dafs = new Cloud.Public.DataAccess.system.DASystemFormBill();

                                var quotaList = new List<string>();

                                var depotIdMerchantKeyValue = new Dictionary<string, string>();
                                // The header is joined to b_depot to obtain the region depot's
                                // merchant. styles keeps only styles that have at least one
                                // positive sub row. dsubs keeps only positive sub rows and carries
                                // each store's merchant_id.
                                var oHQ = dp.Single("select a.*,b.merchant_id as setmerchant_id from u_fh_quota a left join b_depot b on a.setdepot_id=b.id where a.id=@id", new { id = id });
                                var styles = dp.Query("select a.* from u_fh_quotastyle a where a.code=@code and exists(select 1 from u_fh_quotasub b where b.style_code=a.id and b.nums>0)", new { code = id });
                                var dsubs = dp.Query("select a.*,b.merchant_id from u_fh_quotasub a left join b_depot b on a.depot_id=b.id where a.code=@code and a.nums>0", new { code = id });

                                // The map runs from store depot to merchant, and the first
                                // occurrence wins. One u_quota bill is generated per distinct
                                // store: sub rows for stores A, A and B produce two bills.
                                foreach (var dsub in dsubs)
                                {
                                    if (!depotIdMerchantKeyValue.ContainsKey(dsub.GetString("depot_id")))
                                    {
                                        depotIdMerchantKeyValue.Add(dsub.GetString("depot_id"), dsub.GetString("merchant_id"));
                                    }
                                }

                                // The transaction opens after the reads. Bill numbering, all
                                // inserts, the refresh calls and the status update then commit
                                // together.
                                dp.BeginTransaction();

                                var sbSql = new StringBuilder();
                                var spSql = new StringBuilder();

                                var biillPrefix = EnumFormType.formUQuota;

                                foreach (var merchantDepotKeyValue in depotIdMerchantKeyValue)
                                {
                                    var quotaId = self.NewId;

                                    quotaList.Add(quotaId);

                                    var quotaCode = dafs.GetID(dp, biillPrefix, self.UserId, quotaId);

                                    #region insert into u_quota

                                    // sbSql is cleared and executed once per store, so each
                                    // u_quota header exists before spSql, which gathers the style
                                    // and size rows for every store, runs after the loop.
                                    sbSql.Clear();
                                    //定义u_quota
                                    sbSql.Append(String.Format(@"
insert into u_quota(id,selltype,states,code,cz_id,d_type,setmerchant_id,setdepot_id,depot_id,merchant_id,crdate,cr_date,cr_name,chk_date,chk_sure,chk_name,sure,set_date,comment)
values('{0}','{9}',0,'{1}','{2}',1,'{3}','{4}','{5}','{6}','{7}','{7}','{8}','{7}',0,'{8}',0,'{7}','{10}');
"
                                                                , quotaId, quotaCode, id, oHQ.GetString("setmerchant_id"), oHQ.GetString("setdepot_id"), merchantDepotKeyValue.Key, merchantDepotKeyValue.Value, self.GetDate, SqlText(self.UserName), SqlText(oHQ.GetString("selltype")), SqlText(oHQ.GetString("comment"))));

                                    p.createQuotaBill(dp, sbSql.ToString());

                                    #endregion

                                    #region insert into u_quotastyle,u_quotasub

                                    for (var i = 0; i < styles.Count; i++)
                                    {
                                        var styleQuotaId = self.NewId;
                                        // boxid follows the style's position in styles, 1-based
                                        // and padded to five digits: i=0 gives L00001 and i=11
                                        // gives L00012. A style keeps the same boxid in every
                                        // store's bill.
                                        var boxid = "L" + (i + 1).ToString().PadLeft(5, '0');

                                        // A store with no positive quantity for this style skips
                                        // it, so no empty u_quotastyle row is created.
                                        var quotasubs = dsubs.FindAll(sub => sub.GetString("style_code") == styles[i].GetString("id") && merchantDepotKeyValue.Key == sub.GetString("depot_id") && sub.GetInt32("nums") > 0);

                                        if (!(quotasubs != null && quotasubs.Count > 0))
                                        {
                                            continue;
                                        }

                                        // Style prices are copied from b_style, with discount 1
                                        // and s_price equal to x_price.
                                        spSql.Append(String.Format(@"
insert into u_quotastyle(id,code,boxid,style_id,j_cost,j_price,x_price,discount,s_price)
select '{0}','{1}','{2}','{3}',sty.j_cost,sty.j_price,sty.x_price,1,sty.x_price from b_style sty where sty.id='{3}'
"
                                                                    , styleQuotaId, quotaId, boxid, styles[i].GetString("style_id")));


                                        // dsubs already holds only positive rows, so this loop
                                        // matches the same rows as quotasubs. Each size row also
                                        // takes its prices from b_style, using the style id.
                                        foreach (var dsub in dsubs)
                                        {
                                            if (dsub.GetString("style_code") == styles[i].GetString("id") && merchantDepotKeyValue.Key == dsub.GetString("depot_id"))
                                            {
                                                spSql.Append(String.Format(@"
insert into u_quotasub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,s_price,discount)
select '{0}','{1}','{2}','{3}',{4},a.j_cost,a.j_price,a.x_price,a.x_price,1 from b_style a where a.id='{5}';
"
                                                                , self.NewId, quotaId, styleQuotaId, dsub.GetString("clothing_id"), dsub.GetInt32("nums"), styles[i].GetString("style_id")));
                                            }
                                        }
                                    }

                                    #endregion
                                }

                                p.createQuotaBill(dp, spSql.ToString());

                                // Once all rows exist, each new bill is summarized by RefreshQuota
                                // and priced by RefreshPricePublic with 1021001. When dpk is set,
                                // GetStyleQuotadp runs and both steps are repeated.
                                var dh = new Cloud.Public.BusinessLogic.domain.BLRefreshSummary();
                                var dq = new Cloud.DataService.BusinessLogic.DSQuota(self.Params);

                                var dsp = new Cloud.Public.BusinessLogic.system.BLStylePriceRefreshPublic(self.Params);
                                var dsc = new Cloud.Public.BusinessLogic.archives.BLArchivesStyle();
                                foreach (var q in quotaList)
                                {
                                    dh.RefreshQuota(dp, q);
                                    dsp.RefreshPricePublic(dp, q, 1021001);
                                    if (dpk)
                                    {
                                        dsc.GetStyleQuotadp(dp, q, 1021001);
                                        dh.RefreshQuota(dp, q);
                                        dsp.RefreshPricePublic(dp, q, 1021001);
                                    }
                                }

                                result = p.edit(dp,
                               new { chk_sure = 1, sure_quota = 1, states = (int)enum_u_fh_quota_states.登账, chk_name = self.UserName, chk_date = chk_date },
                               new { id = id });
                                dp.Commit();

                                // The response lists the ids of the u_quota bills just generated.
                                var list = new DbArray();

                                foreach (var q in quotaList)
                                {
                                    list.Add(new DbObject("id", q));
                                }

                                cde.Data = JsonHelper.ModelToJson(list);
                                break;
                            }
                            else
                            {
                                throw new Exception("非审核状态的单不允许登账！"); ;
                            }
                        }
                    case "反审核":
                        {
                            // 反审核 works only from states 1. It clears chk_sure and sure_quota and
                            // records the current user and server date as the checker.
                            if (this.getstates("u_fh_quota", id) == 1)
                            {
                                result = p.edit(dp,
                              new { chk_sure = 0, sure_quota = 0, states = (int)enum_u_fh_quota_states.草稿, chk_name = self.UserName, chk_date = self.GetDate },
                              new { id = id });
                                break;
                            }
                            else
                            {
                                throw new Exception("非审核状态的单不允许反审核！"); ;
                            }
                        }
                    case "反登账":
                        {
                            // Reversing 登账 is refused unconditionally, so u_quota bills generated
                            // by posting are never removed by this endpoint.
                            throw new Exception("不允许反登账！"); ;
                        }
                    // An unrecognized typename changes nothing; result stays 0, so the method
                    // throws 操作失败 below.
                    default:
                        {
                            break;
                        }
                }
                if (result <= 0)
                {
                    throw new Exception("操作失败！"); ;
                }
            }
            return cde;
        }

        #endregion
        /// <summary>
        /// 分页查询二级分货单
        /// </summary>
        /// <returns>二级分货单</returns>
        [ApiAttr("business.ata.ss.bills.get", "二级分货（按款）-分页查询二级分货单")]
        public CloudDataEntity GetBillListPager()
        {
            // pageindex and pagesize set the page, and all other request parameters in self.Params
            // go to GetBillsPager as filters. RecordCount carries the total across all pages.
            CloudDataEntity cde = new CloudDataEntity();
            DbPageTable pt = new DbPageTable();
            using (DbBase db = this.self.GetDbBase())
            {
                DASecondFHStyle ds = new DASecondFHStyle();
                pt.PageIndex = this.self.Get("pageindex").ToInt32();
                pt.PageSize = this.self.Get("pagesize").ToInt32();
                pt = ds.GetBillsPager(db, pt, self.Params);
            }
            cde.Data = JsonHelper.ModelTofastJSON(pt.Data);
            cde.RecordCount = pt.RecordCount;
            return cde;
        }



        #region 二级分货（按款）- 配货单
        /// <summary>
        /// 查询配货单
        /// </summary>
        /// <returns>配货单</returns>
        [ApiAttr("business.ata.ss.quotabills.get", "二级分货（按款）- 查询配货单")]
        public CloudDataEntity QueryQuotaBillList()
        {
            // Returns the rows das.QueryQuotaBillList yields for the given bill id. Posting
            // records that id in cz_id on every u_quota bill it generates.
            CloudDataEntity cde = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DASecondFHStyle das = new DASecondFHStyle();
                String id = self.GetDbObject.GetString("id");
                self.CheckStringParams("单据id", id, true, 301);

                DbArray dbBill = das.QueryQuotaBillList(db, id);
                cde.Data = JsonHelper.ModelToJson(dbBill);
            }
            return cde;
        }

        /// <summary>
        /// 查询配货单款式
        /// </summary>
        /// <returns>配货单</returns>
        [ApiAttr("business.ata.ss.quotabillsty.query", "二级分货（按款）- 查询配货单款式")]
        public CloudDataEntity QueryQuotaBillStyle()
        {
            // Returns the style rows das.QueryQuotaBillSty yields for the given id, after checking
            // that the id is present.
            CloudDataEntity cde = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DASecondFHStyle das = new DASecondFHStyle();
                String id = self.GetDbObject.GetString("id");
                self.CheckStringParams("单据id", id, true, 301);

                DbArray dbBillSty = das.QueryQuotaBillSty(db, id);
                cde.Data = JsonHelper.ModelToJson(dbBillSty);
            }
            return cde;
        }

        /// <summary>
        /// 编辑配货单显示的折扣
        /// </summary>
        /// <returns>配货单显示的折扣</returns>
        [ApiAttr("business.ata.ss.quotabill.dis.edit", "二级分货（按款）- 编辑配货单的折扣")]
        public CloudDataEntity RefreshQuotaBilldis()
        {
            // Processes each u_quota id in turn. The bill must not be above state 0; one of three
            // discount refreshes is applied according to typename, and then the summary is
            // recomputed. Each id has its own transaction, so ids already committed stay changed
            // if a later id throws. An unknown typename only recomputes the summary.
            CloudDataEntity cde = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DASecondFHStyle das = new DASecondFHStyle();
                String typename = self.GetDbObject.GetString("typename");

                DbArray ids = JsonHelper.JsonToDbArray(self.Get("ids").Value);
                BLRefreshSummary dh = new BLRefreshSummary();
                foreach (var row in ids)
                {
                    String quotaId = row.GetString("id");
                    self.CheckStringParams("单据编号", quotaId, true, 301);

                    // The state is read from u_quota, not u_fh_quota, because these ids belong to
                    // the generated bills.
                    if (this.getstates("u_quota", quotaId) > 0)
                    {
                        throw new Exception("非草稿状态的单不允许操作！"); ;
                    }
                    db.BeginTransaction();
                    if (typename == "订货折扣")
                    {
                        das.RefreshDHdis(db, quotaId);
                    }
                    else if (typename == "补货折扣")
                    {
                        das.RefreshBHdis(db, quotaId);
                    }
                    else if (typename == "铺货折扣")
                    {
                        das.RefreshPHdis(db, quotaId);
                    }
                    dh.RefreshQuota(db, quotaId);
                    db.Commit();
                }

            }
            return cde;
        }

        /// <summary>
        /// 编辑配货单款式的折扣
        /// </summary>
        /// <returns>配货单</returns>
        [ApiAttr("business.ata.ss.quotabillsty.dis.edit", "二级分货（按款）- 编辑配货单款式的折扣")]
        public CloudDataEntity EditQuotaBillStyleDiscount()
        {
            // Sets a discount per style on one u_quota bill and applies it to both the style row
            // and its size rows. Worked case: discount 0.8 on x_price 200 gives s_price 160.
            CloudDataEntity cde = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DASecondFHStyle das = new DASecondFHStyle();

                String code = self.GetDbObject.GetString("code");
                DbArray styles = JsonHelper.JsonToDbArray(self.Get("styles").Value);

                self.CheckStringParams("单据id", code, true, 301);
                if (this.getstates("u_quota", code) > 0)
                {
                    throw new Exception("非草稿状态的单不允许操作！"); ;
                }

                StringBuilder sb = new StringBuilder();
                foreach (var row in styles)
                {
                    String id = row.GetString("style_code");
                    Decimal discount = row.GetDecimal("discount");

                    self.CheckStringParams("明细id", id, true, 301);
                    // The range check runs while the script is being built, so a value outside 0
                    // to 1 throws before any update reaches the database.
                    if (discount < 0 || discount > 1)
                    {
                        throw new Exception("折扣范围0~1");
                    }

                    sb.Append(String.Format(@"
update a
set a.discount={0},a.s_price={0} * a.x_price
from u_quotastyle a
where a.id='{1}';

update a
set a.discount={0},a.s_price={0} * a.x_price
from u_quotasub a
where a.code='{2}' and a.style_code='{1}';
", discount, SqlText(id), SqlText(code)));

                }
                BLRefreshSummary rs = new BLRefreshSummary();

                // The discount updates and the summary recompute commit together.
                db.BeginTransaction();
                das.EditQuotaBillStyleDiscount(db, sb.ToString());
                rs.RefreshQuota(db, code); //订货单汇总表重算
                db.Commit();
            }
            return cde;
        }


        /// <summary>
        /// 审核登账配货单
        /// </summary>
        /// <returns>配货单审核登账</returns>
        [ApiAttr("business.ata.ss.quotabill.states.edit", "二级分货（按款）- 审核登账配货单(单个)")]
        public CloudDataEntity SureQuotaBill()
        {
            // Refreshes one u_quota bill's summary and, when sure_quota is true, checks and
            // confirms it. A bill whose sure is already above 0 returns at once unchanged.
            // Exceptions inside the try are turned into Success false with the exception's message
            // instead of being thrown.
            CloudDataEntity cde = new CloudDataEntity();

            var id = self.Get("id").Value;
            var sureQuota = self.Get("sure_quota").ToBool();
            var discountChange = self.Get("dpk").ToBool();
            // Convert.ToDateTime runs before the try, so an unparseable date throws out of the
            // method instead of being reported through MessageInfo.
            var date = Convert.ToDateTime(self.Get("date").Value);

            self.CheckStringParams("配货单id", id, true, 301);

            var das = new DASecondFHStyle();
            var rs = new BLRefreshSummary();
            var dsq = new Cloud.DataService.BusinessLogic.DSQuota(this.self.Params);

            using (DbBase db = self.GetDbBase())
            {
                try
                {
                    var ou = db.Single("SELECT * FROM u_quota where id=@id", new { id = id });
                    if (ou.GetInt32("sure") > 0)
                    {
                        return cde;
                    }
                    // The summary refresh runs whenever sure is 0, even when sure_quota is false.
                    // No transaction is opened around these steps.
                    rs.RefreshQuota(db, id); //订货单汇总表重算
                    if (sureQuota)
                    {
                        var bsCheck = new Cloud.Domain.BusinessLogic.business.BLFormCheckCommon(self.Params);
                        // The request date is used only for the lock-date check. The confirmation
                        // calls below pass the server date.
                        bsCheck.CheckLockzmDate(db, ou.GetString("setdepot_id"), date);
                        var tag = bsCheck.GetQuota(db, id);

                        // Any non-zero tag from GetQuota aborts the call with the text from
                        // ConvertTag2Msg.
                        if (tag.tag != 0)
                        {
                            throw new Exception(this.ConvertTag2Msg(tag.tag));
                        }
                        // A bill whose chk_sure is already above 0 only needs Sure. Otherwise
                        // ChkSure must run first, then Sure.
                        if (ou.GetInt32("chk_sure") > 0)
                        {
                            dsq.Sure(db, id, Convert.ToDateTime(self.GetDate), "二级分货自动生成");
                        }
                        else
                        {
                            dsq.ChkSure(db, id, Convert.ToDateTime(self.GetDate), "二级分货自动生成");
                            dsq.Sure(db, id, Convert.ToDateTime(self.GetDate), "二级分货自动生成");
                        }
                        cde.Success = true;
                    }

                }
                catch (Exception e)
                {
                    cde.Success = false;
                    cde.MessageInfo = e.Message;
                }
            }
            return cde;
        }

        private string ConvertTag2Msg(int tag)
        {
            // Maps a check tag to a message that keeps the numeric code as a prefix: tag 4 gives
            // "4可用余额不足". Values outside -1 to 8 give 未知错误.
            switch (tag)
            {
                case -1:
                    return "-1异常";
                case 0:
                    return "0通过";
                case 1:
                    return "1可配库存不足";
                case 2:
                    return "2参照数量超出";
                case 3:
                    return "3装箱数量超出";
                case 4:
                    return "4可用余额不足";
                case 5:
                    return "5目前库存不足";
                case 6:
                    return "6目前余额不足";
                case 7:
                    return "7店铺已锁账";
                case 8:
                    return "8超出目标库存";
                default:
                    return "未知错误";
            }
        }
        #endregion
        /// <summary>
        /// 删除款式
        /// </summary>
        /// <returns>删除款式</returns>
        [ApiAttr("business.ata.billhsstyle.del", "删除单据款式")]
        public CloudDataEntity DelBillHSStyle()
        {
            // ids arrives with '@' between entries and is rewritten to commas before DAFHReturn
            // deletes them: "a@b@c" becomes "a,b,c". The bill named by id must exist and not be
            // above state 0.
            CloudDataEntity cde = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAFHReturn dfh = new DAFHReturn();
                String id = self.GetDbObject.GetString("id");
                String ids = self.GetDbObject.GetString("ids").Replace('@', ',');

                if (this.getstates("u_fh_quota", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许编辑！"); ;
                }

                dfh.DelBillHSStyle(db, ids);
            }
            return cde;
        }
        /// <summary>
        /// 删除
        /// </summary>
        /// <returns>删除单据</returns>
        [ApiAttr("business.ata.ss.del", "删除")]
        public CloudDataEntity SSDel()
        {
            // Only a bill not above state 0 can be deleted, and the delete runs inside its own
            // transaction.
            CloudDataEntity cde = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DASecondFHStyle das = new DASecondFHStyle();
                String id = self.GetDbObject.GetString("id");

                if (this.getstates("u_fh_quota", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许删除！"); ;
                }

                db.BeginTransaction();
                das.Del(db, id);
                db.Commit();
            }
            return cde;
        }

        /// <summary>
        /// 回收明细表
        /// </summary>
        /// <returns>回收明细</returns>
        [ApiAttr("business.ata.hs.mxb.get", "回收管理-回收明细表")]
        public CloudDataEntity GetHSMXB()
        {
            // Returns the size list and the data rows from DAFHReturn as nested objects,
            // serialized once. This differs from GetSSDetail, which serializes its parts twice. No
            // state check is made.
            CloudDataEntity cde = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAFHReturn dfh = new DAFHReturn();
                String id = self.GetDbObject.GetString("id");
                DbObject mxb = new DbObject();
                mxb.Set("sizes", dfh.getHSMXBsizes(db, id));
                mxb.Set("datas", dfh.getHSMXBdatas(db, id));
                cde.Data = JsonHelper.ModelToJson(mxb);
            }
            return cde;
        }

        /// <summary>
        /// 检索明细的数量
        /// </summary>
        /// <param name="tablename">表名</param>
        /// <param name="id">指定ID</param>
        /// <returns>明细的数量</returns>
        private Int32 getsubscnt(String tablename, String id)
        {
            // The count comes from the rows GetBillSubs returns for the table and id, read through
            // a DbBase of its own rather than the caller's.
            using (DbBase dp = self.GetDbBase())
            {
                DASecondFHStyle da = new DASecondFHStyle();
                return da.GetBillSubs(dp, tablename, id).Count;
            }
        }
        /// <summary>
        /// 检索区域仓的可配数
        /// </summary>
        /// <returns></returns>
        private DbArray checkpnum(String id)
        {
            // Returns the rows that da.checkpnum reports for the bill. Edit treats any row as an
            // overrun of the region depot's allocatable stock and reports the first row's styleid.
            DbArray data = new DbArray();
            using (DbBase dp = self.GetDbBase())
            {
                DASecondFHStyle da = new DASecondFHStyle();
                data = da.checkpnum(dp, id);
            }
            return data;
        }
        /// <summary>
        /// 检索店铺的欠分数
        /// </summary>
        /// <returns></returns>
        private DbArray checkqfnum(String id)
        {
            // Returns the rows that da.checkqfnum reports for the bill. Edit treats any row as a
            // store shortfall overrun and reports the first row's styleid.
            DbArray data = new DbArray();
            using (DbBase dp = self.GetDbBase())
            {
                DASecondFHStyle da = new DASecondFHStyle();
                data = da.checkqfnum(dp, id);
            }
            return data;
        }

        /// <summary>
        /// 获取单据状态
        /// </summary>
        /// <param name="tablename">表名</param>
        /// <param name="id">指定ID</param>
        /// <returns>单据状态值</returns>
        private Int32 getstates(String tablename, String id)
        {
            // Reads states for id from the named table through a DbBase of its own. Callers
            // compare the value against 0 or 1, and a missing row throws 单据不存在 instead of
            // returning a value.
            using (DbBase dp = self.GetDbBase())
            {
                DAFHReturn df = new DAFHReturn();
                DbObject states = df.GetBillStates(dp, tablename, id);
                if (states == null)
                {
                    throw new Exception("单据不存在！");
                }
                else
                {
                    return states.GetInt32("states");
                }
            }
        }

        /// <summary>
        /// 转义SQL文本中的单引号
        /// </summary>
        /// <param name="value">文本</param>
        /// <returns>可放入单引号内的文本</returns>
        private static String SqlText(String value)
        {
            // Doubles each single quote so the value can sit inside a single-quoted SQL literal:
            // a'b becomes a''b. A null value becomes an empty string.
            return (value ?? String.Empty).Replace("'", "''");
        }
    }
}
