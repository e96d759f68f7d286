using System;

namespace Zalmevik.SolraFen.Util.Unix
{
	/// <summary>
	/// A user in /etc/passwd of Unix/Linux.
	/// </summary>
	[Serializable]
	public class User : IComparable, ICloneable
	{
		private const char ENTRY_ITEM_SEPARATOR = ':';
		private const char GECOS_SEPARATOR = ',';

		/// <summary>
		/// Gets or sets the user's login name.
		/// </summary>
		public string Username
		{
			get{ return m_username; }
			set{ m_username = value; }
		}

		/// <summary>
		/// Gets or sets the user's password.
		/// </summary>
		public string Password
		{
			get{ return m_password; }
			set{ m_password = value; }
		}

		/// <summary>
		/// Gets or sets the user's unique numerical identifier.
		/// </summary>
		public long UID
		{
			get{ return m_uid; }
			set{ m_uid = value; }
		}

		/// <summary>
		/// Gets or sets the user's primary group's unique numerical identifier.
		/// </summary>
		public long GID
		{
			get{ return m_gid; }
			set{ m_gid = value; }
		}

		/// <summary>
		/// Gets or sets the user's home folder.
		/// </summary>
		public string HomeDirectory
		{
			get{ return m_homeDir; }
			set{ m_homeDir = value; }
		}

		/// <summary>
		/// Gets or sets the user's shell(or CLI).
		/// </summary>
		public string Shell
		{
			get{ return m_shell; }
			set{ m_shell = value; }
		}

		/// <summary>
		/// Gets the first part of the gecos, which typically contains the
		/// user's full name.
		/// </summary>
		public string Gecos
		{
			// Only the first GECOS part is exposed. Office and phones are kept for GetEntryString
			// and Clone.
			get{ return m_displayName; }
		}

		/// <summary>
		/// Gets the raw string of this object.
		/// </summary>
		public string GetRawString()
		{
			return this.GetEntryString();
		}
		
		# region Construction

		/// <summary>
		/// Creates a User object.
		/// </summary>
		private User()
		{
		}

		/// <summary>
		/// Creates an instance of User with the information 
		/// read from raw text.
		/// </summary>
		/// <param name="entry">The text entry for a user.</param>
		public static User CreateInstanceFromString(string entry)
		{
			Trace.Information("Parsing passwd entry: <{0}>", entry);
			// Trimming first means an indented '#' line is still treated as a comment.
			entry = entry.Trim();
			// An empty line is not rejected here; it yields a User whose name is empty.
			if (entry.StartsWith("#"))	return null;

			User user = new User();
			int beginIndex = 0;
			// Walks at most seven ':'-separated fields. With fewer fields, the loop stops at the
			// last one and the rest keep their defaults (null strings, zero IDs). Text after a
			// seventh ':' is ignored. Example: "root:x:0:0:root:/root:/bin/bash" gives UID 0, home
			// "/root" and shell "/bin/bash".
			for(int i=0; i<7; i++)
			{
				int index = entry.IndexOf(ENTRY_ITEM_SEPARATOR, beginIndex);
				// A negative index means there is no further ':', so the rest of the entry becomes
				// the last field.
				string currentEntry = index >= beginIndex? 
					entry.Substring(beginIndex, index - beginIndex):
					entry.Substring(beginIndex);
				switch(i)
				{
					case 0:
						user.m_username = currentEntry;
						break;
					case 1:
						user.m_password = currentEntry;
						break;
					case 2:
						user.m_uid = GetNumber(currentEntry);
						break;
					case 3:
						user.m_gid = GetNumber(currentEntry);
						break;
					case 4:
						// At most four parts are kept, and extra commas stay in the fourth. So
						// "Ann,R1,555,556,x" gives phone2 "556,x". Split always returns at least
						// one element.
						string[] tokens = currentEntry.Split(new char[]{GECOS_SEPARATOR}, 4);
						user.m_displayName = tokens.Length > 0? tokens[0]:null;
						user.m_office = tokens.Length > 1? tokens[1]:null;
						user.m_phone1 = tokens.Length > 2? tokens[2]:null;
						user.m_phone2 = tokens.Length > 3? tokens[3]:null;
						break;
					case 5:
						user.m_homeDir = currentEntry;
						break;
					case 6:
						user.m_shell = currentEntry;
						break;
				}
				if (index < beginIndex) break;
				beginIndex = index + 1;
			}

			return user;
		}

		#endregion

		/// <summary>
		/// Returns the user's login name.
		/// </summary>
		/// <returns>The login name.</returns>
		public override string ToString()
		{
			return Username;
		}

		private static long GetNumber(string val)
		{
			// Returns -1 after a warning for null, non-numeric or overflowing input, such as an
			// empty UID field. It never throws for these.
			long ret = -1;
			try
			{
				ret = Int64.Parse(val);
			}
			catch (ArgumentNullException e)
			{
				Trace.Warning("Null numeric value", e);
			}
			catch (System.FormatException e)
			{
				Trace.Warning("Invalid numeric value: " + val, e);
			}
			catch (OverflowException e)
			{
				Trace.Warning("Overflow numeric value: " + val, e);
			}
			return ret;
		}

		#region Private: Backend Implementation

		private string GetEntryString()
		{
			string[] tokens = new string[7];
			tokens[0] = m_username;
			tokens[1] = m_password;
			// A UID or GID that failed to parse is written back as -1.
			tokens[2] = m_uid.ToString();
			tokens[3] = m_gid.ToString();
			// String.Join writes null parts as empty, so a name of "Ann" alone gives "Ann,,,".
			tokens[4] = String.Join(
				GECOS_SEPARATOR.ToString(), 
				new string[]{m_displayName, m_office, m_phone1 ,m_phone2});
			tokens[5] = m_homeDir;
			tokens[6] = m_shell;
			return String.Join(ENTRY_ITEM_SEPARATOR.ToString(), tokens);
		}
		#endregion 

		#region IComparable Member

		public int CompareTo(object obj)
		{
			// Orders by login name using culture-sensitive comparison. obj must not be null.
			return ToString().CompareTo(obj.ToString());
		}

		#endregion

		#region Private: Variables

		private string m_username;
		private string m_password;
		private long m_uid;
		private long m_gid;
		private string m_displayName;
		private string m_office;
		private string m_phone1;
		private string m_phone2;
		private string m_homeDir;
		private string m_shell;

		#endregion

		#region ICloneable Member

		public object Clone()
		{
			return new User{
				m_displayName = this.m_displayName,
				m_office = this.m_office,
				m_phone1 = this.m_phone1,
				m_phone2 = this.m_phone2,
				m_gid = this.m_gid,
				m_homeDir = this.m_homeDir,
				m_password = this.m_password,
				m_shell = this.m_shell,
				m_uid = this.m_uid,
				m_username = this.m_username
			};
		}

		#endregion
	}
}
