using System;
using System.Collections;
using System.Linq;
using System.Net;
using Xunit;
using Zalmevik.SolraFen.Util.RPC;
using Zalmevik.SolraFen.Util.Unix;

namespace Zalmevik.SolraFen.Util.Tests
{
    /// <summary>
    /// Runs against the NIS domain that .ci/setup-nis serves on this machine from the files in
    /// nis/ (rpcbind and ypserv); the client binds a reserved port, so this runs as root.
    /// </summary>
    public class NisClientTests
    {
        const string DOMAIN = "zalmevik.test";

        static NISServer Connect()
        {
            return NISServer.GetNISServerByServer(IPAddress.Parse("127.0.0.1"));
        }

        [Fact]
        public void ReadsTheUsersGroupsAndHostsOfTheDomain()
        {
            NISServer nis = Connect();
            Assert.True(nis.Domain(DOMAIN));

            User[] users = nis.GetUsers(DOMAIN).Cast<User>().OrderBy(u => u.Username).ToArray();
            Assert.Equal(new[] { "alice", "bob", "carol" }, users.Select(u => u.Username));
            Assert.Equal(2002, users[1].UID);
            Assert.Equal(3001, users[1].GID);
            Assert.Equal("/home/bob", users[1].HomeDirectory);
            Assert.Equal("/bin/sh", users[1].Shell);

            Group[] groups = nis.GetGroups(DOMAIN).Cast<Group>().OrderBy(g => g.GroupName).ToArray();
            Assert.Equal(new[] { "auditors", "engineers" }, groups.Select(g => g.GroupName));
            Assert.Equal(3001, groups[1].GID);
            Assert.Equal(new object[] { "alice", "bob" }, groups[1].MemberUsers.Cast<object>());

            // hosts.byname holds each name of a line; the loopback entry is skipped.
            Computer[] hosts = nis.GetComputers(DOMAIN).Cast<Computer>().OrderBy(c => c.HostName).ToArray();
            Assert.Equal(new[] { "build01", "build01.zalmevik.test", "files01", "files01.zalmevik.test" }, hosts.Select(c => c.HostName));
            Assert.Equal(IPAddress.Parse("10.20.30.42"), hosts[2].IPAddress);
        }

        [Fact]
        public void MatchFirstNextAndMapListWalkAMap()
        {
            NISServer nis = Connect();
            Assert.Contains("passwd.byname", nis.MapList(DOMAIN));
            Assert.Contains("hosts.byaddr", nis.MapList(DOMAIN));

            Assert.Equal("carol:x:2003:3002:Carol Cooper:/home/carol:/bin/ksh", nis.Match(DOMAIN, NISServer.USER_MAP, "carol"));
            Assert.Equal("engineers:x:3001:alice,bob", nis.Match(DOMAIN, "group.bygid", "3001"));

            // First and Next visit every key once, then the server answers "no more".
            var keys = new System.Collections.Generic.List<string>();
            NISServer.KeyVal kv = nis.First(DOMAIN, NISServer.USER_MAP);
            while (true)
            {
                keys.Add(kv.key);
                Assert.StartsWith(kv.key + ":", kv.val);
                try { kv = nis.Next(DOMAIN, NISServer.USER_MAP, kv.key); }
                catch (ApplicationException e) { Assert.Contains("NOMORE", e.Message); break; }
            }
            Assert.Equal(new[] { "alice", "bob", "carol" }, keys.OrderBy(k => k));
        }

        [Fact]
        public void PasswdEntryKeepsItsPasswordField()
        {
            User user = User.CreateInstanceFromString("carol:x:2003:3002:Carol Cooper,R2,555,556:/home/carol:/bin/ksh");
            Assert.Equal("x", user.Password);
            Assert.Equal("carol:x:2003:3002:Carol Cooper,R2,555,556:/home/carol:/bin/ksh", user.GetRawString());
        }

        [Fact]
        public void GroupEntryKeepsItsPasswordField()
        {
            Group group = new Group("engineers:x:3001:alice,bob");
            Assert.Equal("engineers:x:3001:alice,bob", group.GetRawString());
            Assert.Equal("engineers:x:3001:alice,bob", ((Group)group.Clone()).GetRawString());
        }

        /// <summary>
        /// Hands out at most three bytes a read, as a network stream may.
        /// </summary>
        class TrickleStream : System.IO.MemoryStream
        {
            public TrickleStream(byte[] data) : base(data) { }
            public override int Read(byte[] buffer, int offset, int count)
            {
                return base.Read(buffer, offset, Math.Min(count, 3));
            }
        }

        [Fact]
        public void PacketCopiesAStreamThatReadsShort()
        {
            byte[] data = { 0, 0, 0, 1, 0, 0, 0, 2, 9 };
            Assert.Equal(data, (byte[])new XDRPacket(new TrickleStream(data)));
        }

        [Fact]
        public void ErrorsOfTheServerReachTheCaller()
        {
            NISServer nis = Connect();
            Assert.False(nis.Domain("no-such-domain.test"));
            ApplicationException noKey = Assert.Throws<ApplicationException>(() => nis.Match(DOMAIN, NISServer.USER_MAP, "mallory"));
            Assert.Contains("NOKEY", noKey.Message);
        }
    }
}
