/*
 * Base for versioned schema steps. A subclass passes its target version to the constructor and
 * supplies PerformUpgrade. Upgrade runs that work and replaces the DBVersion setting with the new
 * version inside one transaction, then calls FinishUpgrade once the transaction has committed.
 */
using System;
using System.Data.Odbc;

namespace ServerInstallation.Database.Upgrades
{
    public abstract class Upgrader
    {
        int _version;

        public abstract void PerformUpgrade(OdbcConnection conn, OdbcTransaction trans);

        public Upgrader(int version)
        {
            _version = version;
        }

        /// <summary>
        /// Runs after the commit and outside any transaction, so an exception here propagates
        /// without undoing the committed step.
        /// </summary>
        public virtual void FinishUpgrade(OdbcConnection conn)
        {

        }

        public void Upgrade(OdbcConnection conn)
        {
            var trans = conn.BeginTransaction();
            try
            {
                PerformUpgrade(conn, trans);
                // remove old dbversion
                OdbcCommand cmd = new OdbcCommand("DELETE FROM Setting WHERE Name LIKE ?", conn, trans);
                cmd.Parameters.AddWithValue("?", "DBVersion");
                cmd.ExecuteNonQuery();
                // insert new dbversion
                cmd = new OdbcCommand("INSERT INTO Setting (Name, Value) VALUES (?, ?)", conn, trans);
                cmd.Parameters.AddWithValue("?", "DBVersion");
                cmd.Parameters.AddWithValue("?", _version.ToString());
                cmd.ExecuteNonQuery();

                trans.Commit();
                // Clearing trans keeps the catch block from calling Rollback on a transaction that
                // has already committed.
                trans = null;
                FinishUpgrade(conn);
            }
            catch(Exception e)
            {
                if (trans != null)
                    trans.Rollback();
                throw e;
            }
        }

        public int Version { get { return _version; } }
    }
}
