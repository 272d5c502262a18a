// Stand-in for the platform's own bill modules (numbering, summary refresh, price refresh, quota
// posting, form checks, move and quota confirmation). They are the host's business logic, not this
// plug-in's: each call is logged with its arguments on the connection it was given, checks pass
// (tag 0), and document numbers come from a counter.
using System;
using System.Threading;
using Cloud.Public;

namespace Cloud.Public.DataAccess.system
{
    public class DASystemFormBill
    {
        static int counter;

        public string GetID(DbBase db, EnumFormType formType, string userId, string id)
        {
            var code = formType + Interlocked.Increment(ref counter).ToString("D6");
            db.Write("DASystemFormBill.GetID", null, DbFactory.Bind(new { formType = formType.ToString(), userId, id, code }));
            return code;
        }
    }
}

namespace Cloud.Public.BusinessLogic.domain
{
    public class BLRefreshSummary
    {
        void Refresh(DbBase db, string billId, string name) => db.Write("BLRefreshSummary." + name, null, DbFactory.Bind(new { billId }));

        public void RefreshMove(DbBase db, string billId) => Refresh(db, billId, "RefreshMove");
        public void RefreshQuota(DbBase db, string billId) => Refresh(db, billId, "RefreshQuota");
        public void RefreshIndepot(DbBase db, string billId) => Refresh(db, billId, "RefreshIndepot");
        public void RefreshOutdepot(DbBase db, string billId) => Refresh(db, billId, "RefreshOutdepot");
        public void RefreshSell(DbBase db, string billId) => Refresh(db, billId, "RefreshSell");
        public void RefreshMsell(DbBase db, string billId) => Refresh(db, billId, "RefreshMsell");
        public void RefreshOutindentset(DbBase db, string billId) => Refresh(db, billId, "RefreshOutindentset");
        public void RefreshOutindent(DbBase db, string billId) => Refresh(db, billId, "RefreshOutindent");
        public void RefreshRetail(DbBase db, string billId) => Refresh(db, billId, "RefreshRetail");
        public void RefreshInventory(DbBase db, string billId) => Refresh(db, billId, "RefreshInventory");
    }
}

namespace Cloud.Public.BusinessLogic.system
{
    public class BLStylePriceRefreshPublic
    {
        public BLStylePriceRefreshPublic(CloudParamEntity p) { }

        public void RefreshPricePublic(DbBase db, string billId, int formTypeId) =>
            db.Write("BLStylePriceRefreshPublic.RefreshPricePublic", null, DbFactory.Bind(new { billId, formTypeId }));
    }
}

namespace Cloud.Public.BusinessLogic.archives
{
    public class BLArchivesStyle
    {
        public void GetStyleQuotadp(DbBase db, string billId, int formTypeId) =>
            db.Write("BLArchivesStyle.GetStyleQuotadp", null, DbFactory.Bind(new { billId, formTypeId }));
    }
}

namespace Cloud.Public.Domain.business
{
    public class FormCheckCommon
    {
        /// <summary>0 when the check passed.</summary>
        public int tag;
    }
}

namespace Cloud.Domain.BusinessLogic.business
{
    using Cloud.Public.Domain.business;

    public class BLFormCheckCommon
    {
        public BLFormCheckCommon(CloudParamEntity p) { }

        public void CheckLockzmDate(DbBase db, string depotId, DateTime date) =>
            db.Write("BLFormCheckCommon.CheckLockzmDate", null, DbFactory.Bind(new { depotId, date }));

        public FormCheckCommon GetMoveset(DbBase db, string billId) => Check(db, "GetMoveset", billId);
        public FormCheckCommon GetQuota(DbBase db, string billId) => Check(db, "GetQuota", billId);

        FormCheckCommon Check(DbBase db, string name, string billId)
        {
            db.Write("BLFormCheckCommon." + name, null, DbFactory.Bind(new { billId }));
            return new FormCheckCommon { tag = 0 };
        }
    }
}

namespace Cloud.DataService.BusinessLogic
{
    public class DSMove
    {
        public DSMove(CloudParamEntity p) { }

        void Log(DbBase db, string name, string billId, DateTime date, string comment) =>
            db.Write("DSMove." + name, null, DbFactory.Bind(new { billId, date, comment }));

        public void ChkSure(DbBase db, string billId, DateTime date, string comment) => Log(db, "ChkSure", billId, date, comment);
        public void Sure(DbBase db, string billId, DateTime date, string comment) => Log(db, "Sure", billId, date, comment);
        public void GetSure(DbBase db, string billId, DateTime date, string comment) => Log(db, "GetSure", billId, date, comment);
    }

    public class DSQuota
    {
        public DSQuota(CloudParamEntity p) { }

        void Log(DbBase db, string name, string billId, DateTime date, string comment) =>
            db.Write("DSQuota." + name, null, DbFactory.Bind(new { billId, date, comment }));

        public void ChkSure(DbBase db, string billId, DateTime date, string comment) => Log(db, "ChkSure", billId, date, comment);
        public void Sure(DbBase db, string billId, DateTime date, string comment) => Log(db, "Sure", billId, date, comment);
    }
}
