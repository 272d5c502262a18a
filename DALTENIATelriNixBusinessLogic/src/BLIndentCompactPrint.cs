/*
 * Serves data for printing order-fair orders. Two list endpoints return shops and settlement
 * parties, filtered by the raw request parameters. The four print endpoints build table names from
 * the per-request temp table prefix plus a suffix letter. They let the data layer fill those
 * tables from criteria parsed out of the id parameter, and then return only the names of the
 * tables. The analysis variants use four tables instead of two.
 */
using System;
using Cloud.Public;
using Cloud.Public.Entity;
using DALTENIA.TelriNix.DataAccess;

namespace DALTENIA.TelriNix.BusinessLogic {
    /// <summary>
    /// 打印
    /// </summary>
    [ApiAttr("示例订货会-打印格式")]
    public class BLIndentCompactPrint : BaseBusiness {
        /// <summary>
        /// 查询店铺
        /// </summary>
        [ApiAttr("business.indentcompact.depot.get", "获取店铺")]
        public CloudDataEntity GetIndentCompactDepot() {
            var root = new CloudDataEntity();
            using (DbBase db = self.GetDbBase()) {
                DAIndentCompactPrint data = new DAIndentCompactPrint();
                // All request parameters are passed on as the filter.
                DbArray depots = data.GetIndentCompactPrintDepot(db, self.Params);

                root.Data = Cloud.Public.JsonHelper.ModelToJson<DbArray>(depots);
            }
            return root;
        }

        /// <summary>
        /// 获取结算方
        /// </summary>
        [ApiAttr("business.indentcompact.merchant.get", "获取结算方")]
        public CloudDataEntity GetIndentCompactPrintMerchant() {
            var root = new CloudDataEntity();
            using (DbBase db = self.GetDbBase()) {
                DAIndentCompactPrint data = new DAIndentCompactPrint();
                DbArray merchants = data.GetIndentCompactPrintMerchant(db, self.Params);

                root.Data = Cloud.Public.JsonHelper.ModelToJson<DbArray>(merchants);
            }
            return root;
        }

        /// <summary>
        /// 货品订单打印标准(按店铺)
        /// </summary>
        [ApiAttr("business.indentcompact.print.depot.get", "货品订单打印标准(按店铺)")]
        public CloudDataEntity GetIndentCompactByDepot() {
            var root = new CloudDataEntity();
            using (DbBase db = self.GetDbBase()) {
                DAIndentCompactPrint data = new DAIndentCompactPrint();

                // The suffixes M and S keep the main and detail tables apart while sharing one
                // prefix; for example, a prefix "#T1" gives "#T1M" and "#T1S", and these same
                // names come back under main_table and sub_table.
                String sMainTable = self.GetTempTable + "M";
                String sSubTable = self.GetTempTable + "S";

                // The id parameter carries a JSON object rather than a plain id, and it becomes
                // the criteria object for the print query.
                DbObject param = Cloud.Public.JsonHelper.JsonToDbObject(self.Params["id"].Value);

                // Nothing is returned from this call; the filled tables themselves are the result,
                // and the response carries only their names.
                data.GetIndentCompactPrintByDepot(db, sMainTable, sSubTable, param);

                DbObject table = new DbObject();
                table.Add("main_table", sMainTable);
                table.Add("sub_table", sSubTable);

                root.Data = Cloud.Public.JsonHelper.ModelToJson<DbObject>(table);
            }
            return root;
        }

        /// <summary>
        /// 货品订单打印标准(按结算方)
        /// </summary>
        [ApiAttr("business.indentcompact.print.merchant.get", "货品订单打印标准(按结算方)")]
        public CloudDataEntity GetIndentCompactByMerchant() {
            var root = new CloudDataEntity();
            using (DbBase db = self.GetDbBase()) {
                DAIndentCompactPrint data = new DAIndentCompactPrint();

                String sMainTable = self.GetTempTable + "M";
                String sSubTable = self.GetTempTable + "S";

                DbObject param = Cloud.Public.JsonHelper.JsonToDbObject(self.Params["id"].Value);

                // Unlike the by-shop call, this one passes the full request parameters along with
                // the parsed criteria.
                data.GetIndentCompactPrintByMerchant(db, sMainTable, sSubTable, self.Params, param);

                DbObject table = new DbObject();
                table.Add("main_table", sMainTable);
                table.Add("sub_table", sSubTable);

                root.Data = Cloud.Public.JsonHelper.ModelToJson<DbObject>(table);
            }
            return root;
        }

        /// <summary>
        /// 货品订单黄金款分析打印标准(按店铺)
        /// </summary>
        [ApiAttr("business.indentcompact.print.depot.analy.get", "货品订单黄金款分析打印标准(按店铺)")]
        public CloudDataEntity GetIndentCompactAnalysisByDepot() {
            var root = new CloudDataEntity();
            using (DbBase db = self.GetDbBase()) {
                DAIndentCompactPrint data = new DAIndentCompactPrint();

                String sMainTable = self.GetTempTable + "M";
                String sSubTable = self.GetTempTable + "S";
                // The D and A suffixes add two more tables; for example, a prefix "#T1" gives
                // "#T1M", "#T1S", "#T1D" and "#T1A".
                String sSubTable2 = self.GetTempTable + "D";
                String sSubTable3 = self.GetTempTable + "A";
                DbObject param = Cloud.Public.JsonHelper.JsonToDbObject(self.Params["id"].Value);

                data.GetIndentCompactAnalysisByDepot(db, sMainTable, sSubTable, sSubTable2, sSubTable3, self.Params, param);

                // sub_table2 and sub_table3 name the D and A tables, in that order.
                DbObject table = new DbObject();
                table.Add("main_table", sMainTable);
                table.Add("sub_table", sSubTable);
                table.Add("sub_table2", sSubTable2);
                table.Add("sub_table3", sSubTable3);
                root.Data = Cloud.Public.JsonHelper.ModelToJson<DbObject>(table);
            }
            return root;
        }
        /// <summary>
        /// 货品订单黄金款分析打印标准(按结算方)
        /// </summary>
        [ApiAttr("business.indentcompact.print.merchant.analy.get", "货品订单黄金款分析打印标准(按结算方)")]
        public CloudDataEntity GetIndentCompactAnalysisByMerchant() {
            var root = new CloudDataEntity();
            using (DbBase db = self.GetDbBase()) {
                DAIndentCompactPrint data = new DAIndentCompactPrint();

                String sMainTable = self.GetTempTable + "M";
                String sSubTable = self.GetTempTable + "S";
                String sSubTable2 = self.GetTempTable + "D";
                String sSubTable3 = self.GetTempTable + "A";
                DbObject param = Cloud.Public.JsonHelper.JsonToDbObject(self.Params["id"].Value);

                // Takes the same four tables and inputs as the by-shop analysis; only the
                // data-layer routine differs.
                data.GetIndentCompactAnalysisByMerchant(db, sMainTable, sSubTable, sSubTable2, sSubTable3, self.Params, param);

                DbObject table = new DbObject();
                table.Add("main_table", sMainTable);
                table.Add("sub_table", sSubTable);
                table.Add("sub_table2", sSubTable2);
                table.Add("sub_table3", sSubTable3);
                root.Data = Cloud.Public.JsonHelper.ModelToJson<DbObject>(table);
            }
            return root;
        }
    }

}
