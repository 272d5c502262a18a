/*
 * Runs one of two retail-sync stored procedures, either for all data or by day, as one Execute
 * call on the caller's DbBase.
 */
namespace DALTENIA.TelriNix.DataAccess
{
    using Cloud.Public;

    public class DAAM8ByRetail
    {
        public void SyncRetailDataByAll(DbBase db)
        {
            db.Execute("EXEC dbo.proc_F100RetailToAm8ByAll");
        }

        public void SyncRetailDataByDay(DbBase db)
        {
            db.Execute("EXEC dbo.proc_F100RetailToAm8ByDay");
        }
    }
}
