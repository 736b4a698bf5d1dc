/*
 * Step for version 250125: inserts a Product setting holding DBUpgrader.PRODUCT, which DBUpgrader
 * later checks in order to refuse another product's database.
 */
using System;
using System.Data.Odbc;

namespace ServerInstallation.Database.Upgrades.V2._5
{
    internal class UpgradeTo250125 : Upgrader
    {
        public UpgradeTo250125() : base(250125) { }

        public override void PerformUpgrade(OdbcConnection conn, OdbcTransaction trans)
        {
			Executor.Execute((@"
INSERT INTO [Setting] (Name, Value) VALUES ('Product', '{0}');
GO
").Replace("{0}", DBUpgrader.PRODUCT), conn, trans);
		}
    }
}
