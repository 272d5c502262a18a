/*
 * Serves the API calls for style category fields. Listing and syncing both first load a
 * style-attribute record and pass its st_type string to the data layer. Cleaning, editing and
 * state changes act without it. Each call opens its own DbBase, and the edit and state-change
 * calls share SaveIndentType, differing only in the anonymous object they send.
 */
using System;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using DALTENIA.TelriNix.DataAccess;
using Cloud.Public.Domain;
namespace DALTENIA.TelriNix.BusinessLogic
{
    [ApiAttr("示例品牌订货会-类别字段")]
    public class BLIndentType : BaseBusiness
    {
        [ApiAttr("business.indenttype.item.get", "查询订货会订单款式类别字段")]
        public CloudDataEntity GetIndentType()
        {
            CloudDataEntity ce = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAIndentType da = new DAIndentType();
                var stylea = da.GetStyleAttribute(db);
                // The query combines st_type from the attribute record with the full request
                // parameter set.
                ce.Data = JsonHelper.ModelToJson(da.GetIndentType(db, stylea.GetString("st_type"), self.Params));
            }
            return ce;
        }

        [ApiAttr("business.indenttype.item.add", "同步订货会订单款式类别字段")]
        public CloudDataEntity AddIndentType()
        {
            CloudDataEntity ce = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAIndentType dt = new DAIndentType();
                var stylea = dt.GetStyleAttribute(db);
                // Syncing uses the same st_type lookup as the query, so both act on the same
                // category column.
                dt.AddIndentType(db, stylea.GetString("st_type"));
            }
            return ce;
        }

        [ApiAttr("business.indenttype.item.clean", "清空订货会款式类别字段")]
        public CloudDataEntity CleanIndentType()
        {
            CloudDataEntity ce = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                // Takes no parameters and runs no check, unlike the style clean, which is limited
                // to one brand_id.
                new DAIndentType().CleanIndentType(db);
            }
            return ce;
        }

        [ApiAttr("business.indenttype.item.edit", "修改订货会订单款式类别字段")]
        public CloudDataEntity SaveIndentType()
        {
            CloudDataEntity ce = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAIndentType da = new DAIndentType();
                String st_id = self.Get("id").Value;
                String group_name = self.Get("group_name").Value;
                // showorder stays an unchecked string; only id and group_name must be present.
                String showorder = self.Get("showorder").Value;

                self.CheckStringParams("系统编号", st_id, true, 301);
                self.CheckStringParams("分组名称", group_name, true, 301);

                var obj = new
                {
                    group_name = group_name,
                    showorder = showorder,
                };
                // Only group_name and showorder are sent, keyed by the id.
                da.SaveIndentType(db, obj, st_id);
            }
            return ce;
        }

        [ApiAttr("business.indenttype.states.edit", "修改订货会款式类别字段状态")]
        public CloudDataEntity EditIndentTypeStates()
        {
            CloudDataEntity ce = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAIndentType da = new DAIndentType();
                String st_id = self.Get("id").Value;
                self.CheckStringParams("系统编号", st_id, true, 301);

                var obj = new
                {
                    states = self.Get("states").AsInt32
                };
                da.SaveIndentType(db, obj, st_id);
            }
            return ce;
        }

    }
}
