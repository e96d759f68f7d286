using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The users that logged on to this computer recently, kept in a file so that the agent refreshes their data after a restart.
    /// </summary>
    public class RecentLogons : IDisposable
    {
        private readonly string m_path;

        private readonly Dictionary<string, RecentLogonInfo> m_logons = new Dictionary<string, RecentLogonInfo>(StringComparer.OrdinalIgnoreCase);

        public RecentLogons(string path, FileMode mode)
        {
            m_path = path;
            if ((mode == FileMode.Open || mode == FileMode.OpenOrCreate) && (File.Exists(path) || mode == FileMode.Open))
            {
                using (var stream = File.OpenRead(path))
                {
                    foreach (var logon in (List<RecentLogonInfo>)new BinaryFormatter().Deserialize(stream))
                        m_logons[logon.Sid.ToString()] = logon;
                }
            }
        }

        public IEnumerable<SecurityIdentifier> Sids
        {
            get { return m_logons.Values.Select(logon => logon.Sid.Value); }
        }

        public List<RecentLogonInfo> GetRecentLogons()
        {
            return new List<RecentLogonInfo>(m_logons.Values);
        }

        /// <summary>
        /// Records a logon of the user now and writes the file.
        /// </summary>
        public void Add(SecurityIdentifier sid)
        {
            m_logons[sid.Value] = new RecentLogonInfo { Sid = new SerializableSid(sid), LastLogon = DateTime.UtcNow };
            using (var stream = File.Create(m_path))
            {
                new BinaryFormatter().Serialize(stream, GetRecentLogons());
            }
        }

        public void Dispose()
        {
        }
    }
}
