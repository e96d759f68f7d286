using System.Security.Principal;
using Xunit;
using Zalmevik.SolraFen.API.DALRIVIK50;

namespace Zalmevik.SolraFen.API.Tests
{
    public class GroupUnixProfileSearchFilterTests
    {
        [Fact]
        public void SidFilterMatchesTheWholeParentLink()
        {
            // Another group's SID S-1-5-21-1-2-3-11040 begins with this one; only an exact value
            // keeps its profile out.
            SecurityIdentifier sid = new SecurityIdentifier("S-1-5-21-1-2-3-1104");
            byte[] bytes = new byte[sid.BinaryLength];
            sid.GetBinaryForm(bytes, 0);

            string filter = GroupUnixProfile.GetSearchFilter(bytes, ZoneSchema.Dynamic_Schema_5_0).GetFilter();

            Assert.Contains("(keywords=parentLink:S-1-5-21-1-2-3-1104)", filter);
        }
    }
}
