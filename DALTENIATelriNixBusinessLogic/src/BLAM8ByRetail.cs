/*
 * Exposes two API operations, SyncRetailDataByDay and SyncRetailDataByAll. Each opens a database
 * from self.GetDbBase(), passes it to the DAAM8ByRetail method of the same name, and returns an
 * empty CloudDataEntity.
 */
using Cloud.Public;
using Cloud.Public.BusinessLogic;
using Cloud.Public.Entity;
using Cloud.Public.Domain;

using DALTENIA.TelriNix.DataAccess;

namespace DALTENIA.TelriNix.BusinessLogic
{
    [ApiAttr("AM8销售数据同步")]
    public class BLAM8ByRetail : BaseBusiness
    {
        [ApiAttr("business.ata.am8.retailbyday.sync", "同步昨天销售数据")]
        public CloudDataEntity SyncRetailDataByDay()
        {
            
            CloudDataEntity ret = new CloudDataEntity();

            // The using block disposes the connection when the data access call returns or throws,
            // and nothing from that call is copied into ret.
            using (DbBase db = self.GetDbBase()) {
                DAAM8ByRetail da = new DAAM8ByRetail();
                da.SyncRetailDataByDay(db);
              
            }
           
            return ret;
        }

        [ApiAttr("business.ata.am8.retailbyall.sync", "同步所有销售数据")]
        public CloudDataEntity SyncRetailDataByAll()
        {

            CloudDataEntity ret = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DAAM8ByRetail da = new DAAM8ByRetail();
                da.SyncRetailDataByAll(db);

            }

            return ret;
        }

    }
}
