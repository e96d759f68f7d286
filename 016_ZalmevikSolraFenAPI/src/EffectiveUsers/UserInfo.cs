/*
 * Turns directory search results into Unix user and local group profiles, then merges profiles
 * found at several tree nodes into one effective view per user. The UserProfile and
 * LocalGroupProfile factories read one of three attribute layouts: separate RFC 2307 attributes,
 * entries packed into the multi-valued "keywords" attribute and read through CimsData, or Services
 * for Unix attributes. The Effective* classes copy those values, then fill only still-missing
 * fields from parent profiles, recording for each user field the zone or managed computer that
 * supplied it. AdUserEffectiveProfiles holds a user's primary and secondary profiles, and its
 * RemoveIncompleteProfiles judges the fields present at call time, so running it before
 * inheritance would drop profiles a parent could still complete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;
using Zalmevik.SolraFen.API.DALRIVIK50;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API.EffectiveUsers
{
	/// <summary>
	/// Fields are set only by the static factories or by derived classes; any value missing from
	/// the directory stays null, and IsComplete decides whether the result is usable.
	/// </summary>
	internal class UserProfile
	{
		/// <summary>
		/// Everything CreateStandard reads lives inside the keywords attribute, so nothing else
		/// needs to be requested.
		/// </summary>
		internal static string[] StandardRequiredAttributes
		{
			get	{ return new[] { "keywords" }; }
		}

		/// <summary>
		/// Keywords is requested alongside the POSIX attributes because CreateRfc2307 reads
		/// parentLink and altGuid from it.
		/// </summary>
		internal static string[] Rfc2307RequiredAttributes
		{
			get { return new[] { "uid", "loginShell", "unixHomeDirectory", "gecos", "uidNumber", "gidNumber", "keywords" }; }
		}

		internal static string[] SfuRequiredAttributes
		{
			get
			{
				// A case-insensitive set merges the SFU names with UserInfo.RequiredAttributes, so
				// a name listed in both, in any casing, is requested once; each get builds a new
				// array.
				var attrs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
				{
					"uid", "loginShell", "unixHomeDirectory", "uidNumber", "gidNumber", "gecos",
					"msSFU30Name", "msSFU30LoginShell", "msSFU30HomeDirectory", "msSFU30UidNumber", "msSFU30GidNumber", "msSFU30Gecos",
					"objectSid"
				};

				foreach (var cgAttr in UserInfo.RequiredAttributes)
				{
					attrs.Add(cgAttr);
				}

				return attrs.ToArray();
			}
		}

		/// <summary>
		/// Each POSIX field takes the first value of its attribute and stays null when the
		/// attribute is absent or empty.
		/// </summary>
		internal static UserProfile CreateRfc2307(SearchResult result)
		{
			UserProfile profile = new UserProfile();
			ResultPropertyValueCollection values;

			values = result.GetProperties("uid");
			profile.Name = (values != null && values.Count > 0) ? values[0] as String : null;
			values = result.GetProperties("loginShell");
			profile.Shell = (values != null && values.Count > 0) ? values[0] as String : null;
			values = result.GetProperties("unixHomeDirectory");
			profile.HomeDirectory = (values != null && values.Count > 0) ? values[0] as String : null;
			values = result.GetProperties("gecos");
			profile.Gecos = (values != null && values.Count > 0) ? values[0] as String : null;
			profile.Uid = result.GetUIntFromProperty("uidNumber");
			profile.Gid = result.GetUIntFromProperty("gidNumber");

			// parentLink holds the owning user's SID in string form; a missing or empty entry
			// leaves UserSid null.
			CimsData keywords = new CimsData(result.GetProperties("keywords"));
			String parentLink = keywords["parentLink"].Value as String;
			profile.UserSid = String.IsNullOrEmpty(parentLink) ? null : new SecurityIdentifier(parentLink);
			// Only the presence of an altGuid entry matters: with it the profile is secondary,
			// without it primary.
			profile.IsPrimary = !keywords.Contains("altGuid");

			profile.Type = UserUnixProfileType.Zalmevik;

			return profile;
		}

		/// <summary>
		/// Produces the same shape as CreateRfc2307, but every field comes from keyword entries
		/// (login, shell, home, gecos, uid, gid) instead of separate attributes.
		/// </summary>
		internal static UserProfile CreateStandard(SearchResult result)
		{
			UserProfile profile = new UserProfile();

			CimsData keywords = new CimsData(result.GetProperties("keywords"));

			profile.Name = keywords["login"].Value as String;
			profile.Shell = keywords["shell"].Value as String;
			profile.HomeDirectory = keywords["home"].Value as String;
			profile.Gecos = keywords["gecos"].Value as String;
			profile.Uid  = Helpers.GetLongFromCimsData(keywords, "uid");
			profile.Gid  = Helpers.GetLongFromCimsData(keywords, "gid");
			String parentLink = keywords["parentLink"].Value as String;
			profile.UserSid = String.IsNullOrEmpty(parentLink) ? null : new SecurityIdentifier(parentLink);
			profile.IsPrimary = !keywords.Contains("altGuid");

			profile.Type = UserUnixProfileType.Zalmevik;

			return profile;
		}

		/// <summary>
		/// uidNumber takes precedence over msSFU30UidNumber; when neither exists, Name, Shell,
		/// HomeDirectory, Gecos, Uid and Gid all stay null, so IsComplete is false, yet the SID is
		/// still read.
		/// </summary>
		internal static UserProfile CreateSfu(SearchResult result)
		{
			UserProfile profile = new UserProfile();
			ResultPropertyValueCollection values;

			// If uidNumber attribute is there, then it is SFU's POSIX attribute
			if (result.GetProperties("uidNumber").Count <= 0)
			{
				// Otherwise SFU attributes are msSFU30*
				if (result.GetProperties("msSFU30UidNumber").Count > 0)
				{
					values = result.GetProperties("msSFU30Name");
					profile.Name = (values != null && values.Count > 0) ? values[0] as String : null;
					values = result.GetProperties("msSFU30LoginShell");
					profile.Shell = (values != null && values.Count > 0) ? values[0] as String : null;
					values = result.GetProperties("msSFU30HomeDirectory");
					profile.HomeDirectory = (values != null && values.Count > 0) ? values[0] as String : null;
					values = result.GetProperties("msSFU30Gecos");
					profile.Gecos = (values != null && values.Count > 0) ? values[0] as String : null;
					profile.Uid = result.GetUIntFromProperty("msSFU30UidNumber");
					profile.Gid = result.GetUIntFromProperty("msSFU30GidNumber");
				}
			}
			else
			{
				values = result.GetProperties("uid");
				profile.Name = (values != null && values.Count > 0) ? values[0] as String : null;
				values = result.GetProperties("loginShell");
				profile.Shell = (values != null && values.Count > 0) ? values[0] as String : null;
				values = result.GetProperties("unixHomeDirectory");
				profile.HomeDirectory = (values != null && values.Count > 0) ? values[0] as String : null;
				values = result.GetProperties("gecos");
				profile.Gecos = (values != null && values.Count > 0) ? values[0] as String : null;
				profile.Uid = result.GetUIntFromProperty("uidNumber");
				profile.Gid = result.GetUIntFromProperty("gidNumber");
			}

			// objectSid is read in binary form from offset 0; a value that is not a byte array
			// leaves UserSid null.
			values = result.GetProperties("objectSid");
			profile.UserSid = (values != null && values.Count > 0 && values[0] is byte[]) ? new SecurityIdentifier((byte[])values[0], 0) : null;
			// SFU data carries no altGuid marker, so each SFU profile is treated as primary.
			profile.IsPrimary = true;

			profile.Type = UserUnixProfileType.Sfu;

			return profile;
		}

		/// <summary>
		/// Same branching and field mapping as the SearchResult overload, applied to a bound
		/// DirectoryEntry instead of a search result.
		/// </summary>
		internal static UserProfile CreateSfu(DirectoryEntry entry)
		{
			UserProfile profile = new UserProfile();
			PropertyValueCollection values;

			// If uidNumber attribute is there, then it is SFU's POSIX attribute
			if (entry.GetProperties("uidNumber").Count <= 0)
			{
				// Otherwise SFU attributes are msSFU30*
				if (entry.GetProperties("msSFU30UidNumber").Count > 0)
				{
					values = entry.GetProperties("msSFU30Name");
					profile.Name = (values != null && values.Count > 0) ? values[0] as String : null;
					values = entry.GetProperties("msSFU30LoginShell");
					profile.Shell = (values != null && values.Count > 0) ? values[0] as String : null;
					values = entry.GetProperties("msSFU30HomeDirectory");
					profile.HomeDirectory = (values != null && values.Count > 0) ? values[0] as String : null;
					values = entry.GetProperties("msSFU30Gecos");
					profile.Gecos = (values != null && values.Count > 0) ? values[0] as String : null;
					profile.Uid = entry.GetUIntFromProperty("msSFU30UidNumber");
					profile.Gid = entry.GetUIntFromProperty("msSFU30GidNumber");
				}
			}
			else
			{
				values = entry.GetProperties("uid");
				profile.Name = (values != null && values.Count > 0) ? values[0] as String : null;
				values = entry.GetProperties("loginShell");
				profile.Shell = (values != null && values.Count > 0) ? values[0] as String : null;
				values = entry.GetProperties("unixHomeDirectory");
				profile.HomeDirectory = (values != null && values.Count > 0) ? values[0] as String : null;
				values = entry.GetProperties("gecos");
				profile.Gecos = (values != null && values.Count > 0) ? values[0] as String : null;
				profile.Uid = entry.GetUIntFromProperty("uidNumber");
				profile.Gid = entry.GetUIntFromProperty("gidNumber");
			}

			values = entry.GetProperties("objectSid");
			profile.UserSid = (values != null && values.Count > 0 && values[0] is byte[]) ? new SecurityIdentifier((byte[])values[0], 0) : null;
			profile.IsPrimary = true;

			profile.Type = UserUnixProfileType.Sfu;

			return profile;
		}

		/// <summary>
		/// Local user profiles request the same attribute names as the non-local layouts; only the
		/// fields read from them differ.
		/// </summary>
		internal static string[] StandardLocalUserRequiredAttributes
		{
			get { return new[] { "keywords" }; }
		}

		internal static string[] Rfc2307LocalUserRequiredAttributes
		{
			get { return new[] { "uid", "loginShell", "unixHomeDirectory", "gecos", "uidNumber", "gidNumber", "keywords" }; }
		}

		/// <summary>
		/// Enum.Parse accepts a member name or a numeric string; a missing keyword yields null,
		/// which IsComplete treats as incomplete, and an OverflowException is logged and also
		/// leaves null.
		/// </summary>
		private static UserProfileState? GetProfileStateFromCimsDataObject(CimsData data, string attr)
		{
			UserProfileState? state = null;
			object value = data[attr].Value;
			if (value != null)
			{
				string stateStr = value as string;
				try
				{
					state = (UserProfileState)Enum.Parse(typeof(UserProfileState), stateStr);
				}
				catch (OverflowException)
				{
					Trace.Warning(String.Format("Failed parsing string '{0}' to profile state", stateStr));
				}
			}
			return state;
		}

		/// <summary>
		/// Reads the POSIX fields as CreateRfc2307 does, but takes the state from the profileflag
		/// keyword and sets no SID; local users are always primary.
		/// </summary>
		internal static UserProfile CreateRfc2307LocalUser(SearchResult result)
		{
			UserProfile profile = new UserProfile();

			ResultPropertyValueCollection values = result.GetProperties("uid");
			profile.Name = (values != null && values.Count > 0) ? values[0] as String : null;
			values = result.GetProperties("loginShell");
			profile.Shell = (values != null && values.Count > 0) ? values[0] as String : null;
			values = result.GetProperties("unixHomeDirectory");
			profile.HomeDirectory = (values != null && values.Count > 0) ? values[0] as String : null;
			values = result.GetProperties("gecos");
			profile.Gecos = (values != null && values.Count > 0) ? values[0] as String : null;
			profile.Uid = result.GetUIntFromProperty("uidNumber");
			profile.Gid = result.GetUIntFromProperty("gidNumber");

			CimsData keywords = new CimsData(result.GetProperties("keywords"));
			profile.ProfileState = GetProfileStateFromCimsDataObject(keywords, "profileflag");
			profile.IsPrimary = true;

			profile.Type = UserUnixProfileType.Local;

			return profile;
		}

		/// <summary>
		/// Keyword-only counterpart of CreateRfc2307LocalUser, reading every field including
		/// profileflag from keywords.
		/// </summary>
		internal static UserProfile CreateStandardLocalUser(SearchResult result)
		{
			UserProfile profile = new UserProfile();

			CimsData keywords = new CimsData(result.GetProperties("keywords"));

			profile.Name = keywords["login"].Value as String;
			profile.Shell = keywords["shell"].Value as String;
			profile.HomeDirectory = keywords["home"].Value as String;
			profile.Gecos = keywords["gecos"].Value as String;
			profile.Uid = Helpers.GetLongFromCimsData(keywords, "uid");
			profile.Gid = Helpers.GetLongFromCimsData(keywords, "gid");
			profile.ProfileState = GetProfileStateFromCimsDataObject(keywords, "profileflag");
			profile.IsPrimary = true;

			profile.Type = UserUnixProfileType.Local;

			return profile;
		}

		/// <summary>
		/// Protected so that instances come only from the factories or from the derived effective
		/// profiles.
		/// </summary>
		protected UserProfile()
		{
		}

		public Boolean IsPrimary { get; protected set; }
		/// <summary>
		/// Local profiles need Name and a state; state Remove needs nothing more, e.g. Name
		/// "alice", Remove, Uid null gives true, while the same with any other state gives false.
		/// Other types need Uid, Gid, Name, HomeDirectory and Shell; Gecos and ProfileState are not
		/// checked.
		/// </summary>
		public Boolean IsComplete
		{
			get
			{
				if (Type == UserUnixProfileType.Local)
				{
					return (!String.IsNullOrEmpty(Name) && ProfileState != null &&
						((ProfileState == UserProfileState.Remove) ||
						(Uid != null && Gid != null && !String.IsNullOrEmpty(Shell) && !String.IsNullOrEmpty(HomeDirectory))));
				}
				else
				{
					return (Uid != null && Gid != null && !String.IsNullOrEmpty(Name) && !String.IsNullOrEmpty(HomeDirectory) && !String.IsNullOrEmpty(Shell));
				}
			}
		}

		public UserUnixProfileType Type { get; protected set; }
		public Int64? Uid { get; protected set; }
		public Int64? Gid { get; protected set; }
		public String Name { get; protected set; }
		public String Shell { get; protected set; }
		public String HomeDirectory { get; protected set; }
		public String Gecos { get; protected set; }
		public UserProfileState? ProfileState { get; protected set; }
		public SecurityIdentifier UserSid { get; protected set; }
	}

	/// <summary>
	/// The group name always comes from the keywords login entry in both layouts; only Gid differs
	/// between them, taken from gidNumber or from the gid keyword.
	/// </summary>
	internal class LocalGroupProfile
	{
		internal static string[] StandardRequiredAttributes
		{
			get { return new[] { "keywords" }; }
		}

		internal static string[] Rfc2307RequiredAttributes
		{
			get { return new[] { "cn", "gidNumber", "keywords" }; }
		}

		private static GroupProfileState? GetProfileStateFromCimsDataObject(CimsData data, string attr)
		{
			GroupProfileState? state = null;
			object value = data[attr].Value;
			if (value != null)
			{
				string stateStr = value as string;
				try
				{
					state = (GroupProfileState)Enum.Parse(typeof(GroupProfileState), stateStr);
				}
				catch (OverflowException)
				{
					Trace.Warning(String.Format("Failed parsing string '{0}' to profile state", stateStr));
				}
			}
			return state;
		}

		/// <summary>
		/// Traced cases: a list ["a","b"] gives {"a","b"}, a string "a" gives {"a"}, a blank string
		/// gives an empty array, and a missing entry or empty list gives null. The difference
		/// matters because IsComplete accepts an empty Members array but not null. List elements
		/// must be strings for the copy into a string array to succeed.
		/// </summary>
		private static string[] GetStringArrayFromCimsDataObject(CimsData data, string attr)
		{
			string[] strs = null;
			Object value = data[attr].Value;
			if (value != null)
			{
				IList objarray = value as IList;
				if (objarray != null && objarray.Count > 0)
				{
					strs = new string[objarray.Count];
					objarray.CopyTo(strs, 0);
				}
				else
				{
					string str = value as string;
					if (str != null)
					{
						if (str.Trim() != String.Empty)
						{
							strs = new string[] { str };
						}
						else
						{
							strs = new string[0];
						}
					}
				}
			}
			return strs;
		}

		/// <summary>
		/// Gid comes from the gidNumber attribute; name, state and members come from keywords.
		/// </summary>
		internal static LocalGroupProfile CreateRfc2307LocalGroup(SearchResult result)
		{
			LocalGroupProfile profile = new LocalGroupProfile();
			profile.Gid = result.GetUIntFromProperty("gidNumber");

			CimsData keywords = new CimsData(result.GetProperties("keywords"));
			profile.Name = keywords["login"].Value as String;
			profile.ProfileState = GetProfileStateFromCimsDataObject(keywords, "profileflag");
			profile.Members = GetStringArrayFromCimsDataObject(keywords, "member");

			return profile;
		}

		internal static LocalGroupProfile CreateStandardLocalGroup(SearchResult result)
		{
			LocalGroupProfile profile = new LocalGroupProfile();
			CimsData keywords = new CimsData(result.GetProperties("keywords"));
			profile.Name = keywords["login"].Value as String;
			profile.Gid = Helpers.GetLongFromCimsData(keywords, "gid");
			profile.ProfileState = GetProfileStateFromCimsDataObject(keywords, "profileflag");
			profile.Members = GetStringArrayFromCimsDataObject(keywords, "member");
			return profile;
		}

		public Int64? Gid { get; protected set; }
		public String Name { get; protected set; }
		public GroupProfileState? ProfileState { get; protected set; }
		public String[] Members { get; protected set; }
		/// <summary>
		/// Example: Name "staff", state Remove, Gid null gives true; any other state also needs Gid
		/// and a non-null Members array, which may be empty.
		/// </summary>
		public Boolean IsComplete
		{
			get
			{
				return (!String.IsNullOrEmpty(Name) && ProfileState != null &&
					((ProfileState == GroupProfileState.Remove) ||
					(Gid != null && Members != null)));
			}
		}
	}

	/// <summary>
	/// Exactly one of Zone or ManagedComputer is set, chosen by which factory built the instance;
	/// the private constructor forces use of the factories.
	/// </summary>
	internal class ProfileSource
	{
		internal static ProfileSource Create(ZoneInfo zone)
		{
			return new ProfileSource() { Zone = zone, };
		}

		internal static ProfileSource Create(ManagedComputerInfo comp)
		{
			return new ProfileSource() { ManagedComputer = comp, };
		}

		private ProfileSource() { }
		public ZoneInfo Zone { get; private set; }
		public ManagedComputerInfo ManagedComputer { get; private set; }
	}

	/// <summary>
	/// Adds per-field provenance to a user profile; each *Source getter names the zone or computer
	/// that supplied the matching field.
	/// </summary>
	internal abstract class EffectiveUserProfile : UserProfile
	{
		private EffectiveUserUnixProfile m_api;

		public abstract ProfileSource UidSource { get; }
		public abstract ProfileSource GidSource { get; }
		public abstract ProfileSource NameSource { get; }
		public abstract ProfileSource ShellSource { get; }
		public abstract ProfileSource HomeDirectorySource { get; }
		public abstract ProfileSource GecosSource { get; }
		public abstract ProfileSource ProfileStateSource { get; }

		/// <summary>
		/// The wrapper is created on the first call and reused afterwards, so a different searcher
		/// passed on a later call is ignored.
		/// </summary>
		internal EffectiveUserUnixProfile GetApiProfile(EffectiveUserSearcher searcher)
		{
			if (m_api== null)
			{
				m_api = new EffectiveUserUnixProfile(searcher, this);
			}

			return m_api;
		}
	}

	/// <summary>
	/// Starts empty and is filled only through InheritFromParent; a field already set is never
	/// overwritten, so the first profile applied wins for each field.
	/// </summary>
	internal class EffectiveLocalGroupProfile : LocalGroupProfile
	{
		internal EffectiveLocalGroupProfile()
		{
		}

		/// <summary>
		/// Group profiles keep no per-field source, so this overload copies values exactly as the
		/// other one does.
		/// </summary>
		internal void InheritFromParent(TreeNode source, LocalGroupProfile profile)
		{
			if (Gid == null && profile.Gid != null)
			{
				Gid = profile.Gid;
			}

			if (Name == null && profile.Name != null)
			{
				Name = profile.Name;
			}

			if (Members == null && profile.Members != null)
			{
				Members = profile.Members;
			}

			if (ProfileState == null && profile.ProfileState != null)
			{
				ProfileState = profile.ProfileState;
			}
		}

		internal void InheritFromParent(EffectiveLocalGroupProfile profile)
		{
			if (Gid == null && profile.Gid != null)
			{
				Gid = profile.Gid;
			}

			if (Name == null && profile.Name != null)
			{
				Name = profile.Name;
			}

			if (Members == null && profile.Members != null)
			{
				Members = profile.Members;
			}

			if (ProfileState == null && profile.ProfileState != null)
			{
				ProfileState = profile.ProfileState;
			}
		}
	}

	/// <summary>
	/// Each m_*Source field is assigned together with its value field, so a source is known for
	/// every value set through the constructor, InheritFromParent or Clone.
	/// </summary>
	internal class EffectivePrimaryUserProfile : EffectiveUserProfile
	{
		private ProfileSource m_uidSource;
		private ProfileSource m_gidSource;
		private ProfileSource m_nameSource;
		private ProfileSource m_shellSource;
		private ProfileSource m_homedirSource;
		private ProfileSource m_gecosSource;
		private ProfileSource m_profileStateSource;

		internal EffectivePrimaryUserProfile(TreeNode source, UserProfile profile)
		{
			// The node must be a ZoneTreeNode or a ComputerTreeNode; any other node type fails the
			// cast, and a null node fails when ManagedComputer is read.
			var src = (source is ZoneTreeNode) ? ProfileSource.Create(((ZoneTreeNode)source).Zone) : ProfileSource.Create(((ComputerTreeNode)source).ManagedComputer);

			if (profile.Uid != null)
			{
				Uid = (Int64)profile.Uid;
				m_uidSource = src;
			}
			if (profile.Gid != null)
			{
				Gid = (Int64)profile.Gid;
				m_gidSource = src;
			}
			if (profile.Name != null)
			{
				Name = profile.Name;
				m_nameSource = src;
			}
			if (profile.Shell != null)
			{
				Shell = profile.Shell;
				m_shellSource = src;
			}
			if (profile.HomeDirectory != null)
			{
				HomeDirectory = profile.HomeDirectory;
				m_homedirSource = src;
			}
			if (profile.Gecos != null)
			{
				Gecos = profile.Gecos;
				m_gecosSource = src;
			}
			if (profile.ProfileState != null)
			{
				ProfileState = (UserProfileState)profile.ProfileState;
				m_profileStateSource = src;
			}
			// SID and type are taken as they stand, even when null, and are never filled in later
			// by inheritance.
			UserSid = profile.UserSid;
			IsPrimary = true;
			Type = profile.Type;
		}

		/// <summary>
		/// Used only by Clone, which sets every field through the initializer.
		/// </summary>
		private EffectivePrimaryUserProfile() {}

		public override ProfileSource UidSource { get { return m_uidSource; } }
		public override ProfileSource GidSource { get { return m_gidSource; } }
		public override ProfileSource NameSource { get { return m_nameSource; } }
		public override ProfileSource ShellSource { get { return m_shellSource; } }
		public override ProfileSource HomeDirectorySource { get { return m_homedirSource; } }
		public override ProfileSource GecosSource { get { return m_gecosSource; } }
		public override ProfileSource ProfileStateSource { get { return m_profileStateSource; } }

		/// <summary>
		/// Fills only fields that are still null and records the given node as their source.
		/// Example: own Shell "/bin/sh" with a parent Shell "/bin/bash" keeps "/bin/sh"; own Gecos
		/// null with a parent Gecos "Ops" takes "Ops", and GecosSource becomes the parent node.
		/// </summary>
		internal void InheritFromParent(TreeNode source, UserProfile profile)
		{
			var src = (source is ZoneTreeNode) ? ProfileSource.Create(((ZoneTreeNode)source).Zone) : ProfileSource.Create(((ComputerTreeNode)source).ManagedComputer);

			if (Uid == null && profile.Uid != null)
			{
				Uid = profile.Uid;
				m_uidSource = src;
			}

			if (Gid == null && profile.Gid != null)
			{
				Gid = profile.Gid;
				m_gidSource = src;
			}

			if (Name == null && profile.Name != null)
			{
				Name = profile.Name;
				m_nameSource = src;
			}

			if (Shell == null && profile.Shell != null)
			{
				Shell = profile.Shell;
				m_shellSource = src;
			}

			if (HomeDirectory == null && profile.HomeDirectory != null)
			{
				HomeDirectory = profile.HomeDirectory;
				m_homedirSource = src;
			}

			if (Gecos == null && profile.Gecos != null)
			{
				Gecos = profile.Gecos;
				m_gecosSource = src;
			}

			if (ProfileState == null && profile.ProfileState != null)
			{
				ProfileState = profile.ProfileState;
				m_profileStateSource = src;
			}
		}

		/// <summary>
		/// Copies the parent's recorded source rather than naming the parent itself, so a Shell
		/// first set in zone Z and inherited through a parent still reports Z as its source here.
		/// </summary>
		internal void InheritFromParent(EffectiveUserProfile profile)
		{
			if (Uid == null && profile.Uid != null)
			{
				Uid = profile.Uid;
				m_uidSource = profile.UidSource;
			}

			if (Gid == null && profile.Gid != null)
			{
				Gid = profile.Gid;
				m_gidSource = profile.GidSource;
			}

			if (Name == null && profile.Name != null)
			{
				Name = profile.Name;
				m_nameSource = profile.NameSource;
			}

			if (Shell == null && profile.Shell != null)
			{
				Shell = profile.Shell;
				m_shellSource = profile.ShellSource;
			}

			if (HomeDirectory == null && profile.HomeDirectory != null)
			{
				HomeDirectory = profile.HomeDirectory;
				m_homedirSource = profile.HomeDirectorySource;
			}

			if (Gecos == null && profile.Gecos != null)
			{
				Gecos = profile.Gecos;
				m_gecosSource = profile.GecosSource;
			}

			if (ProfileState == null && profile.ProfileState != null)
			{
				ProfileState = profile.ProfileState;
				m_profileStateSource = profile.ProfileStateSource;
			}
		}

		/// <summary>
		/// Returns a separate object, so filling fields on the copy leaves the original unchanged;
		/// the ProfileSource and SecurityIdentifier instances are shared between both.
		/// </summary>
		internal EffectivePrimaryUserProfile Clone()
		{
			EffectivePrimaryUserProfile cloned = new EffectivePrimaryUserProfile
			{
				IsPrimary = IsPrimary,
				Type = Type,
				Uid = Uid,
				Gid = Gid,
				Name = Name,
				Shell = Shell,
				HomeDirectory = HomeDirectory,
				Gecos = Gecos,
				ProfileState = ProfileState,
				UserSid = UserSid,
				m_uidSource = UidSource,
				m_gidSource = GidSource,
				m_nameSource = NameSource,
				m_shellSource = ShellSource,
				m_homedirSource = HomeDirectorySource,
				m_gecosSource = GecosSource,
				m_profileStateSource = ProfileStateSource
			};

			return cloned;
		}
	}

	/// <summary>
	/// One source covers every field; values are copied as they stand, nulls included, and never
	/// inherited later. ProfileState is not copied and stays null, though ProfileStateSource still
	/// returns the source.
	/// </summary>
	internal class EffectiveSecondaryUserProfile : EffectiveUserProfile
	{
		private readonly ProfileSource m_source;

		internal EffectiveSecondaryUserProfile(TreeNode source, UserProfile profile)
		{
			var src = (source is ZoneTreeNode) ? ProfileSource.Create(((ZoneTreeNode)source).Zone) : ProfileSource.Create(((ComputerTreeNode)source).ManagedComputer);

			m_source = src;
			Uid = profile.Uid;
			Gid = profile.Gid;
			Name = profile.Name;
			Shell = profile.Shell;
			HomeDirectory = profile.HomeDirectory;
			Gecos = profile.Gecos;
			UserSid = profile.UserSid;
			IsPrimary = false;
			Type = profile.Type;
		}

		public override ProfileSource UidSource { get { return m_source; } }
		public override ProfileSource GidSource { get { return m_source; } }
		public override ProfileSource NameSource { get { return m_source; } }
		public override ProfileSource ShellSource { get { return m_source; } }
		public override ProfileSource HomeDirectorySource { get { return m_source; } }
		public override ProfileSource GecosSource { get { return m_source; } }
		public override ProfileSource ProfileStateSource { get { return m_source; } }
	}

	/// <summary>
	/// A new instance has no primary profile and an empty secondary list, so IsEmpty starts out
	/// true.
	/// </summary>
	internal class AdUserEffectiveProfiles
	{
		internal AdUserEffectiveProfiles()
		{
			PrimaryProfile = null;
			SecondaryProfiles = new List<EffectiveSecondaryUserProfile>();
		}

		public EffectivePrimaryUserProfile PrimaryProfile { get; internal set; }
		public List<EffectiveSecondaryUserProfile> SecondaryProfiles { get; private set; }
		public Boolean IsEmpty { get { return (PrimaryProfile == null && SecondaryProfiles.Count <= 0); } }

		/// <summary>
		/// A missing primary is cloned from the parent so that later inheritance into this object
		/// leaves the parent's primary unchanged. Secondaries are appended after this object's own
		/// by reference, so calling twice with the same parent adds them twice.
		/// </summary>
		internal void InheritFromParent(AdUserEffectiveProfiles parent)
		{
			if (parent.PrimaryProfile != null)
			{
				if (PrimaryProfile == null)
				{
					PrimaryProfile = parent.PrimaryProfile.Clone();
				}
				else
				{
					PrimaryProfile.InheritFromParent(parent.PrimaryProfile);
				}
			}
			SecondaryProfiles.AddRange(parent.SecondaryProfiles);
		}

		/// <summary>
		/// An incomplete primary is discarded rather than kept partially filled.
		/// </summary>
		internal void RemoveIncompleteProfiles()
		{
			if (PrimaryProfile != null && !PrimaryProfile.IsComplete)
			{
				PrimaryProfile = null;
			}

			// The old list is cleared before being replaced, so a reference to SecondaryProfiles
			// taken earlier ends up empty instead of filtered.
			var complete = SecondaryProfiles.Where(profile => profile.IsComplete).ToList();
			SecondaryProfiles.Clear();
			SecondaryProfiles = complete;
		}
	}
}
