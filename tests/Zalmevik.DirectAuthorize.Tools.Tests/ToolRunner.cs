using System;
using System.Diagnostics;
using System.IO;

namespace Zalmevik.DirectAuthorize.Tools.Tests
{
    /// <summary>
    /// Starts one of the tools from its Main, as the README does (mono X.exe args), and returns
    /// its exit code and console output.
    /// </summary>
    internal static class ToolRunner
    {
        public static int Run(string exe, out string output, params string[] args)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + string.Join(" ", Array.ConvertAll(args, arg => arg.Contains(" ") ? "\"" + arg + "\"" : arg)))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(info))
            {
                string error = process.StandardError.ReadToEndAsync().Result;
                output = process.StandardOutput.ReadToEnd() + error;
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
