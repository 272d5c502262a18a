namespace DALTENIA.TelriNix.DataAccess
{
    using Cloud.Public;

    public class DAAM8ByRetail
    {
        public void SyncRetailDataByAll(DbBase db)
        {
            ((DbFactory) db).Execute("EXEC dbo.proc_F100RetailToAm8ByAll", new object[0]);
        }

        public void SyncRetailDataByDay(DbBase db)
        {
            ((DbFactory) db).Execute("EXEC dbo.proc_F100RetailToAm8ByDay", new object[0]);
        }
    }
}
