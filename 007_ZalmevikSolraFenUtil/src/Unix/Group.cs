using System;
using System.Collections;
using System.Text;

namespace Zalmevik.SolraFen.Util.Unix
{
	/// <summary>
	/// A group in /etc/group of Unix/Linux.
	/// </summary>
	[Serializable]
	public class Group : IComparable, ICloneable
	{
		const char ENTRIES_SEPARATOR = ':';
		const char ENTRY_ITEMS_SEPARATOR = ',';
		
		/// <summary>
		/// 名字
		/// </summary>
		public string GroupName
		{
			get{ return m_groupName; }
			set{ m_groupName = value; }
		}

		/// <summary>
		/// 组ID
		/// </summary>
		public long GID
		{
			get{ return m_gid; }
			set{ m_gid = value; }
		}

		
		/// <summary>
		/// 成员用户
		/// </summary>
		public ArrayList MemberUsers
		{
			// Returns the live list, so callers' additions and removals show up in GetRawString.
			get{ return m_memberUserName; }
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
		/// Creates a Group object.
		/// </summary>
		private Group()
		{
		}

		/// <summary>
		/// Creates a Group object with the 
		/// specified string.
		/// </summary>
		/// <param name="entry">The group entry string.</param>
		public Group(string entry)
		{
			// The list must exist before parsing, because ParseEntryString appends members to it.
			m_memberUserName = new ArrayList();
			ParseEntryString(entry);
		}

		#endregion

		/// <summary>
		/// Returns the group's name.
		/// </summary>
		/// <returns>The group name.</returns>
		public override string ToString()
		{
			return GroupName;
		}

		#region Private: Backend Implementation

		private void ParseEntryString(string entry)
		{
			string[] tokens = entry.Split(ENTRIES_SEPARATOR);
			// Exactly four ':'-separated fields are required, e.g. "wheel:x:10:root,adm". An extra
			// trailing colon gives five fields and throws.
			if (tokens.Length != 4)
			{
				throw new ApplicationException(
					String.Format("Incorrect group entry: {0}", entry));
			}
			m_groupName = tokens[0];
			m_password = tokens[1];
			// Unlike User, a non-numeric or overflowing GID throws here instead of defaulting.
			m_gid = Int64.Parse(tokens[2]);
			// An empty member field leaves the list empty rather than adding one empty name.
			if (tokens[3].Length > 0)
			{
				m_memberUserName.AddRange(tokens[3].Split(ENTRY_ITEMS_SEPARATOR));
			}
		}

		private string GetEntryString()
		{
			string[] tokens = new string[4];
			tokens[0] = m_groupName;
			tokens[1] = m_password;
			tokens[2] = m_gid.ToString();

			StringBuilder memberUsers = new StringBuilder();
			foreach (string memberUser in this.m_memberUserName)
			{
				if (memberUsers.Length > 0)
				{
					memberUsers.Append(ENTRY_ITEMS_SEPARATOR);
				}
				memberUsers.Append(memberUser);
			}
			tokens[3] = memberUsers.ToString();

			return String.Join(ENTRIES_SEPARATOR.ToString(), tokens);
		}
		#endregion 

		#region IComparable Member

		/// <summary>
		/// Compares two Group objects 
		/// </summary>
		/// <param name="obj">An object to compare with this instance. </param>
		/// <returns>A 32-bit signed integer that indicates the relative order of the.</returns>
		public int CompareTo(object obj)
		{
			return ToString().CompareTo(obj.ToString());
		}

		#endregion

		#region Variables

		private string m_groupName;
		private string m_password;
		private long m_gid = 0;
		private ArrayList m_memberUserName;

		#endregion

		#region ICloneable Member

		public object Clone()
		{
			// Built through the private constructor, which leaves the list null. The list copy is
			// shallow: the two groups hold separate lists of the same name strings.
			return new Group {
				m_gid = this.m_gid,
				m_groupName = this.m_groupName,
				m_password = this.m_password,
				m_memberUserName = this.m_memberUserName == null ? null : (ArrayList)this.m_memberUserName.Clone()
			};
		}

		#endregion
	}
}
