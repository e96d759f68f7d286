using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Zalmevik.DirectAuthorize.Agent.Common;

namespace Zalmevik.DirectAuthorize.Agent.Client
{
    /// <summary>
    /// Writes indented text and "label : value" lines to a text writer, wrapping each line at the
    /// screen width. A wrapped line goes on under its first character (under the value for a
    /// labelled line); it breaks after the last space that fits, or after the last of the given
    /// split characters (such as the commas of a distinguished name) when there is no space.
    /// </summary>
    public class ConsoleWriter
    {
        private const string None = "None";

        private readonly TextWriter m_writer;
        private readonly int m_width;
        private readonly int m_indentSize;

        public ConsoleWriter(TextWriter writer, int width, int indentSize)
        {
            m_writer = writer;
            m_width = width;
            m_indentSize = indentSize;
        }

        public static int GetMaxLength(params string[] values)
        {
            return values.Max(value => value.Length);
        }

        public static string GetYesNo(bool value)
        {
            return value ? "Yes" : "No";
        }

        public static string NoneIfNullOrEmpty(string value)
        {
            return string.IsNullOrEmpty(value) ? None : value;
        }

        public static string GetLogonType(LogonType logonType)
        {
            var types = new List<string>();
            if ((logonType & LogonType.Console) != LogonType.None)
                types.Add("Console");
            if ((logonType & LogonType.Remote) != LogonType.None)
                types.Add("Remote");
            return types.Count == 0 ? None : string.Join(", ", types);
        }

        public static string GetAuthType(AuthenticationType authenticationType)
        {
            switch (authenticationType)
            {
                case AuthenticationType.None:
                    return None;
                case AuthenticationType.Password:
                    return "Password";
                case AuthenticationType.Mfa:
                    return "Multi-factor authentication";
                case AuthenticationType.Password | AuthenticationType.Mfa:
                    return "Password and multi-factor authentication";
                default:
                    return authenticationType.ToString();
            }
        }

        public void WriteLine()
        {
            m_writer.WriteLine();
        }

        public void WriteLine(string format, params object[] args)
        {
            WriteLine(null, 0, format, args);
        }

        public void WriteLine(int indent, string format, params object[] args)
        {
            WriteLine(null, indent, format, args);
        }

        public void WriteLine(string splitChars, int indent, string format, params object[] args)
        {
            string prefix = new string(' ', indent * m_indentSize);
            Write(prefix, prefix, string.Format(format, args), splitChars);
        }

        public void WriteValue(int indent, int padLength, string label, object value)
        {
            WriteValue(indent, padLength, label, value, null);
        }

        public void WriteValue(int indent, int padLength, string label, object value, string splitChars)
        {
            string prefix = new string(' ', indent * m_indentSize) + label.PadRight(padLength) + (label.Length == 0 ? "   " : " : ");
            Write(prefix, new string(' ', prefix.Length), Convert.ToString(value), splitChars);
        }

        /// <summary>
        /// Writes each path on its own line, the label on the first one only; "None" when there is none.
        /// </summary>
        public void WritePath(int indent, int padLength, string label, IEnumerable<string> paths)
        {
            bool first = true;
            foreach (string path in paths ?? Enumerable.Empty<string>())
            {
                WriteValue(indent, padLength, first ? label : string.Empty, path, "\\");
                first = false;
            }
            if (first)
                WriteValue(indent, padLength, label, None);
        }

        public void WriteArguments(int indent, int padLength, string label, string arguments)
        {
            WriteValue(indent, padLength, label, arguments == null ? None : arguments.Length == 0 ? "<empty>" : arguments);
        }

        /// <summary>
        /// Writes the hours of each day of the week that a time map enables, as ranges such as
        /// "Mon: 08:00-17:00"; "Always" when there is no time map.
        /// </summary>
        public void WriteAvailableHours(int indent, int padLength, string label, TimeMap availableHours)
        {
            if (availableHours == null)
            {
                WriteValue(indent, padLength, label, "Always");
                return;
            }

            // A week of local time starting on a Sunday.
            DateTime sunday = new DateTime(2006, 1, 1, 0, 0, 0, DateTimeKind.Local);
            bool first = true;
            for (int day = 0; day < 7; day++)
            {
                var ranges = new List<string>();
                int start = -1;
                for (int hour = 0; hour <= 24; hour++)
                {
                    bool enabled = hour < 24 && availableHours.IsEnabled(sunday.AddDays(day).AddHours(hour));
                    if (enabled && start < 0)
                        start = hour;
                    else if (!enabled && start >= 0)
                    {
                        ranges.Add(string.Format("{0:00}:00-{1:00}:00", start, hour));
                        start = -1;
                    }
                }
                string text = string.Format("{0}: {1}", sunday.AddDays(day).ToString("ddd"), ranges.Count == 0 ? None : string.Join(", ", ranges));
                WriteValue(indent, padLength, first ? label : string.Empty, text);
                first = false;
            }
        }

        private void Write(string firstPrefix, string prefix, string text, string splitChars)
        {
            int room = m_width == int.MaxValue ? int.MaxValue : m_width - prefix.Length - 1;
            string linePrefix = firstPrefix;
            do
            {
                int length = text.Length;
                if (room > 0 && length > room)
                {
                    length = text.LastIndexOf(' ', room) + 1;
                    if (length <= 0 && !string.IsNullOrEmpty(splitChars))
                        length = text.LastIndexOfAny(splitChars.ToCharArray(), room - 1) + 1;
                    if (length <= 0)
                        length = room;
                }
                m_writer.WriteLine(linePrefix + text.Substring(0, length).TrimEnd());
                text = text.Substring(length).TrimStart();
                linePrefix = prefix;
            }
            while (text.Length > 0);
        }
    }
}
