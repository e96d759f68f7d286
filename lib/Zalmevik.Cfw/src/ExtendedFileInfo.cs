using System;
using System.Collections.Generic;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// The version resource of an executable file.
    /// </summary>
    public class ExtendedFileInfo
    {
        public string ProductVersion { get; private set; }

        /// <summary>
        /// Reads the version resource of a file; throws FileNotFoundException when it is missing.
        /// </summary>
        public static ExtendedFileInfo GetVersionInfo(string path)
        {
            return new ExtendedFileInfo { ProductVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).ProductVersion };
        }
    }
}
