/*
 * Parses a small filter language, a "#<version>#" header followed by bracketed comparisons of
 * $(Name) macros against quoted values joined by && and ||, into postfix tokens with a
 * shunting-yard pass. Evaluate walks those tokens with a stack against a parameter dictionary to
 * get a bool. GetCriteriaList folds the same tokens into one criteria object per OR branch through
 * a caller-supplied factory. Both entry points go through Parse and then InnerParse, and they turn
 * the private syntax and form exceptions into ApplicationException with resource messages.
 * FilterExpression applies one binary operator by wrapping both values in Operand, which infers
 * Boolean, Version, Decimal or String from their text. ResolveLegacyApplicationFilter swaps a
 * fixed set of unversioned filter strings for versioned filter and source pairs held in static
 * tables.
 */
using Zalmevik.SolraFen.API.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace Zalmevik.SolraFen.API.Dz
{
    /// <summary>
    /// Parse the given expression, to evaluate it, to get variables or criteria list. 
    /// </summary>
    internal static class ExpressionParser
    {
        /// <summary>
        /// Current version.
        /// </summary>
        public const int CURRENT_VERSION = 1;

        /// <summary>
        /// Static, so one logger is shared by every caller of this class; setting it affects all
        /// later parses, and leaving it null just turns the Verbose calls into no-ops.
        /// </summary>
        public static ILogger Logger { get; set; }
        /// <summary>
        /// Both Verbose overloads forward only when a Logger is set, so parsing and evaluation work
        /// the same with or without logging configured.
        /// </summary>
        private static void Verbose(string message, params object[] args) { if (Logger != null) Logger.Verbose(message, args); }
        private static void Verbose(string message, Exception ex) { if (Logger != null) Logger.Verbose(message, ex); }

        /// <summary>
        /// Evaluate the given expression, return whether it matches the given parameters or not.
        /// </summary>
        /// <param name='expression'> The expression to be evaluated.</param>
        /// <param name='parameters'> parameters which will be passed into the expression.</param>
        /// <exception cref='ApplicationException'> </exception>
        public static bool Evaluate(string expression, Dictionary<string, object> parameters)
        {
            // Only InvalidSyntaxException and NotSupportedException are converted below; an
            // InvalidOperationException from a missing parameter, an empty stack or an Operand
            // type check reaches the caller unchanged.
            try
            {
                // Operand stack for postfix evaluation; it holds literal strings, parameter values
                // as supplied, and boxed bool results of operators already applied.
                Stack<object> s = new Stack<object>();

                // Tokens arrive in postfix order, e.g. ($(A)=="x") becomes variable A, literal
                // "x", operator "==".
                foreach (FilterExpression r in Parse(expression))
                {
                    // Test order matters: InnerParse sets exactly one of ParsedValue, VariableName
                    // or Operator on each token, so a token with neither of the first two is an
                    // operator.
                    if (r.ParsedValue != null)
                    {
                        s.Push(r.ParsedValue);
                    }
                    else if (!string.IsNullOrEmpty(r.VariableName))
                    {
                        // A name absent from the dictionary fails here, while a key present with a
                        // null value is pushed and later makes FilterExpression.Evaluate return
                        // false.
                        if (!parameters.ContainsKey(r.VariableName))
                        {
                            throw new InvalidOperationException(string.Format("Cannot get the value of {0}", r.VariableName));
                        }

                        // The value keeps its own type on the stack; Operand.Create classifies it
                        // later from its ToString text.
                        s.Push(parameters[r.VariableName]);
                    }
                    else
                    {
                        // The top of the stack is the right operand, so it is popped first: for
                        // ($(A)=="x"), val2 is "x" and val1 is A's value. Too few operands makes
                        // Stack.Pop throw InvalidOperationException.
                        object val2 = s.Pop();
                        object val1 = s.Pop();
                        // FilterExpression.Evaluate returns a bool that is pushed boxed, so a
                        // later && or || sees the text "True" or "False", which Operand classifies
                        // as Boolean.
                        var result = r.Evaluate(val1, val2);
                        s.Push(result);
                    }
                }

                // An empty or whitespace-only expression yields no tokens, so this Pop finds an
                // empty stack and throws InvalidOperationException.
                object resultObj = s.Pop();

                // More than one value left means the tokens did not reduce to one result, e.g.
                // ("a")("b") with no operator between the groups leaves two literals.
                if (s.Any())
                {
                    throw new InvalidSyntaxException("The operands are not consumed completely.");
                }

                bool ret;

                // The final value counts only if its text parses as a bool: #1#("true") yields
                // true with no parameters at all, while #1#("abc") ends up here and becomes an
                // ApplicationException.
                if (!bool.TryParse(resultObj.ToString(), out ret))
                {
                    throw new InvalidSyntaxException("The expression cannot be evaluated.");
                }

                return ret;
            }
            catch (InvalidSyntaxException ex)
            {
                Verbose("Failed to get the criteria list from filter with invalid syntax.", ex);
                // The resource text becomes the message callers see; the parser's own message
                // stays available as the inner exception.
                throw new ApplicationException(Resources.ErrorApplicationFilterInvalidSyntax, ex);
            }
            catch (NotSupportedException ex)
            {
                Verbose("Failed to get the criteria list from unsupported filter.", ex);
                // NotSupportedException comes from Parse when the header version is greater than
                // CURRENT_VERSION.
                throw new ApplicationException(Resources.ErrorApplicationFilterNotSupported, ex);
            }
        }
        
        /// <summary>
        /// Get the criteria list from the given expression.
        /// </summary>
        /// <typeparam name = "TCriteria" > Type of the criteria.</typeparam>
        /// <param name = "expression" > The expression to get the criteria list from.</param>
        /// <param name = "createFunc" > The function which constructs criteria from macro name and (operator, value) pair.</param>
        /// <exception cref = "ApplicationException"> </exception>
        public static IList<TCriteria> GetCriteriaList<TCriteria>(
            string expression,
            Func<Dictionary<string, KeyValuePair<string, string>>, TCriteria> createFunc)
        {
            // Besides the wrappers shared with Evaluate, this method also wraps
            // IncorrectFormException; the operator branches below turn empty-stack
            // InvalidOperationException into IncorrectFormException, so shape errors all surface
            // as ErrorApplicationFilterIncorrectForm.
            try
            {
                // Intermediate AND groups live on the stack as this dictionary type and finished
                // criteria are told apart from them by runtime type checks, which could not work
                // if TCriteria were the same type.
                if (typeof(TCriteria) == typeof(Dictionary<string, KeyValuePair<string, string>>))
                {
                    throw new IncorrectFormException("TCriteria should not be a Dictionary<string, KeyValuePair<string, string>>");
                }

                // Null or empty gives an empty list without parsing; a whitespace-only string also
                // ends with an empty list, because Parse trims it to nothing and the stack stays
                // empty.
                if (string.IsNullOrEmpty(expression))
                {
                    return new List<TCriteria>();
                }

                Verbose(string.Format("Get criteria list from expression: {0}", expression));

                var tokenList = Parse(expression);
                // Holds three kinds of item: plain strings (names and values), dictionaries of
                // name to (operator, value) for comparisons and AND groups, and TCriteria built by
                // createFunc for OR branches.
                Stack<object> s = new Stack<object>();

                foreach (FilterExpression r in tokenList)
                {
                    // Literals and names are both pushed as bare strings; which is which is
                    // settled only by their position when a comparison operator pops them.
                    if (r.ParsedValue != null)
                    {
                        s.Push(r.ParsedValue);
                    }
                    else if (!string.IsNullOrEmpty(r.VariableName))
                    {
                        // Only the name is pushed; unlike Evaluate, nothing is looked up, because
                        // the criteria describe the condition rather than test it.
                        s.Push(r.VariableName);
                    }
                    else if (r.Operator == OPERATOR_AND)
                    {
                        // AND merges two groups into one dictionary, so both operands must already
                        // be dictionaries; a TCriteria left by an OR inside an AND fails the casts
                        // with IncorrectFormException.
                        try
                        {
                            object val2 = s.Pop();
                            object val1 = s.Pop();
                            var d2 = val2 as Dictionary<string, KeyValuePair<string, string>>;

                            if (d2 == null)
                            {
                                throw new IncorrectFormException("Expression is not in a correct form.");
                            }

                            var d1 = val1 as Dictionary<string, KeyValuePair<string, string>>;

                            if (d1 == null)
                            {
                                throw new IncorrectFormException("Expression is not in a correct form.");
                            }

                            // When both sides name the same macro, the left entry wins and the
                            // right one is dropped: ($(A)=="1")&&($(A)=="2") gives {A: ("==",
                            // "1")}.
                            foreach (var d in d2)
                            {
                                if (!d1.ContainsKey(d.Key))
                                {
                                    d1.Add(d.Key, new KeyValuePair<string, string>(d.Value.Key, d.Value.Value));
                                }
                            }

                            // The left dictionary is changed in place and pushed again; the right
                            // one is no longer referenced.
                            s.Push(d1);
                        }
                        catch (InvalidOperationException ex)
                        {
                            // Stack.Pop on an empty stack means the AND had fewer than two
                            // operands.
                            throw new IncorrectFormException(ex.Message);
                        }
                    }
                    else if (r.Operator == OPERATOR_OR)
                    {
                        // OR turns each side into its own criteria object. The left side may
                        // already be a TCriteria from an earlier OR, which lets a||b||c chain:
                        // postfix a b || c || first leaves C(a), C(b), then the second OR
                        // re-pushes C(b) and adds C(c). The right side must still be a dictionary,
                        // so a||(b||c) is rejected.
                        try
                        {
                            object val2 = s.Pop();
                            object val1 = s.Pop();

                            if (val1 is TCriteria)
                            {
                                // Re-pushed as it is, so the criteria built so far stay below in
                                // source order.
                                s.Push(val1);
                            }
                            else
                            {
                                var d1 = val1 as Dictionary<string, KeyValuePair<string, string>>;

                                if (d1 == null)
                                {
                                    throw new IncorrectFormException("Expression is not in a correct form.");
                                }

                                // createFunc receives the merged dictionary of one whole AND
                                // group, e.g. {FileType: ("==", "MSC"), FileName: ("==",
                                // "WF.msc")}.
                                s.Push(createFunc(d1));
                            }

                            var d2 = val2 as Dictionary<string, KeyValuePair<string, string>>;

                            if (d2 == null)
                            {
                                throw new IncorrectFormException("Expression is not in a correct form.");
                            }

                            // Pushed after the left result, so the stack keeps criteria in the
                            // order they appear in the text.
                            s.Push(createFunc(d2));
                        }
                        catch (InvalidOperationException ex)
                        {
                            throw new IncorrectFormException(ex.Message);
                        }
                    }
                    else
                    {
                        // Every operator other than && and || is treated as a comparison; its text
                        // is recorded in the criteria as it stands and is not interpreted here.
                        try
                        {
                            // The cast turns a dictionary or criteria on the stack into null, so a
                            // comparison whose operand is itself a group fails the check below.
                            string val2 = s.Pop() as string;
                            string val1 = s.Pop() as string;

                            // The name must be non-empty, but the value may be empty:
                            // ($(Argument)=="") gives {Argument: ("==", "")}.
                            if (!string.IsNullOrEmpty(val1) && val2 != null)
                            {
                                Dictionary<string, KeyValuePair<string, string>> d = new Dictionary<string, KeyValuePair<string, string>>();
                                // Example: ($(FileName)=="WF.msc") yields a one-entry dictionary
                                // {FileName: ("==", "WF.msc")}.
                                d.Add(val1, new KeyValuePair<string, string>(r.Operator, val2));
                                s.Push(d);
                            }
                            else
                            {
                                throw new IncorrectFormException("Expression is not in a correct form.");
                            }
                        }
                        catch (InvalidOperationException ex)
                        {
                            // An empty stack here means the comparison lacked a name or a value.
                            throw new IncorrectFormException(ex.Message);
                        }
                    }
                }

                // An expression with no OR leaves a single dictionary, which is turned into the
                // one criteria object here; any other lone item is put back for the type check
                // below.
                if (s.Count == 1)
                {
                    object val = s.Pop();
                    var d = val as Dictionary<string, KeyValuePair<string, string>>;

                    if (d == null)
                    {
                        s.Push(val);
                    }
                    else
                    {
                        s.Push(createFunc(d));
                    }
                }

                // Anything on the stack that is not a TCriteria, such as a stray literal or two
                // groups with no operator between them, makes the whole expression invalid.
                if (s.Any())
                {
                    if (!s.All(c => c is TCriteria))
                    {
                        throw new InvalidSyntaxException("The expression cannot be evaluated.");
                    }
                }

                // A Stack enumerates from the top, so Reverse restores source order and the first
                // OR branch comes first in the returned list.
                return s.Reverse().OfType<TCriteria>().ToList();
            }
            catch (InvalidSyntaxException ex)
            {
                Verbose("Failed to get the criteria list.", ex);
                throw new ApplicationException(Resources.ErrorApplicationFilterInvalidSyntax, ex);
            }
            catch (IncorrectFormException ex)
            {
                Verbose("Failed to get the criteria list.", ex);
                // IncorrectFormException marks text that parsed but does not fit the OR-of-AND
                // shape that criteria need.
                throw new ApplicationException(Resources.ErrorApplicationFilterIncorrectForm, ex);
            }
            catch (NotSupportedException ex)
            {
                Verbose("Failed to get the criteria list.", ex);
                throw new ApplicationException(Resources.ErrorApplicationFilterNotSupported, ex);
            }
        }

        /// <summary>
        /// Resolve the given legacy Windows application filter.
        /// Please note that filter might be changed to new filter format and the source filter might be updated.
        /// It is very important to use the updated filter and the source filter.
        /// </summary>
        /// <param name='applicationFilter'> The Windows application filter to be resolved.</param>
        /// <param name='applicationSource'> The source of the application filter.</param>
        public static string ResolveLegacyApplicationFilter(string applicationFilter, ref string applicationSource)
        {
            // With no match, the filter is returned unchanged and applicationSource is left as the
            // caller passed it. A null applicationFilter makes the dictionary lookup throw
            // ArgumentNullException.
            string newFilter = applicationFilter;

            // Replace with new predefined application filter and source.
            if (LEGACY_WINAPP_FILTER_MAP.ContainsKey(applicationFilter))
            {
                // The lookup uses the dictionary's default comparer, so only an exact,
                // case-sensitive match of the whole string is replaced; element 0 of each entry is
                // the new filter and element 1 the new source.
                newFilter = LEGACY_WINAPP_FILTER_MAP[applicationFilter][0];
                // The caller's source variable is overwritten only on a match, through the ref
                // parameter.
                applicationSource = LEGACY_WINAPP_FILTER_MAP[applicationFilter][1];
                Verbose("Legacy application filter found, replaced with new filter format.");
            }

            return newFilter;
        }

        /// <summary>
        /// Parse the given expression, return an ordered expression arguments list.
        /// </summary>
        private static List<FilterExpression> Parse(string expString)
        {
            // The null-conditional makes a null expression behave like an empty one.
            expString = expString?.Trim();

            // No tokens is a valid result here; Evaluate then throws on its final Pop while
            // GetCriteriaList returns an empty list.
            if (string.IsNullOrEmpty(expString))
            {
                return new List<FilterExpression>();
            }

            // Check version.
            if (expString.StartsWith(CHAR_VERSION_PREFIX.ToString(), StringComparison.OrdinalIgnoreCase) && expString.Length > 2)
            {
                // Searches for the second '#' starting after the first one; for "#1#(...)" end is
                // 2 and the version text is "1".
                int end = expString.IndexOf(CHAR_VERSION_PREFIX, 1);

                // end > 1 demands at least one character between the hashes, so "##..." is
                // rejected; end < Length - 1 demands a body after the header. Failing either
                // condition falls through to the final throw.
                if (end > 1 && end < (expString.Length - 1))
                {
                    int len = end - 1;

                    // Any integer not above CURRENT_VERSION is accepted, including 0 or negative
                    // values; a header such as "#a#" throws InvalidSyntaxException.
                    if (!int.TryParse(expString.Substring(1, len), out int version))
                    {
                        throw new InvalidSyntaxException("Version is not an integer.");
                    }
                    else if (version > CURRENT_VERSION)
                    {
                        // Callers turn this into ErrorApplicationFilterNotSupported rather than a
                        // syntax error.
                        throw new NotSupportedException("This version is not supported.");
                    }

                    // Only the body after the second '#' is tokenised; the header produces no
                    // tokens.
                    return InnerParse(expString.Substring(end + 1));
                }
            }

            // Reached by every expression without a well-formed header, including the legacy
            // filters, which begin with '(' rather than '#'.
            throw new InvalidSyntaxException("The expression is not in a valid format.");
        }

        /// <summary>
        /// Inner method to parse the expression.
        /// </summary>
        /// <param name='expString'> The expression to be parsed.</param>
        private static List<FilterExpression> InnerParse(string expString)
        {
            // Output queue of the shunting-yard pass, filled in postfix order.
            var tokenList = new List<FilterExpression>();
            int bracketCount = 0;
            // Last macro name or quoted text not yet emitted. Its role is decided by what follows,
            // not by how it was written: before an operator it becomes a VariableName token,
            // before ')' a ParsedValue literal. So ("x"=="y") makes "x" a variable name, and a
            // value is emitted only when a ')' follows it.
            string parsedValue = null;
            // operator stack.
            Stack<string> s = new Stack<string>();

            // Each branch leaves i on the last character of its token, so the loop's i++ moves to
            // the start of the next one.
            for (int i = 0; i < expString.Length; i++)
            {
                // SkipSpaces moves i past whitespace in place; false means only trailing
                // whitespace remained.
                if (!SkipSpaces(expString, ref i))
                {
                    continue;
                }

                char c = expString[i];

                // Start of macro name
                if (c == CHAR_MACRO_NAME_PREFIX)
                {
                    // $ is the last token of exp string
                    if (i == expString.Length - 1)
                    {
                        // A '$' as the final character cannot start a macro.
                        throw new InvalidSyntaxException("Macro name is not closed properly.");
                    }

                    // macro name prefixed with $ is not started by (
                    if (expString[i + 1] != CHAR_MACRO_NAME_OPEN)
                    {
                        throw new InvalidSyntaxException(string.Format("'{0}' is expected after '{1}'.", CHAR_MACRO_NAME_OPEN, CHAR_MACRO_NAME_PREFIX));
                    }

                    // Skips the '$' and '(' so j points at the first character of the name.
                    int j = i + 2;
                    int start = j;
                    var sb = new StringBuilder();
                    var closed = false;

                    while (j < expString.Length)
                    {
                        var c2 = expString[j];

                        // New ( is found, that's illegal.
                        if (c2 == CHAR_MACRO_NAME_OPEN)
                        {
                            // A second '(' before the closing ')' means the macro name was never
                            // closed.
                            throw new InvalidSyntaxException("Macro name is not closed properly.");
                        }

                        // end of macro name
                        if (c2 == CHAR_MACRO_NAME_CLOSE)
                        {
                            // "$()" is rejected; a name of only whitespace cannot reach this check
                            // because whitespace already fails the character tests below.
                            if (sb.ToString().Trim().Length == 0)
                            {
                                throw new InvalidSyntaxException("Macro name is empty.");
                            }

                            parsedValue = sb.ToString().Trim();
                            closed = true;
                            break;
                        }

                        // First operand character must be alphabet.
                        if (j == start)
                        {
                            // The first character must be a letter and later ones letters or
                            // digits, so "$(File Name)", "$(_x)" and "$(1a)" all throw.
                            if (!char.IsLetter(c2))
                            {
                                throw new InvalidSyntaxException("Macro name must start with a letter.");
                            }
                        }
                        else if (!char.IsLetterOrDigit(c2))
                        {
                            throw new InvalidSyntaxException("Macro name contains character which is not an alphabet or digit.");
                        }

                        sb.Append(c2);
                        j++;
                    }

                    if (!closed)
                    {
                        throw new InvalidSyntaxException("Macro name is not closed properly.");
                    }

                    // Leaves i on the macro's own ')' so the loop steps past it instead of
                    // treating it as a closing bracket.
                    i = j;
                }
                // start of bracket.
                else if (c == CHAR_MACRO_NAME_OPEN)
                {
                    // The depth is counted apart from the operator stack, so a ')' with nothing
                    // open is reported before the stack is searched.
                    bracketCount++;
                    // Stored as "(" so it matches CONDITION_OPEN; its priority of -1 means no
                    // operator pops it, making it a barrier for the group.
                    s.Push(c.ToString());
                }
                // end of bracket.
                else if (c == CHAR_MACRO_NAME_CLOSE)
                {
                    if (bracketCount == 0)
                    {
                        throw new InvalidSyntaxException("Brackets are not open.");
                    }

                    bracketCount--;

                    // The text waiting before a closing bracket is the right-hand side of the
                    // group's comparison, so it is emitted as a literal.
                    if (parsedValue != null)
                    {
                        tokenList.Add(new FilterExpression { ParsedValue = parsedValue });
                    }

                    // Cleared so the same text is not emitted again as a variable name by a later
                    // operator.
                    parsedValue = null;

                    try
                    {
                        // Moves the operators of the closing group to the output; if no "(" is
                        // found, Peek on the emptied stack throws InvalidOperationException, which
                        // is reported as a syntax error.
                        while (!s.Peek().Equals(CONDITION_OPEN))
                        {
                            tokenList.Add(new FilterExpression { Operator = s.Pop() });
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        throw new InvalidSyntaxException("Brackets are not properly closed.");
                    }

                    // Discards the "(" itself; brackets never appear in the token list.
                    s.Pop();
                }
                // quot is always treated as the beginning of string, because variable name cannot contains white space and it is checked in other part.
                else if (c == CHAR_VALUE_QUOTE)
                {
                    // Starts just after the opening quote.
                    int j = i + 1;
                    bool closed = false;
                    var sb = new StringBuilder();

                    while (j < expString.Length)
                    {
                        var c2 = expString[j];

                        // Only \" and \\ are escapes and yield the second character; a backslash
                        // before any other character is kept as is, so "%systemroot%\system32"
                        // keeps its backslash. A backslash as the last character throws.
                        if (c2 == CHAR_VALUE_BACKSLASH)
                        {
                            int k = j + 1;

                            // We have already reached the end of the string without closing the quote.
                            if (k == expString.Length)
                            {
                                throw new InvalidSyntaxException("Already reached to the end of string.");
                            }
                            else if (VALUE_ESCAPED_CHARS.Contains(expString[k]))
                            {
                                sb.Append(expString[k]);
                                j += 2;
                                continue;
                            }
                        }
                        else if (c2 == CHAR_VALUE_QUOTE)
                        {
                            // An unescaped quote ends the value; an escaped one was already
                            // consumed in the branch above.
                            closed = true;
                            break;
                        }

                        sb.Append(c2);
                        j++;
                    }

                    if (!closed)
                    {
                        throw new InvalidSyntaxException("Quote is not properly closed.");
                    }

                    // The value is trimmed, so " a " becomes "a"; an empty pair of quotes gives ""
                    // rather than null and is still emitted as a value.
                    parsedValue = sb.ToString().Trim();
                    // Leaves i on the closing quote so the loop continues after it.
                    i = j;
                }
                // alphabet or digit outside of a macro name or a quoted value is not allowed.
                else if (char.IsLetterOrDigit(c))
                {
                    // Bare words or numbers are rejected, so every value must be quoted and every
                    // name written as $(Name).
                    throw new InvalidSyntaxException("Invalid character is found.");
                }
                else
                {
                    string op = c.ToString();

                    if (parsedValue != null)
                    {
                        // The text just read sits before an operator, so it becomes the left
                        // operand and is emitted as a variable name.
                        tokenList.Add(new FilterExpression { VariableName = parsedValue });
                    }

                    parsedValue = null;
                    var sb = new StringBuilder();

                    // Starts at the current character so it becomes the first character of the
                    // operator.
                    int j = i;

                    for (; j < expString.Length; j++)
                    {
                        var c2 = expString[j];

                        // The operator is the run of characters up to the next letter, digit or
                        // one of $ ( ) ", so in =="x" the run stops at the quote and in &&( at the
                        // bracket. j-- leaves j on the last character that belongs to the
                        // operator.
                        if (char.IsLetterOrDigit(c2) || SPECIAL_CHARS.Contains(c2))
                        {
                            j--;
                            break;
                        }

                        sb.Append(c2);
                    }

                    // A run that reaches the end of the text means an operator with no right
                    // operand, e.g. ("x")&& throws here.
                    if (j == expString.Length)
                    {
                        throw new InvalidSyntaxException("Already reached to the end of string.");
                    }
                    else if (sb.Length == 0)
                    {
                        throw new InvalidSyntaxException("An operator is expected.");
                    }

                    // Trimming drops spaces between the operator and the next token ("== " becomes
                    // "=="), but spaces inside the run remain, so "= =" becomes an unknown
                    // operator.
                    op = sb.ToString().Trim();
                    i = j;

                    // Shunting-yard step: operators of equal or higher priority are popped first,
                    // so a&&b&&c becomes a b && c && and a||b&&c becomes a b c && ||. "(" has
                    // priority -1, so it stays on the stack.
                    while (s.Count > 0 && Priority(s.Peek()) >= Priority(op))
                    {
                        tokenList.Add(new FilterExpression { Operator = s.Pop() });
                    }

                    s.Push(op);
                }
            }

            // An open bracket without a matching ')' is rejected once the text is exhausted.
            if (bracketCount > 0)
            {
                throw new InvalidSyntaxException("Brackets are not properly closed.");
            }

            // Remaining operators go out top first, giving the lowest-priority operator the last
            // place in postfix order.
            while (s.Count > 0)
            {
                tokenList.Add(new FilterExpression { Operator = s.Pop() });
            }

            return tokenList;
        }

        /// <summary>
        /// Skip white spaces, before return index must point to a non-empty character.
        /// </summary>
        /// <param name='expression'> The expression.</param>
        /// <param name='index'> The index of the character.</param>
        private static bool SkipSpaces(string expression, ref int index)
        {
            // Advances index in place; when only whitespace remains, index ends equal to the
            // string length.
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
        /// Ranks || (0) below &amp;&amp; (1) below comparisons (2); brackets rank -1 so no operator
        /// displaces them. Null, empty or unlisted text throws, so a new comparison operator must
        /// be added to COMPARISON_OPERATORS.
        /// </summary>
        private static int Priority(string x)
        {
            if (!string.IsNullOrEmpty(x))
            {
                if (x.Equals(OPERATOR_OR))
                {
                    return 0;
                }
                else if (x.Equals(OPERATOR_AND))
                {
                    return 1;
                }
                else if (COMPARISON_OPERATORS.Contains(x))
                {
                    return 2;
                }
                else if (x.Equals(CONDITION_OPEN) || x.Equals(CONDITION_CLOSE))
                {
                    return -1;
                }
            }

            throw new InvalidSyntaxException($"Unknown operator: {x}");
        }

        /// <summary>
        /// One postfix token; callers tell literal, variable and operator tokens apart by which
        /// property is set.
        /// </summary>
        private class FilterExpression
        {
            public string VariableName { get; set; }

            public string ParsedValue { get; set; }

            public string Operator { get; set; }

            /// <summary>
            /// val1 is the left operand and val2 the right one, in the order Evaluate pops them.
            /// </summary>
            public bool Evaluate(object val1, object val2)
            {
                // A null on either side gives false for every operator, including != and !~,
                // before the operator text is even checked.
                if (val1 == null || val2 == null)
                {
                    Verbose("Return false because at least one of the values is null: {0} {1} {2} ", val1 ?? "<null>", Operator, val2 ?? "<null>");
                    return false;
                }

                // Both values are classified only from their text, so a parameter's original .NET
                // type does not matter once it reaches here.
                var operand1 = Operand.Create(val1);
                var operand2 = Operand.Create(val2);
                Verbose("Evaluating expression: {0} {1} {2} ", operand1, Operator, operand2);

                // Matches the exact operator text; unknown text throws InvalidSyntaxException,
                // which Evaluate reports as an invalid-syntax error.
                switch (Operator)
                {
                    // The four ordering operators need both sides to be Decimal or both Version;
                    // any other combination throws InvalidOperationException.
                    case ">": return operand1 > operand2;
                    case OPERATOR_GREATER_THAN_OR_EQUALS: return operand1 >= operand2;
                    case "<": return operand1 < operand2;
                    case OPERATOR_SMALLER_THAN_OR_EQUALS: return operand1 <= operand2;
                    // Plain operators compare with OrdinalIgnoreCase and the ':' forms with
                    // Ordinal; for Boolean, Decimal and Version operands of the same type the
                    // parsed values are compared and the case setting has no effect.
                    case OPERATOR_EQUALS: return operand1.Equals(operand2, StringComparison.OrdinalIgnoreCase);
                    case OPERATOR_NOT_EQUALS: return !operand1.Equals(operand2, StringComparison.OrdinalIgnoreCase);
                    // Contains works on the raw text even for numbers: "105" ~~ "05" is true.
                    case OPERATOR_CONTAINS: return operand1.Contains(operand2, StringComparison.OrdinalIgnoreCase);
                    case OPERATOR_NOT_CONTAINS: return !operand1.Contains(operand2, StringComparison.OrdinalIgnoreCase);
                    case OPERATOR_STARTS_WITH: return operand1.StartsWith(operand2, StringComparison.OrdinalIgnoreCase);
                    case OPERATOR_ENDS_WITH: return operand1.EndsWith(operand2, StringComparison.OrdinalIgnoreCase);
                    case OPERATOR_EQUALS_CASE_SENSITIVE: return operand1.Equals(operand2, StringComparison.Ordinal);
                    case OPERATOR_NOT_EQUALS_CASE_SENSITIVE: return !operand1.Equals(operand2, StringComparison.Ordinal);
                    case OPERATOR_CONTAINS_CASE_SENSITIVE: return operand1.Contains(operand2, StringComparison.Ordinal);
                    case OPERATOR_NOT_CONTAINS_CASE_SENSITIVE: return !operand1.Contains(operand2, StringComparison.Ordinal);
                    // Both sides have already been computed by the time this runs, so || and && do
                    // not short-circuit; each side must be Boolean text.
                    case OPERATOR_OR: return operand1.Or(operand2);
                    case OPERATOR_AND: return operand1.And(operand2);
                    default:
                        throw new InvalidSyntaxException(string.Format("Invalid operator: {0}", Operator));
                }
            }

            public override string ToString()
            {
                // Only one of the three properties is set on a parsed token, so this prints that
                // one, for logging.
                return string.Format("{0}{1}{2}", VariableName, ParsedValue, Operator);
            }

            /// <summary>
            /// An immutable pair of the operand's original text and its inferred type; typed values
            /// are parsed again from the text on each operation.
            /// </summary>
            private class Operand
            {
                private enum ValueType
                {
                    Boolean,
                    Decimal,
                    String,
                    Version
                };

                /// <summary>
                /// Used in the Verbose log, e.g. "10(Decimal)".
                /// </summary>
                public override string ToString()
                {
                    return $"{m_value}({Enum.GetName(typeof(ValueType), m_type)})";
                }

                private readonly string m_value;
                private readonly ValueType m_type;

                /// <summary>
                /// Types are tried in order Boolean, Version, Decimal, String, and the order
                /// matters: "1.5" is a Version, not the decimal 1.5, while "10" (a single
                /// component, rejected by Version) is Decimal. So "1.5" &gt; "1.10" is false (minor
                /// 5 &lt; 10), and "1.5" &gt; "10" throws a type mismatch.
                /// </summary>
                public static Operand Create(object val)
                {
                    if (val == null)
                    {
                        throw new InvalidOperationException("Operand is null");
                    }

                    string value = val.ToString();
                    bool bVal;

                    // bool.TryParse accepts "true" and "false" in any case, so "TRUE" is Boolean.
                    if (bool.TryParse(value, out bVal))
                    {
                        return new Operand(value, ValueType.Boolean);
                    }

                    try
                    {
                        // The constructor serves only as a test, needing two to four dot-separated
                        // non-negative integers; any exception means the text is not a Version and
                        // the next type is tried.
                        new Version(val.ToString());
                        return new Operand(value, ValueType.Version);
                    }
                    catch (Exception)
                    {
                    }

                    decimal dcVal;

                    // Uses the current culture's number format; "-3" becomes Decimal, and text
                    // that parses as nothing else, including the empty string, falls through to
                    // String.
                    if (decimal.TryParse(val.ToString(), out dcVal))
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
                /// Ordering is defined only for Decimal and Version; Boolean and String operands
                /// throw here.
                /// </summary>
                private static void VerifyComparisonType(Operand operand)
                {
                    if (operand.m_type != ValueType.Decimal && operand.m_type != ValueType.Version)
                    {
                        throw new InvalidOperationException(string.Format("Invalid operand type for comparison ({0})", operand.m_type));
                    }
                }

                /// <summary>
                /// Accepts all four ValueType members, as do the contains, starts-with and
                /// ends-with checks below, so only ordering and logical operators restrict the
                /// operand type.
                /// </summary>
                private static void VerifyEqualityType(Operand operand)
                {
                    if (operand.m_type != ValueType.Boolean &&
                        operand.m_type != ValueType.Decimal &&
                        operand.m_type != ValueType.String &&
                        operand.m_type != ValueType.Version)
                    {
                        throw new InvalidOperationException(string.Format("Invalid operand type for equals ({0})", operand.m_type));
                    }
                }

                private static void VerifyContainsType(Operand operand)
                {
                    if (operand.m_type != ValueType.Boolean &&
                        operand.m_type != ValueType.Decimal &&
                        operand.m_type != ValueType.String &&
                        operand.m_type != ValueType.Version)
                    {
                        throw new InvalidOperationException(string.Format("Invalid operand type for contains ({0})", operand.m_type));
                    }
                }

                private static void VerifyStartsWithType(Operand operand)
                {
                    if (operand.m_type != ValueType.Boolean &&
                        operand.m_type != ValueType.Decimal &&
                        operand.m_type != ValueType.String &&
                        operand.m_type != ValueType.Version)
                    {
                        throw new InvalidOperationException(string.Format("Invalid operand type for starts with ({0})", operand.m_type));
                    }
                }

                private static void VerifyEndsWithType(Operand operand)
                {
                    if (operand.m_type != ValueType.Boolean &&
                        operand.m_type != ValueType.Decimal &&
                        operand.m_type != ValueType.String &&
                        operand.m_type != ValueType.Version)
                    {
                        throw new InvalidOperationException(string.Format("Invalid operand type for ends with ({0})", operand.m_type));
                    }
                }

                /// <summary>
                /// &amp;&amp; and || require Boolean text on both sides, such as the results pushed
                /// by earlier comparisons.
                /// </summary>
                private static void VerifyLogicalType(Operand operand)
                {
                    if (operand.m_type != ValueType.Boolean)
                    {
                        throw new InvalidOperationException(string.Format("Invalid operand type for logical operation ({0})", operand.m_type));
                    }
                }

                /// <summary>
                /// The text was already classified as Boolean by Create, so this re-parse matches
                /// it; failure throws InvalidOperationException.
                /// </summary>
                private static bool GetBoolean(string value)
                {
                    bool result;

                    if (bool.TryParse(value, out result))
                    {
                        return result;
                    }

                    throw new InvalidOperationException(string.Format("Invalid boolean value: {0}", value));
                }

                /// <summary>
                /// Re-parses with the same culture-dependent rules Create used.
                /// </summary>
                private static decimal GetDecimal(string value)
                {
                    decimal number;

                    if (decimal.TryParse(value, out number))
                    {
                        return number;
                    }

                    throw new InvalidOperationException(string.Format("Invalid decimal value: {0}", value));
                }

                /// <summary>
                /// Any exception from the Version constructor is replaced by
                /// InvalidOperationException carrying the text.
                /// </summary>
                private static Version GetVersion(string value)
                {
                    try
                    {
                        return new Version(value);
                    }
                    catch
                    {
                        throw new InvalidOperationException(string.Format("Invalid version value: {0}", value));
                    }
                }

                /// <summary>
                /// Both operands must have the same type: "10" &gt;= "9.0" throws because the left
                /// is Decimal and the right is Version.
                /// </summary>
                private bool InnerGreaterThanOrEquals(Operand operand)
                {
                    if (m_type != operand.m_type)
                    {
                        throw new InvalidOperationException(string.Format("Operand type not match for greater than or equals ({0} vs {1})", m_type, operand.m_type));
                    }

                    if (m_type == ValueType.Decimal)
                    {
                        var thisVal = GetDecimal(m_value);
                        var otherVal = GetDecimal(operand.m_value);
                        return thisVal >= otherVal;
                    }
                    else if (m_type == ValueType.Version)
                    {
                        var thisVal = GetVersion(m_value);
                        var otherVal = GetVersion(operand.m_value);
                        // Missing version components count as 0, so "1.2" >= "1.2.0" is true
                        // through VersionEquals.
                        return VersionGreaterThan(thisVal, otherVal) || VersionEquals(thisVal, otherVal);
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
                        var thisVal = GetDecimal(m_value);
                        var otherVal = GetDecimal(operand.m_value);
                        return thisVal > otherVal;
                    }
                    else if (m_type == ValueType.Version)
                    {
                        var thisVal = GetVersion(m_value);
                        var otherVal = GetVersion(operand.m_value);
                        return VersionGreaterThan(thisVal, otherVal);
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
                        var thisVal = GetDecimal(m_value);
                        var otherVal = GetDecimal(operand.m_value);
                        return thisVal <= otherVal;
                    }
                    else if (m_type == ValueType.Version)
                    {
                        var thisVal = GetVersion(m_value);
                        var otherVal = GetVersion(operand.m_value);
                        return VersionSmallerThan(thisVal, otherVal) || VersionEquals(thisVal, otherVal);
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
                        var thisVal = GetDecimal(m_value);
                        var otherVal = GetDecimal(operand.m_value);
                        return thisVal < otherVal;
                    }
                    else if (m_type == ValueType.Version)
                    {
                        var thisVal = GetVersion(m_value);
                        var otherVal = GetVersion(operand.m_value);
                        return VersionSmallerThan(thisVal, otherVal);
                    }

                    throw new InvalidOperationException(string.Format("Invalid operand type for smaller than ({0})", m_type));
                }

                /// <summary>
                /// Different types fall back to comparing the raw text with comparisonType: "1.0"
                /// (Version) == "1" (Decimal) is false. Same types compare parsed values, so "5" ==
                /// "05" is true and "TRUE" :== "true" is true.
                /// </summary>
                private bool InnerEquals(Operand operand, StringComparison comparisonType)
                {
                    if (m_type != operand.m_type)
                    {
                        return string.Equals(m_value, operand.m_value, comparisonType);
                    }

                    if (m_type == ValueType.Boolean)
                    {
                        var thisVal = GetBoolean(m_value);
                        var otherVal = GetBoolean(operand.m_value);
                        return thisVal == otherVal;
                    }
                    else if (m_type == ValueType.Decimal)
                    {
                        var thisVal = GetDecimal(m_value);
                        var otherVal = GetDecimal(operand.m_value);
                        return thisVal == otherVal;
                    }
                    else if (m_type == ValueType.Version)
                    {
                        var thisVal = GetVersion(m_value);
                        var otherVal = GetVersion(operand.m_value);
                        return VersionEquals(thisVal, otherVal);
                    }
                    else
                    {
                        // Only String operands actually use the requested case sensitivity.
                        return string.Equals(m_value, operand.m_value, comparisonType);
                    }
                }

                /// <summary>
                /// Raw text of both operands, whatever their types; an empty right-hand text
                /// matches any left-hand text because IndexOf of "" returns 0.
                /// </summary>
                private bool InnerContains(Operand operand, StringComparison comparisonType)
                {
                    var val1 = this.m_value;
                    var val2 = operand.m_value;
                    return val1.IndexOf(val2, comparisonType) >= 0;
                }

                /// <summary>
                /// Raw-text prefix test using the requested comparison.
                /// </summary>
                private bool InnerStartsWith(Operand operand, StringComparison comparisonType)
                {
                    var val1 = this.m_value;
                    var val2 = operand.m_value;
                    return val1.StartsWith(val2, comparisonType);
                }

                /// <summary>
                /// Raw-text suffix test using the requested comparison.
                /// </summary>
                private bool InnerEndsWith(Operand operand, StringComparison comparisonType)
                {
                    var val1 = this.m_value;
                    var val2 = operand.m_value;
                    return val1.EndsWith(val2, comparisonType);
                }

                /// <summary>
                /// VerifyLogicalType has already required Boolean on both sides, so the type checks
                /// here pass for calls made through And.
                /// </summary>
                private bool InnerAnd(Operand operand)
                {
                    if (m_type != operand.m_type)
                    {
                        throw new InvalidOperationException(string.Format("Operand type not match for AND ({0} vs {1})", m_type, operand.m_type));
                    }

                    if (m_type == ValueType.Boolean)
                    {
                        var thisVal = GetBoolean(m_value);
                        var otherVal = GetBoolean(operand.m_value);
                        return thisVal && otherVal;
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
                        var thisVal = GetBoolean(m_value);
                        var otherVal = GetBoolean(operand.m_value);
                        return thisVal || otherVal;
                    }

                    throw new InvalidOperationException(string.Format("Invalid operand type for OR ({0})", m_type));
                }

                private static bool VersionGreaterThan(Version version1, Version version2)
                {
                    if (Math.Max(version1.Major, 0) > Math.Max(version2.Major, 0))
                    {
                        return true;
                    }
                    else if (Math.Max(version1.Major, 0) == Math.Max(version2.Major, 0))
                    {
                        if (Math.Max(version1.Minor, 0) > Math.Max(version2.Minor, 0))
                        {
                            return true;
                        }
                        else if (Math.Max(version1.Minor, 0) == Math.Max(version2.Minor, 0))
                        {
                            if (Math.Max(version1.Build, 0) > Math.Max(version2.Build, 0))
                            {
                                return true;
                            }
                            else if (Math.Max(version1.Build, 0) == Math.Max(version2.Build, 0) &&
                                Math.Max(version1.Revision, 0) > Math.Max(version2.Revision, 0))
                            {
                                return true;
                            }
                        }
                    }

                    return false;
                }

                private static bool VersionSmallerThan(Version version1, Version version2)
                {
                    if (Math.Max(version1.Major, 0) < Math.Max(version2.Major, 0))
                    {
                        return true;
                    }
                    else if (Math.Max(version1.Major, 0) == Math.Max(version2.Major, 0))
                    {
                        if (Math.Max(version1.Minor, 0) < Math.Max(version2.Minor, 0))
                        {
                            return true;
                        }
                        else if (Math.Max(version1.Minor, 0) == Math.Max(version2.Minor, 0))
                        {
                            if (Math.Max(version1.Build, 0) < Math.Max(version2.Build, 0))
                            {
                                return true;
                            }
                            else if (Math.Max(version1.Build, 0) == Math.Max(version2.Build, 0) &&
                                Math.Max(version1.Revision, 0) < Math.Max(version2.Revision, 0))
                            {
                                return true;
                            }
                        }
                    }

                    return false;
                }

                private static bool VersionEquals(Version version1, Version version2)
                {
                    return Math.Max(version1.Build, 0) == Math.Max(version2.Build, 0) &&
                        Math.Max(version1.Major, 0) == Math.Max(version2.Major, 0) &&
                        Math.Max(version1.Minor, 0) == Math.Max(version2.Minor, 0) &&
                        Math.Max(version1.Revision, 0) == Math.Max(version2.Revision, 0);
                }

                /// <summary>
                /// The ordering operators check that each side is Decimal or Version, then the
                /// Inner method also requires both sides to share that type.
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
                /// Public string-style operations check both operand types, then delegate with the
                /// comparison setting chosen by FilterExpression.Evaluate.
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
                /// Object equality requires the same runtime type and then uses InnerEquals with
                /// Ordinal, i.e. the case-sensitive rules of :==.
                /// </summary>
                public override bool Equals(object obj)
                {
                    return obj != null && GetType() == obj.GetType() && InnerEquals((Operand)obj, StringComparison.Ordinal);
                }

                public override int GetHashCode()
                {
                    return base.GetHashCode();
                }
            }
        }

        /// <summary>
        /// Raised for malformed headers, tokens, brackets and operators; being private, callers
        /// only see it as the inner exception of an ApplicationException with
        /// ErrorApplicationFilterInvalidSyntax.
        /// </summary>
        [Serializable]
        private class InvalidSyntaxException : Exception
        {
            //
            // For guidelines regarding the creation of new exception types, see
            //    http://msdn.microsoft.com/library/default.asp?url=/library/en-us/cpgenref/html/cpconerrorraisinghandlingguidelines.asp
            // and
            //    http://msdn.microsoft.com/library/default.asp?url=/library/en-us/dncscol/html/csharp07192001.asp
            //

            public InvalidSyntaxException()
            {
            }

            public InvalidSyntaxException(string message) : base(message)
            {
            }

            public InvalidSyntaxException(string message, Exception inner) : base(message, inner)
            {
            }

            /// <summary>
            /// Serialization constructor that pairs with the Serializable attribute so the
            /// exception can be rebuilt from SerializationInfo.
            /// </summary>
            protected InvalidSyntaxException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
            {
            }
        }

        /// <summary>
        /// Raised only by GetCriteriaList, when text parses but cannot be shaped into OR branches
        /// of AND groups of comparisons.
        /// </summary>
        [Serializable]
        private class IncorrectFormException : Exception
        {
            //
            // For guidelines regarding the creation of new exception types, see
            //    http://msdn.microsoft.com/library/default.asp?url=/library/en-us/cpgenref/html/cpconerrorraisinghandlingguidelines.asp
            // and
            //    http://msdn.microsoft.com/library/default.asp?url=/library/en-us/dncscol/html/csharp07192001.asp
            //

            public IncorrectFormException()
            {
            }

            public IncorrectFormException(string message) : base(message)
            {
            }

            public IncorrectFormException(string message, Exception inner) : base(message, inner)
            {
            }

            protected IncorrectFormException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
            {
            }
        }

        /// <summary>
        /// Encloses the version number at the start of every expression, as in "#1#".
        /// </summary>
        private const char CHAR_VERSION_PREFIX = '#';
        /// <summary>
        /// '$' must be followed directly by '(' to start a macro name; the same brackets also group
        /// conditions.
        /// </summary>
        private const char CHAR_MACRO_NAME_PREFIX = '$';
        private const char CHAR_MACRO_NAME_OPEN = '(';
        private const char CHAR_MACRO_NAME_CLOSE = ')';
        /// <summary>
        /// Quotes delimit values; inside them a backslash escapes only a quote or another
        /// backslash.
        /// </summary>
        private const char CHAR_VALUE_QUOTE = '\"';
        private const char CHAR_VALUE_BACKSLASH = '\\';

        /// <summary>
        /// String forms of the brackets, used on the operator stack and in Priority.
        /// </summary>
        private const string CONDITION_OPEN = "(";
        private const string CONDITION_CLOSE = ")";

        /// <summary>
        /// Plain operators compare ignoring case and ':' forms compare case-sensitively. A new
        /// operator must appear in COMPARISON_OPERATORS and in the switch of
        /// FilterExpression.Evaluate, and may not contain letters, digits or the SPECIAL_CHARS,
        /// which end an operator run.
        /// </summary>
        public const string OPERATOR_EQUALS = "==";
        public const string OPERATOR_EQUALS_CASE_SENSITIVE = ":==";
        public const string OPERATOR_NOT_EQUALS = "!=";
        public const string OPERATOR_NOT_EQUALS_CASE_SENSITIVE = ":!=";
        public const string OPERATOR_CONTAINS = "~~";
        public const string OPERATOR_CONTAINS_CASE_SENSITIVE = ":~~";
        public const string OPERATOR_NOT_CONTAINS = "!~";
        public const string OPERATOR_NOT_CONTAINS_CASE_SENSITIVE = ":!~";
        public const string OPERATOR_GREATER_THAN = ">";
        public const string OPERATOR_GREATER_THAN_OR_EQUALS = ">=";
        public const string OPERATOR_SMALLER_THAN = "<";
        public const string OPERATOR_SMALLER_THAN_OR_EQUALS = "<=";
        public const string OPERATOR_STARTS_WITH = "@=";
        public const string OPERATOR_ENDS_WITH = "%=";
        /// <summary>
        /// || and &amp;&amp; stay private; GetCriteriaList treats them as structure rather than as
        /// criteria operators.
        /// </summary>
        private const string OPERATOR_OR = "||";
        private const string OPERATOR_AND = "&&";

        /// <summary>
        /// Characters that end an operator run in InnerParse, together with letters and digits.
        /// </summary>
        private static readonly char[] SPECIAL_CHARS = { CHAR_MACRO_NAME_PREFIX, CHAR_MACRO_NAME_OPEN, CHAR_MACRO_NAME_CLOSE, CHAR_VALUE_QUOTE };
        /// <summary>
        /// The only characters a backslash escapes inside a quoted value.
        /// </summary>
        private static readonly char[] VALUE_ESCAPED_CHARS = { CHAR_VALUE_QUOTE, CHAR_VALUE_BACKSLASH };
        /// <summary>
        /// Priority ranks every string listed here as a comparison (2); text missing from this list
        /// is reported as an unknown operator.
        /// </summary>
        private static readonly string[] COMPARISON_OPERATORS = { "==", ":==", "!=", ":!=", "~~", ":~~", "!~", ":!~", ">", ">=", "<", "<=", "@=", "%=" };

        /// <summary>
        /// Unversioned filters matched whole and exactly by ResolveLegacyApplicationFilter. They
        /// lack a "#n#" header, so Parse would reject them; entry i pairs with entry i of the two
        /// arrays below.
        /// </summary>
        private static readonly string[] LEGACY_WINAPP_FILTERS = new string[]{
            // comexp.msc
            @"(($(Path)==""%systemroot%"")||($(Path)==""%system32%"")||($(Path)==""%program files%"")||($(Path)==""%program files(x86)%""))&&($(FileName)==""mmc.exe"")&&(($(Argument)~~""%systemroot%\system32\comexp.msc"")||($(Argument)~~""%systemroot%\syswow64\comexp.msc"")||($(Argument)~~""%systemroot%\system32\com\comexp.msc"")||($(Argument)~~""%systemroot%\syswow64\com\comexp.msc""))",

            // dfrgui.exe
            @"(($(Path)==""%systemroot%"")||($(Path)==""%system32%"")||($(Path)==""%program files%"")||($(Path)==""%program files(x86)%""))&&(($(FileName)==""dfrgui.exe"")||(($(FileName)==""mmc.exe"")&&(($(Argument)~~""%systemroot%\system32\dfrg.msc"")||($(Argument)~~""%systemroot%\syswow64\dfrg.msc""))))",

            // eventvwr.msc
            @"(($(Path)==""%systemroot%"")||($(Path)==""%system32%"")||($(Path)==""%program files%"")||($(Path)==""%program files(x86)%""))&&($(FileName)==""mmc.exe"")&&(($(Argument)~~""%systemroot%\system32\eventvwr.msc"")||($(Argument)~~""%systemroot%\syswow64\eventvwr.msc""))",

            // secpol.msc
            @"(($(Path)==""%systemroot%"")||($(Path)==""%system32%"")||($(Path)==""%program files%"")||($(Path)==""%program files(x86)%""))&&($(FileName)==""mmc.exe"")&&($(Argument)~~""%systemroot%\system32\secpol.msc"")",

            // lusrmgr.msc
            @"(($(Path)==""%systemroot%"")||($(Path)==""%system32%"")||($(Path)==""%program files%"")||($(Path)==""%program files(x86)%""))&&($(FileName)==""mmc.exe"")&&(($(Argument)~~""%systemroot%\system32\lusrmgr.msc"")||($(Argument)~~""%systemroot%\syswow64\lusrmgr.msc""))",

            // perfmon.msc
            @"(($(Path)==""%systemroot%"")||($(Path)==""%system32%"")||($(Path)==""%program files%"")||($(Path)==""%program files(x86)%""))&&($(FileName)==""mmc.exe"")&&(($(Argument)~~""%systemroot%\system32\perfmon.msc"")||($(Argument)~~""%systemroot%\syswow64\perfmon.msc""))",

            // taskschd.msc
            @"(($(Path)==""%systemroot%"")||($(Path)==""%system32%"")||($(Path)==""%program files%"")||($(Path)==""%program files(x86)%""))&&($(FileName)==""mmc.exe"")&&(($(Argument)~~""%systemroot%\system32\taskschd.msc"")||($(Argument)~~""%systemroot%\syswow64\taskschd.msc""))",

            // servermanager.msc
            @"(($(Path)==""%systemroot%"")||($(Path)==""%system32%"")||($(Path)==""%program files%"")||($(Path)==""%program files(x86)%""))&&(($(FileName)==""mmc.exe"")&&(($(Argument)~~""%systemroot%\system32\servermanager.msc"")||($(Argument)~~""%systemroot%\syswow64\servermanager.msc""))||($(FileName)==""ServerManagerLauncher.exe"")||($(FileName)==""ServerManager.exe"")||($(FileName)==""CompMgmtLauncher.exe"")||(($(FileName)==""mshta.exe"")&&(($(Argument)~~""res://%systemroot%\system32\mys.dll/mys.hta"")||($(Argument)~~""res://%systemroot%\syswow64\mys.dll/mys.hta""))))",

            // tsconfig.msc
            @"(($(Path)==""%systemroot%"")||($(Path)==""%system32%"")||($(Path)==""%program files%"")||($(Path)==""%program files(x86)%""))&&($(FileName)==""mmc.exe"")&&(($(Argument)~~""%systemroot%\system32\tsconfig.msc"")||($(Argument)~~""%systemroot%\system32\tscc.msc""))",

            // WF.msc
            @"(($(Path)==""%systemroot%"")||($(Path)==""%system32%"")||($(Path)==""%program files%"")||($(Path)==""%program files(x86)%""))&&($(FileName)==""mmc.exe"")&&(($(Argument)~~""%systemroot%\system32\WF.msc"")||($(Argument)~~""%systemroot%\syswow64\WF.msc""))"
        };

        /// <summary>
        /// Versioned replacements in the same order as the legacy list. In these verbatim literals
        /// "\\" is two backslashes in the text, which the quoted-value parser turns into one.
        /// </summary>
        private static readonly string[] PREDEFINED_WINAPP_FILTERS = new string[]
        {
            // comexp.msc
            @"#1#($(FileType)==""MSC"")&&($(FileName)==""comexp.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\;%systemroot%\\system32\\com\\;%systemroot%\\syswow64\\com\\"")&&($(Argument)=="""")",

            // dfrgui.exe
            @"#1#(($(FileType)==""EXE"")&&($(FileName)==""dfrgui.exe"")&&($(Path)==""SYSTEMPATH""))||(($(FileType)==""MSC"")&&($(FileName)==""dfrg.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\"")&&($(Argument)==""""))",

            // eventvwr.msc
            @"#1#($(FileType)==""MSC"")&&($(FileName)==""eventvwr.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\"")&&($(Argument)==""/s"")",

            @"#1#($(FileType)==""MSC"")&&($(FileName)==""secpol.msc"")&&($(Path)==""%systemroot%\\system32\\"")&&($(Argument)==""/s"")",

            @"#1#($(FileType)==""MSC"")&&($(FileName)==""lusrmgr.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\"")&&($(Argument)=="""")",

            @"#1#($(FileType)==""MSC"")&&($(FileName)==""perfmon.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\"")&&($(Argument)==""/s"")",

            @"#1#($(FileType)==""MSC"")&&($(FileName)==""taskschd.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\"")&&($(Argument)==""/s"")",

            @"#1#(($(FileType)==""MSC"")&&($(FileName)==""servermanager.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\"")&&($(Argument)==""""))||(($(FileType)==""EXE"")&&($(FileName)==""ServerManagerLauncher.exe"")&&($(Path)==""SYSTEMPATH""))||(($(FileType)==""EXE"")&&($(FileName)==""ServerManager.exe"")&&($(Path)==""SYSTEMPATH""))||(($(FileType)==""EXE"")&&($(FileName)==""CompMgmtLauncher.exe"")&&($(Path)==""SYSTEMPATH""))||(($(FileType)==""EXE"")&&($(FileName)==""mshta.exe"")&&($(Path)==""SYSTEMPATH"")&&($(Argument)~~""res://%systemroot%\\system32\\mys.dll/mys.hta""))||(($(FileType)==""EXE"")&&($(FileName)==""mshta.exe"")&&($(Path)==""SYSTEMPATH"")&&($(Argument)~~""res://%systemroot%\\syswow64\\mys.dll/mys.hta""))||(($(FileType)==""EXE"")&&($(FileName)==""cys.exe"")&&($(Path)==""SYSTEMPATH""))",

            @"#1#(($(FileType)==""MSC"")&&($(FileName)==""tsconfig.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\"")&&($(Argument)==""""))||(($(FileType)==""MSC"")&&($(FileName)==""tscc.msc"")&&($(Path)==""%systemroot%\\system32\\"")&&($(Argument)==""/s""))",

            // WF.msc
            @"#1#($(FileType)==""MSC"")&&($(FileName)==""WF.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\"")&&($(Argument)=="""")"
        };

        /// <summary>
        /// Sources in the same index order as the filters, with a Description comparison added to
        /// each OR branch so each branch can carry its own label.
        /// </summary>
        private static readonly string[] PREDEFINED_WINAPP_SOURCES = new string[]
        {
            // comexp.msc
            @"#1#($(Description)==""Default"")&&($(FileType)==""MSC"")&&($(FileName)==""comexp.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\;%systemroot%\\system32\\com\\;%systemroot%\\syswow64\\com\\"")&&($(Argument)=="""")",

            // dfrgui.exe
            @"#1#(($(Description)==""Default"")&&($(FileType)==""EXE"")&&($(FileName)==""dfrgui.exe"")&&($(Path)==""SYSTEMPATH""))||(($(Description)==""Legacy"")&&($(FileType)==""MSC"")&&($(FileName)==""dfrg.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\"")&&($(Argument)==""""))",

            // eventvwr.msc
            @"#1#($(Description)==""Default"")&&($(FileType)==""MSC"")&&($(FileName)==""eventvwr.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\"")&&($(Argument)==""/s"")",

            // secpol.msc
            @"#1#($(Description)==""Default"")&&($(FileType)==""MSC"")&&($(FileName)==""secpol.msc"")&&($(Path)==""%systemroot%\\system32\\"")&&($(Argument)==""/s"")",

            // lusrmgr.msc
            @"#1#($(Description)==""Default"")&&($(FileType)==""MSC"")&&($(FileName)==""lusrmgr.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\"")&&($(Argument)=="""")",

            @"#1#($(Description)==""Default"")&&($(FileType)==""MSC"")&&($(FileName)==""perfmon.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\"")&&($(Argument)==""/s"")",

            @"#1#($(Description)==""Default"")&&($(FileType)==""MSC"")&&($(FileName)==""taskschd.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\"")&&($(Argument)==""/s"")",

            // servermanager.msc
            @"#1#(($(Description)==""Default"")&&($(FileType)==""MSC"")&&($(FileName)==""servermanager.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\"")&&($(Argument)==""""))||(($(Description)==""Windows 2008 R2"")&&($(FileType)==""EXE"")&&($(FileName)==""ServerManagerLauncher.exe"")&&($(Path)==""SYSTEMPATH""))||(($(Description)==""Windows 2012"")&&($(FileType)==""EXE"")&&($(FileName)==""ServerManager.exe"")&&($(Path)==""SYSTEMPATH""))||(($(Description)==""Windows 2008"")&&($(FileType)==""EXE"")&&($(FileName)==""CompMgmtLauncher.exe"")&&($(Path)==""SYSTEMPATH""))||(($(Description)==""Windows 2003 or 2003 R2"")&&($(FileType)==""EXE"")&&($(FileName)==""mshta.exe"")&&($(Path)==""SYSTEMPATH"")&&($(Argument)~~""res://%systemroot%\\system32\\mys.dll/mys.hta""))||(($(Description)==""Windows 2003 or 2003 R2 (WOW)"")&&($(FileType)==""EXE"")&&($(FileName)==""mshta.exe"")&&($(Path)==""SYSTEMPATH"")&&($(Argument)~~""res://%systemroot%\\syswow64\\mys.dll/mys.hta""))||(($(Description)==""Configure Your Server Wizard"")&&($(FileType)==""EXE"")&&($(FileName)==""cys.exe"")&&($(Path)==""SYSTEMPATH""))",

            // tsconfig.msc
            @"#1#(($(Description)==""Windows 2008 or later"")&&($(FileType)==""MSC"")&&($(FileName)==""tsconfig.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\"")&&($(Argument)==""""))||(($(Description)==""Windows 2003/Windows 2003 R2"")&&($(FileType)==""MSC"")&&($(FileName)==""tscc.msc"")&&($(Path)==""%systemroot%\\system32\\"")&&($(Argument)==""/s""))",

            // WF.msc
            @"#1#($(Description)==""Default"")&&($(FileType)==""MSC"")&&($(FileName)==""WF.msc"")&&($(Path)==""%systemroot%\\system32\\;%systemroot%\\syswow64\\"")&&($(Argument)=="""")"
        };

        /// <summary>
        /// Built by index from the three arrays. Static fields are initialised in textual order, so
        /// this map must stay after them or it would read null arrays during type initialisation.
        /// The [key] = form overwrites a duplicate key instead of throwing.
        /// </summary>
        private static readonly Dictionary<string, string[]> LEGACY_WINAPP_FILTER_MAP = new Dictionary<string, string[]>
        {
            // comexp.msc
            [LEGACY_WINAPP_FILTERS[0]] = new string[] { PREDEFINED_WINAPP_FILTERS[0], PREDEFINED_WINAPP_SOURCES[0] },
            // dfrgui.exe
            [LEGACY_WINAPP_FILTERS[1]] = new string[] { PREDEFINED_WINAPP_FILTERS[1], PREDEFINED_WINAPP_SOURCES[1] },
            // eventvwr.msc
            [LEGACY_WINAPP_FILTERS[2]] = new string[] { PREDEFINED_WINAPP_FILTERS[2], PREDEFINED_WINAPP_SOURCES[2] },
            // secpol.msc
            [LEGACY_WINAPP_FILTERS[3]] = new string[] { PREDEFINED_WINAPP_FILTERS[3], PREDEFINED_WINAPP_SOURCES[3] },
            // lusrmgr.msc
            [LEGACY_WINAPP_FILTERS[4]] = new string[] { PREDEFINED_WINAPP_FILTERS[4], PREDEFINED_WINAPP_SOURCES[4] },
            // perfmon.msc
            [LEGACY_WINAPP_FILTERS[5]] = new string[] { PREDEFINED_WINAPP_FILTERS[5], PREDEFINED_WINAPP_SOURCES[5] },
            // taskschd.msc
            [LEGACY_WINAPP_FILTERS[6]] = new string[] { PREDEFINED_WINAPP_FILTERS[6], PREDEFINED_WINAPP_SOURCES[6] },
            // servermanager.msc
            [LEGACY_WINAPP_FILTERS[7]] = new string[] { PREDEFINED_WINAPP_FILTERS[7], PREDEFINED_WINAPP_SOURCES[7] },
            // tsconfig.msc
            [LEGACY_WINAPP_FILTERS[8]] = new string[] { PREDEFINED_WINAPP_FILTERS[8], PREDEFINED_WINAPP_SOURCES[8] },
            // WF.msc
            [LEGACY_WINAPP_FILTERS[9]] = new string[] { PREDEFINED_WINAPP_FILTERS[9], PREDEFINED_WINAPP_SOURCES[9] }
        };
    }
}
