using System;
using System.Collections.Generic;
using Xunit;
using Zalmevik.SolraFen.API;
using Zalmevik.SolraFen.API.Dz;

// Mono 6.8 can crash when test classes load assemblies side by side, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalmevik.SolraFen.API.Tests
{
    public class LicenseKeyTests
    {
        [Fact]
        public void MalformedAndUnknownKeysAreRefused()
        {
            // Wrong length, not hexadecimal, and a well-formed key that decodes to no known type.
            foreach (string text in new[] { "", "1234-5678", "ZZZZZZ-ZZZZZZ-ZZZZZZ-ZZZZZZ", "012345-6789AB-CDEF01-234567" })
            {
                // Bad text gives an invalid key of type NotDefined instead of throwing; only null
                // throws.
                Key key = Key.GetKey(text, DateTime.Today, DateTime.Today);
                Assert.False(key.IsValid, text);
                Assert.Equal(LicenseType.NotDefined, key.Type);
            }
            Assert.Throws<ArgumentNullException>(() => Key.GetKey(null, DateTime.Today, DateTime.Today));
        }
    }

    public class ExpressionParserTests
    {
        private static readonly Dictionary<string, object> Notepad = new Dictionary<string, object> { { "Path", "c:\\windows" }, { "Name", "notepad.exe" } };

        [Fact]
        public void EvaluatesComparisonsJoinedByAndOr()
        {
            // The C# literal puts two backslashes into the expression, and they match the single
            // backslash of the stored path.
            Assert.True(ExpressionParser.Evaluate("#1#($(Path)==\"c:\\\\windows\")&&($(Name)==\"notepad.exe\")", Notepad));
            Assert.False(ExpressionParser.Evaluate("#1#($(Path)==\"c:\\\\windows\")&&($(Name)==\"calc.exe\")", Notepad));
            Assert.True(ExpressionParser.Evaluate("#1#($(Name)==\"calc.exe\")||($(Name)==\"notepad.exe\")", Notepad));
        }

        [Fact]
        public void MalformedExpressionsAreRefused()
        {
            // Version not a number, unsupported version, macro not closed, empty macro name.
            foreach (string expression in new[] { "#x#($(Name)==\"a\")", "#9#($(Name)==\"a\")", "#1#($(Name==\"a\")", "#1#($()==\"a\")" })
            {
                // Each of these throws ApplicationException, not some other exception type.
                Assert.Throws<ApplicationException>(() => ExpressionParser.Evaluate(expression, Notepad));
            }
        }

        [Fact]
        public void OrSplitsCriteriaAndAndMergesThem()
        {
            // Without parentheses around the && pair, A and B still form one criteria and ||
            // starts a second.
            var list = ExpressionParser.GetCriteriaList("#1#($(A)==\"x\")&&($(B)==\"y\")||($(C)==\"z\")",
                p => new CriteriaProperties<Dictionary<string, KeyValuePair<string, string>>>(p));
            Assert.Equal(2, list.Count);
            Assert.Equal(new[] { "A", "B" }, new List<string>(list[0].PropDict.Keys).ToArray());
            Assert.Equal("z", list[1].PropDict["C"].Value);
        }
    }

    public class CimsDataTests
    {
        [Fact]
        public void ParsesKeyValueDataAndWritesItBack()
        {
            // An entry is split at its first colon only, so "shells" keeps "/bin/sh:/bin/bash".
            // The repeated "member" gathers two values, and "legacy" has no key.
            var data = new CimsData(new[] { "uid:100", "shells:/bin/sh:/bin/bash", "member:a", "member:b", "legacy" });
            Assert.Equal("100", data["uid"].Value);
            Assert.Equal("/bin/sh:/bin/bash", data["shells"].Value);
            Assert.Equal(2, data["member"].Count);
            Assert.False(data.Contains("gid"));

            data["uid"].Value = "200";
            // Setting null drops every "member" value, and indexing the absent "gid" creates it.
            // GetData then gives the keyless entry first, then keys in the order they were first
            // seen, with the new one last.
            data["member"] = null;
            data["gid"].Value = "10";
            Assert.Equal(new[] { "legacy", "uid:200", "shells:/bin/sh:/bin/bash", "gid:10" }, data.GetData());

            // The copy is independent: changing its uid leaves the original at 200.
            var copy = new CimsData(data);
            copy["uid"].Value = "300";
            Assert.Equal("200", data["uid"].Value);
        }

        [Fact]
        public void ReadsFlagsAndNumbers()
        {
            // Only "True" parses as true; null and "yes" give false, and a non-number gives 0
            // instead of an exception.
            Assert.True(CimsData.ParseBool("True", "flag"));
            Assert.False(CimsData.ParseBool(null, "flag"));
            Assert.False(CimsData.ParseBool("yes", "flag"));
            Assert.Equal(42L, CimsData.ParseInt("42", "n"));
            Assert.Equal(0L, CimsData.ParseInt("x", "n"));
        }

        [Fact]
        public void Version1DataSplitsAtMostTwoKeywordLevels()
        {
            string guid = Guid.NewGuid().ToString();
            // An entry led by a GUID joins it with the next keyword ("<guid>:uid:100" gives key
            // "<guid>uid"). Otherwise the second part is the key and the rest the value ("a:b:c:d"
            // gives "b" mapped to "c:d").
            var map = Version1Data.ZoneData.ExtractDataFromProperty(new[] { "app_enabled:true", guid + ":uid:100", "a:b:c:d" });
            Assert.Equal("true", map["app_enabled"]);
            Assert.Equal("100", map[guid + "uid"]);
            Assert.Equal("c:d", map["b"]);
        }
    }
}
