/*
 * Base class for storage connections that holds the server, credentials, a name and a storage
 * type, and leaves saving and loading to subclasses. It also supplies string helpers for directory
 * data. One maps a "$Cims"-prefixed display name to a table name by its sixth character. Another
 * takes the value after '=' in a distinguished-name component and expands its backslash escapes.
 */
using System;
using System.Text;
using System.Data;    
using System.DirectoryServices;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.Util.StorageCenter
{
	public abstract class Connection : IConnection
	{

        #region public members

		public string UserName
		{
			set { this.m_username = value; }
			get { return this.m_username; }
		}
		public string Password
		{
			set { this.m_password = value; }
			get { return this.m_password; }
		}
		public string Server
		{
			set { this.m_server = value; }
			get { return this.m_server; }
		}
        public string Name
        {
            set { this.m_Name = value; }
            get { return this.m_Name; }
        }
		public StorageTypes StorageType
		{
			set { this.m_StorageType = value; }
			get { return this.m_StorageType; }
		}
        #endregion

        public abstract void SaveEntry();
        public abstract void SaveEntry(DataSet ds);
        public abstract void Load();

		public virtual void test()
		{
		}

		/// <summary>
		/// Only the first six characters decide the table, and the name must be longer than six;
		/// for example "$CimsZone1" gives "Zones", while "$CimsZ" alone or an unknown prefix gives
		/// an empty string.
		/// </summary>
		public string getTypeFromDisplayName(string strDisplayName)
		{
			if (strDisplayName.Length <= 6)
				return string.Empty;

			switch (strDisplayName.Substring(0, 6))
			{
                case "$CimsZ":
                    return "Zones";
				case "$CimsU":
					return "Users";
				case "$CimsG":
					return "Groups";
				case "$CimsC":
					return "Computers";
			}
			return string.Empty;
		}

		/// <summary>
		/// Takes everything after the first '=' and unescapes it; for example "CN=a\2Cb" yields
		/// "a,b". With no '=', or with '=' as the first character, the result is empty.
		/// </summary>
		public static string GetValueFromDNComponent(string dnComponent)
		{
			if (dnComponent == null || dnComponent.Length <= 0)
				return string.Empty;

            string dnValue = string.Empty;
            int loc = dnComponent.IndexOf('=');
            if (loc > 0)
                dnValue = dnComponent.Substring(loc + 1);
            return DecodeFromDN(dnValue);
		}

        public static string DecodeFromDN(string dn)
        {
            string decoded = Decode(dn);
            return decoded;
        }

        public static string Decode(string dn)
        {
            StringBuilder sb = new StringBuilder();
            if (dn != null)
            {
                // A backslash followed by two hex digits becomes that character code and advances
                // three places; for example "\2C" gives ','.
                for (int i = 0; i < dn.Length; )
                {
                    if (dn[i] == '\\')
                    {
                        try
                        {
                            int unicode = Int32.Parse(dn.Substring(i + 1, 2),
                                            System.Globalization.NumberStyles.AllowHexSpecifier);
                            sb.Append((char)unicode);
                            i += 3;
                        }
                        catch (Exception ex)
                        {
                            Zalmevik.SolraFen.Util.Threading.WorkerThread.RethrowTerminationException(ex);
                            // When the two characters after a backslash are not hex or run past
                            // the end, the backslash is dropped and the next character is kept as
                            // is. So "\," becomes ",", "\2" at the end becomes "2", and a trailing
                            // lone backslash is dropped.
                            if ((i + 1) < dn.Length)
                            {
                                sb.Append(dn[i + 1]);
                            }
                            i += 2;
                        }
                    }
                    else
                    {
                        sb.Append(dn[i]);
                        i++;
                    }
                }
            }
            return sb.ToString();
        }

		protected Connection()
		{}
		
		protected string m_username;
		protected string m_password;
		protected string m_server;
		protected string m_Name;
		protected StorageTypes m_StorageType;

	}
}
