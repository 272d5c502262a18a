/*
 * Provides the API entry points for a regional-warehouse allocation adjustment bill. These cover
 * creating and reading the header, filling per-depot, per-size quantities for each style, and
 * moving the bill through its states. Each public method reads its arguments from the request
 * object, opens a DbBase (often inside a DbPower), delegates queries and writes to DAFHTZ and
 * returns JSON or an empty result in a CloudDataEntity. The detail, recalculation and deletion
 * calls first read the bill's states column through getstates and go ahead only while it is 0 or
 * lower. Edit drives the state sequence: audit moves 0 to 1; posting turns every positive detail
 * quantity into one transfer bill per destination depot and confirms, activates and receives each
 * one; un-audit moves 1 back to draft.
 */
using Cloud.DataService.BusinessLogic;
using Cloud.Domain.BusinessLogic.business;
using Cloud.Public;
using Cloud.Public.BusinessLogic.archives;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.BusinessLogic.system;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Domain.business;
using Cloud.Public.Entity;
using DALTENIA.TelriNix.DataAccess;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DALTENIA.TelriNix.BusinessLogic
{
    /// <summary>
    /// Every public method is an API entry tagged with ApiAttr. The state, detail-count and
    /// stock-check helpers at the bottom each open their own DbBase instead of reusing the caller's
    /// connection.
    /// </summary>
    [ApiAttr("区域仓分货调整")]
    public class BLFHTZ : BaseBusiness
    {
        #region Bill

        /// <summary>
        /// 获取区域仓分货调整单
        /// </summary>
        [ApiAttr("business.ata.tz.bill.get", "区域仓分货调整- 获取区域仓分货调整单")]
        public CloudDataEntity GetBill()
        {
            var output = new CloudDataEntity();
            //1,接收参数
            string id = self.GetDbObject.GetString("id");
            // The id is checked as a required parameter (flag true, code 301) before any
            // connection is opened.
            self.CheckStringParams("单据id", id, true, 301);

            //3,执行逻辑
            using (DbBase db = self.GetDbBase())
            {
                DAFHTZ da = new DAFHTZ();
                DbObject main = da.GetBillInfo(db, id);
                if (main != null)
                {
                    // The style list is scoped by the header's setdepot_id, so the header has to
                    // be loaded first and a missing header skips this query entirely.
                    DbArray styles = da.GetSSStyle(db, id, main.GetString("setdepot_id"));

                    DbObject result = new DbObject();
                    // The JSON shape is an object with two keys: "main" for the header row and
                    // "styles" for the style rows.
                    result.Set("main", main);
                    result.Set("styles", styles);

                    output.Data = JsonHelper.ModelToJson<DbObject>(result);
                }
                else
                {
                    // An unknown id yields an empty string, not an exception, unlike the state
                    // checks elsewhere that throw "bill does not exist".
                    output.Data = "";
                }
            }

            //5,返回
            return output;
        }

        /// <summary>
        /// 保存区域仓分货的单据
        /// </summary>
        [ApiAttr("business.ata.tz.bill.save", "区域仓分货调整- 保存新增的单")]
        public CloudDataEntity SaveBill()
        {
            var output = new CloudDataEntity();
            //1,接收参数
            using (DbBase db = self.GetDbBase())
            {
                DAFHTZ da = new DAFHTZ();
                DASystemFormBill daForm = new DASystemFormBill();
                string id = string.Empty;
                string code = string.Empty;
                id = self.GetDbObject.GetString("id");
                code = self.GetDbObject.GetString("code");
                string setdepot_id = self.GetDbObject.GetString("setdepot_id");
                string comment = self.GetDbObject.GetString("comment");

                // A non-empty id takes the update branch, which rewrites only setdepot_id and
                // comment. No state check is made here, and the code returned is whatever the
                // request sent.
                if(!string.IsNullOrEmpty(id)) {
                    //编辑
                    da.UpdateBill(db, new { setdepot_id = setdepot_id, comment = comment },id);

                } else {
                    //新增
                    id = self.NewId;
                    // A new bill gets a fresh id and a form-numbered code of type sys_0922
                    // generated for that id. It starts in draft with zero pcs and nums.
                    code = daForm.GetID(db, EnumFormType.sys_0922, self.UserId, id);

                    var bill = new
                    {
                        id = id,
                        states = (int)enum_u_fh_quota_states.草稿,
                        dtype=enum_u_fh_quota_d_type.u_fh,
                        code = code,
                        setdepot_id = setdepot_id,
                        cr_name =self.UserName,
                        cr_date =self.GetDate,
                        pcs = 0,
                        nums =0,
                        comment = comment

                    };
                    da.SaveBill(db, bill);
                }

                //3,执行逻辑
                DbObject dbo = new DbObject();
                // Returning the id and code lets the next save with the same id take the update
                // branch instead of creating a second bill.
                dbo.Set("id", id);
                dbo.Set("code", code);
                output.Data = JsonHelper.ModelToJson<DbObject>(dbo);
            }

            //5,返回
            return output;
        }

        /// <summary>
        /// 刷新单据款式
        /// </summary>
        [ApiAttr("business.ata.tz.bill.refresh", "区域仓分货调整 - 刷新单据")]
        public CloudDataEntity RefreshBill()
        {
            var output = new CloudDataEntity();
            //1,接收参数
            using (DbPower dbPower = self.GetDbPower())
            {
                using (DbBase db = self.GetDbBase())
                {
                    DAFHTZ da = new DAFHTZ();
                    string id = self.GetDbObject.GetString("id");
                    string depot_id = self.GetDbObject.GetString("depot_id");
                    int type = self.GetDbObject.GetInt32("type");
                    self.CheckStringParams("单据id", id, true, 301);
                    self.CheckStringParams("区域仓", depot_id, true, 301);


                    // getstates throws if the bill row is missing. Any states value above 0 means
                    // the bill has left draft, and editing is refused.
                    if (getstates("u_fh_quota", id) > 0)
                    {
                        throw new Exception("非草稿状态的单不允许编辑！");
                    }

                    //3,执行逻辑
                    da.DelSub1(db, id);
                    da.DelSub2(db, id);

                }
            }
            //5,返回
            return output;
        }

        /// <summary>
        /// 获取款式的尺码信息
        /// </summary>
        [ApiAttr("business.ata.tz.stylesub.get", "区域仓分货调整- 获取款式明细")]
        public CloudDataEntity GetStyleSizeDetail()
        {
            var output = new CloudDataEntity();
            //1,接收参数
            using (DbPower dbPower = self.GetDbPower())
            {
                using (DbBase db = self.GetDbBase())
                {
                    DAFHTZ da = new DAFHTZ();
                    string id = self.GetDbObject.GetString("id");
                    string style_id = self.GetDbObject.GetString("style_id");
                    string color_id = self.GetDbObject.GetString("color_id");
                    string depot_id = self.GetDbObject.GetString("depot_id");
                    string colorid = self.GetDbObject.GetString("colorid");
                    string colorname = self.GetDbObject.GetString("colorname");

                    self.CheckStringParams("单据id", id, true, 301);
                    self.CheckStringParams("款式id", style_id, true, 301);
                    // Only id, style_id, color_id and depot_id are required. colorid and colorname
                    // are optional and are not checked.
                    self.CheckStringParams("color_id", color_id, true, 301);
                    self.CheckStringParams("区域仓", depot_id, true, 301);

                    //3,执行逻辑
                    DbArray data = da.GetStyleSizeDetail(db, id, style_id,depot_id, color_id);
                    // The request's colorid and colorname are copied unchanged onto every returned
                    // row, so each size row carries the colour's display values without another
                    // query.
                    foreach (var item in data)
                    {
                        item.Set("colorid", colorid);
                        item.Set("colorname", colorname);
                    }

                    //5,返回
                    output.Data = JsonHelper.ModelToJson<DbArray>(data);
                }
            }
            return output;
        }

        /// <summary>
        /// 获取款的明细
        /// </summary>
        [ApiAttr("business.ata.tz.detail.get", "区域仓分货调整- 获取本单的明细")]
        public CloudDataEntity GetDetail()
        {
            var output = new CloudDataEntity();
            //1,接收参数
            using (DbPower dbPower = self.GetDbPower())
            {
                using (DbBase db = self.GetDbBase())
                {
                    DAFHTZ da = new DAFHTZ();
                    string id = self.GetDbObject.GetString("id");
                    string style_id = self.GetDbObject.GetString("style_id");
                    string depot_id = self.GetDbObject.GetString("depot_id");
                    string color_id = self.GetDbObject.GetString("color_id");

                    //3,执行逻辑
                    output = getDetail(db, id, style_id, depot_id, color_id);
                }
            }
            //5,返回
            return output;
        }

        /// <summary>
        /// 计算单
        /// </summary>
        [ApiAttr("business.ata.tz.bill.calc", "计算单据")]
        public CloudDataEntity Calc()
        {
            var output = new CloudDataEntity();
            //1,接收参数
            using (DbPower power = self.GetDbPower())
            {
                using (DbBase db = self.GetDbBase())
                {
                    DAFHTZ da = new DAFHTZ();
                    string id = self.GetDbObject.GetString("id");
                    string depot_id = self.GetDbObject.GetString("depot_id");
                    self.CheckStringParams("单据id", id, true, 301);
                    self.CheckStringParams("区域仓", depot_id, true, 301);

                    // Recalculation is only allowed on a draft. A missing bill throws from
                    // getstates before the transaction starts.
                    if (getstates("u_fh_quota", id) > 0)
                    {
                        throw new Exception("非草稿状态的单不允许操作！");
                    }



                    //3,执行逻辑
                    db.BeginTransaction();
                    da.Calc(db, power.Database, self.UserId, self.UserName, id, depot_id);

                    da.DelSub1(db, id);
                    da.DelSub2(db, id);
                    db.Commit();
                }
            }
            //5,返回
            return output;
        }

        /// <summary>
        /// 删除选择的款
        /// </summary>
        [ApiAttr("business.ata.tz.styles.del", "批量删除款式")]
        public CloudDataEntity DelStyles()
        {
            var output = new CloudDataEntity();
            //1,接收参数
            using (DbPower power = self.GetDbPower())
            {
                using (DbBase db = self.GetDbBase())
                {
                    DAFHTZ da = new DAFHTZ();
                    string id = self.GetDbObject.GetString("id");
                    // The id is not passed through CheckStringParams here. getstates still throws
                    // when no bill matches it.
                    if (getstates("u_fh_quota", id) > 0)
                    {
                        throw new Exception("非草稿状态的单不允许删除！");
                    }
                    //3,执行逻辑
                    da.DelSelectStyles(db, id, power.Database, self.UserId, self.UserName);

                }
            }
            //5,返回
            return output;
        }

        /// <summary>
        /// 删除区域仓
        /// </summary>
        [ApiAttr("business.ata.tz.dpts.del", "批量删除区域仓")]
        public CloudDataEntity DelDpts()
        {
            var output = new CloudDataEntity();
            //1,接收参数
            using (DbPower power = self.GetDbPower())
            {
                using (DbBase db = self.GetDbBase())
                {
                    DAFHTZ da = new DAFHTZ();
                    string id = self.GetDbObject.GetString("id");
                    // The same draft-only rule as style deletion applies before depots are
                    // removed.
                    if (getstates("u_fh_quota", id) > 0)
                    {
                        throw new Exception("非草稿状态的单不允许删除！");
                    }

                    //3,执行逻辑
                    da.DelSelectDpts(db, id, power.Database, self.UserId, self.UserName);

                }
            }
            //5,返回
            return output;
        }

        /// <summary>
        /// 得到款式明细
        /// </summary>
        private CloudDataEntity getDetail(DbBase db, string id, string style_id, string depot_id,string color_id)
        {
            var output = new CloudDataEntity();
            //1,接收参数
            self.CheckStringParams("单据id", id, true, 301);
            // All four keys are required, since both queries below filter on them.
            self.CheckStringParams("款式id", style_id, true, 301);
            self.CheckStringParams("区域仓", depot_id, true, 301);
            self.CheckStringParams("颜色id", color_id, true, 301);

            //3,执行逻辑
            DAFHTZ da = new DAFHTZ();
            // The size list depends only on style and colour. The quantity rows are further
            // narrowed to this bill and depot, and the caller gets both under "sizes" and "datas".
            DbArray sizeData = da.GetStyleSize(db, style_id, color_id);
            DbArray datas = da.GetSSDetail(db, id, depot_id, style_id, color_id);

            DbObject result = new DbObject();
            result.Set("sizes", sizeData);
            result.Set("datas", datas);
            output.Data = JsonHelper.ModelToJson<DbObject>(result);
            return output;
        }

        /// <summary>
        /// 保存款式的尺码
        /// </summary>
        [ApiAttr("business.ata.tz.stylesub.save", "区域仓分货调整- 保存款式明细")]
        public CloudDataEntity SaveStyleSizeDetail()
        {
            var output = new CloudDataEntity();
            //1,接收参数
            using (DbPower power = self.GetDbPower())
            {
                using (DbBase db = self.GetDbBase())
                {
                    DAFHTZ da = new DAFHTZ();
                    string id = self.GetDbObject.GetString("id");
                    string style_id = self.GetDbObject.GetString("style_id");
                    string style_code = self.GetDbObject.GetString("style_code");
                    string setdepot_id = self.GetDbObject.GetString("setdepot_id");
                    string depot_id = self.GetDbObject.GetString("depot_id");
                    string color_id = self.GetDbObject.GetString("color_id");
                    // "subs" arrives as a raw JSON string and is parsed into rows, each expected
                    // to carry depot_id, clothing_id and nums.
                    DbArray subData = Cloud.Public.JsonHelper.JsonToDbArray(self.Get("subs").Value);

                    self.CheckStringParams("单据id", id, true, 301);

                    if (getstates("u_fh_quota", id) > 0)
                    {
                        throw new Exception("非草稿状态的单不允许编辑！");
                    }
                    // Available stock at the regional warehouse is fetched once for the whole
                    // style and colour. It is then looked up per row by clothing_id, and a size
                    // missing from it counts as 0.
                    DbArray depotZkc = da.GetRegionDptSizeDetail(db, id, setdepot_id, style_id, color_id);

                    foreach (var item in subData)
                    {
                        // Validation pass: rows with nums 0 are skipped, negatives are rejected,
                        // and positives must fit. For example, with stock 10, an existing GetYF
                        // amount of 4 and an entry of 7, the total is 11 > 10. The row is rejected
                        // and the message shows a difference of 10 - 7 - 4 = -1.
                        int nums = item.GetInt32("nums");
                        string clothing_id=item.GetString("clothing_id");
                        if (nums != 0)
                        {
                            if (nums < 0)
                            {
                                throw new Exception("输入的数据不能负为数！");
                            }
                            DbObject yfData = da.GetYF(db, id, item.GetString("depot_id"), clothing_id);
                            DbObject zkcData = depotZkc.Find(p => p.GetString("clothing_id") == clothing_id);

                            int yfnums = yfData == null ? 0 : yfData.GetInt32("nums");
                            int zkcnums = zkcData == null ? 0 : zkcData.GetInt32("nums");

                            if (yfnums + nums > zkcnums)
                            {
                                // When the size has no stock row at all, there is no style, colour
                                // or size text to show, so only the plain message is thrown.
                                if (zkcData == null)
                                {
                                    throw new Exception("调整数不能超出区域仓的可配数");
                                }
                                else
                                {
                                    throw new Exception("调整数不能超出区域仓的可配数,差异："+(zkcnums-nums-yfnums) + "\n[款式编号]" + zkcData.GetString("styleid")+ "\n[颜色]" + zkcData.GetString("colorid")+ "\n[尺码]" + zkcData.GetString("sizeid"));
                                }
                            }
                        }
                    }

                    //3,执行逻辑
                    var sql = "";
                    // Second pass, reached only if every row passed validation. Each row with nums
                    // >= 0, including 0, has its old sub row deleted and a new one inserted, so
                    // zero entries are stored as zero rather than removed.
                    foreach (var item in subData)
                    {
                        if (item.GetInt32("nums") >= 0)
                        {
                            // Depot and clothing ids are embedded as quoted literals through
                            // SqlText. The @code and @style_code placeholders are left in the
                            // text, and SaveSub receives id and style_code alongside it.
                            sql += @"
delete from u_fh_quotasub where code=@code and style_code=@style_code and depot_id='" + SqlText(item.GetString("depot_id")) + "' and clothing_id='" + SqlText(item.GetString("clothing_id")) + @"';
insert into u_fh_quotasub(id,code,style_code,depot_id,clothing_id,nums)
values(dbo.func_newid(),@code,@style_code,'" + SqlText(item.GetString("depot_id")) + "','"+SqlText(item.GetString("clothing_id"))+"'," + item.GetInt32("nums") + ");";
                        }
                    }
                    // After the per-row statements, the style row whose id equals @style_code gets
                    // b_nums set to the sum of all its sub rows in this bill.
                    sql += @"
--刷新合计
update a 
set a.b_nums=(select sum(b.nums) from u_fh_quotasub b where b.code=@code and b.style_code=@style_code)
from u_fh_quotastyle a 
where a.id=@style_code;
";

                    // The whole batch of deletes, inserts and the total update runs inside one
                    // transaction.
                    db.BeginTransaction();
                    da.SaveSub(db, sql, id, style_id, style_code, depot_id, color_id);
                    db.Commit();
                    // The style's total is read after commit and returned as a plain number string
                    // rather than JSON.
                    int cntNums = da.GetBCNUMS(db, id, style_id).GetInt32("nums");
                    output.Data = cntNums.ToString();
                }
            }
            //5,返回
            return output;
        }

        /// <summary>
        /// 编辑单据的状态：审核、登账，反审核、反登账等
        /// </summary>
        [ApiAttr("business.ata.tz.edit", "区域仓分货调整- 编辑状态")]
        public CloudDataEntity Edit()
        {
            var output = new CloudDataEntity();
            //1,接收参数
            using (DbBase db = self.GetDbBase())
            {
                DAFHTZ da = new DAFHTZ();
                string id = self.GetDbObject.GetString("id");

                string typename = self.GetDbObject.GetString("typename");
                // This date becomes chk_date on audit and posting and is also checked against the
                // depot's lock date when posting.
                DateTime date = self.GetDbObject.GetDateTime("date");

                DateTime comment = self.GetDbObject.GetDateTime("comment");
                bool dpk = self.GetDbObject.GetBoolean("dpk");

                // This stays 0 unless a branch's update succeeds. An unrecognised typename falls
                // through the switch and ends in the "operation failed" exception below.
                int cntResult = 0;
                DbArray nums = new DbArray();
                DbArray pnums = new DbArray();

                switch (typename)
                {
                    case "审核":
                        // Audit needs a draft (states 0 or lower), at least one sub row and no
                        // stock overrun reported by checkpnum.
                        if (getstates("u_fh_quota", id) > 0)
                        {
                            throw new Exception("非草稿状态的单不允许审核！");
                        }
 
                        //审核 明细行库存不足，提示，不允许审核
                        if (getsubscnt("u_fh_quotasub", id) <= 0)
                        {
                            throw new Exception("没有明细，不允许操作！");
                        }
                        nums = checkpnum(id);
                        if (nums.Count > 0)
                        {
                            throw new Exception("区域仓库的可配库存超出：" + nums[0].GetString("styleid"));
                        }
                        // Audit sets states to 1 with chk_sure 1 and smart_balancecg 0. Posting
                        // and un-audit both test for exactly 1.
                        cntResult = da.edit(db, new { states = 1, chk_sure = 1, smart_balancecg = 0, chk_name = self.UserName, chk_date = date }, new { id = id });
                        break;
                    case "登账":
                        // Posting requires states exactly 1, so drafts and already-posted bills
                        // are both refused, and it repeats the detail and stock checks from audit.
                        if (getstates("u_fh_quota", id) != 1)
                        {
                            throw new Exception("非审核状态的单不允许登账！");
                        }
                        if (getsubscnt("u_fh_quotasub", id) <= 0)
                        {
                            throw new Exception("没有明细，不允许操作！");
                        }

                        nums = checkpnum(id);
                        if (nums.Count > 0)
                        {
                            throw new Exception("区域仓库的可配库存超出：" + nums[0].GetString("styleid"));
                        }

                        #region "生成调拨入库/出库单，并登帐"
                        DASystemFormBill daBill = new DASystemFormBill();

                        List<string> moveIDList = new List<string>();
                        Dictionary<string, string> dicInOutDpt = new Dictionary<string, string>();

                        // The header is joined to b_depot to get the merchant that owns the bill's
                        // regional warehouse. This becomes the sending side of every transfer
                        // bill.
                        DbObject mMain = db.Single(@"select a.*,b.merchant_id as setmerchant_id from u_fh_quota a left join b_depot b on a.setdepot_id=b.id where a.id=@id", new { id = id });

                        // Only styles that have at least one positive sub row are kept, so empty
                        // styles produce no transfer detail.
                        DbArray stylesDT = db.Query(@"select a.* from u_fh_quotastyle a where a.code=@code and exists(select 1 from u_fh_quotasub b where b.style_code=a.id and b.nums>0)", new { code = id });
                        // Only positive sub rows are read, each with the merchant of its
                        // destination depot.
                        DbArray subDT = db.Query(@"select a.*,b.merchant_id from u_fh_quotasub a left join b_depot b on a.depot_id=b.id where a.code=@code and a.nums>0", new { code = id });

                        // This builds the set of destination depots with their merchants. A depot
                        // appearing in several rows keeps the merchant from its first row, and
                        // each entry later becomes one transfer bill.
                        foreach (var item in subDT)
                        {
                            if (!dicInOutDpt.ContainsKey(item.GetString("depot_id")))
                            {
                                dicInOutDpt.Add(item.GetString("depot_id"), item.GetString("merchant_id"));
                            }
                        }

                        // All transfer bills, their confirmations and the final state change of
                        // this bill are written inside this one transaction, committed at the end
                        // of the branch.
                        db.BeginTransaction();
                        StringBuilder sb = new StringBuilder();
                        StringBuilder detailSQL = new StringBuilder();

                        foreach (var item in dicInOutDpt)
                        {
                            string MoveID = self.NewId;
                            moveIDList.Add(MoveID);
                            // Each transfer bill gets its own id and a form-numbered code of type
                            // sys_0926.
                            string MoveCode = daBill.GetID(db, EnumFormType.sys_0926, self.UserId, MoveID);


                            // sb is cleared for each depot because it holds a single header.
                            // detailSQL is never cleared and collects the detail inserts for all
                            // depots.
                            sb.Clear();
                            // The header is inserted unconfirmed (states, chk_sure, sure,
                            // getchk_sure and get_sure all 0). The bill id is stored in cz_id, and
                            // the current date fills every date column through placeholder {7}.
                            sb.Append(string.Format(@"
insert into u_move(id,selltype,states,code,cz_id,d_type,setmerchant_id,setdepot_id,depot_id,merchant_id,crdate,cr_date,cr_name,chk_date,chk_sure,chk_name,sure,getchk_sure,get_sure,set_date)
values('{0}','区域仓分货调整',0,'{1}','{2}',12,'{3}','{4}','{5}','{6}','{7}','{7}','{8}','{7}',0,'{8}',0,0,0,'{7}');
",MoveID,MoveCode,SqlText(id),SqlText(mMain.GetString("setmerchant_id")),SqlText(mMain.GetString("setdepot_id")),SqlText(item.Key),SqlText(item.Value),self.GetDate,SqlText(self.UserName)))
;

                            da.createMoveBill(db, sb.ToString());

                            for (int i = 0; i < stylesDT.Count; i++)
                            {
                                string detailID = self.NewId;
                                // The box id follows the style's position in stylesDT: index 0
                                // gives "L00001" and index 11 gives "L00012". A style keeps the
                                // same box id in every depot's transfer bill, and skipped styles
                                // still use up their number.
                                string DetailBoxid = "L" + (i + 1).ToString().PadLeft(5, '0');

                                List<DbObject> DetailDT = subDT.FindAll(p => p.GetString("style_code") == stylesDT[i].GetString("id") && item.Key == p.GetString("depot_id") && p.GetInt32("nums")>0);

                                // A style gets a detail row in this depot's bill only if it has
                                // positive quantities for this depot.
                                if (DetailDT != null && DetailDT.Count>0)
                                {
                                    // Cost and prices are copied from the style master row, with
                                    // the selling price used for both price columns and a discount
                                    // of 1.
                                    detailSQL.Append(string.Format(@"
insert into u_movestyle(id,code,boxid,style_id,j_cost,j_price,x_price,s_price,discount,get_x_price,get_s_price,get_discount)
select '{0}','{1}','{2}','{3}',a.j_cost,a.j_price,a.x_price,a.x_price,1,a.x_price,a.x_price,1 from b_style a where a.id='{3}';
",detailID, MoveID, DetailBoxid, SqlText(stylesDT[i].GetString("style_id"))));

                                    foreach (var itemsub in subDT)
                                    {
                                        // Each matching sub row becomes a size line under the
                                        // style line just built, linked to it through detailID as
                                        // style_code.
                                        if (itemsub.GetString("style_code") == stylesDT[i].GetString("id") && item.Key == itemsub.GetString("depot_id"))
                                        {
                                            string movesubid=self.NewId;

                                            detailSQL.Append(string.Format(@"
insert into u_movesub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,s_price,discount,get_x_price,get_s_price,get_discount)
select '{0}','{1}','{2}','{3}',{4},a.j_cost,a.j_price,a.x_price,a.x_price,1,a.x_price,a.x_price,1 from b_style a where a.id='{5}';
",movesubid, MoveID, detailID, SqlText(itemsub.GetString("clothing_id")), itemsub.GetInt32("nums"), SqlText(stylesDT[i].GetString("style_id"))));
                                        }
                                    }
                                }
                            }
                        }

                        // All detail inserts run in one batch, after every transfer header has
                        // been created.
                        da.createMoveBill(db, detailSQL.ToString());

                        BLRefreshSummary r = new BLRefreshSummary();
                        DSMove dsm = new DSMove(self.Params);
                        // Each transfer bill has its totals refreshed and prices re-applied. When
                        // dpk is set, it also gets store-allocation prices and a second refresh
                        // and price pass.
                        foreach (string moveid in moveIDList)
                        {
                            r.RefreshMove(db, moveid);
                            #region 销售6级价格优惠
                            BLStylePriceRefreshPublic styleRefreshPublic = new BLStylePriceRefreshPublic(self.Params);
                            styleRefreshPublic.RefreshPricePublic(db, moveid, 1022003);
                            if (dpk)
                            {
                                //店配款

                                new BLArchivesStyle().GetStyleQuotadp(db, moveid, 1022003);

                                //重新计算库存调拨吊牌价
                                r.RefreshMove(db, moveid);
                                //6级价格优惠
                                styleRefreshPublic.RefreshPricePublic(db, moveid, 1022003);
                            }
                            #endregion
                        }



                        foreach (string moveid in moveIDList)
                        {
                            BLFormCheckCommon cr = new BLFormCheckCommon(self.Params);
                            // The lock-date check uses the regional warehouse and the posting
                            // date, and it is repeated for each transfer bill.
                            cr.CheckLockzmDate(db, mMain.GetString("setdepot_id"), date);
                            FormCheckCommon tag = cr.GetMoveset(db, moveid);

                            // GetMoveset returns a result code. Any non-zero value aborts posting
                            // with the message from ConvertTag2Msg before this bill is confirmed.
                            if (tag.tag != 0)
                            {
                                throw new Exception(ConvertTag2Msg(tag.tag));
                            }

                            //调账确认
                            dsm.ChkSure(db, moveid, self.GetDate, "调整单登账自动生成");

                            //调账生效
                            dsm.Sure(db, moveid, self.GetDate, "调整单登账自动生成");

                            //确认收货
                            dsm.GetSure(db, moveid, self.GetDate, "自动收货确认");
                        }


                        #endregion


                        // Only after every transfer bill is fully processed is this bill marked
                        // posted with smart_balancecg 1. The commit follows.
                        cntResult = da.edit(db, new { states = (int)enum_u_fh_quota_states.登账, chk_sure = 1, smart_balancecg = 1, chk_name = self.UserName, chk_date = date }, new { id = id });
                        db.Commit();

                        break;
                    case "反审核":

                        // Un-audit is only allowed from states 1. It returns the bill to draft and
                        // overwrites chk_date with the current time.
                        if (getstates("u_fh_quota", id) != 1)
                        {
                            throw new Exception("非审核状态的单不允许反审核！");
                        }
                        cntResult = da.edit(db, new { states = (int)enum_u_fh_quota_states.草稿, chk_sure = 0, smart_balancecg = 0, chk_name = self.UserName, chk_date = self.GetDate }, new { id = id });
                        break;
                    case "反登账":
                        // Posted bills cannot be reversed through this method.
                        throw new Exception("不允许反登账！");

                }

                
                // The check covers both an update that touched no rows and an unrecognised
                // typename.
                if (cntResult <= 0)
                {
                    throw new Exception("操作失败！");
                }
            }
            //5,返回
            return output;
        }

        /// <summary>
        /// 获取分页数据
        /// </summary>
        [ApiAttr("business.ata.tz.bills.get", "区域仓分货调整-分页查询区域仓分货调整")]
        public CloudDataEntity GetBillListPager()
        {
            var output = new CloudDataEntity();
            DbPageTable page = new DbPageTable();
            //1,获取参数
            using (DbBase db = self.GetDbBase())
            {
                DAFHTZ da = new DAFHTZ();
                // Page index and size come straight from the request. GetBillsPager applies the
                // remaining filters from the full parameter set.
                page.PageIndex = self.Get("pageindex").ToInt32();
                page.PageSize = self.Get("pagesize").ToInt32();

                //3,执行逻辑
                page = da.GetBillsPager(db, page, self.Params);
            }
            // Serialisation happens after the connection is disposed, using only the data already
            // loaded into page.
            output.Data = JsonHelper.ModelTofastJSON<DbArray>(page.Data);
            output.RecordCount = page.RecordCount;

            //5,返回
            return output;
        }

        /// <summary>
        /// 删除单据
        /// </summary>
        [ApiAttr("business.ata.tz.del", "区域仓分货调整-删除")]
        public CloudDataEntity TZDel()
        {
            var output = new CloudDataEntity();
            //1,接收参数
            using (DbBase db = self.GetDbBase())
            {
                DAFHTZ da = new DAFHTZ();
                string id = self.GetDbObject.GetString("id");
                if (getstates("u_fh_quota", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许删除！");
                }
                //3,执行逻辑

                db.BeginTransaction();
                //删除
                int cntResult = da.Del(db, id);
                // The delete is committed only if it reported affected rows. Otherwise it is
                // rolled back and reported as a failure.
                if (cntResult > 0)
                {
                    db.Commit();
                }
                else
                {
                    db.Rollback();
                    throw new Exception("删除失败！");
                }

            }
            //5,返回
            return output;
        }


        /// <summary>
        /// 删除选择的款
        /// </summary>
        [ApiAttr("business.ata.tzstyle.del", "区域仓分货调整-删除单据款式")]
        public CloudDataEntity DelBillTZStyle()
        {
            var output = new CloudDataEntity();
            //1,接收参数
            using (DbBase db = self.GetDbBase())
            {
                DAFHTZ da = new DAFHTZ();
                string id = self.GetDbObject.GetString("id");
                // Style ids arrive separated by '@' and are turned into a comma list, so "a@b@c"
                // becomes "a,b,c".
                string ids = self.GetDbObject.GetString("ids").Replace('@', ',');
                // The draft check uses the bill id, while the deletion itself receives only the
                // style id list.
                if (getstates("u_fh_quota", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许编辑！");
                }

                //3,执行逻辑
                da.DelBillStyle(db, ids);

            }
            //5,返回
            return output;
        }


        /// <summary>
        /// A non-empty result from DASecondFHStyle.checkpnum means at least one row exceeds
        /// regional stock. Edit reports the styleid of the first such row.
        /// </summary>
        private DbArray checkpnum(string id)
        {
            DbArray styleSizeDiff = new DbArray();
            using (DbBase db = self.GetDbBase())
            {
                DASecondFHStyle da = new DASecondFHStyle();
                styleSizeDiff = da.checkpnum(db, id);
            }
            return styleSizeDiff;
        }

        private DbArray checkqfnum(string id)
        {
            DbArray styleSizeDiff = new DbArray();
            using (DbBase db = self.GetDbBase())
            {
                DASecondFHStyle da = new DASecondFHStyle();
                styleSizeDiff = da.checkqfnum(db, id);
            }
            return styleSizeDiff;
        }



        /// <summary>
        /// Returns the number of rows GetBillSubs finds for the bill in the given table. Edit
        /// treats 0 as "no detail" and refuses to proceed.
        /// </summary>
        private int getsubscnt(string tablename, string id)
        {
            using (DbBase db = self.GetDbBase())
            {
                DAFHTZ dafh = new DAFHTZ();
                DbArray data = dafh.GetBillSubs(db, tablename, id);
                return data.Count;
            }
        }

        /// <summary>
        /// Maps the result code from the transfer check to a message that starts with the code, for
        /// example 7 becomes "7店铺已锁账". Codes outside -1 to 8 give the unknown-error text.
        /// </summary>
        private string ConvertTag2Msg(int tag)
        {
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

        /// <summary>
        /// Returns the bill's states value, throwing "bill does not exist" when no row is found. A
        /// result of 0 or lower counts as draft in every caller.
        /// </summary>
        private int getstates(string tablename, string id)
        {
            using (DbBase db = self.GetDbBase())
            {
                DAFHReturn da = new DAFHReturn();
                DbObject data = da.GetBillStates(db, tablename, id);
                if (data == null)
                {
                    throw new Exception("单据不存在！");
                }
                return data.GetInt32("states");
            }
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal, turning
        /// "a'b" into "a''b". A null input returns null.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
        #endregion

    }
}
