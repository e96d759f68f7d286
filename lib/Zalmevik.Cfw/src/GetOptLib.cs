using System;
using System.Collections.Generic;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// Reads command-line options one at a time, in the manner of getopt_long.
    /// An option is "-name" or "/name" (the slash form when allowSlash is set), matched without
    /// regard to case; its argument follows as "name=value", "name:value" or the next argument.
    /// GetOption returns the option's value, '?' for "/?", 0 for an unknown option or a stray
    /// argument (optarg then holds its text), and -1 when every argument has been read.
    /// A required argument that is missing gives the option's value with a null optarg.
    /// </summary>
    public class GetOptLib
    {
        private readonly IList<string> m_args;
        private readonly IList<Option> m_options;
        private readonly bool m_allowSlash;

        public GetOptLib(IList<string> args, IList<Option> options, bool allowSlash)
        {
            m_args = args;
            m_options = options;
            m_allowSlash = allowSlash;
        }

        /// <summary>
        /// Index of the next argument to read.
        /// </summary>
        public int Optind { get; private set; }

        public int GetOption(ref string optarg)
        {
            optarg = null;
            if (Optind >= m_args.Count)
                return -1;

            string arg = m_args[Optind++];
            if (!IsOption(arg))
            {
                optarg = arg;
                return 0;
            }

            string name = arg.Substring(1);
            string value = null;
            int split = name.IndexOfAny(new[] { '=', ':' });
            if (split >= 0)
            {
                value = name.Substring(split + 1);
                name = name.Substring(0, split);
            }

            if (name == "?")
                return '?';

            foreach (Option option in m_options)
            {
                if (!string.Equals(option.Name, name, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (option.HasArg == Argument.None)
                {
                    if (value != null)
                        break;
                }
                else if (value == null && Optind < m_args.Count && !IsOption(m_args[Optind]))
                {
                    value = m_args[Optind++];
                }
                optarg = value;
                return option.Val;
            }

            optarg = arg;
            return 0;
        }

        private bool IsOption(string arg)
        {
            return arg.Length > 1 && (arg[0] == '-' || (m_allowSlash && arg[0] == '/'));
        }
    }
}
