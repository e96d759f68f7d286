using System;
using System.Net;
using System.Text.RegularExpressions;

namespace Zalmevik.SolraFen.Util.Unix
{
	/// <summary>
	/// Represents a computer record in /etc/hosts.
	/// </summary>
	[Serializable]
	public class Computer : IComparable, ICloneable
	{
		/// <summary>
		/// Gets or sets the computer's host name.
		/// </summary>
		public string HostName
		{
			get{ return m_hostName; }
			set{ m_hostName = value; }
		}

		/// <summary>
		/// Gets or sets the computer's IP address.
		/// </summary>
		public IPAddress IPAddress
		{
			get{ return m_ipAddress; }
			set{ m_ipAddress = value; }
		}

		/// <summary>
		/// Gets if this computer represents the system loop back.
		/// </summary>
		public bool IsLoopBack
		{
			get
			{
				bool	ret = false;
				if (m_ipAddress != null)
				{
					byte[] bytes = m_ipAddress.GetAddressBytes();
					if (bytes[0] == 127)
					{
						ret = true;
					}
				}
				return ret;
			}
		}

		# region Construction

		private Computer()
		{
			// the type IPAddress doesn't provide a default constructor
		}

		/// <summary>
		/// Creates a Computer object with the 
		/// specified hosts entry.
		/// </summary>
		/// <param name="entry">The hosts entry string.</param>
		public Computer(string entry)
		{
			ParseEntryString(entry);
		}

		#endregion

		/// <summary>
		/// Returns the computer's host name.
		/// </summary>
		/// <returns>The host name.</returns>
		public override string ToString()
		{
			return HostName;
		}


		#region Private: Backend Implementation

		private void ParseEntryString(string entry)
		{
			// Splits on runs of whitespace and uses only the first two tokens, so aliases after
			// the host name are dropped. Leading whitespace yields an empty first token, which
			// IPAddress.Parse rejects.
			string[] tokens = Regex.Split(entry, @"\s+");
			if (tokens.Length < 2)
			{
				throw new ApplicationException(String.Format("Incorrect hosts entry: {0}", entry));
			}
			// IPAddress.Parse throws FormatException for a malformed address.
			m_ipAddress = IPAddress.Parse(tokens[0]);
			m_hostName = tokens[1];
		}
		#endregion 

		#region IComparable Member

		public int CompareTo(object obj)
		{
			// Orders by host name using culture-sensitive comparison. obj must not be null.
			return ToString().CompareTo(obj.ToString());
		}

		#endregion

		#region ICloneable Member

		public object Clone()
		{
			// The copy shares the same IPAddress instance as the original.
			return new Computer{
				m_hostName = this.m_hostName,
				m_ipAddress = this.m_ipAddress
			};
		}

		#endregion

		#region Private: Variables

		protected string m_hostName;
		protected IPAddress m_ipAddress;

		#endregion
	}
}
