using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Zalmevik.DirectAuthorize.Agent.Service;

namespace Zalmevik.DirectAuthorize.Agent.Tests
{
    /// <summary>
    /// Job 3: the application filter language of application rights.
    /// </summary>
    public class FilterLanguageTests
    {
        /// <summary>
        /// The keys are the names that $(...) macros in the expressions refer to.
        /// </summary>
        private static readonly Dictionary<string, object> Notepad = new Dictionary<string, object>
        {
            { "FileName", "notepad.exe" },
            { "Path", @"C:\Windows" },
            { "Argument", "readme.txt" }
        };

        /// <summary>
        /// "==" matches NOTEPAD.EXE against notepad.exe, while ":==" does not when only the case
        /// differs.
        /// </summary>
        [Theory]
        [InlineData("#1#($(FileName)==\"NOTEPAD.EXE\")", true)]
        [InlineData("#1#($(FileName):==\"NOTEPAD.EXE\")", false)]
        [InlineData("#1#($(FileName)!=\"calc.exe\")", true)]
        [InlineData("#1#($(Argument)~~\"read\")", true)]
        [InlineData("#1#($(FileName)@=\"note\")", true)]
        [InlineData("#1#($(FileName)%=\".com\")", false)]
        [InlineData("#1#($(FileName)==\"calc.exe\")||(($(Path)==\"C:\\Windows\")&&($(Argument)!~\"secret\"))", true)]
        [InlineData("#1#($(FileName)==\"notepad.exe\")&&($(Argument)==\"other.txt\")", false)]
        public void ExpressionsEvaluateAgainstTheApplicationsProperties(string expression, bool expected)
        {
            Assert.Equal(expected, ExpressionParser.Evaluate(expression, Notepad));
        }

        /// <summary>
        /// A missing right-hand side, an unclosed parenthesis, a bare literal, no "#1#" prefix and
        /// version 2 must all throw.
        /// </summary>
        [Theory]
        [InlineData("#1#$(FileName)==")]
        [InlineData("#1#($(FileName)==\"notepad.exe\"")]
        [InlineData("#1#\"notepad.exe\"")]
        [InlineData("$(FileName)==\"notepad.exe\"")]
        [InlineData("#2#$(FileName)==\"notepad.exe\"")]
        public void MalformedExpressionsAreRejected(string expression)
        {
            Assert.ThrowsAny<Exception>(() => ExpressionParser.Evaluate(expression, Notepad));
        }

        [Fact]
        public void APropertyTheApplicationLacksIsAnError()
        {
            // A property the dictionary lacks throws; it does not evaluate to false.
            Assert.Throws<InvalidOperationException>(() => ExpressionParser.Evaluate("#1#$(Publisher)==\"x\"", Notepad));
        }

        [Fact]
        public void OrBranchesBecomeSeparateCriteria()
        {
            // Each || branch becomes one criteria dictionary, and && puts its comparisons into the
            // same one, keyed by property. The value is the operator and literal pair, and an
            // empty expression yields no criteria.
            var criteria = ExpressionParser.GetCriteriaList("#1#(($(FileName)==\"a.exe\")&&($(Path)==\"C:\\a\"))||($(FileName)==\"b.exe\")", c => Tuple.Create(c)).Select(t => t.Item1).ToList();
            Assert.Equal(2, criteria.Count);
            Assert.Equal(new[] { "FileName", "Path" }, criteria[0].Keys.OrderBy(k => k));
            Assert.Equal(new KeyValuePair<string, string>("==", "b.exe"), criteria[1]["FileName"]);
            Assert.Empty(ExpressionParser.GetCriteriaList(string.Empty, c => Tuple.Create(c)));
        }
    }
}
