/*
 * Step for version 250126: sets the LastSyncTime setting to one day before the current UTC time,
 * stored as a Windows file time in decimal text. If that row does not exist, nothing changes.
 */
using System;
using System.Data.Odbc;

namespace ServerInstallation.Database.Upgrades.V2._5
{
    internal class UpgradeTo250126 : Upgrader
    {
        public UpgradeTo250126() : base(250126) { }

        public override void PerformUpgrade(OdbcConnection conn, OdbcTransaction trans)
        {
			string sql = @"
UPDATE [Setting] SET Value = '{0}' WHERE Name = 'LastSyncTime' 
GO
";
			DateTime lastSync = DateTime.UtcNow;
			lastSync = lastSync.AddDays(-1);
			Executor.Execute(string.Format(sql, lastSync.ToFileTime().ToString()), conn, trans);
		}
    }
}
