/*
 * Copies master data and dated bills from the source database opened as SOURCE_F100 into the
 * database from self.GetDbBase(), and serves pages, detail lines and field edits for the copied
 * bills. The two sync endpoints page through the source 1000 rows at a time. On the first page
 * each one clears the target rows it is about to replace, then strips a few columns from every
 * page and bulk inserts it. The stepname parameter picks the tables, either through the two
 * dictionaries or through literal switch cases in the query and edit endpoints. In the query and
 * edit endpoints an unmatched step name does nothing, while in the sync endpoints the dictionary
 * lookup throws.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.BusinessLogic;
using Cloud.Public.Entity;
using Cloud.Public.Domain;

using DALTENIA.TelriNix.DataAccess;
using Cloud.Public.BusinessLogic.domain;

namespace DALTENIA.TelriNix.BusinessLogic
{
    [ApiAttr("报表数据收集")]
    public class BLReportCollect : BaseBusiness
    {
        #region 档案数据
        /// <summary>
        /// 档案步骤与表名对照
        /// </summary>
        private Dictionary<string, string> dic = new Dictionary<string, string>() {
            { "1.供应商档案","b_supplier"},
            {"2.颜色档案","b_color" },
            { "3.尺码档案","b_size"},
            {"4.尺码组档案","b_sizegroup" },
            { "5.尺码组明细档案","b_sizegroups"},
            {"6.店铺档案","b_depot" },
            { "7.款式档案","b_style"},
            {"8.款式颜色档案","b_stylesubc" },
            { "9.款式尺码档案","b_stylesubs"},
            {"10.条码对照档案","b_clothingsub" },
            { "11.条码档案","b_clothing"},
            { "12.常用资料档案","b_looksub"},
            {"13.营业员档案","b_employe" }

            
        };
        #endregion

        #region 业务数据
        /// <summary>
        /// Maps each bill step name to three tables: index 0 is the header table, and indexes 1 and
        /// 2 are the tables that SyncBills fetches by header id and InsertBillMainItems clears
        /// through the header table. Steps 9 to 11 share the inventory tables and steps 12 to 14
        /// share the indepot tables, so syncing any one of them clears and reloads the same target
        /// rows for the date range.
        /// </summary>
        Dictionary<string, string[]> dic2 = new Dictionary<string, string[]>() {
            {"1.生产入库单",new string[] { "u_indepot","u_indepotstyle","u_indepotsub"} },
            { "2.商品退厂单",new string[]{ "u_outdepot","u_outdepotstyle","u_outdepotsub"}},
            {"3.发货单",new string[]{ "u_sell","u_sellstyle","u_sellsub"}},
            {"4.同区调拨发货",new string[]{ "u_move","u_movestyle","u_movesub"}},
            { "5.跨区调拨发货",new string[]{ "u_msell","u_msellstyle","u_msellsub"}},
            { "6.退货发货",new string[]{ "u_outindentset","u_outindentsetstyle","u_outindentsetsub"}},
            {"7.退货收货",new string[]{ "u_outindent","u_outindentstyle","u_outindentsub"}},
            {"8.销售单",new string[]{ "u_retail","u_retailstyle","u_retailsub"}},
            {"9.盘点单",new string[]{ "u_inventory","u_inventorystyle","u_inventorysub"}},
            { "10.款式库存调整单",new string[]{ "u_inventory","u_inventorystyle","u_inventorysub"}},
            { "11.库存调整单",new string[]{ "u_inventory","u_inventorystyle","u_inventorysub"}},
            { "12.结算方凭证",new string[]{ "u_indepot","u_indepotstyle","u_indepotsub"}},
            { "13.店铺凭证",new string[]{ "u_indepot","u_indepotstyle","u_indepotsub"}},
            { "14.供应商凭证",new string[]{ "u_indepot","u_indepotstyle","u_indepotsub"}}

        };
        #endregion

        #region 档案业务
        /// <summary>
        /// 同步档案数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.reportcollect.archives.sync", "同步档案")]
        public CloudDataEntity SyncArchives()
        {
            CloudDataEntity ret = new CloudDataEntity();
            // stepname must be a key of dic, otherwise the lookup inside the loop throws
            // KeyNotFoundException before any row is copied.
            string stepname = self.Get("stepname").Value;         
            int sum = 0;

            DAReportCollect da = new DAReportCollect();
            // Source rows are read through this connection, while every write goes through
            // separate self.GetDbBase() connections opened inside InsertArchivesItems.
            using (var db = new DbAny("SOURCE_F100"))
            {
                //档案数据
                var data = new DbPageTable();
                // PageIndex starts at 0 and Data starts empty so the loop test's PageIndex == 0
                // branch lets the first pass run. The index is bumped before the fetch, so the
                // first request is for page 1.
                data.PageIndex = 0;
                data.PageSize = 1000;
                data.Data = new DbArray();

                // Loops again only while the previous page came back full. With 2340 source rows,
                // page 1 returns 1000, page 2 returns 1000 and page 3 returns 340, so sum ends at
                // 2340 and the loop stops. With exactly 2000 rows a third, empty fetch happens,
                // and InsertArchivesItems ignores it.
                while (data.Data.Count >= data.PageSize || data.PageIndex == 0)
                {
                    data.PageIndex = data.PageIndex + 1;
                    // data is replaced by the object GetArchivesPager returns, so the next loop
                    // test reads that object's PageIndex, PageSize and Data.
                    data = da.GetArchivesPager(db, data, self.Params, GetTableNameByStepName(stepname));
                    // The page index is passed on so the target table is truncated only before
                    // page 1 and later pages append to it.
                    InsertArchivesItems(stepname, data.PageIndex, data.Data);
                    sum += data.Data.Count;
                }
            }

            ret.MessageInfo = string.Format("===记录数：{0} 条", sum.ToString());
            return ret;
        }

        /// <summary>
        /// Throws KeyNotFoundException for a name not in dic; there is no fallback table.
        /// </summary>
        private string GetTableNameByStepName(string stepname)
        {
            return dic[stepname];
        }
        #endregion

        #region 业务业务
        /// <summary>
        /// 同步业务数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.reportcollect.bill.sync", "同步业务数据")]
        public CloudDataEntity SyncBills()
        {
            CloudDataEntity ret = new CloudDataEntity();
            string stepname = self.Get("stepname").Value;
            string yearmonth = self.Get("set_yearmonth").Value;

            // begdate and enddate bound both the source query and the target delete. begdate needs
            // at least ten characters, because the result message calls Substring(0, 10), which
            // throws ArgumentOutOfRangeException after all copying is already done.
            string begdate = self.Get("begdate").Value;
            string enddate = self.Get("enddate").Value;
            int sum = 0;

            DAReportCollect da = new DAReportCollect();
            using (var db = new DbAny("SOURCE_F100")) {
                //业务数据
                var data = new DbPageTable();
                data.PageIndex = 0;
                data.PageSize = 1000;
                data.Data = new DbArray();

                string[] tableNames;
                while (data.Data.Count >= data.PageSize || data.PageIndex == 0)
                {
                    data.PageIndex = data.PageIndex + 1;
                    // Looked up on every pass, so an unknown stepname throws on the first pass
                    // before anything is written.
                    tableNames = GetTableNamesByStepName(stepname);
                    // Only the header table at index 0 is paged; the other tables are fetched
                    // below, once per page, for that page's header ids.
                    data = da.GetBillsPager(db, data,self.Params, tableNames[0],begdate,enddate);

                    // An empty page skips the header and detail inserts, adds 0 to sum and ends
                    // the loop.
                    if (data.Data.Count > 0)
                    {
                        // Runs before the detail inserts, because on page 1 it clears the date
                        // range's existing header and detail rows in the target, and anything
                        // inserted earlier could be swept up by that delete.
                        InsertBillMainItems(begdate, enddate, stepname, data.PageIndex, data.Data);
                        // The ids of this page's headers, joined with commas: ids a, b and c
                        // become "a,b,c". The list holds no more ids than rows on the page.
                        List<string> lstids = data.Data.Select(x => x.GetString("id")).ToList();

                        string ids = string.Join(",", lstids.ToArray());
                        // Starts at 1 to skip the header table and copy each remaining table for
                        // this page's headers.
                        for (int i = 1; i < tableNames.Length; i++)
                        {
                            DbArray bills = da.GetBillDetail(db, tableNames[i], ids);
                            if (bills.Count > 0)
                            {
                                foreach (var item in bills)
                                {
                                    // updatetime and show_order are dropped before the insert;
                                    // unlike InsertBillMainItems, this loop leaves sys_row_number
                                    // in place.
                                    if (item.ContainsKey("updatetime"))
                                    {
                                        item.Remove("updatetime");
                                    }

                                    if (item.ContainsKey("show_order"))
                                    {
                                        item.Remove("show_order");
                                    }
                                }
                                // Opens a fresh target connection for each table on each page and
                                // disposes it right after the bulk insert.
                                using (var dbc = self.GetDbBase())
                                {
                                    dbc.InsertDbArry(tableNames[i], bills);
                                }
                            }
                        }
                    }
                    // sum counts header rows only; detail rows copied above are not included.
                    sum += data.Data.Count;
                }
            }

            ret.MessageInfo = string.Format("===记录数：{0} 条，时间{1}", sum.ToString(),begdate.Substring(0,10));
            return ret;
        }

        /// <summary>
        /// 单据分页
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.reportcollect.bills.pager", "分页查询数据")]
        public CloudDataEntity QueryPager()
        {
            CloudDataEntity ret = new CloudDataEntity();
            var pager = new DbPageTable();
            using (var db = self.GetDbBase())
            {
                DAReportCollect da = new DAReportCollect();
                // Taken from the request as given; nothing here checks them for zero or negative
                // values.
                pager.PageIndex = self.Get("pageindex").ToInt32();
                pager.PageSize = self.Get("pagesize").ToInt32();
                string stepname = self.Get("stepname").Value;

                // Step names are matched as literal strings. The labels for steps 4 and 5 here end
                // with one more character than the matching dic2 keys, so this endpoint and
                // SyncBills expect different strings for those two steps.
                switch (stepname)
                {
                    case "1.生产入库单":
                        pager = da.GetBillsPagerIndepot(db, pager, self.Params);
                        break;
                    case "2.商品退厂单":
                        pager = da.GetBillsPagerOutdepot(db, pager, self.Params);
                        break;
                    case "3.发货单":
                        pager = da.GetBillsPagerSell(db, pager, self.Params);
                        break;
                    case "4.同区调拨发货单":
                        pager = da.GetBillsPagerMove(db, pager, self.Params);
                        break;
                    case "5.跨区调拨发货单":
                        pager = da.GetBillsPagerMsell(db, pager, self.Params);
                        break;
                    case "6.退货发货":
                        pager = da.GetBillsPagerOutindentset(db, pager, self.Params);
                        break;
                    case "7.退货收货":
                        pager = da.GetBillsPagerOutindent(db, pager, self.Params);
                        break;
                    case "8.销售单":
                        pager = da.GetBillsPagerRetail(db, pager, self.Params);
                        break;
                    case "9.盘点单":
                        // The three inventory steps read the same table and differ only in the
                        // string passed as the last argument.
                        pager = da.GetBillsPagerInventory(db, pager, self.Params, "0,1");
                        break;
                    case "10.款式库存调整单":
                        pager = da.GetBillsPagerInventory(db, pager, self.Params, "5");
                        break;
                    case "11.库存调整单":
                        pager = da.GetBillsPagerInventory(db, pager, self.Params, "3");
                        break;
                    // With an unmatched name the query is skipped, so the response serializes the
                    // Data and RecordCount of the freshly created, unfilled DbPageTable.
                    default:
                        break;
                }
            }

            ret.Data = JsonHelper.ModelTofastJSON(pager.Data);
            ret.RecordCount = pager.RecordCount;
            return ret;
        }

        /// <summary>
        /// 获取明细数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.reportcollect.sub.query", "查询明细数据")]
        public CloudDataEntity QueryBillSubs()
        {
            CloudDataEntity ret = new CloudDataEntity();
            var pager = new DbPageTable();
            using (var db = self.GetDbBase())
            {
                var da = new DAReportCollect();
                string id= self.Get("id").Value;
                string stepname = self.Get("stepname").Value;
                // Each case reads the named table using the id from the request; ret.Data stays
                // unset for an unknown step.
                switch(stepname)
                {
                    case "1.生产入库单":
                        ret.Data = JsonHelper.ModelToJson(da.QueryBillSubs(db, "u_indepotsub", id));
                        break;
                    case "2.商品退厂单":
                        ret.Data = JsonHelper.ModelToJson(da.QueryBillSubs(db, "u_outdepotsub", id));
                        break;
                    case "3.发货单":
                        ret.Data = JsonHelper.ModelToJson(da.QueryBillSubs(db, "u_sellsub", id));
                        break;
                    case "4.同区调拨发货单":
                        ret.Data = JsonHelper.ModelToJson(da.QueryBillSubs(db, "u_movesub", id));
                        break;
                    case "5.跨区调拨发货单":
                        // Step 5 alone goes through QueryBillSubs2.
                        ret.Data = JsonHelper.ModelToJson(da.QueryBillSubs2(db, "u_msellsub", id));
                        break;
                    case "6.退货发货":
                        ret.Data = JsonHelper.ModelToJson(da.QueryBillSubs(db, "u_outindentsetsub", id));
                        break;
                    case "7.退货收货":
                        ret.Data = JsonHelper.ModelToJson(da.QueryBillSubs(db, "u_outindentsub", id));
                        break;
                    case "8.销售单":
                        ret.Data = JsonHelper.ModelToJson(da.QueryBillSubs(db, "u_retailsub", id));
                        break;
                    case "9.盘点单":
                        ret.Data = JsonHelper.ModelToJson(da.QueryBillSubs(db, "u_inventorysub", id));
                        break;
                    case "10.款式库存调整单":
                        ret.Data = JsonHelper.ModelToJson(da.QueryBillSubs(db, "u_inventorysub", id));
                        break;
                    case "11.库存调整单":
                        ret.Data = JsonHelper.ModelToJson(da.QueryBillSubs(db, "u_inventorysub", id));
                        break;
                    default:
                        break;
                }
               
                      
            }          
           
            return ret;
        }

        /// <summary>
        /// 修改明细数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.reportcollect.sub.update", "修改明细数据")]
        public CloudDataEntity SubUpdate()
        {
            CloudDataEntity ret = new CloudDataEntity();
          
            using (var db = self.GetDbBase())
            {
                var da = new DAReportCollect();
               
                // id goes to the detail update, while billid goes to the refresh and to the header
                // read that fills the response.
                string id = self.Get("id").Value;
                string billid = self.Get("billid").Value;
                string stepname = self.Get("stepname").Value;
                int nums = self.Get("nums").ToInt32();
                decimal discount = self.Get("discount").ToDecimal();
                decimal s_price = self.Get("s_price").ToDecimal();
                // An empty get_discount or get_s_price defaults to 1; only step 5 passes these two
                // values on, to UpdateBillSub2.
                decimal get_discount = string.IsNullOrEmpty(self.Get("get_discount").Value)==true? 1:self.Get("get_discount").ToDecimal();
                decimal get_s_price = string.IsNullOrEmpty(self.Get("get_s_price").Value) == true ?1:self.Get("get_s_price").ToDecimal();
                // Its Refresh methods receive the same db connection the detail update uses.
                BLRefreshSummary da2 = new BLRefreshSummary();

                // Each case runs three steps in order: write the detail line, refresh the bill
                // through da2, then read the header row back. Reading before the refresh would
                // return the header as it stood before this edit's refresh.
                switch (stepname)
                {
                    case "1.生产入库单":
                        da.UpdateBillSub(db, "u_indepotsub",id, nums, discount, s_price);
                        da2.RefreshIndepot(db, billid);
                        ret.Data = JsonHelper.ModelToJson(da.GetMainItem(db, "u_indepot", billid));
                        break;
                    case "2.商品退厂单":
                        da.UpdateBillSub(db, "u_outdepotsub",id, nums, discount, s_price);
                        da2.RefreshOutdepot(db, billid);
                        ret.Data = JsonHelper.ModelToJson(da.GetMainItem(db, "u_outdepot", billid));
                        break;
                    case "3.发货单":
                        da.UpdateBillSub(db, "u_sellsub",id, nums, discount, s_price);
                        da2.RefreshSell(db, billid);
                        ret.Data = JsonHelper.ModelToJson(da.GetMainItem(db, "u_sell", billid));
                        break;
                    case "4.同区调拨发货单":
                        da.UpdateBillSub(db, "u_movesub",id,nums, discount, s_price);
                        da2.RefreshMove(db, billid);
                        ret.Data = JsonHelper.ModelToJson(da.GetMainItem(db, "u_move", billid));
                        break;
                    case "5.跨区调拨发货单":
                        // Step 5 uses UpdateBillSub2 with the two extra get_ values and reads its
                        // header with GetMainItem2.
                        da.UpdateBillSub2(db, "u_msellsub",id,nums, discount, s_price,get_discount,get_s_price);
                        da2.RefreshMsell(db, billid);
                        ret.Data = JsonHelper.ModelToJson(da.GetMainItem2(db, "u_msell", billid));
                        break;
                    case "6.退货发货":
                        da.UpdateBillSub(db, "u_outindentsetsub",id,nums, discount, s_price);
                        da2.RefreshOutindentset(db, billid);
                        ret.Data = JsonHelper.ModelToJson(da.GetMainItem(db, "u_outindentset", billid));
                        break;
                    case "7.退货收货":
                        da.UpdateBillSub(db, "u_outindentsub", id,nums, discount, s_price);
                        da2.RefreshOutindent(db, billid);
                        ret.Data = JsonHelper.ModelToJson(da.GetMainItem(db, "u_outindent", billid));
                        break;
                    case "8.销售单":
                        da.UpdateBillSub(db, "u_retailsub",id, nums, discount, s_price);
                        da2.RefreshRetail(db, billid);
                        ret.Data = JsonHelper.ModelToJson(da.GetMainItem(db, "u_retail", billid));
                        break;
                    case "9.盘点单":
                        // Steps 9 to 11 all edit the shared inventory detail table, refresh
                        // through RefreshInventory and return the u_inventory header.
                        da.UpdateBillSub(db, "u_inventorysub", id,nums, discount, s_price);
                        da2.RefreshInventory(db, billid);
                        ret.Data = JsonHelper.ModelToJson(da.GetMainItem(db, "u_inventory", billid));
                        break;
                    case "10.款式库存调整单":
                        da.UpdateBillSub(db, "u_inventorysub", id,nums, discount, s_price);
                        da2.RefreshInventory(db, billid);
                        ret.Data = JsonHelper.ModelToJson(da.GetMainItem(db, "u_inventory", billid));
                        break;
                    case "11.库存调整单":
                        da.UpdateBillSub(db, "u_inventorysub", id,nums, discount, s_price);
                        da2.RefreshInventory(db, billid);
                        ret.Data = JsonHelper.ModelToJson(da.GetMainItem(db, "u_inventory", billid));
                        break;
                    default:
                        break;
                }

            }
           
            return ret;
        }

        /// <summary>
        /// 更新供应商
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.reportcollect.supplier.update", "更新供应商")]
        public CloudDataEntity SupplierUpdate()
        {
            var ret = new CloudDataEntity();
            var itemPager = new DbPageTable();
            using (var db = self.GetDbBase())
            {
                var da = new DAReportCollect();
                string id = self.Get("id").Value;
                string supplier_id = self.Get("supplier_id").Value;

                string stepname = self.Get("stepname").Value;
                // Only steps 1 and 2 are updated; any other step returns an empty result without
                // writing.
                switch (stepname)
                {
                    case "1.生产入库单":
                        // The anonymous objects pass supplier_id and id by property name, the
                        // first holding the new value and the second the row's id.
                        da.Update(db,"u_indepot", new { supplier_id }, new { id });
                        break;
                    case "2.商品退厂单":
                        da.Update(db, "u_outdepot", new { supplier_id }, new { id });
                        break;
                    default:
                        break;
                }

            }

            return ret;
        }


        /// <summary>
        /// 更新收货地
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.reportcollect.getdpt.update", "更新收货地")]
        public CloudDataEntity GetDepotUpdate()
        {
            var ret = new CloudDataEntity();
          
            using (var db = self.GetDbBase())
            {
                var da = new DAReportCollect();
                string id = self.Get("id").Value;
                string depot_id = self.Get("depot_id").Value;

                string stepname = self.Get("stepname").Value;
                // Steps 1 to 11 each write depot_id on their header table, and steps 9 to 11 all
                // write to the same table.
                switch (stepname)
                {
                    case "1.生产入库单":
                        // The request field depot_id is written to the depot_id column, which the pagers read.
                        da.Update(db, "u_indepot", new { depot_id }, new { id });
                        break;
                    case "2.商品退厂单":
                        da.Update(db, "u_outdepot", new { depot_id }, new { id });
                        break;
                    case "3.发货单":
                        da.Update(db, "u_sell", new { depot_id }, new { id });
                        break;
                    case "4.同区调拨发货单":
                        da.Update(db, "u_move", new { depot_id }, new { id });
                        break;
                    case "5.跨区调拨发货单":
                        da.Update(db, "u_msell", new { depot_id }, new { id });
                        break;
                    case "6.退货发货":
                        da.Update(db, "u_outindentset", new { depot_id }, new { id });
                        break;
                    case "7.退货收货":
                        da.Update(db, "u_outindent", new { depot_id }, new { id });
                        break;
                    case "8.销售单":
                        da.Update(db, "u_retail", new { depot_id }, new { id });
                        break;
                    case "9.盘点单":
                        da.Update(db, "u_inventory", new { depot_id }, new { id });
                        break;
                    case "10.款式库存调整单":
                        da.Update(db, "u_inventory", new { depot_id }, new { id });
                        break;
                    case "11.库存调整单":
                        da.Update(db, "u_inventory", new { depot_id }, new { id });
                        break;
                    default:
                        break;
                }

            }
           
            return ret;
        }


        /// <summary>
        /// 更新发货地
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.ata.reportcollect.setdpt.update", "更新发货地")]
        public CloudDataEntity SetDepotUpdate()
        {
            var ret = new CloudDataEntity();
        
            using (var db = self.GetDbBase())
            {
                var da = new DAReportCollect();
                string id = self.Get("id").Value;
                // The request field setdepot_id is read into a local named depot_id. The cases
                // below therefore name the property setdepot_id explicitly, because writing new {
                // depot_id } would send the property name depot_id instead.
                string depot_id = self.Get("setdepot_id").Value;

                string stepname = self.Get("stepname").Value;
                // Only steps 3 to 7 are handled; any other step writes nothing.
                switch (stepname)
                {

                    case "3.发货单":
                        da.Update(db, "u_sell", new { setdepot_id = depot_id }, new { id });
                        break;
                    case "4.同区调拨发货单":
                        da.Update(db, "u_move", new { setdepot_id = depot_id }, new { id });
                        break;
                    case "5.跨区调拨发货单":
                        da.Update(db, "u_msell", new { setdepot_id = depot_id }, new { id });
                        break;
                    case "6.退货发货":
                        da.Update(db, "u_outindentset", new { setdepot_id = depot_id }, new { id });
                        break;
                    case "7.退货收货":
                        da.Update(db, "u_outindent", new { setdepot_id = depot_id }, new { id });
                        break;
                    default:
                        break;
                }

            }
            return ret;
        }

        private string[] GetTableNamesByStepName(string stepname)
        {
            // Returns the array stored in dic2 itself, not a copy, so a caller that changes an
            // element changes the mapping for later calls.
            return dic2[stepname];
        }

        private void InsertArchivesItems(string stepname, int pageindex, DbArray items)
        {

            // A null or empty page returns before the truncate, so an empty first page leaves the
            // target table as it was.
            if (items == null || items.Count == 0)
            {
                return;
            }

            StringBuilder sql = new StringBuilder();
            List<string> lstids = new List<string>();

            // Truncates only when writing page 1, so a full run replaces the whole table while
            // later pages append. The truncate runs on its own connection, which is closed before
            // the insert connection opens.
            if (pageindex == 1)
            {
                sql.AppendLine(string.Format("TRUNCATE TABLE {0}", dic[stepname]));
                using (var db = self.GetDbBase())
                {
                    db.Execute(sql.ToString());
                }
            }
            //处理特殊字段情况
            foreach (var item in items)
            {
                // These columns are removed from the row objects of the page passed in before the
                // bulk insert.
                if (item.ContainsKey("updatetime"))
                {
                    item.Remove("updatetime");
                }

                if (item.ContainsKey("sys_row_number"))
                {
                    item.Remove("sys_row_number");
                }

                if (item.ContainsKey("show_order"))
                {
                    item.Remove("show_order");
                }
            }
            using (var db = self.GetDbBase())
            {
                // Inserts into the same table name that page 1 truncated.
                db.InsertDbArry(dic[stepname], items);
            }
        }

        private void InsertBillMainItems(string begdate,string enddate,string stepname, int pageindex, DbArray items)
        {

            if (items == null || items.Count == 0)
            {
                return;
            }

            StringBuilder sql = new StringBuilder();
            List<string> lstids = new List<string>();

            // Only on page 1, clears the target's rows for the date range before any page is
            // inserted.
            if (pageindex == 1)
            {
                // The other tables are cleared first, matching CODE against ids of header rows
                // whose SURE_DATE lies in the range. The header delete has to follow, because each
                // subquery reads those header rows. For step 1 this builds deletes on
                // u_indepotstyle and u_indepotsub, each with a subquery on u_indepot.
                for(int i=1;i<dic2[stepname].Length;i++)
                {
                    sql.AppendLine(string.Format("DELETE FROM {1} WHERE CODE IN(SELECT AA.ID FROM {0} AA WHERE AA.SURE_DATE BETWEEN @begdate AND @enddate);", dic2[stepname][0], dic2[stepname][i]));
                }

                // Then deletes the headers themselves; BETWEEN includes rows dated exactly begdate
                // or enddate.
                sql.AppendLine(string.Format("DELETE FROM {0} WHERE SURE_DATE BETWEEN @begdate AND @enddate;", dic2[stepname][0]));
                using (var db = self.GetDbBase())
                {
                    // All the deletes go in one Execute call, with begdate and enddate bound as
                    // parameters.
                    db.Execute(sql.ToString(), new { begdate, enddate});
                }
            }
            //处理特殊字段情况
            foreach (var item in items)
            {
                // Headers lose updatetime and sys_row_number; show_order is kept here.
                if (item.ContainsKey("updatetime"))
                {
                    item.Remove("updatetime");
                }

                if (item.ContainsKey("sys_row_number"))
                {
                    item.Remove("sys_row_number");
                }
            }
            using (var db = self.GetDbBase())
            {
                db.InsertDbArry(dic2[stepname][0], items);
                    
            }
        }
        #endregion
    }
}
