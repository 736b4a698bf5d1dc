/*
 * Step for version 400119: adds a non-null integer MinSizeBeforeWarning column to FileStore, and
 * existing rows get the default 10.
 */
using System.Data.Odbc;

namespace ServerInstallation.Database.Upgrades
{
    class UpgradeTo400119 : Upgrader
    {
        public UpgradeTo400119() : base(400119) { }

        public override void PerformUpgrade(OdbcConnection conn, OdbcTransaction trans)
        {
            Executor.Execute((@"
	ALTER TABLE [dbo].[FileStore]
ADD [MinSizeBeforeWarning] [int] NOT NULL DEFAULT (10)
GO
"), conn, trans);
        }
    }
}
