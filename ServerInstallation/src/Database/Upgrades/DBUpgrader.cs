/*
 * Reads the database's Product and DBVersion settings over ODBC and stops if the database belongs
 * to another product. It then finds every concrete Upgrader subclass in the executing assembly by
 * reflection and keeps those whose Version is above the current database version. It applies them
 * in ascending version order on one open connection, and each Upgrader writes its own version
 * back. Progress and errors are reported through the Log event, and any exception ends the run
 * with a false return.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;

namespace ServerInstallation.Database.Upgrades
{
    public class DBUpgrader
    {
        /// <summary>
        /// Carries the message text and a flag that is true only for the error message written by
        /// the catch block.
        /// </summary>
        public event Action<string, bool> Log;

		/// <summary>
		/// RunUpgrade compares this value with the stored Product setting, and UpgradeTo250125
		/// writes it into that setting.
		/// </summary>
		public const string PRODUCT = "oblazoSynergyFRS";

		public DBUpgrader()
        {
        }

        /// <summary>
        /// If no DBVersion row exists, this returns 100. Otherwise it parses Value as an int, so a
        /// non-numeric value throws FormatException, which RunUpgrade catches and logs.
        /// </summary>
        private int GetDBVersion(OdbcConnection conn)
        {
            OdbcCommand cmd = new OdbcCommand(
                "SELECT Value FROM Setting WHERE Name LIKE ?",
                conn);
            cmd.Parameters.AddWithValue("?", "DBVersion");
            using (OdbcDataReader reader = cmd.ExecuteReader())
            {
                if (!reader.Read())
                {
                    // version 1.0.0.0
                    return 100;
                }
                return int.Parse(reader.GetString(0));
            }

        }

		/// <summary>
		/// A missing row or a NULL value gives null, so a database that has no Product setting
		/// passes the product check.
		/// </summary>
		private static string GetProduct(OdbcConnection conn)
		{
			OdbcCommand cmd = new OdbcCommand("SELECT Value FROM [Setting] WHERE NAME LIKE ?", conn);
			cmd.Parameters.AddWithValue("?", "Product");
			object val = cmd.ExecuteScalar();
			if (val == null || val == DBNull.Value)
				return null;
			return val.ToString();
		}

		public bool RunUpgrade(string conn_str)
        {
            try
            {
                using (OdbcConnection conn = new OdbcConnection(conn_str))
                {
                    conn.Open();

					// check which product this is being upgraded

					var product = GetProduct(conn);
					// A blank or matching product lets the upgrade continue. A different product
					// throws here, and the catch below logs the message and returns false.
					if (!string.IsNullOrWhiteSpace(product) && product != PRODUCT)
						throw new Exception($"You are trying to upgrade a database for {product}, but you are using the installer for {PRODUCT}");

					int dbversion = this.GetDBVersion(conn);
                    // Any version below 101, including the 100 returned for a missing row, is
                    // treated as 135. For example, 100 becomes 135, and only upgraders above 135
                    // are picked.
                    if ( dbversion < 101)
                    {
                        dbversion = 135;
                    }
                    // A stored value of 2501113 or more is reset to 250113 and written back, so
                    // the steps after 250113 (250125, 250126, ...) then run.
                    if (dbversion >= 2501113)
                    {
                        dbversion = 250113;
                        OdbcCommand cmd = new OdbcCommand("UPDATE [Setting] SET Value = ? WHERE Name = ?", conn);
                        cmd.Parameters.AddWithValue("?", dbversion.ToString());
                        cmd.Parameters.AddWithValue("?", "DBVersion");
                        cmd.ExecuteNonQuery();
                    }
                    Log("Current database is version " + dbversion.ToString(), false);

                    // Abstract types and non-Upgrader types are skipped. Each subclass needs a
                    // public parameterless constructor, or CreateInstance throws and the whole run
                    // fails.
                    Type[] types = Assembly.GetExecutingAssembly().GetTypes();
                    SortedList<int, Upgrader> order = new SortedList<int, Upgrader>();
                    foreach( Type t in types)
                    {
                        if (t.IsAbstract ||
                            !t.IsSubclassOf(typeof(Upgrader)))
                            continue;
                        Upgrader upgrader = Activator.CreateInstance(t) as Upgrader;
                        if (upgrader != null)
                        {
                            int version = upgrader.Version;
                            if (version > dbversion)
                            {
                                // If two upgraders declare the same version, SortedList.Add throws
                                // ArgumentException before any upgrade has run.
                                order.Add(version, upgrader);
                            }
                        }
                    }
                    if (order.Count == 0)
                    {
                        Log("Nothing to do!", false);
                        return true;
                    }
                    // Keys come out in ascending order. From 250113, this runs 250125, 250126,
                    // 400119, 420011, 420012 and then 430009. Each step commits on its own, so a
                    // failure leaves the earlier steps applied and the later ones not run.
                    foreach(var ug in order)
                    {
                        Upgrader upgrader = ug.Value;
                        Log("Performing upgrade to " + upgrader.Version, false);
                        upgrader.Upgrade(conn);
                    }
				}
                return true;
            }
            catch (Exception e)
            {
                Log("Unable to upgrade! Error :- " + e.Message + "\n" + e.StackTrace, true);
                return false;
            }
        }

        public bool RunUpgrade(string server, string db, string user, string password)
        {
            // With an empty user the connection string has no credentials and Windows
            // authentication is used. The builder quotes a value that holds ';' or '='.
            var conn_str = new OdbcConnectionStringBuilder("DRIVER={SQL Server}") { ["Server"] = server, ["Database"] = db };
            if ( user != "" )
            {
                conn_str["User Id"] = user;
                conn_str["Password"] = password;
            }
            return RunUpgrade(conn_str.ConnectionString);
        }
    }
}
