/*
 * Step for version 430009: changes the default for FileDiskStore.StoreVersion from 1 to 2 by
 * dropping the named constraint that UpgradeTo420011 added and recreating it. Existing rows keep
 * the values they already hold.
 */
using System.Data.Odbc;

namespace ServerInstallation.Database.Upgrades
{
    class UpgradeTo430009: Upgrader
    {
        public UpgradeTo430009() : base(430009) { }

        public override void PerformUpgrade(OdbcConnection conn, OdbcTransaction trans)
        {
            Executor.Execute((@"
alter table [dbo].[FileDiskStore] DROP DF_DiskStore_Version
GO
ALTER TABLE [dbo].[FileDiskStore] ADD CONSTRAINT [DF_DiskStore_Version]  DEFAULT ((2)) FOR [StoreVersion]
GO
"), conn, trans);
        }
    }
}
