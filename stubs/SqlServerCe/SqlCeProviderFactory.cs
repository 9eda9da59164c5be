// Stand-in for outside code that no registry serves: Microsoft SQL Server Compact
// (System.Data.SqlServerCe.SqlCeProviderFactory). Written from its callers in src/, which only test
// `db.DbProviderFactory is SqlCeProviderFactory`; nothing here creates a SQL CE database, so the CE
// branches are never taken.
using System.Data.Common;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeProviderFactory : DbProviderFactory
    {
        public static readonly SqlCeProviderFactory Instance = new SqlCeProviderFactory();

        private SqlCeProviderFactory()
        {
        }
    }
}
