using System;
using System.Collections.Generic;
using System.IO;
using Zalmevik.Cfw;
using Zalmevik.DirectAuthorize.Agent.Common;
namespace Zalmevik.DirectAuthorize.Agent.Service
{
    /// <summary>
    /// Helpers to expand system path keywords.
    /// </summary>
    public static class PathUtilities
    {
        // keyword that expands to the default system paths
        private const string SystemPathKeyword = "SYSTEMPATH";

        // system paths.
        private static string m_system32;
        /// <summary>
        /// These values are resolved once per process and used for every expansion after that.
        /// </summary>
        private static string m_windows;
        private static string m_syswow64;
        private static string m_programFiles;
        private static string m_programFiles86;

        static PathUtilities()
        {
            m_system32 = Environment.GetFolderPath(Environment.SpecialFolder.System);
            // The Windows folder is the System folder cut at its last backslash. For example,
            // "C:\Windows\System32" gives "C:\Windows".
            m_windows = m_system32.Substring(0, m_system32.LastIndexOf('\\'));
            // IntPtr.Size is 8 only in a 64-bit process. In a 32-bit process, both the SysWOW64
            // and x86 values fall back to the native folders.
            m_syswow64 = IntPtr.Size == 8
                ? Path.Combine(m_windows, "SysWOW64")
                : m_system32;
            m_programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // For example, "C:\Program Files" becomes "C:\Program Files (x86)".
            m_programFiles86 = IntPtr.Size == 8 ? m_programFiles + " (x86)" : m_programFiles;
        }

        /// <summary>
        /// Expand path if it contains %system32%, %systemroot% or other certain keywords.
        /// More than 1 paths could be returned if the input is "SYSTEMPATH" or a list separated by ';'
        /// </summary>
        /// <param name="pathString">The path to be expanded</param>
        /// <returns>Returns a list of expanded paths.</returns>
        public static List<string> ExpandPath(string pathString)
        {
            var resultPathList = new List<string>();
            // Null or empty input yields an empty list, never a list holding an empty path.
            if (!String.IsNullOrEmpty(pathString))
            {
                // if it is "SYSTEMPATH", expand it to "%system32%;%windir%;%program files%" which is the default value.
                if (string.Equals(pathString, SystemPathKeyword, StringComparison.OrdinalIgnoreCase))
                {
                    resultPathList.Add(m_system32);
                    resultPathList.Add(m_windows);
                    resultPathList.Add(m_programFiles);
                    if (IntPtr.Size == 8)
                    {
                        resultPathList.Add(m_programFiles86);
                        resultPathList.Add(m_syswow64);
                    }
                }
                else
                {
                    // otherwise, add expanded paths into result list
                    var paths = pathString.Split(';');
                    foreach (var path in paths)
                    {
                        var expandedPath = Expand(path);
                        resultPathList.Add(expandedPath);
                    }
                }
            }
            return resultPathList;
        }

        /// <summary>
        /// Expand path if it contains %system32%, %systemroot% or other certain keywords.
        /// </summary>
        /// <param name="stringValue">The path to be expanded</param>
        /// <returns>Returns the expanded path.</returns>
        public static string Expand(string stringValue)
        {
            if (stringValue == null)
                return null;
            // Tokens match ignoring case. No token contains another, so the order of replacement
            // does not matter. Any other %name% passes through unchanged.
            stringValue = stringValue.Replace("%system32%", m_system32, StringComparison.OrdinalIgnoreCase);
            stringValue = stringValue.Replace("%systemroot%", m_windows, StringComparison.OrdinalIgnoreCase);
            stringValue = stringValue.Replace("%syswow64%", m_syswow64, StringComparison.OrdinalIgnoreCase);
            stringValue = stringValue.Replace("%program files%", m_programFiles, StringComparison.OrdinalIgnoreCase);
            stringValue = stringValue.Replace("%program files(x86)%", m_programFiles86, StringComparison.OrdinalIgnoreCase);
            // Trimming runs after substitution, so whitespace around a token is removed as well.
            // For example, " %system32% " becomes the bare System path.
            stringValue = stringValue.Trim();
            return stringValue;
        }
    }
}
