using Xunit;

namespace Zalmevik.SolraFen.Util.Tests
{
    public class ValidationTests
    {
        [Fact]
        public void UnixNamesAndPaths()
        {
            // Worked: "9_J.Doe Smith" loses its leading digit and underscore and the space, and is
            // lower-cased to "j.doesmith".
            Assert.Equal("j.doesmith", Validation.GetUnixUserName("9_J.Doe Smith", false));
            // With truncation on, the name is cut to 8 characters.
            Assert.Equal("administ", Validation.GetUnixUserName("Administrator", true));
            Assert.Equal("administrator", Validation.GetUnixUserName("Administrator", false));
            // A name of digits only leaves nothing.
            Assert.Equal("", Validation.GetUnixUserName("123", false));
            // 65 characters is too long.
            Assert.False(Validation.IsValidUnixUserName(new string('a', 65)));
            // Reserved map names match regardless of case.
            Assert.True(Validation.IsReservedNisMap("Passwd"));

            Assert.True(Validation.IsValidUnixPath("/home/alice"));
            // Paths must be absolute, with no spaces and no backslashes.
            Assert.False(Validation.IsValidUnixPath("home/alice"));
            Assert.False(Validation.IsValidUnixPath("/home/a b"));
            Assert.False(Validation.IsValidUnixPath("/home\\alice"));
        }

        [Fact]
        public void NumbersAndRanges()
        {
            Assert.True(Validation.IsValidNumber("-5"));
            // A sign alone, a trailing sign or a decimal point makes it no number.
            Assert.False(Validation.IsValidNumber("-"));
            Assert.False(Validation.IsValidNumber("5-"));
            Assert.False(Validation.IsValidNumber("1.5"));
            Assert.True(Validation.IsValidNumberRange("100-200"));
            // A range may not start with a negative number.
            Assert.False(Validation.IsValidNumberRange("-5-10"));
            Assert.True(Validation.IsValidOctalNumber("0755"));
            // The digits 8 and 9 are not octal.
            Assert.False(Validation.IsValidOctalNumber("0789"));
        }

        [Fact]
        public void ZoneCanonicalAndHostNames()
        {
            Assert.True(Validation.IsValidZoneName("Sales Zone"));
            // A leading space, a comma or the word NULL rules a zone name out.
            Assert.False(Validation.IsValidZoneName(" Sales"));
            Assert.False(Validation.IsValidZoneName("a,b"));
            Assert.False(Validation.IsValidZoneName("NULL"));

            Assert.True(Validation.IsValidCanonicalName("example.com/Zones/Sales"));
            // A domain with a bare trailing slash passes; an empty domain or an empty segment does
            // not.
            Assert.True(Validation.IsValidCanonicalName("example.com/"));
            Assert.False(Validation.IsValidCanonicalName("/Zones"));
            Assert.False(Validation.IsValidCanonicalName("example.com//Sales"));

            Assert.True(Validation.IsValidComputerName("build01"));
            // All digits, localhost in any case, or a dot rule a computer name out; a DNS name,
            // though, needs a dot.
            Assert.False(Validation.IsValidComputerName("12345"));
            Assert.False(Validation.IsValidComputerName("LocalHost"));
            Assert.False(Validation.IsValidComputerName("build01.example"));

            Assert.True(Validation.IsValidDnsName("build01.example.com"));
            Assert.False(Validation.IsValidDnsName("build01"));
            Assert.False(Validation.IsValidDnsName("a..com"));
            Assert.False(Validation.IsValidDnsName("a b.com"));
        }
    }
}
