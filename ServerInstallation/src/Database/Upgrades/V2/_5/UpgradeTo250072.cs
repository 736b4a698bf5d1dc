/*
 * Step for version 250072: creates FileServerStatistic, a table with no key that holds name, value
 * and integer statistic-type columns.
 */
using System.Data.Odbc;

namespace ServerInstallation.Database.Upgrades.V2._5
{
    internal class UpgradeTo250072 : Upgrader
    {
        public UpgradeTo250072() : base(250072) { }

        public override void PerformUpgrade(OdbcConnection conn, OdbcTransaction trans)
        {
            Executor.Execute((@"
CREATE TABLE [dbo].[FileServerStatistic](
	[Name] [nvarchar](255) NOT NULL,
	[Value] [nvarchar](max) NOT NULL,
	[StatisticType] [int] NOT NULL
) ON [PRIMARY]
GO
"), conn, trans);
        }
    }
}
