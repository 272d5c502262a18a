// Stand-in for the platform's entities (Cloud.Public.Entity): the response of an endpoint, a page of a
// paged query, and the SQL builder that the contract prints run their batches through.
using System.Text;

namespace Cloud.Public.Entity
{
    public class CloudDataEntity
    {
        public bool Success { get; set; } = true;
        public string Data { get; set; }
        public string MessageInfo { get; set; }
        public int RecordCount { get; set; }
    }

    public class DbPageTable
    {
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
        public string Sql { get; set; }
        /// <summary>The ORDER BY expression of the page, such as "cr_date desc".</summary>
        public string PrimaryKey { get; set; }
        public DbArray Data { get; set; }
        public int RecordCount { get; set; }
    }

    /// <summary>One SQL batch, run as a whole on the connection it was made for.</summary>
    public class SqlBuilderEntity
    {
        readonly DbBase db;
        readonly StringBuilder sql = new StringBuilder();

        public SqlBuilderEntity(DbBase db) { this.db = db; }

        /// <summary>Fills #dpt(id) with the depots the user has chosen, for the batch to join on.</summary>
        public void AddPowerDepot(CloudParamEntity p)
        {
            sql.AppendLine("if object_id('tempdb..#dpt')<>0 drop table #dpt;");
            sql.AppendLine("create table #dpt(id varchar(50) primary key);");
            sql.AppendLine(string.Format("insert into #dpt(id) select power.id from {0}.dbo.power_dpt{1} as power where power.access=1 and power.selection=1;",
                ConfigHelper.GetValue("DbPower"), p.UserId));
        }

        public void AppendLine(string text = "") => sql.AppendLine(text);
        public DbArray Query(object args) => db.Query(sql.ToString(), args);
        public int Execute(object args) => db.Execute(sql.ToString(), args);
    }
}
