/*
 * Step for version 420012: changes FileChangeDiskStore.Location to a nullable NVARCHAR(max),
 * inside the transaction that Upgrader.Upgrade opens.
 */
using System.Data.Odbc;

namespace ServerInstallation.Database.Upgrades
{
    class UpgradeTo420012 : Upgrader
    {
        public UpgradeTo420012() : base(420012) { }

        public override void PerformUpgrade(OdbcConnection conn, OdbcTransaction trans)
        {
            Executor.Execute((@"
ALTER TABLE FileChangeDiskStore ALTER COLUMN Location NVARCHAR(max) NULL;
GO
"), conn, trans);
        }
    }
}
