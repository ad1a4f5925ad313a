/*
 * Holds the available database gates and looks them up by name or by runtime class name,
 * optionally narrowed to one version. A string indexer wraps the name lookup, and its setter
 * replaces a gate in place or appends a new one. LoginRequestEventArgs carries a user ID and
 * password for a login request.
 */
using System;
using System.Collections.ObjectModel;

namespace Korzh.EasyQuery.Db
{
    public class DbGateList : Collection<DbGate>
    {
        private DbGate dbGate;

        public DbGateList()
        {
        }

        public DbGate this[string dbGateName]
        {
            // Passing "" as the version means only a gate whose Version equals "" is returned, not
            // a gate of any version.
            get { return FindByName(dbGateName, ""); }
            set 
            { 
                // With a null version, the first gate with this name matches whatever its version.
                // If none matches, IndexOf gets null, returns -1, and the value is appended.
                dbGate = FindByName(dbGateName, null);
                int index = IndexOf(dbGate);
                if (index >= 0)
                    this[index] = value;
                else
                    Add(value);
                dbGate = value;
            }
        }

        /// <summary>
        /// Matches on the gate's runtime type full name, not on GetName. A null version accepts any
        /// version, and the first match in list order wins.
        /// </summary>
        public DbGate Find(string className, string version)
        {
            foreach (DbGate dbGate in this)
            {
                Type gateType = dbGate.GetType();
                if (gateType.FullName == className)
                {
                    if (version == null || dbGate.Version == version)
                        return dbGate;
                }
            }
            return null;
        }

        public DbGate FindByName(string name, string version)
        {
            foreach (DbGate dbGate in this)
            {
                if (dbGate.GetName() == name)
                {
                    if (version == null || dbGate.Version == version)
                        return dbGate;
                }
            }
            return null;
        }

    }

    public class LoginRequestEventArgs : EventArgs
    {
        private string userID = "";
        private string password = "";

        /// <summary>
        /// Both arguments are stored as given, so a null argument replaces the empty-string
        /// defaults.
        /// </summary>
        public LoginRequestEventArgs(string userID, string password)
        {
            this.userID = userID;
            this.password = password;
        }

        #region Properties
        public string UserID
        {
            get { return userID; }
            set { userID = value; }
        }

        public string Password
        {
            get { return password; }
            set { password = value; }
        }
        #endregion
    }
}
