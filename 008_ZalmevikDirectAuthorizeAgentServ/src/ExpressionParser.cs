/*
 * Parses and evaluates a small filter language of bracketed comparisons such as
 * ($(FileName)=="mmc.exe"), joined by && and || and preceded by a version tag like #1#. Parse
 * checks the tag, and InnerParse turns the body into a postfix list of FilterExpression items with
 * a shunting-yard pass. Evaluate runs that list on a stack against a dictionary of named values.
 * GetCriteriaList runs the same list to build one criteria object per ||-separated group of
 * &&-joined comparisons. FilterExpression.Evaluate wraps each value in an Operand that classifies
 * the text as boolean, version, decimal or string, and that kind decides how values compare.
 * Syntax, form and version errors become ApplicationException with resource messages, and the
 * optional static Logger receives verbose traces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Zalmevik.DirectAuthorize.Agent.Service
{
    /// <summary>
    /// Keeps no state between calls apart from Logger; every public call parses its expression
    /// again, so nothing is cached.
    /// </summary>
    internal static class ExpressionParser
    {
        /// <summary>
        /// Highest number accepted in the #n# prefix. Parse throws NotSupportedException for a
        /// larger one, while any smaller integer, including zero or a negative, is parsed with the
        /// same grammar.
        /// </summary>
        public const int CURRENT_VERSION = 1;

        /// <summary>
        /// The plain comparison forms ignore case, and each ':'-prefixed twin compares ordinally.
        /// An operator is read as a run of characters that ends before a letter, digit, '$', '(',
        /// ')' or '"', so a new operator must avoid those characters and must also be listed in
        /// COMPARISON_OPERATORS, or Priority rejects it.
        /// </summary>
        public const string OPERATOR_EQUALS = "==";
        public const string OPERATOR_EQUALS_CASE_SENSITIVE = ":==";

        public const string OPERATOR_NOT_EQUALS = "!=";
        public const string OPERATOR_NOT_EQUALS_CASE_SENSITIVE = ":!=";

        /// <summary>
        /// ~~ tests whether the left text contains the right text, and !~ is its negation; both
        /// work on raw text whatever kind the values classify as.
        /// </summary>
        public const string OPERATOR_CONTAINS = "~~";
        public const string OPERATOR_CONTAINS_CASE_SENSITIVE = ":~~";

        public const string OPERATOR_NOT_CONTAINS = "!~";
        public const string OPERATOR_NOT_CONTAINS_CASE_SENSITIVE = ":!~";

        /// <summary>
        /// Ordering operators accept only operands that both classify as Decimal or both as
        /// Version; any other pair throws InvalidOperationException from Operand.
        /// </summary>
        public const string OPERATOR_GREATER_THAN = ">";
        public const string OPERATOR_GREATER_THAN_OR_EQUALS = ">=";

        public const string OPERATOR_SMALLER_THAN = "<";
        public const string OPERATOR_SMALLER_THAN_OR_EQUALS = "<=";

        /// <summary>
        /// Starts-with and ends-with have no case-sensitive form; FilterExpression.Evaluate always
        /// applies them ignoring case.
        /// </summary>
        public const string OPERATOR_STARTS_WITH = "@=";
        public const string OPERATOR_ENDS_WITH = "%=";

        /// <summary>
        /// Opens and closes the version tag at the start of an expression, as in #1#, which Parse
        /// strips before InnerParse sees the body.
        /// </summary>
        private const char CHAR_VERSION_PREFIX = '#';
        /// <summary>
        /// $ followed by (name) refers to a variable; the name must start with a letter and may
        /// contain only letters and digits.
        /// </summary>
        private const char CHAR_MACRO_NAME_PREFIX = '$';
        private const char CHAR_MACRO_NAME_OPEN = '(';
        private const char CHAR_MACRO_NAME_CLOSE = ')';
        /// <summary>
        /// Values are written in double quotes. Inside them, a backslash escapes only a quote or
        /// another backslash; a backslash before any other character is kept as it is.
        /// </summary>
        private const char CHAR_VALUE_QUOTE = '"';
        private const char CHAR_VALUE_BACKSLASH = '\\';

        /// <summary>
        /// || binds loosest and &amp;&amp; binds tighter, because Priority ranks them 0 and 1
        /// against 2 for comparisons; A&amp;&amp;B||C therefore groups as (A&amp;&amp;B)||C.
        /// </summary>
        private const string OPERATOR_OR = "||";
        private const string OPERATOR_AND = "&&";
        /// <summary>
        /// Grouping brackets share their characters with the macro brackets. InnerParse tells them
        /// apart because a macro's '(' always follows '$', and the macro scan consumes its ')'.
        /// </summary>
        private const string CONDITION_OPEN = "(";
        private const string CONDITION_CLOSE = ")";

        /// <summary>
        /// Together with letters and digits, these characters end an operator scan in InnerParse.
        /// Whitespace is not among them, so spaces inside an operator run are kept, and only
        /// leading or trailing ones are trimmed.
        /// </summary>
        private static readonly char[] SPECIAL_CHARS = { CHAR_MACRO_NAME_PREFIX, CHAR_MACRO_NAME_OPEN, CHAR_MACRO_NAME_CLOSE, CHAR_VALUE_QUOTE };
        private static readonly char[] VALUE_ESCAPED_CHARS = { CHAR_VALUE_QUOTE, CHAR_VALUE_BACKSLASH };
        /// <summary>
        /// Every operator that Priority ranks at 2. An operator missing from this list is rejected
        /// as unknown during parsing, even if FilterExpression.Evaluate has a case for it.
        /// </summary>
        private static readonly string[] COMPARISON_OPERATORS = 
            { 
                OPERATOR_EQUALS, 
                OPERATOR_EQUALS_CASE_SENSITIVE, 
                OPERATOR_NOT_EQUALS, 
                OPERATOR_NOT_EQUALS_CASE_SENSITIVE, 
                OPERATOR_CONTAINS, 
                OPERATOR_CONTAINS_CASE_SENSITIVE, 
                OPERATOR_NOT_CONTAINS, 
                OPERATOR_NOT_CONTAINS_CASE_SENSITIVE, 
                OPERATOR_GREATER_THAN, 
                OPERATOR_GREATER_THAN_OR_EQUALS, 
                OPERATOR_SMALLER_THAN, 
                OPERATOR_SMALLER_THAN_OR_EQUALS, 
                OPERATOR_STARTS_WITH, 
                OPERATOR_ENDS_WITH 
            };

        /// <summary>
        /// Untagged filters that ResolveLegacyApplicationFilter matches as whole strings. They have
        /// no '#' prefix, so Parse would reject them, and they serve only as lookup keys. In these
        /// ordinary literals a doubled backslash is one backslash in the string.
        /// </summary>
        private static readonly string[] LEGACY_WINAPP_FILTERS = {
            "(($(Path)==\"%systemroot%\")||($(Path)==\"%system32%\")||($(Path)==\"%program files%\")||($(Path)==\"%program files(x86)%\"))&&($(FileName)==\"mmc.exe\")&&(($(Argument)~~\"%systemroot%\\system32\\comexp.msc\")||($(Argument)~~\"%systemroot%\\syswow64\\comexp.msc\")||($(Argument)~~\"%systemroot%\\system32\\com\\comexp.msc\")||($(Argument)~~\"%systemroot%\\syswow64\\com\\comexp.msc\"))",
            "(($(Path)==\"%systemroot%\")||($(Path)==\"%system32%\")||($(Path)==\"%program files%\")||($(Path)==\"%program files(x86)%\"))&&(($(FileName)==\"dfrgui.exe\")||(($(FileName)==\"mmc.exe\")&&(($(Argument)~~\"%systemroot%\\system32\\dfrg.msc\")||($(Argument)~~\"%systemroot%\\syswow64\\dfrg.msc\"))))",
            "(($(Path)==\"%systemroot%\")||($(Path)==\"%system32%\")||($(Path)==\"%program files%\")||($(Path)==\"%program files(x86)%\"))&&($(FileName)==\"mmc.exe\")&&(($(Argument)~~\"%systemroot%\\system32\\eventvwr.msc\")||($(Argument)~~\"%systemroot%\\syswow64\\eventvwr.msc\"))",
            "(($(Path)==\"%systemroot%\")||($(Path)==\"%system32%\")||($(Path)==\"%program files%\")||($(Path)==\"%program files(x86)%\"))&&($(FileName)==\"mmc.exe\")&&($(Argument)~~\"%systemroot%\\system32\\secpol.msc\")",
            "(($(Path)==\"%systemroot%\")||($(Path)==\"%system32%\")||($(Path)==\"%program files%\")||($(Path)==\"%program files(x86)%\"))&&($(FileName)==\"mmc.exe\")&&(($(Argument)~~\"%systemroot%\\system32\\lusrmgr.msc\")||($(Argument)~~\"%systemroot%\\syswow64\\lusrmgr.msc\"))",
            "(($(Path)==\"%systemroot%\")||($(Path)==\"%system32%\")||($(Path)==\"%program files%\")||($(Path)==\"%program files(x86)%\"))&&($(FileName)==\"mmc.exe\")&&(($(Argument)~~\"%systemroot%\\system32\\perfmon.msc\")||($(Argument)~~\"%systemroot%\\syswow64\\perfmon.msc\"))",
            "(($(Path)==\"%systemroot%\")||($(Path)==\"%system32%\")||($(Path)==\"%program files%\")||($(Path)==\"%program files(x86)%\"))&&($(FileName)==\"mmc.exe\")&&(($(Argument)~~\"%systemroot%\\system32\\taskschd.msc\")||($(Argument)~~\"%systemroot%\\syswow64\\taskschd.msc\"))",
            "(($(Path)==\"%systemroot%\")||($(Path)==\"%system32%\")||($(Path)==\"%program files%\")||($(Path)==\"%program files(x86)%\"))&&(($(FileName)==\"mmc.exe\")&&(($(Argument)~~\"%systemroot%\\system32\\servermanager.msc\")||($(Argument)~~\"%systemroot%\\syswow64\\servermanager.msc\"))||($(FileName)==\"ServerManagerLauncher.exe\")||($(FileName)==\"ServerManager.exe\")||($(FileName)==\"CompMgmtLauncher.exe\")||(($(FileName)==\"mshta.exe\")&&(($(Argument)~~\"res://%systemroot%\\system32\\mys.dll/mys.hta\")||($(Argument)~~\"res://%systemroot%\\syswow64\\mys.dll/mys.hta\"))))", 
            "(($(Path)==\"%systemroot%\")||($(Path)==\"%system32%\")||($(Path)==\"%program files%\")||($(Path)==\"%program files(x86)%\"))&&($(FileName)==\"mmc.exe\")&&(($(Argument)~~\"%systemroot%\\system32\\tsconfig.msc\")||($(Argument)~~\"%systemroot%\\system32\\tscc.msc\"))",
            "(($(Path)==\"%systemroot%\")||($(Path)==\"%system32%\")||($(Path)==\"%program files%\")||($(Path)==\"%program files(x86)%\"))&&($(FileName)==\"mmc.exe\")&&(($(Argument)~~\"%systemroot%\\system32\\WF.msc\")||($(Argument)~~\"%systemroot%\\syswow64\\WF.msc\"))"
        };

        /// <summary>
        /// Tagged replacements, index-aligned with LEGACY_WINAPP_FILTERS. These are verbatim
        /// strings, so each doubled backslash reaches the value parser as a backslash pair, which
        /// it unescapes to one. A run of four quotes becomes "", an empty value. The Path values
        /// hold several ';'-separated locations, or the word SYSTEMPATH, inside one quoted value,
        /// and the parser treats that as opaque text.
        /// </summary>
        private static readonly string[] PREDEFINED_WINAPP_FILTERS = {
            @"#1#($(FileType)==""MSC"")&&($(FileName)==""comexp.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\;%systemroot%\\system32\\com\\;%systemroot%\\syswow64\\com\\"")&&($(Argument)=="""")",
            @"#1#(($(FileType)==""EXE"")&&($(FileName)==""dfrgui.exe"")&&($(Path)==""SYSTEMPATH""))||(($(FileType)==""MSC"")&&($(FileName)==""dfrg.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\"")&&($(Argument)==""""))",
            @"#1#($(FileType)==""MSC"")&&($(FileName)==""eventvwr.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\"")&&($(Argument)==""/s"")",
            @"#1#($(FileType)==""MSC"")&&($(FileName)==""secpol.msc"")&&($(Path)==""%systemroot%\\system32\\"")&&($(Argument)==""/s"")",
            @"#1#($(FileType)==""MSC"")&&($(FileName)==""lusrmgr.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\"")&&($(Argument)=="""")",
            @"#1#($(FileType)==""MSC"")&&($(FileName)==""perfmon.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\"")&&($(Argument)==""/s"")",
            @"#1#($(FileType)==""MSC"")&&($(FileName)==""taskschd.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\"")&&($(Argument)==""/s"")",
            @"#1#(($(FileType)==""MSC"")&&($(FileName)==""servermanager.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\"")&&($(Argument)==""""))||(($(FileType)==""EXE"")&&($(FileName)==""ServerManagerLauncher.exe"")&&($(Path)==""SYSTEMPATH""))||(($(FileType)==""EXE"")&&($(FileName)==""ServerManager.exe"")&&($(Path)==""SYSTEMPATH""))||(($(FileType)==""EXE"")&&($(FileName)==""CompMgmtLauncher.exe"")&&($(Path)==""SYSTEMPATH""))||(($(FileType)==""EXE"")&&($(FileName)==""mshta.exe"")&&($(Path)==""SYSTEMPATH"")&&($(Argument)~~""res://%systemroot%\\system32\\mys.dll/mys.hta""))||(($(FileType)==""EXE"")&&($(FileName)==""mshta.exe"")&&($(Path)==""SYSTEMPATH"")&&($(Argument)~~""res://%systemroot%\\syswow64\\mys.dll/mys.hta""))||(($(FileType)==""EXE"")&&($(FileName)==""cys.exe"")&&($(Path)==""SYSTEMPATH""))",
            @"#1#(($(FileType)==""MSC"")&&($(FileName)==""tsconfig.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\"")&&($(Argument)==""""))||(($(FileType)==""MSC"")&&($(FileName)==""tscc.msc"")&&($(Path)==""%systemroot%\\system32\\"")&&($(Argument)==""/s""))",
            @"#1#($(FileType)==""MSC"")&&($(FileName)==""WF.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\"")&&($(Argument)=="""")",
        };

        /// <summary>
        /// Holds the same alternatives as PREDEFINED_WINAPP_FILTERS at the same index, each also
        /// joined with a $(Description) comparison. GetCriteriaList on one of these therefore
        /// yields one criteria dictionary per ||-group, and each dictionary also carries its
        /// Description.
        /// </summary>
        private static readonly string[] PREDEFINED_WINAPP_SOURCES = {
            @"#1#($(Description)==""Default"")&&($(FileType)==""MSC"")&&($(FileName)==""comexp.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\;%systemroot%\\system32\\com\\;%systemroot%\\syswow64\\com\\"")&&($(Argument)=="""")",
            @"#1#(($(Description)==""Default"")&&($(FileType)==""EXE"")&&($(FileName)==""dfrgui.exe"")&&($(Path)==""SYSTEMPATH""))||(($(Description)==""Legacy"")&&($(FileType)==""MSC"")&&($(FileName)==""dfrg.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\"")&&($(Argument)==""""))",
            @"#1#($(Description)==""Default"")&&($(FileType)==""MSC"")&&($(FileName)==""eventvwr.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\"")&&($(Argument)==""/s"")",
            @"#1#($(Description)==""Default"")&&($(FileType)==""MSC"")&&($(FileName)==""secpol.msc"")&&($(Path)==""%systemroot%\\system32\\"")&&($(Argument)==""/s"")",
            @"#1#($(Description)==""Default"")&&($(FileType)==""MSC"")&&($(FileName)==""lusrmgr.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\"")&&($(Argument)=="""")",
            @"#1#($(Description)==""Default"")&&($(FileType)==""MSC"")&&($(FileName)==""perfmon.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\"")&&($(Argument)==""/s"")",
            @"#1#($(Description)==""Default"")&&($(FileType)==""MSC"")&&($(FileName)==""taskschd.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\"")&&($(Argument)==""/s"")",
            @"#1#(($(Description)==""Default"")&&($(FileType)==""MSC"")&&($(FileName)==""servermanager.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\"")&&($(Argument)==""""))||(($(Description)==""Windows 2008 R2"")&&($(FileType)==""EXE"")&&($(FileName)==""ServerManagerLauncher.exe"")&&($(Path)==""SYSTEMPATH""))||(($(Description)==""Windows 2012"")&&($(FileType)==""EXE"")&&($(FileName)==""ServerManager.exe"")&&($(Path)==""SYSTEMPATH""))||(($(Description)==""Windows 2008"")&&($(FileType)==""EXE"")&&($(FileName)==""CompMgmtLauncher.exe"")&&($(Path)==""SYSTEMPATH""))||(($(Description)==""Windows 2003 or 2003 R2"")&&($(FileType)==""EXE"")&&($(FileName)==""mshta.exe"")&&($(Path)==""SYSTEMPATH"")&&($(Argument)~~""res://%systemroot%\\system32\\mys.dll/mys.hta""))||(($(Description)==""Windows 2003 or 2003 R2 (WOW)"")&&($(FileType)==""EXE"")&&($(FileName)==""mshta.exe"")&&($(Path)==""SYSTEMPATH"")&&($(Argument)~~""res://%systemroot%\\syswow64\\mys.dll/mys.hta""))||(($(Description)==""Configure Your Server Wizard"")&&($(FileType)==""EXE"")&&($(FileName)==""cys.exe"")&&($(Path)==""SYSTEMPATH""))",
            @"#1#(($(Description)==""Windows 2008 or later"")&&($(FileType)==""MSC"")&&($(FileName)==""tsconfig.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\"")&&($(Argument)==""""))||(($(Description)==""Windows 2003/Windows 2003 R2"")&&($(FileType)==""MSC"")&&($(FileName)==""tscc.msc"")&&($(Path)==""%systemroot%\\system32\\"")&&($(Argument)==""/s""))",
            @"#1#($(Description)==""Default"")&&($(FileType)==""MSC"")&&($(FileName)==""WF.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\"")&&($(Argument)=="""")",
        };

        /// <summary>
        /// Pairs entry i of the legacy list with entry i of both predefined lists, so the three
        /// arrays must keep the same order and length. The dictionary uses the default
        /// case-sensitive ordinal comparer, so a legacy filter must match exactly, whitespace
        /// included.
        /// </summary>
        private static readonly Dictionary<string, string[]> LEGACY_WINAPP_FILTER_MAP = new Dictionary<string, string[]>
        {
            { LEGACY_WINAPP_FILTERS[0], new string[] { PREDEFINED_WINAPP_FILTERS[0], PREDEFINED_WINAPP_SOURCES[0] }},
            { LEGACY_WINAPP_FILTERS[1], new string[] { PREDEFINED_WINAPP_FILTERS[1], PREDEFINED_WINAPP_SOURCES[1] }},
            { LEGACY_WINAPP_FILTERS[2], new string[] { PREDEFINED_WINAPP_FILTERS[2], PREDEFINED_WINAPP_SOURCES[2] }},
            { LEGACY_WINAPP_FILTERS[3], new string[] { PREDEFINED_WINAPP_FILTERS[3], PREDEFINED_WINAPP_SOURCES[3] }},
            { LEGACY_WINAPP_FILTERS[4], new string[] { PREDEFINED_WINAPP_FILTERS[4], PREDEFINED_WINAPP_SOURCES[4] }},
            { LEGACY_WINAPP_FILTERS[5], new string[] { PREDEFINED_WINAPP_FILTERS[5], PREDEFINED_WINAPP_SOURCES[5] }},
            { LEGACY_WINAPP_FILTERS[6], new string[] { PREDEFINED_WINAPP_FILTERS[6], PREDEFINED_WINAPP_SOURCES[6] }},
            { LEGACY_WINAPP_FILTERS[7], new string[] { PREDEFINED_WINAPP_FILTERS[7], PREDEFINED_WINAPP_SOURCES[7] }},
            { LEGACY_WINAPP_FILTERS[8], new string[] { PREDEFINED_WINAPP_FILTERS[8], PREDEFINED_WINAPP_SOURCES[8] }},
            { LEGACY_WINAPP_FILTERS[9], new string[] { PREDEFINED_WINAPP_FILTERS[9], PREDEFINED_WINAPP_SOURCES[9] }}
        };

        /// <summary>
        /// Shared by every call, including the nested FilterExpression and Operand code. When it is
        /// null, both Verbose overloads do nothing.
        /// </summary>
        private static ILogger s_logger;
        public static ILogger Logger
        {
            get { return s_logger; }
            set { s_logger = value; }
        }

        /// <summary>
        /// Format-string overload; args are handed to the logger unchanged, and formatting is left
        /// to it.
        /// </summary>
        private static void Verbose(string message, params object[] args)
        {
            if(Logger != null)
            {
                Logger.Verbose(message, args);
            }
        }

        private static void Verbose(string message, Exception ex)
        {
            if (Logger != null)
            {
                Logger.Verbose(message, ex);
            }
        }

        /// <summary>
        /// Evaluates a tagged expression to a boolean against named values by running the postfix
        /// list from Parse on a stack. Literal values and looked-up parameter values are pushed,
        /// and each operator pops two items and pushes its result. Example:
        /// #1#($(A)=="x")&amp;&amp;($(B)&gt;"2") with A="X" and B=3 pushes "X" and "x", then true,
        /// then 3 and "2", then true, and finally true for &amp;&amp;.
        /// </summary>
        public static bool Evaluate(string expression, Dictionary<string, object> parameters)
        {
            try
            {
                Stack<object> results = new Stack<object>();
                List<FilterExpression> filterExpressions = Parse(expression);
                foreach (FilterExpression filterExpression in filterExpressions)
                {
                    // A literal is recognised by ParsedValue being non-null, so an empty quoted
                    // value "" still counts as a literal and is pushed as an empty string.
                    if (filterExpression.ParsedValue != null)
                    {
                        results.Push(filterExpression.ParsedValue);
                    }
                    else if (!string.IsNullOrEmpty(filterExpression.VariableName))
                    {
                        // A missing name throws InvalidOperationException. Neither catch clause
                        // below handles it, so it reaches the caller unwrapped. A key that is
                        // present with a null value is pushed, and its comparison later yields
                        // false.
                        if (!parameters.ContainsKey(filterExpression.VariableName))
                        {
                            throw new InvalidOperationException(string.Format("Cannot get the value of {0}", filterExpression.VariableName));
                        }
                        results.Push(parameters[filterExpression.VariableName]);
                    }
                    else
                    {
                        // Popped in reverse so that val1 is the left operand as written; swapping
                        // them would invert ordering, contains and starts-with tests. If fewer
                        // than two items are on the stack, Pop throws InvalidOperationException,
                        // which also passes through unwrapped.
                        var val2 = results.Pop();
                        var val1 = results.Pop();
                        var result = filterExpression.Evaluate(val1, val2);
                        results.Push(result);
                    }
                }

                // An empty or whitespace-only expression parses to an empty list, so this Pop
                // throws InvalidOperationException rather than returning a result.
                var finalResult = results.Pop();
                // Leftover items are values that no operator consumed, such as two bracketed
                // literals with nothing joining them.
                if (results.Any())
                {
                    throw new InvalidSyntaxException("The operands are not consumed completely.");
                }
                bool b;
                // A bare literal such as #1#("true") reaches this point as the string "true" and
                // is accepted; a final value that does not read as true or false is rejected.
                if(!bool.TryParse(finalResult.ToString(), out b))
                {
                    throw new InvalidSyntaxException("The expression cannot be evaluated.");
                }
                return b;
            }
            catch (InvalidSyntaxException e)
            {
                // Only syntax and version errors are wrapped, and the original exception is kept
                // as the inner exception. Operand type mismatches raise InvalidOperationException
                // and pass through as they are.
                Verbose("Failed to get the criteria list from filter with invalid syntax.", e);
                throw new ApplicationException(Properties.Resources.ErrorApplicationFilterInvalidSyntax, e);
            }
            catch (NotSupportedException e)
            {
                Verbose("Failed to get the criteria list from unsupported filter.", e);
                throw new ApplicationException(Properties.Resources.ErrorApplicationFilterNotSupported, e);
            }
        }

        /// <summary>
        /// Turns an expression in OR-of-ANDs form into a list of criteria built by createFunc. Each
        /// comparison becomes a one-entry dictionary from variable name to (operator, value text).
        /// &amp;&amp; merges two dictionaries, and || converts finished dictionaries into
        /// TCriteria, which stay in order on the stack. For (A)&amp;&amp;(B)||(C) the result is two
        /// criteria, one built from {A, B} and one from {C}. Values are neither classified nor
        /// compared here.
        /// </summary>
        public static IList<TCriteria> GetCriteriaList<TCriteria>(string expression, Func<Dictionary<string, KeyValuePair<string, string>>, TCriteria> createFunc)
        {
            try
            {
                // The stack holds both raw dictionaries and finished criteria and tells them apart
                // with is and as. If TCriteria were this dictionary type, the ret-is-TCriteria
                // test in the || branch would also match unconverted dictionaries, so that type is
                // refused up front. This check runs before the empty test, so it fails even for an
                // empty expression.
                if (typeof(TCriteria) == typeof(Dictionary<string, KeyValuePair<string, string>>))
                    throw new IncorrectFormException("TCriteria should not be a Dictionary<string, KeyValuePair<string, string>>");
                // A null or empty expression yields an empty list without needing the version tag.
                // Whitespace-only input reaches Parse, which trims it and also ends with an empty
                // list.
                if (string.IsNullOrEmpty(expression))
                    return new List<TCriteria>();
                Verbose(string.Format("Get criteria list from expression: {0}", expression));
                List<FilterExpression> filterExpressions = Parse(expression);
                Stack<object> results = new Stack<object>();
                foreach (FilterExpression filterExpression in filterExpressions)
                {
                    if (filterExpression.ParsedValue != null)
                    {
                        results.Push(filterExpression.ParsedValue);
                    }
                    else if (!string.IsNullOrEmpty(filterExpression.VariableName))
                    {
                        // Names are pushed as plain strings, not looked up. The comparison branch
                        // below can tell a name from its value only by their order on the stack.
                        results.Push(filterExpression.VariableName);
                    }
                    else if (filterExpression.Operator == OPERATOR_AND)
                    {
                        try
                        {
                            // Both sides must already be dictionaries, so && may join comparisons
                            // or earlier && results but not a || group. (A)&&((B)||(C)) fails with
                            // IncorrectFormException because the item on top is already a criteria
                            // object.
                            var val = results.Pop();
                            var ret = results.Pop();

                            var right = val as Dictionary<string, KeyValuePair<string, string>>;
                            if (right == null)
                            {
                                throw new IncorrectFormException("Expression is not in a correct form.");
                            }
                            var left = ret as Dictionary<string, KeyValuePair<string, string>>;
                            if (left == null)
                            {
                                throw new IncorrectFormException("Expression is not in a correct form.");
                            }
                            // Entries from the right are added into the left dictionary, which is
                            // reused as the result. A name that is already present keeps its first
                            // comparison, so ($(A)=="1")&&($(A)=="2") keeps only A == "1".
                            foreach (var pair in right)
                            {
                                if (!left.ContainsKey(pair.Key))
                                {
                                    left.Add(pair.Key, new KeyValuePair<string, string>(pair.Value.Key, pair.Value.Value));
                                }
                                else
                                {
                                    //Currently, it is not necessary to consider if it cannot be added.
                                }
                            }
                            // The merged dictionary goes back on the stack so that a following &&
                            // can extend it further.
                            results.Push(left);
                        }
                        catch (InvalidOperationException e)
                        {
                            // Pop on an empty stack means an operator lacked operands; that is
                            // reported as an incorrect form, as in the other branches.
                            throw new IncorrectFormException(e.Message);
                        }
                    }
                    else if (filterExpression.Operator == OPERATOR_OR)
                    {
                        try
                        {
                            // The left item is already a criteria object when this || continues a
                            // chain such as (A)||(B)||(C). In that case it is pushed back
                            // unchanged and only the new right dictionary is converted, which
                            // keeps earlier groups beneath it in order.
                            var val = results.Pop();
                            var ret = results.Pop();

                            //support get dic from list
                            if (ret is TCriteria)
                            {
                                results.Push(ret);
                            }
                            else
                            {
                                var left = ret as Dictionary<string, KeyValuePair<string, string>>;
                                if (left == null)
                                {
                                    throw new IncorrectFormException("Expression is not in a correct form.");
                                }
                                results.Push(createFunc(left));
                            }

                            // The right side must still be a dictionary, so a bracketed || on the
                            // right, as in (A)||((B)||(C)), is rejected.
                            var right = val as Dictionary<string, KeyValuePair<string, string>>;
                            if (right == null)
                            {
                                throw new IncorrectFormException("Expression is not in a correct form.");
                            }
                            results.Push(createFunc(right));
                        }
                        catch (InvalidOperationException e)
                        {
                            throw new IncorrectFormException(e.Message);
                        }
                    }
                    else
                    {
                        try
                        {
                            // The value is popped first and the name second. Both must be strings,
                            // which rules out comparing a name with a nested group. An empty value
                            // such as "" is allowed, but an empty name is not.
                            var val = results.Pop() as string;
                            var ret = results.Pop() as string;

                            if (!string.IsNullOrEmpty(ret) && val != null)
                            {
                                var m_left = new Dictionary<string, KeyValuePair<string, string>>();
                                // The operator is kept as text, for example {"FileName": ("==",
                                // "mmc.exe")}, and its meaning is left to createFunc.
                                m_left.Add(ret, new KeyValuePair<string, string>(filterExpression.Operator, val));
                                results.Push(m_left);
                            }
                            else
                            {
                                throw new IncorrectFormException("Expression is not in a correct form.");
                            }
                        }
                        catch (InvalidOperationException e)
                        {
                            throw new IncorrectFormException(e.Message);
                        }
                    }
                }
                // A lone dictionary here comes from an expression with no ||, such as a single
                // comparison or an && chain, and still needs converting. A lone criteria object is
                // pushed back unchanged.
                if (results.Count == 1)
                {
                    var ret = results.Pop();
                    var left = ret as Dictionary<string, KeyValuePair<string, string>>;
                    if (left == null)
                    {
                        results.Push(ret);
                    }
                    else
                    {
                        results.Push(createFunc(left));
                    }
                }
                // Anything else left over, such as the bare literal from #1#("x"), means the
                // expression was not written as comparisons.
                if (results.Any() && !results.All(c => c is TCriteria))
                {
                    throw new InvalidSyntaxException("The expression cannot be evaluated.");
                }
                // A Stack enumerates from top to bottom, so Reverse restores the order in which
                // the groups appear in the expression.
                return results.Reverse().OfType<TCriteria>().ToList();
            }
            catch (InvalidSyntaxException e)
            {
                Verbose("Failed to get the criteria list.", e);
                throw new ApplicationException(Properties.Resources.ErrorApplicationFilterInvalidSyntax, e);
            }
            catch (IncorrectFormException e)
            {
                Verbose("Failed to get the criteria list.", e);
                throw new ApplicationException(Properties.Resources.ErrorApplicationFilterIncorrectForm, e);
            }
            catch (NotSupportedException e)
            {
                Verbose("Failed to get the criteria list.", e);
                throw new ApplicationException(Properties.Resources.ErrorApplicationFilterNotSupported, e);
            }
        }

        /// <summary>
        /// Returns the tagged replacement for a known legacy filter and sets applicationSource to
        /// its matching source expression. Any other filter is returned as given, and
        /// applicationSource is left untouched. A null filter makes ContainsKey throw
        /// ArgumentNullException.
        /// </summary>
        public static string ResolveLegacyApplicationFilter(string applicationFilter, ref string applicationSource)
        {
            string filter = applicationFilter;
            if (LEGACY_WINAPP_FILTER_MAP.ContainsKey(applicationFilter))
            {
                filter = LEGACY_WINAPP_FILTER_MAP[applicationFilter][0];
                applicationSource = LEGACY_WINAPP_FILTER_MAP[applicationFilter][1];
                Verbose("Legacy application filter found, replaced with new filter format.");
            }
            return filter;
        }

        /// <summary>
        /// Checks the #n# version tag and passes the body to InnerParse. The tag needs a second '#'
        /// with at least one character before it and one after it: for #1#(x) that '#' is at index
        /// 2, the version text is "1", and InnerParse receives (x). Input that does not start with
        /// '#', or a tag with nothing after it, falls through to the syntax error at the end.
        /// </summary>
        private static List<FilterExpression> Parse(string expString)
        {
            // Surrounding whitespace is dropped first, so whitespace-only input counts as empty
            // and yields an empty list.
            expString = expString != null ? expString.Trim() : null;
            if (string.IsNullOrEmpty(expString))
            {
                return new List<FilterExpression>();
            }
            if (expString.StartsWith(CHAR_VERSION_PREFIX.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                if (expString.Length > 2)
                {
                    int versionEnd = expString.IndexOf(CHAR_VERSION_PREFIX, 1);
                    // versionEnd > 1 rejects an empty tag such as ##, and the upper bound rejects
                    // a tag with no body, such as #1#.
                    if (versionEnd > 1 && versionEnd < expString.Length - 1)
                    {
                        string versionText = expString.Substring(1, versionEnd - 1);
                        int version;
                        // Version text that is not an integer is a syntax error, while a larger
                        // integer is reported as unsupported. The callers map the two cases to
                        // different resource messages.
                        if (!int.TryParse(versionText, out version))
                        {
                            throw new InvalidSyntaxException("Version is not an integer.");
                        }
                        if (version > CURRENT_VERSION)
                        {
                            throw new NotSupportedException("This version is not supported.");
                        }
                        return InnerParse(expString.Substring(versionEnd + 1));
                    }
                }
            }
            throw new InvalidSyntaxException("The expression is not in a valid format.");
        }

        /// <summary>
        /// Converts the untagged body to postfix order with a shunting-yard pass. Operators wait on
        /// a stack and move to the output by precedence or at a closing bracket. The latest macro
        /// name or quoted value waits in token until the next item gives it a role: before an
        /// operator it is emitted as VariableName, and before ')' it is emitted as ParsedValue. So
        /// ($(A)=="x") yields A, x, ==, and a comparison's right-hand value is emitted only when a
        /// ')' follows it.
        /// </summary>
        private static List<FilterExpression> InnerParse(string expString)
        {
            List<FilterExpression> output = new List<FilterExpression>();
            // Counts unmatched '(' so that a stray ')' and a missing ')' each get their own
            // message.
            int openBrackets = 0;
            // Holds at most one pending name or value. A new macro or quoted value read before the
            // pending one is emitted replaces it.
            string token = null;
            Stack<string> operators = new Stack<string>();
            for (int i = 0; i < expString.Length; i++)
            {
                // Whitespace between items is ignored; if only whitespace remains, the scan ends
                // here.
                if (!SkipSpaces(expString, ref i))
                {
                    break;
                }
                char ch = expString[i];
                if (ch == CHAR_MACRO_NAME_PREFIX)
                {
                    // A trailing '$' is reported as an unclosed name before expString[i + 1] is
                    // read, which would otherwise index past the end.
                    if (i == expString.Length - 1)
                    {
                        throw new InvalidSyntaxException("Macro name is not closed properly.");
                    }
                    if (expString[i + 1] != CHAR_MACRO_NAME_OPEN)
                    {
                        throw new InvalidSyntaxException(string.Format("'{0}' is expected after '{1}'.", CHAR_MACRO_NAME_OPEN, CHAR_MACRO_NAME_PREFIX));
                    }
                    // index starts after "$(", and start marks the first name character, which is
                    // the only one that must be a letter.
                    int index = i + 2;
                    int start = index;
                    StringBuilder name = new StringBuilder();
                    bool closed = false;
                    while (index < expString.Length)
                    {
                        char current = expString[index];
                        if (current == CHAR_MACRO_NAME_OPEN)
                        {
                            throw new InvalidSyntaxException("Macro name is not closed properly.");
                        }
                        if (current == CHAR_MACRO_NAME_CLOSE)
                        {
                            // The collected name holds only letters and digits, so Trim matters
                            // only for the empty case; $() fails here.
                            if (name.ToString().Trim().Length == 0)
                            {
                                throw new InvalidSyntaxException("Macro name is empty.");
                            }
                            token = name.ToString().Trim();
                            closed = true;
                            break;
                        }
                        if (index == start)
                        {
                            if (!char.IsLetter(current))
                            {
                                throw new InvalidSyntaxException("Macro name must start with a letter.");
                            }
                        }
                        else if (!char.IsLetterOrDigit(current))
                        {
                            throw new InvalidSyntaxException("Macro name contains character which is not an alphabet or digit.");
                        }
                        name.Append(current);
                        index++;
                    }
                    if (!closed)
                    {
                        throw new InvalidSyntaxException("Macro name is not closed properly.");
                    }
                    // i is left on the macro's closing ')' and the loop's i++ steps past it, so
                    // that bracket never reaches the bracket-counting branch below.
                    i = index;
                }
                else if (ch == CHAR_MACRO_NAME_OPEN)
                {
                    // The '(' also goes on the operator stack, where Priority ranks it -1, so no
                    // operator is popped past it.
                    openBrackets++;
                    operators.Push(ch.ToString());
                }
                else if (ch == CHAR_MACRO_NAME_CLOSE)
                {
                    // Checked before anything is popped, so a stray ')' gets this message. The
                    // catch below covers a stack that runs out before a '(' is found.
                    if (openBrackets == 0)
                    {
                        throw new InvalidSyntaxException("Brackets are not open.");
                    }
                    openBrackets--;
                    // A token waiting at ')' is emitted as a literal value, whether it was read
                    // from quotes or from a macro.
                    if (token != null)
                    {
                        output.Add(new FilterExpression { ParsedValue = token });
                    }
                    token = null;
                    try
                    {
                        // Moves each operator pushed since the matching '(' to the output; the Pop
                        // after the loop then discards the '(' itself.
                        while (!operators.Peek().Equals(CONDITION_OPEN))
                        {
                            output.Add(new FilterExpression { Operator = operators.Pop() });
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        throw new InvalidSyntaxException("Brackets are not properly closed.");
                    }
                    operators.Pop();
                }
                else if (ch == CHAR_VALUE_QUOTE)
                {
                    // Scans forward to the first quote that is not escaped by a backslash,
                    // unescaping escaped quotes and backslashes along the way.
                    int index = i + 1;
                    bool closed = false;
                    StringBuilder value = new StringBuilder();
                    while (index < expString.Length)
                    {
                        char current = expString[index];
                        if (current == CHAR_VALUE_BACKSLASH)
                        {
                            int next = index + 1;
                            // A backslash as the last character cannot start an escape, and the
                            // value could not be closed anyway.
                            if (next == expString.Length)
                            {
                                throw new InvalidSyntaxException("Already reached to the end of string.");
                            }
                            // A backslash before any other character drops out of this branch and
                            // is appended itself, so a path written with single backslashes keeps
                            // them.
                            if (VALUE_ESCAPED_CHARS.Contains(expString[next]))
                            {
                                value.Append(expString[next]);
                                index += 2;
                                continue;
                            }
                        }
                        else if (current == CHAR_VALUE_QUOTE)
                        {
                            closed = true;
                            break;
                        }
                        value.Append(current);
                        index++;
                    }
                    if (!closed)
                    {
                        throw new InvalidSyntaxException("Quote is not properly closed.");
                    }
                    // Values are trimmed, so " x " and "x" are the same value. i is left on the
                    // closing quote for the loop's i++.
                    token = value.ToString().Trim();
                    i = index;
                }
                else if (!char.IsLetterOrDigit(ch))
                {
                    // A pending token followed by an operator is a left-hand name, so it is
                    // emitted as VariableName. This applies to a quoted value too, which Evaluate
                    // would then look up in parameters.
                    if (token != null)
                    {
                        output.Add(new FilterExpression { VariableName = token });
                    }
                    token = null;
                    StringBuilder op = new StringBuilder();
                    int index = i;
                    // Collects characters up to the next letter, digit or SPECIAL_CHARS entry,
                    // then steps index back one so that i ends on the operator's last character.
                    // For =="x" the scan stops at the quote and op is ==.
                    while (index < expString.Length)
                    {
                        char current = expString[index];
                        if (char.IsLetterOrDigit(current) || SPECIAL_CHARS.Contains(current))
                        {
                            index--;
                            break;
                        }
                        op.Append(current);
                        index++;
                    }
                    // An operator that runs to the end of the string has no right operand.
                    if (index == expString.Length)
                    {
                        throw new InvalidSyntaxException("Already reached to the end of string.");
                    }
                    if (op.Length == 0)
                    {
                        throw new InvalidSyntaxException("An operator is expected.");
                    }
                    // Trim removes trailing spaces collected with the operator, so "&& " becomes
                    // "&&". Priority then throws for any text it does not list, such as ===.
                    string currentOperator = op.ToString().Trim();
                    i = index;
                    // Operators of equal or higher rank are popped first, which makes operators
                    // left-associative: in (A)||(B)||(C), the first || is output before the second
                    // is pushed.
                    while (operators.Count > 0 && Priority(operators.Peek()) >= Priority(currentOperator))
                    {
                        output.Add(new FilterExpression { Operator = operators.Pop() });
                    }
                    operators.Push(currentOperator);
                }
                else
                {
                    throw new InvalidSyntaxException("Invalid character is found.");
                }
            }
            // Any '(' left open makes the whole expression invalid. After that, the remaining
            // operators are flushed in stack order.
            if (openBrackets > 0)
            {
                throw new InvalidSyntaxException("Brackets are not properly closed.");
            }
            while (operators.Count > 0)
            {
                output.Add(new FilterExpression { Operator = operators.Pop() });
            }
            return output;
        }

        /// <summary>
        /// Advances index to the next non-whitespace character and returns whether one exists.
        /// </summary>
        private static bool SkipSpaces(string expression, ref int index)
        {
            while (index < expression.Length)
            {
                if (!char.IsWhiteSpace(expression[index]))
                {
                    break;
                }
                index++;
            }
            return index < expression.Length;
        }

        /// <summary>
        /// Ranks || as 0, &amp;&amp; as 1 and comparisons as 2. Brackets get -1, so they stay on
        /// the stack until their ')' arrives. Null, empty or unlisted text is a syntax error, and
        /// this is how unknown operators are rejected during parsing.
        /// </summary>
        private static int Priority(string x)
        {
            if (!string.IsNullOrEmpty(x))
            {
                if (x.Equals(OPERATOR_OR))
                    return 0;
                if (x.Equals(OPERATOR_AND))
                    return 1;
                if (COMPARISON_OPERATORS.Contains(x))
                    return 2;
                if (x.Equals(CONDITION_OPEN) || x.Equals(CONDITION_CLOSE))
                    return -1;
            }
            throw new InvalidSyntaxException(string.Format("Unknown operator: {0}", x));
        }

        /// <summary>
        /// One postfix item. InnerParse sets exactly one of VariableName, ParsedValue or Operator,
        /// and both evaluators check ParsedValue first, then VariableName, and otherwise treat the
        /// item as an operator.
        /// </summary>
        private class FilterExpression
        {
            private string m_variableName;
            private string m_parsedValue;
            private string m_operator;

            public string VariableName
            {
                get { return m_variableName; }
                set { m_variableName = value; }
            }

            public string ParsedValue
            {
                get { return m_parsedValue; }
                set { m_parsedValue = value; }
            }

            public string Operator
            {
                get { return m_operator; }
                set { m_operator = value; }
            }

            /// <summary>
            /// Applies Operator to two stack values. &amp;&amp; and || receive booleans from
            /// earlier comparisons, so both sides are always computed before they are combined. A
            /// null value on either side gives false for every operator, including != and !~, so
            /// ($(A)!="x") is false when A is null.
            /// </summary>
            public bool Evaluate(object val1, object val2)
            {
                if (val1 == null || val2 == null)
                {
                    Verbose("Return false because at least one of the values is null: {0} {1} {2} ", val1 ?? "<null>", Operator, val2 ?? "<null>");
                    return false;
                }
                // Each value is classified by its text, and that kind decides how the operators
                // below compare; see Operand.Create.
                var operand1 = Operand.Create(val1);
                var operand2 = Operand.Create(val2);

                Verbose("Evaluating expression: {0} {1} {2} ", operand1, Operator, operand2);
                switch (Operator)
                {
                    case OPERATOR_GREATER_THAN:
                        return operand1 > operand2;
                    case OPERATOR_GREATER_THAN_OR_EQUALS:
                        return operand1 >= operand2;
                    case OPERATOR_SMALLER_THAN:
                        return operand1 < operand2;
                    case OPERATOR_SMALLER_THAN_OR_EQUALS:
                        return operand1 <= operand2;
                    case OPERATOR_EQUALS:
                        return operand1.Equals(operand2, StringComparison.OrdinalIgnoreCase);
                    case OPERATOR_NOT_EQUALS:
                        return !operand1.Equals(operand2, StringComparison.OrdinalIgnoreCase);
                    case OPERATOR_CONTAINS:
                        return operand1.Contains(operand2, StringComparison.OrdinalIgnoreCase);
                    case OPERATOR_NOT_CONTAINS:
                        return !operand1.Contains(operand2, StringComparison.OrdinalIgnoreCase);
                    case OPERATOR_STARTS_WITH:
                        return operand1.StartsWith(operand2, StringComparison.OrdinalIgnoreCase);
                    case OPERATOR_ENDS_WITH:
                        return operand1.EndsWith(operand2, StringComparison.OrdinalIgnoreCase);
                    // Case-sensitive forms change results only where text is compared. Booleans,
                    // decimals and versions of the same kind compare by value in InnerEquals, and
                    // the contains tests always use the raw text.
                    case OPERATOR_EQUALS_CASE_SENSITIVE:
                        return operand1.Equals(operand2, StringComparison.Ordinal);
                    case OPERATOR_NOT_EQUALS_CASE_SENSITIVE:
                        return !operand1.Equals(operand2, StringComparison.Ordinal);
                    case OPERATOR_CONTAINS_CASE_SENSITIVE:
                        return operand1.Contains(operand2, StringComparison.Ordinal);
                    case OPERATOR_NOT_CONTAINS_CASE_SENSITIVE:
                        return !operand1.Contains(operand2, StringComparison.Ordinal);
                    case OPERATOR_OR:
                        return operand1.Or(operand2);
                    case OPERATOR_AND:
                        return operand1.And(operand2);
                    default:
                        // Thrown as a syntax error so that ExpressionParser.Evaluate wraps it in
                        // ApplicationException.
                        throw new InvalidSyntaxException(string.Format("Invalid operator: {0}", Operator));
                }
            }

            /// <summary>
            /// Only one of the three fields is set, so this prints that one alone; it serves log
            /// output.
            /// </summary>
            public override string ToString()
            {
                return string.Format("{0}{1}{2}", VariableName, ParsedValue, Operator);
            }

            /// <summary>
            /// Holds a value's text together with the kind it parsed as. The text is parsed again
            /// each time a comparison needs the typed value.
            /// </summary>
            private class Operand
            {
                private enum ValueType
                {
                    Boolean,
                    Decimal,
                    String,
                    Version
                }

                private readonly string m_value;
                private readonly ValueType m_type;

                public override string ToString()
                {
                    return string.Format("{0}({1})", m_value, Enum.GetName(typeof(ValueType), m_type));
                }

                /// <summary>
                /// Tries boolean first, then System.Version, then decimal, and falls back to
                /// string. Version needs two to four dot-separated numbers, so "1.5" becomes a
                /// Version and "15" a Decimal. Thus "1.5" &gt; "1.10" is false (minor 5 against
                /// 10), and "1.5" &gt; "1" throws because the kinds differ.
                /// </summary>
                public static Operand Create(object val)
                {
                    if (val == null)
                    {
                        throw new InvalidOperationException("Operand is null");
                    }

                    var value = val.ToString();

                    bool b;
                    if (bool.TryParse(value, out b))
                    {
                        return new Operand(value, ValueType.Boolean);
                    }
                    try
                    {
                        // The Version constructor throws for text that is not a version; the catch
                        // turns that into a fall-through to the decimal test.
                        if (new Version(val.ToString()) is Version)
                        {
                            return new Operand(value, ValueType.Version);
                        }
                    }
                    catch (Exception) { }

                    decimal d;
                    if (decimal.TryParse(val.ToString(), out d))
                    {
                        return new Operand(value, ValueType.Decimal);
                    }
                    return new Operand(value, ValueType.String);
                }

                private Operand(string value, ValueType type)
                {
                    m_value = value;
                    m_type = type;
                }

                /// <summary>
                /// Ordering needs numeric or version values, so booleans and plain strings such as
                /// "abc" fail here.
                /// </summary>
                private static void VerifyComparisonType(Operand operand)
                {
                    if (operand.m_type != ValueType.Decimal && operand.m_type != ValueType.Version)
                    {
                        throw new InvalidOperationException(string.Format("Invalid operand type for comparison ({0})", operand.m_type));
                    }
                }

                /// <summary>
                /// Admits all four kinds, like the contains, starts-with and ends-with checks
                /// below, so those operators work on any classified value.
                /// </summary>
                private static void VerifyEqualityType(Operand operand)
                {
                    if (operand.m_type != ValueType.Boolean && operand.m_type != ValueType.Decimal && operand.m_type != ValueType.String && operand.m_type != ValueType.Version)
                    {
                        throw new InvalidOperationException(string.Format("Invalid operand type for equals ({0})", operand.m_type));
                    }
                }

                private static void VerifyContainsType(Operand operand)
                {
                    if (operand.m_type != ValueType.Boolean && operand.m_type != ValueType.Decimal && operand.m_type != ValueType.String && operand.m_type != ValueType.Version)
                    {
                        throw new InvalidOperationException(string.Format("Invalid operand type for contains ({0})", operand.m_type));
                    }
                }

                private static void VerifyStartsWithType(Operand operand)
                {
                    if (operand.m_type != ValueType.Boolean && operand.m_type != ValueType.Decimal && operand.m_type != ValueType.String && operand.m_type != ValueType.Version)
                    {
                        throw new InvalidOperationException(string.Format("Invalid operand type for starts with ({0})", operand.m_type));
                    }
                }

                private static void VerifyEndsWithType(Operand operand)
                {
                    if (operand.m_type != ValueType.Boolean && operand.m_type != ValueType.Decimal && operand.m_type != ValueType.String && operand.m_type != ValueType.Version)
                    {
                        throw new InvalidOperationException(string.Format("Invalid operand type for ends with ({0})", operand.m_type));
                    }
                }

                /// <summary>
                /// &amp;&amp; and || need both sides to be Boolean. Comparison results always are,
                /// but a literal or parameter used directly as a side must read as true or false.
                /// </summary>
                private static void VerifyLogicalType(Operand operand)
                {
                    if (operand.m_type != ValueType.Boolean)
                    {
                        throw new InvalidOperationException(string.Format("Invalid operand type for logical operation ({0})", operand.m_type));
                    }
                }

                /// <summary>
                /// These helpers parse the stored text again and throw InvalidOperationException if
                /// it does not parse, although Create has already checked it.
                /// </summary>
                private static bool GetBoolean(string value)
                {
                    bool b;
                    if (bool.TryParse(value, out b))
                    {
                        return b;
                    }
                    throw new InvalidOperationException(string.Format("Invalid boolean value: {0}", value));
                }

                private static decimal GetDecimal(string value)
                {
                    decimal d;
                    if (decimal.TryParse(value, out d))
                    {
                        return d;
                    }
                    throw new InvalidOperationException(string.Format("Invalid decimal value: {0}", value));
                }

                private static Version GetVersion(string value)
                {
                    try
                    {
                        var dot = new Version(value);
                        return dot;
                    }
                    catch
                    {
                        throw new InvalidOperationException(string.Format("Invalid version value: {0}", value));
                    }
                }

                /// <summary>
                /// Both operands must be of the same kind. Decimal compares numerically and Version
                /// uses the clamped component comparison below; the other three ordering methods
                /// follow the same pattern.
                /// </summary>
                private bool InnerGreaterThanOrEquals(Operand operand)
                {
                    if (m_type != operand.m_type)
                    {
                        throw new InvalidOperationException(string.Format("Operand type not match for greater than or equals ({0} vs {1})", m_type, operand.m_type));
                    }
                    if (m_type == ValueType.Decimal)
                    {
                        decimal v1 = GetDecimal(m_value);
                        decimal v2 = GetDecimal(operand.m_value);
                        return v1 >= v2;
                    }
                    if (m_type == ValueType.Version)
                    {
                        var v1 = GetVersion(m_value);
                        var v2 = GetVersion(operand.m_value);
                        return VersionGreaterThan(v1, v2) || VersionEquals(v1, v2);
                    }
                    throw new InvalidOperationException(string.Format("Invalid operand type for greater than or equals ({0})", m_type));
                }

                private bool InnerGreaterThan(Operand operand)
                {
                    if (m_type != operand.m_type)
                    {
                        throw new InvalidOperationException(string.Format("Operand type not match for greater than ({0} vs {1})", m_type, operand.m_type));
                    }
                    if (m_type == ValueType.Decimal)
                    {
                        decimal v1 = GetDecimal(m_value);
                        decimal v2 = GetDecimal(operand.m_value);
                        return v1 > v2;
                    }
                    if (m_type == ValueType.Version)
                    {
                        var v1 = GetVersion(m_value);
                        var v2 = GetVersion(operand.m_value);
                        return VersionGreaterThan(v1, v2);
                    }
                    throw new InvalidOperationException(string.Format("Invalid operand type for greater than ({0})", m_type));
                }

                private bool InnerSmallerThanOrEquals(Operand operand)
                {
                    if (m_type != operand.m_type)
                    {
                        throw new InvalidOperationException(string.Format("Operand type not match for smaller than or equals ({0} vs {1})", m_type, operand.m_type));
                    }
                    if (m_type == ValueType.Decimal)
                    {
                        decimal v1 = GetDecimal(m_value);
                        decimal v2 = GetDecimal(operand.m_value);
                        return v1 <= v2;
                    }
                    if (m_type == ValueType.Version)
                    {
                        var v1 = GetVersion(m_value);
                        var v2 = GetVersion(operand.m_value);
                        return VersionSmallerThan(v1, v2) || VersionEquals(v1, v2);
                    }
                    throw new InvalidOperationException(string.Format("Invalid operand type for smaller than or equals ({0})", m_type));
                }

                private bool InnerSmallerThan(Operand operand)
                {
                    if (m_type != operand.m_type)
                    {
                        throw new InvalidOperationException(string.Format("Operand type not match for smaller than ({0} vs {1})", m_type, operand.m_type));
                    }
                    if (m_type == ValueType.Decimal)
                    {
                        decimal v1 = GetDecimal(m_value);
                        decimal v2 = GetDecimal(operand.m_value);
                        return v1 < v2;
                    }
                    if (m_type == ValueType.Version)
                    {
                        var v1 = GetVersion(m_value);
                        var v2 = GetVersion(operand.m_value);
                        return VersionSmallerThan(v1, v2);
                    }
                    throw new InvalidOperationException(string.Format("Invalid operand type for smaller than ({0})", m_type));
                }

                /// <summary>
                /// Different kinds fall back to comparing text, so "1.0" (Version) and "1"
                /// (Decimal) are unequal, while "1" and "01" are both Decimal and equal. Equal
                /// kinds other than String compare by value and ignore comparisonType, so "TRUE"
                /// :== "true" is true.
                /// </summary>
                private bool InnerEquals(Operand operand, StringComparison comparisonType)
                {
                    if (m_type != operand.m_type)
                    {
                        return string.Equals(m_value, operand.m_value, comparisonType);
                    }
                    else if (m_type == ValueType.Boolean)
                    {
                        bool b1 = GetBoolean(m_value);
                        bool b2 = GetBoolean(operand.m_value);
                        return b1 == b2;
                    }
                    else if (m_type == ValueType.Decimal)
                    {
                        decimal v1 = GetDecimal(m_value);
                        decimal v2 = GetDecimal(operand.m_value);
                        return v1 == v2;
                    }
                    else if (m_type == ValueType.Version)
                    {
                        var v1 = GetVersion(m_value);
                        var v2 = GetVersion(operand.m_value);
                        return VersionEquals(v1, v2);
                    }
                    return string.Equals(m_value, operand.m_value, comparisonType);
                }

                /// <summary>
                /// Contains, starts-with and ends-with use the raw text whatever the kind, so
                /// "10.0.1" ~~ "0.1" is true. An empty right-hand value always matches, because
                /// every string contains and starts with the empty string.
                /// </summary>
                private bool InnerContains(Operand operand, StringComparison comparisonType)
                {
                    string v1 = m_value;
                    string v2 = operand.m_value;
                    return v1.IndexOf(v2, comparisonType) >= 0;
                }

                private bool InnerStartsWith(Operand operand, StringComparison comparisonType)
                {
                    string v1 = m_value;
                    string v2 = operand.m_value;
                    return v1.StartsWith(v2, comparisonType);
                }

                private bool InnerEndsWith(Operand operand, StringComparison comparisonType)
                {
                    string v1 = m_value;
                    string v2 = operand.m_value;
                    return v1.EndsWith(v2, comparisonType);
                }

                /// <summary>
                /// Both booleans have already been computed by this point, so nothing is skipped
                /// when the left side is false.
                /// </summary>
                private bool InnerAnd(Operand operand)
                {
                    if (m_type != operand.m_type)
                    {
                        throw new InvalidOperationException(string.Format("Operand type not match for AND ({0} vs {1})", m_type, operand.m_type));
                    }
                    if (m_type == ValueType.Boolean)
                    {
                        bool v1 = GetBoolean(m_value);
                        bool v2 = GetBoolean(operand.m_value);
                        return v1 ? v2 : false;
                    }
                    throw new InvalidOperationException(string.Format("Invalid operand type for AND ({0})", m_type));
                }
                private bool InnerOr(Operand operand)
                {
                    if (m_type != operand.m_type)
                    {
                        throw new InvalidOperationException(string.Format("Operand type not match for OR ({0} vs {1})", m_type, operand.m_type));
                    }
                    if (m_type == ValueType.Boolean)
                    {
                        bool v1 = GetBoolean(m_value);
                        bool v2 = GetBoolean(operand.m_value);
                        return v1 ? true : v2;
                    }
                    throw new InvalidOperationException(string.Format("Invalid operand type for OR ({0})", m_type));
                }

                /// <summary>
                /// Compares Major, Minor, Build and Revision in that order. System.Version reports
                /// an omitted component as -1, and Math.Max clamps it to 0, so 1.2 equals 1.2.0 and
                /// 1.2 is smaller than 1.2.0.1.
                /// </summary>
                private static bool VersionGreaterThan(Version version1,Version version2)
                {
                    if (Math.Max(version1.Major, 0) > Math.Max(version2.Major, 0))
                        return true;
                    // Each else binds to the nearest if, so a lower component is reached only when
                    // every higher one is equal.
                    if (Math.Max(version1.Major, 0) == Math.Max(version2.Major, 0))
                        if (Math.Max(version1.Minor, 0) > Math.Max(version2.Minor, 0))
                            return true;
                        else if (Math.Max(version1.Minor, 0) == Math.Max(version2.Minor, 0))
                            if (Math.Max(version1.Build, 0) > Math.Max(version2.Build, 0))
                                return true;
                            else if (Math.Max(version1.Build, 0) == Math.Max(version2.Build, 0) && Math.Max(version1.Revision, 0) > Math.Max(version2.Revision, 0))
                                return true;
                    return false;
                }

                private static bool VersionSmallerThan(Version version1, Version version2)
                {
                    if (Math.Max(version1.Major, 0) < Math.Max(version2.Major, 0))
                        return true;
                    if (Math.Max(version1.Major, 0) == Math.Max(version2.Major, 0))
                        if (Math.Max(version1.Minor, 0) < Math.Max(version2.Minor, 0))
                            return true;
                        else if (Math.Max(version1.Minor, 0) == Math.Max(version2.Minor, 0))
                            if (Math.Max(version1.Build, 0) < Math.Max(version2.Build, 0))
                                return true;
                            else if (Math.Max(version1.Build, 0) == Math.Max(version2.Build, 0) && Math.Max(version1.Revision, 0) < Math.Max(version2.Revision, 0))
                                return true;
                    return false;
                }

                /// <summary>
                /// Applies the same clamping; the order of the checks does not matter because all
                /// four components must match.
                /// </summary>
                private static bool VersionEquals(Version version1, Version version2)
                {

                    return Math.Max(version1.Build, 0) == Math.Max(version2.Build, 0) &&
                            Math.Max(version1.Major, 0) == Math.Max(version2.Major, 0) &&
                            Math.Max(version1.Minor, 0) == Math.Max(version2.Minor, 0) &&
                            Math.Max(version1.Revision, 0) == Math.Max(version2.Revision, 0);
                }

                /// <summary>
                /// Each ordering operator first checks that both sides are Decimal or Version; the
                /// Inner method then requires the two kinds to match.
                /// </summary>
                public static bool operator >=(Operand operand1, Operand operand2)
                {
                    VerifyComparisonType(operand1);
                    VerifyComparisonType(operand2);
                    return operand1.InnerGreaterThanOrEquals(operand2);
                }
                
                public static bool operator >(Operand operand1, Operand operand2)
                {
                    VerifyComparisonType(operand1);
                    VerifyComparisonType(operand2);
                    return operand1.InnerGreaterThan(operand2);
                }
                
                public static bool operator <=(Operand operand1, Operand operand2)
                {
                    VerifyComparisonType(operand1);
                    VerifyComparisonType(operand2);
                    return operand1.InnerSmallerThanOrEquals(operand2);
                }
                
                public static bool operator <(Operand operand1, Operand operand2)
                {
                    VerifyComparisonType(operand1);
                    VerifyComparisonType(operand2);
                    return operand1.InnerSmallerThan(operand2);
                }

                /// <summary>
                /// Takes a StringComparison that applies only when text is compared, meaning
                /// mismatched kinds or two String values.
                /// </summary>
                public bool Equals(Operand operand, StringComparison comparisonType)
                {
                    VerifyEqualityType(this);
                    VerifyEqualityType(operand);
                    return InnerEquals(operand, comparisonType);
                }
                
                public bool Contains(Operand operand, StringComparison comparisonType)
                {
                    VerifyContainsType(this);
                    VerifyContainsType(operand);
                    return InnerContains(operand, comparisonType);
                }

                public bool StartsWith(Operand operand, StringComparison comparisonType)
                {
                    VerifyStartsWithType(this);
                    VerifyStartsWithType(operand);
                    return InnerStartsWith(operand, comparisonType);
                }

                public bool EndsWith(Operand operand, StringComparison comparisonType)
                {
                    VerifyEndsWithType(this);
                    VerifyEndsWithType(operand);
                    return InnerEndsWith(operand, comparisonType);
                }
                
                public bool And(Operand operand)
                {
                    VerifyLogicalType(this);
                    VerifyLogicalType(operand);
                    return InnerAnd(operand);
                }

                public bool Or(Operand operand)
                {
                    VerifyLogicalType(this);
                    VerifyLogicalType(operand);
                    return InnerOr(operand);
                }

                /// <summary>
                /// Object equality uses ordinal text comparison for strings and mismatched kinds,
                /// and value comparison for same-kind booleans, decimals and versions.
                /// </summary>
                public override bool Equals(object obj)
                {
                    if (obj == null || this.GetType() != obj.GetType())
                    {
                        return false;
                    }
                    return this.InnerEquals((Operand)obj, StringComparison.Ordinal);
                }

                public override int GetHashCode()
                {
                    return base.GetHashCode();
                }
            }
        }
        
        /// <summary>
        /// Raised for malformed expressions, unknown operators and results that do not reduce to
        /// one boolean; both public methods turn it into ApplicationException with the
        /// invalid-syntax resource.
        /// </summary>
        [Serializable]
        private class InvalidSyntaxException : Exception
        {
            public InvalidSyntaxException()
            {
            }

            public InvalidSyntaxException(string message)
                : base(message)
            {
            }

            public InvalidSyntaxException(string message, Exception inner)
                : base(message, inner)
            {
            }
            protected InvalidSyntaxException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
                : base(info, context) { }
        }

        /// <summary>
        /// Raised only within GetCriteriaList, when an expression parses but is not made of
        /// comparisons in OR-of-ANDs form; it is caught there and turned into ApplicationException.
        /// </summary>
        [Serializable]
        private class IncorrectFormException : Exception
        {
            public IncorrectFormException()
            {
            }

            public IncorrectFormException(string message)
                : base(message)
            {
            }

            public IncorrectFormException(string message, Exception inner)
                : base(message, inner)
            {
            }
            protected IncorrectFormException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
                : base(info, context) { }
        }
    }
}
