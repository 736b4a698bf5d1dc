/*
 * Step for version 420011: adds a non-null StoreVersion int column to FileDiskStore, with a named
 * default DF_DiskStore_Version of 1 that UpgradeTo430009 later replaces.
 */
using System.Data.Odbc;

namespace ServerInstallation.Database.Upgrades
{
    class UpgradeTo420011 : Upgrader
    {
        public UpgradeTo420011() : base(420011) { }

        public override void PerformUpgrade(OdbcConnection conn, OdbcTransaction trans)
        {
            Executor.Execute((@"
alter table FileDiskStore add [StoreVersion] int constraint DF_DiskStore_Version default (1) not null;
GO
"), conn, trans);
        }
    }
}
