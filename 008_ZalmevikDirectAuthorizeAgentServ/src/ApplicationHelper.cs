namespace Zalmevik.DirectAuthorize.Agent.Service
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Design;
    using System.Linq;
    using System.IO;
    using System.Security.Principal;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using Zalmevik.Cfw;
    using Zalmevik.Cfw.Core;
    using Zalmevik.Cfw.DirectoryServices;
    using Zalmevik.DirectAuthorize.Agent.Common;
    using Zalmevik.DirectAuthorize.Agent.Service.Properties;
    using Zalmevik.DirectAuthorize.Common;
    using CommonFileType = Zalmevik.DirectAuthorize.Agent.Common.FileType;

    /// <summary>
    /// helper class for application
    /// </summary>
    static class ApplicationHelper
    {
        /// <summary>
        /// macro string for file type
        /// </summary>
        const string MACRO_FILE_TYPE = "FileType";

        /// <summary>
        /// macro string for file name
        /// </summary>
        const string MACRO_FILE_NAME = "FileName";

        /// <summary>
        /// macro string for path
        /// </summary>
        const string MACRO_PATH = "Path";

        /// <summary>
        /// macro string for argument
        /// </summary>
        const string MACRO_ARGUMENT = "Argument";

        /// <summary>
        /// macro string for company name
        /// </summary>
        const string MACRO_COMPANY_NAME = "CompanyName";

        /// <summary>
        /// macro string for file description
        /// </summary>
        const string MACRO_FILE_DESCRIPTION = "FileDescription";

        /// <summary>
        /// macro string for file hash
        /// </summary>
        const string MACRO_FILE_HASH = "FileHash";

        /// <summary>
        /// macro string for file owner
        /// </summary>
        const string MACRO_FILE_OWNER = "FileOwner";

        /// <summary>
        /// macro string for file version
        /// </summary>
        const string MACRO_FILE_VERSION = "FileVersion";

        /// <summary>
        /// macro string for product name
        /// </summary>
        const string MACRO_PRODUCT_NAME = "ProductName";

        /// <summary>
        /// macro string for product version
        /// </summary>
        const string MACRO_PRODUCT_VERSION = "ProductVersion";

        /// <summary>
        /// macro string for publisher
        /// </summary>
        const string MACRO_PUBLISHER = "Publisher";

        /// <summary>
        /// macro string for serial number
        /// </summary>
        const string MACRO_SERIAL_NUMBER = "SerialNumber";

        /// <summary>
        /// macro string for execution level
        /// </summary>
        const string MACRO_REQUEST_EXECUTION_LEVEL = "RequestExecutionLevel";

        /// <summary>
        /// the description key
        /// </summary>
        const string MACRO_DESCRIPTION = "Description";

        /// <summary>
        /// file type string for unknown
        /// </summary>
        const string FILE_TYPE_UNKNOWN = "Unknown";

        /// <summary>
        /// file type string for BAT
        /// </summary>
        const string FILE_TYPE_BAT = "BAT";

        /// <summary>
        /// file type string for CMD
        /// </summary>
        const string FILE_TYPE_CMD = "CMD";

        /// <summary>
        /// file type string for COM
        /// </summary>
        const string FILE_TYPE_COM = "COM";

        /// <summary>
        /// file type string for CPL
        /// </summary>
        const string FILE_TYPE_CPL = "CPL";

        /// <summary>
        /// file type string for EXE
        /// </summary>
        const string FILE_TYPE_EXE = "EXE";

        /// <summary>
        /// file type string for MSC
        /// </summary>
        const string FILE_TYPE_MSC = "MSC";

        /// <summary>
        /// file type string for MSI
        /// </summary>
        const string FILE_TYPE_MSI = "MSI";

        /// <summary>
        /// file type string for MSP
        /// </summary>
        const string FILE_TYPE_MSP = "MSP";

        /// <summary>
        /// file type string for PS1
        /// </summary>
        const string FILE_TYPE_PS1 = "PS1";

        /// <summary>
        /// file type string for VBS
        /// </summary>
        const string FILE_TYPE_VBS = "VBS";

        /// <summary>
        /// file type string for WSF
        /// </summary>
        const string FILE_TYPE_WSF = "WSF";

        /// <summary>
        /// execution level for RequireAdministator
        /// </summary>
        const string EXECUTION_LEVEL_REQUIRE_ADMINISTATOR = "requireAdministrator";

        /// <summary>
        /// format of the local owner
        /// </summary>
        const string LOCAL_OWNER_FORMAT = "{0}{1}";

        /// <summary>
        /// prefix for local user
        /// </summary>
        const string PREFIX_LOCAL_USER = "u:";

        /// <summary>
        /// prefix for local goup
        /// </summary>
        const string PREFIX_LOCAL_GROUP = "g:";

        /// <summary>
        /// represent character for a space
        /// </summary>
        const char CHARACTER_SPACE = ' ';

        /// <summary>
        /// represent character for a comma
        /// </summary>
        const char CHARACTER_COMMA = ',';

        /// <summary>
        /// represent character for double quote
        /// </summary>
        const char CHARACTER_DOUBLE_QUOTE = '\"';

        /// <summary>
        /// represent character for a dot
        /// </summary>
        const char CHARACTER_DOT = '.';

        /// <summary>
        /// represent character for a bachslashing
        /// </summary>
        const char CHARACTER_BACKSLASH = '\\';

        /// <summary>
        /// represents a special system path
        /// </summary>
        const string SYSTEMPATH = "SYSTEMPATH";

        // Private member
        /// <summary>
        /// file type enum
        /// </summary>
        enum FileType
        {
            Unknown = 0,
            Exe,
            Bat,
            Cmd,
            Com,
            Cpl,
            Msc,
            Msi,
            Msp,
            Ps1,
            Vbs,
            Wsf,
        }

        /// <summary>
        /// format for filter definition criterion
        /// </summary>
        const string FILTER_FORMAT = "#{0}#{1}";

        /// <summary>
        /// combine first two criterion format 
        /// </summary>
        const string COMBINE_CRITERION_FORMAT_FIRST = "({0})||({1})";

        /// <summary>
        /// combine with other criterion 
        /// </summary>
        const string COMBINE_CRITERION_FORMAT_GENERAL = "{0}||({1})";

        /// <summary>
        /// format for combine properties
        /// </summary>
        const string COMBINE_PROPERIES_FORMAT = "{0}&&{1}";

        /// <summary>
        /// format for individual property
        /// </summary>
        const string PROPERTY_FORMAT = "($({0}){1}\"{2}\")";

        /// <summary>
        /// product version regular expression
        /// </summary>
        const string VERSION_REGEX = @"^\d+\.\d+(\.\d+){0,2}";

        /// <summary>
        /// holds support file association
        /// </summary>
        static readonly Dictionary<FileType, ApplicationInfo[]> g_whiteListInfos;

        /// <summary>
        /// holds support application file path
        /// </summary>
        static readonly Dictionary<string, Dictionary<FileType, ApplicationInfo>> g_whiteListApplications;

        /// <summary>
        /// static constructor
        /// </summary>
        static ApplicationHelper()
        {
            // Maps each non-exe file type to the launchers allowed to run it. Exe is absent,
            // because an exe runs itself.
            g_whiteListInfos = new Dictionary<FileType, ApplicationInfo[]>
                {
                    { FileType.Bat, new ApplicationInfo[] { ApplicationInfo.CmdExe } },
                    { FileType.Cmd, new ApplicationInfo[] { ApplicationInfo.CmdExe } },
                    { FileType.Com, new ApplicationInfo[] { ApplicationInfo.CmdExe } },
                    { FileType.Cpl, new ApplicationInfo[] { ApplicationInfo.ControlExe, ApplicationInfo.RunShell32Dll } },
                    { FileType.Msc, new ApplicationInfo[] { ApplicationInfo.MmcExe } },
                    { FileType.Msi, new ApplicationInfo[] { ApplicationInfo.MsiexecPackage } },
                    { FileType.Msp, new ApplicationInfo[] { ApplicationInfo.MsiexecPatch } },
                    { FileType.Ps1, new ApplicationInfo[] { ApplicationInfo.PowershellExe } },
                    { FileType.Vbs, new ApplicationInfo[] { ApplicationInfo.CscriptExe, ApplicationInfo.WscriptExe } },
                    { FileType.Wsf, new ApplicationInfo[] { ApplicationInfo.CscriptExe, ApplicationInfo.WscriptExe } },
                };

            // The key is the full executable path, compared case-insensitively. Each entry maps a
            // supported file type to the launcher that handles it.
            g_whiteListApplications = new Dictionary<string, Dictionary<FileType, ApplicationInfo>>(StringComparer.OrdinalIgnoreCase);
            // The expression parser logs through this helper's Logger. It is set here so it is in
            // place before Evaluate first runs.
            ExpressionParser.Logger = new Logger();
            foreach (var p in g_whiteListInfos)
            {
                FileType fileType = p.Key;
                foreach (var app in p.Value)
                {
                    // One ApplicationInfo can expand to several directories, for example the 32-
                    // and 64-bit system folders, so each path is registered separately.
                    foreach (var path in app.GetExePaths())
                    {
                        if (!g_whiteListApplications.ContainsKey(path))
                        {
                            g_whiteListApplications.Add(path, new Dictionary<FileType, ApplicationInfo>());
                        }

                        // The first launcher listed for a type wins for a given path. For VBS and
                        // WSF, cscript is listed before wscript, but their paths differ, so both
                        // get registered.
                        if (!g_whiteListApplications[path].ContainsKey(fileType))
                        {
                            g_whiteListApplications[path].Add(fileType, app);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A kind of well known sids.
        /// </summary>
        class WellKnownSid
        {
            public string Name
            {
                get;
                private set;
            }

            public SecurityIdentifier Sid
            {
                get;
                private set;
            }

            public static WellKnownSid TrustedInstaller
            {
                get
                {
                    // A new instance is built on each access. The SID string is fixed and must not
                    // be edited.
                    return new WellKnownSid
                           {
                               Name = Resources.TrustedInstaller,
                               Sid = new SecurityIdentifier("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464")
                           };
                }
            }
        }

        /// <summary>
        /// application information
        /// </summary>
        class ApplicationInfo
        {
            /// <summary>
            /// get properties for function
            /// </summary>
            public delegate void PropertiesFunc(FileType type, string application,  string arguments, IEnumerable<string> requestedCriterion, ref Dictionary<string, object> properites, out string path);

            /// <summary>
            /// get/private set file name
            /// </summary>
            public string FileName
            {
                get;
                private set;
            }

            /// <summary>
            /// get/private set file patch
            /// </summary>
            public string FilePath
            {
                get;
                private set;
            }

            /// <summary>
            /// get/private get arguments function
            /// </summary>
            public Func<string, string, string> GetArgumentsFunc
            {
                get;
                private set;
            }

            /// <summary>
            /// get/private get properties function  
            /// </summary>
            public PropertiesFunc GetPropertiesFunc
            {
                get;
                private set;
            }

            /// <summary>
            /// get/private get translate arguments function
            /// </summary>
            public Func<FileType, string, string, string> TranslateArgumentsFunc
            {
                get;
                private set;
            }

            /// <summary>
            /// get all combined exe paths
            /// </summary>
            /// <returns></returns>
            public List<string> GetExePaths()
            {
                var paths = new List<string>();
                // A single FilePath may hold several ";"-separated directories, or the SYSTEMPATH
                // macro. Each one yields a full executable path.
                var filePaths = PathUtilities.ExpandPath(FilePath);

                foreach (var filePath in filePaths)
                {
                    paths.Add(Path.Combine(filePath, FileName));
                }

                return paths;
            }

            /// <summary>
            /// get cmd.exe`s application information
            /// </summary>
            public static ApplicationInfo CmdExe
            {
                get
                {
                    return new ApplicationInfo
                           {
                               FileName = @"cmd.exe",
                               FilePath = SYSTEMPATH,
                               GetArgumentsFunc = GetArgumentsForCmdExe,
                               GetPropertiesFunc = GetPropertiesForCmdExe,
                               TranslateArgumentsFunc = TranslateCmdExeArgument
                           };
                }
            }

            /// <summary>
            /// get the control.exe`s applicaton information
            /// </summary>
            public static ApplicationInfo ControlExe
            {
                get
                {
                    return new ApplicationInfo
                               {
                                   FileName = @"control.exe",
                                   FilePath = SYSTEMPATH,
                                   GetArgumentsFunc = GetArgumentsForControlExe,
                                   GetPropertiesFunc = GetPropertiesForControlExe,
                                   TranslateArgumentsFunc = TranslateControlExeArgument
                               };
                }
            }

            /// <summary>
            /// get the cscript.exe`s appliction information
            /// </summary>
            public static ApplicationInfo CscriptExe
            {
                get
                {
                    return new ApplicationInfo
                               {
                                   FileName = @"cscript.exe",
                                   FilePath = SYSTEMPATH,
                                   GetArgumentsFunc = GetArgumentsForScriptExe,
                                   GetPropertiesFunc = GetPropertiesForScriptExe,
                                   TranslateArgumentsFunc = TranslateScriptExeArgument
                               };
                }
            }

            /// <summary>
            /// get the mmc.exe`s application information
            /// </summary>
            public static ApplicationInfo MmcExe
            {
                get
                {
                    return new ApplicationInfo
                           {
                               FileName = @"mmc.exe",
                               FilePath = SYSTEMPATH,
                               GetArgumentsFunc = GetArgumentsForMmcExe,
                               GetPropertiesFunc = GetPropertiesForMmcExe,
                               TranslateArgumentsFunc = TranslateMmcExeArgument
                           };
                }
            }

            /// <summary>
            /// get the package msiexec.exe`s application information
            /// </summary>
            public static ApplicationInfo MsiexecPackage
            {
                get
                {
                    return new ApplicationInfo
                           {
                               FileName = @"msiexec.exe",
                               FilePath = SYSTEMPATH,
                               GetArgumentsFunc = GetArgumentsForMsiexecPackage,
                               GetPropertiesFunc = GetPropertiesForMsiexecPackage,
                               TranslateArgumentsFunc = TranslateMsiexecPackageArgument
                           };
                }
            }

            /// <summary>
            /// get the patch msiexec.exe`s application information
            /// </summary>
            public static ApplicationInfo MsiexecPatch
            {
                get
                {
                    return new ApplicationInfo
                           {
                               FileName = @"msiexec.exe",
                               FilePath = SYSTEMPATH,
                               GetArgumentsFunc = GetArgumentsForMsiexecPatch,
                               GetPropertiesFunc = GetPropertiesForMsiexecPatch,
                               TranslateArgumentsFunc = TranslateMsiexecPatchArgument
                           };
                }
            }

            /// <summary>
            /// get the powershell.exe`s application information
            /// </summary>
            public static ApplicationInfo PowershellExe
            {
                get
                {
                    return new ApplicationInfo
                           {
                               FileName = @"powershell.exe",
                               FilePath =
                                   @"%systemroot%\system32\WindowsPowerShell\v1.0;%systemroot%\syswow64\WindowsPowerShell\v1.0",
                               GetArgumentsFunc = GetArgumentsForPowershellExe,
                               GetPropertiesFunc = GetPropertiesForPowershellExe,
                               TranslateArgumentsFunc = TranslatePowershellExeArgument
                           };
                }
            }

            /// <summary>
            /// get the rundll32.exe`s application information
            /// </summary>
            public static ApplicationInfo RunShell32Dll
            {
                get
                {
                    return new ApplicationInfo
                    {
                        FileName = @"rundll32.exe",
                        FilePath = SYSTEMPATH,
                        GetArgumentsFunc = GetArgumentsForRunShell32Dll,
                        GetPropertiesFunc = GetPropertiesForRunShell32Dll,
                        TranslateArgumentsFunc = TranslateRunShell32DllArgument
                    };
                }
            }

            /// <summary>
            /// get the wscript.exe`s application information
            /// </summary>
            public static ApplicationInfo WscriptExe
            {
                get
                {
                    return new ApplicationInfo
                           {
                               FileName = @"wscript.exe",
                               FilePath = SYSTEMPATH,
                               GetArgumentsFunc = GetArgumentsForScriptExe,
                               GetPropertiesFunc = GetPropertiesForScriptExe,
                               TranslateArgumentsFunc = TranslateScriptExeArgument
                           };
                }
            }

            /// <summary>
            /// get cmd.exe properties
            /// </summary>
            /// <param name="fileType">file type to get properites</param>
            /// <param name="arguments">application arguments</param>
            /// <param name="requestedCriterion">requested criterion</param>
            /// <param name="properites">collection properites to retrieve</param>
            /// <param name="path">application file path</param>
            private static void GetPropertiesForCmdExe(FileType fileType, string application, string arguments, IEnumerable<string> requestedCriterion, ref Dictionary<string, object> properites, out string path)
            {
                var fileTypeString = GetFileTypeString(fileType);
                path = null;

                if (g_whiteListApplications.ContainsKey(application))
                {
                    if (g_whiteListApplications[application].ContainsKey(fileType))
                    {
                        string parsedArgs;
                        string restArgs;
                        // cmd.exe must be called as "/c target args". Only one pair of quotes
                        // around the rest is trimmed, and the target then ends at the first space,
                        // so quoted paths with spaces are cut there.
                        ExtractFirstArgument(CHARACTER_SPACE, arguments, out parsedArgs, out restArgs);

                        // first argument should be "/c"
                        if (string.Equals(parsedArgs, @"/c", StringComparison.OrdinalIgnoreCase))
                        {
                            // the rest of the argument is target file path and its own arguments
                            var targetArguments = restArgs.TrimOne(CHARACTER_DOUBLE_QUOTE);

                            // the first argument is target file path
                            ExtractFirstArgument(CHARACTER_SPACE, targetArguments, out parsedArgs, out restArgs);

                            // expanded the path
                            parsedArgs = PathUtilities.Expand(parsedArgs);

                            // and the file type should match
                            if (!string.IsNullOrEmpty(parsedArgs) && GetFileTypeFromFilePath(parsedArgs) == fileType)
                            {
                                // get properties from file and also file information
                                if (properites == null)
                                {
                                    if (TryGetFilePathProperties(parsedArgs, out properites))
                                    {
                                        properites[MACRO_FILE_TYPE] = fileTypeString;
                                        properites[MACRO_ARGUMENT] = restArgs ?? string.Empty;
                                    }
                                }

                                if (properites != null)
                                {
                                    path = parsedArgs;
                                    UpdateFileInfoProperties(parsedArgs, requestedCriterion, properites);
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// get control.exe properties
            /// </summary>
            /// <param name="fileType">file type to get properites</param>
            /// <param name="arguments">application arguments</param>
            /// <param name="properites">collection properites to retrieve</param>
            /// <param name="requestedCriterion">requested criterion</param>
            /// <param name="path">application file path</param>
            private static void GetPropertiesForControlExe(FileType fileType, string application, string arguments, IEnumerable<string> requestedCriterion, ref Dictionary<string, object> properites, out string path)
            {
                var fileTypeString = GetFileTypeString(fileType);
                path = null;

                if (g_whiteListApplications.ContainsKey(application))
                {
                    if (g_whiteListApplications[application].ContainsKey(fileType))
                    {
                        string parsedArgs;
                        string restArgs;
                        // control.exe takes "path",index, so the split is on a comma. Example:
                        // "c:\windows\system32\appwiz.cpl",3 gives the path and "3".
                        ExtractFirstArgument(CHARACTER_COMMA, arguments, out parsedArgs, out restArgs);

                        if (!string.IsNullOrEmpty(parsedArgs))
                        {
                            var targetArguments = parsedArgs.Trim();

                            // but sometimes need to consider with the following format
                            // "c:\windows\system32\appwiz.cpl",3
                            targetArguments = targetArguments.TrimOne(CHARACTER_DOUBLE_QUOTE);
                            targetArguments = PathUtilities.Expand(targetArguments);

                            if (GetFileTypeFromFilePath(targetArguments) == fileType)
                            {
                                if (properites == null)
                                {
                                    if (TryGetFilePathProperties(targetArguments, out properites))
                                    {
                                        properites[MACRO_FILE_TYPE] = fileTypeString;
                                        properites[MACRO_ARGUMENT] = restArgs ?? string.Empty;
                                    }
                                }

                                if (properites != null)
                                {
                                    path = targetArguments;
                                    UpdateFileInfoProperties(targetArguments, requestedCriterion, properites);
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// get the mmc.exe properties
            /// </summary>
            /// <param name="fileType">file type to get properites</param>
            /// <param name="arguments">application arguments</param>
            /// <param name="requestedCriterion">requested criterion</param>
            /// <param name="properites">collection properites to retrieve</param>
            /// <param name="path">application file path</param>
            private static void GetPropertiesForMmcExe(FileType fileType, string application, string arguments, IEnumerable<string> requestedCriterion, ref Dictionary<string, object> properites, out string path)
            {
                var fileTypeString = GetFileTypeString(fileType);
                path = null;

                if (g_whiteListApplications.ContainsKey(application))
                {
                    if (g_whiteListApplications[application].ContainsKey(fileType))
                    {
                        string parsedArgs;
                        string restArgs;
                        // mmc.exe arguments are parsed with command-line quoting, so a quoted .msc
                        // path that contains spaces stays whole.
                        ExtractMmcFirstArgument(arguments, out parsedArgs, out restArgs);
                        
                        if (!string.IsNullOrEmpty(parsedArgs))
                        {
                            string targetArguments = PathUtilities.Expand(parsedArgs);

                            if (GetFileTypeFromFilePath(targetArguments) == fileType)
                            {
                                if (properites == null)
                                {
                                    if (TryGetFilePathProperties(targetArguments, out properites))
                                    {
                                        properites[MACRO_FILE_TYPE] = fileTypeString;
                                        properites[MACRO_ARGUMENT] = restArgs ?? string.Empty;
                                    }
                                }

                                if (properites != null)
                                {
                                    path = targetArguments;
                                    UpdateFileInfoProperties(targetArguments, requestedCriterion, properites);
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// get msiexec.exe properties for package
            /// </summary>
            /// <param name="fileType">file type to get properites</param>
            /// <param name="arguments">application arguments</param>
            /// <param name="requestedCriterion">requested criterion</param>
            /// <param name="properites">collection properites to retrieve</param>
            /// <param name="path">application file path</param>
            private static void GetPropertiesForMsiexecPackage(FileType fileType, string application, string arguments, IEnumerable<string> requestedCriterion, ref Dictionary<string, object> properites, out string path)
            {
                var fileTypeString = GetFileTypeString(fileType);
                path = null;

                if (g_whiteListApplications.ContainsKey(application))
                {
                    if (g_whiteListApplications[application].ContainsKey(fileType))
                    {
                        string parsedArgs;
                        string restArgs;
                        ExtractFirstArgument(CHARACTER_SPACE, arguments, out parsedArgs, out restArgs);

                        // first argument should be "/i" (case insensitive since the msi is case insensitive)
                        if (string.Equals(parsedArgs, @"/i", StringComparison.OrdinalIgnoreCase))
                        {
                            // the rest of the argument is target file path and its own arguments
                            var targetArguments = restArgs;

                            // the first argument is target file path
                            ExtractFirstArgument(CHARACTER_SPACE, targetArguments, out parsedArgs, out restArgs);

                            if (!string.IsNullOrEmpty(parsedArgs))
                            {
                                string argument = parsedArgs.TrimOne(CHARACTER_DOUBLE_QUOTE);
                                
                                // expanded the path
                                argument = PathUtilities.Expand(argument);

                                // and the file type should match
                                if (GetFileTypeFromFilePath(argument) == fileType)
                                {
                                    // get properties from file and also file information
                                    if (properites == null)
                                    {
                                        if (TryGetFilePathProperties(argument, out properites))
                                        {
                                            properites[MACRO_FILE_TYPE] = fileTypeString;
                                            properites[MACRO_ARGUMENT] = restArgs ?? string.Empty;
                                        }
                                    }

                                    if (properites != null)
                                    {
                                        path = argument;
                                        UpdateFileInfoProperties(argument, requestedCriterion, properites);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// get msiexec.exe properties for patch
            /// </summary>
            /// <param name="fileType">file type to get properites</param>
            /// <param name="arguments">application arguments</param>
            /// <param name="requestedCriterion">requested criterion</param>
            /// <param name="properites">collection properites to retrieve</param>
            /// <param name="path">application file path</param>
            private static void GetPropertiesForMsiexecPatch(FileType fileType, string application, string arguments, IEnumerable<string> requestedCriterion, ref Dictionary<string, object> properites, out string path)
            {
                var fileTypeString = GetFileTypeString(fileType);
                path = null;

                if (g_whiteListApplications.ContainsKey(application))
                {
                    if (g_whiteListApplications[application].ContainsKey(fileType))
                    {
                        string parsedArgs;
                        string restArgs;
                        ExtractFirstArgument(CHARACTER_SPACE, arguments, out parsedArgs, out restArgs);

                        // first argument should be "/p" (case insensitive since the msi is case insensitive)
                        if (string.Equals(parsedArgs, @"/p", StringComparison.OrdinalIgnoreCase))
                        {
                            // the rest of the argument is target file path and its own arguments
                            var targetArguments = restArgs;

                            // the first argument is target file path
                            ExtractFirstArgument(CHARACTER_SPACE, targetArguments, out parsedArgs, out restArgs);

                            if (!string.IsNullOrEmpty(parsedArgs))
                            {
                                string argument = parsedArgs.TrimOne(CHARACTER_DOUBLE_QUOTE);

                                // expanded the path
                                argument = PathUtilities.Expand(argument);

                                // and the file type should match
                                if (GetFileTypeFromFilePath(argument) == fileType)
                                {
                                    // get properties from file and also file information
                                    if (properites == null)
                                    {
                                        if (TryGetFilePathProperties(argument, out properites))
                                        {
                                            properites[MACRO_FILE_TYPE] = fileTypeString;
                                            properites[MACRO_ARGUMENT] = restArgs ?? string.Empty;
                                        }
                                    }

                                    if (properites != null)
                                    {
                                        path = argument;
                                        UpdateFileInfoProperties(argument, requestedCriterion, properites);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// get the powershell.exe properties
            /// </summary>
            /// <param name="fileType">file type to get properites</param>
            /// <param name="arguments">application arguments</param>
            /// <param name="properites">collection properites to retrieve</param>
            /// <param name="requestedCriterion">requested criterion</param>
            /// <param name="path">application file path</param>
            private static void GetPropertiesForPowershellExe(FileType fileType, string application, string arguments, IEnumerable<string> requestedCriterion, ref Dictionary<string, object> properites, out string path)
            {
                var fileTypeString = GetFileTypeString(fileType);
                path = null;

                if (g_whiteListApplications.ContainsKey(application))
                {
                    if (g_whiteListApplications[application].ContainsKey(fileType))
                    {
                        string parsedArgs;
                        string restArgs;
                        ExtractFirstArgument(CHARACTER_SPACE, arguments, out parsedArgs, out restArgs);

                        if (!string.IsNullOrEmpty(parsedArgs))
                        {
                            // the first argument should be "-file"
                            string options = parsedArgs.TrimOne(CHARACTER_DOUBLE_QUOTE);

                            // PowerShell is recognised only with -file as the first argument,
                            // matching the form GetArgumentsForPowershellExe writes.
                            if (string.Equals(options, @"-file", StringComparison.OrdinalIgnoreCase))
                            {
                                // get target
                                string target = restArgs;
                                ExtractFirstArgument(CHARACTER_SPACE, target, out parsedArgs, out restArgs);

                                if (!string.IsNullOrEmpty(parsedArgs))
                                {
                                    var argument = parsedArgs.TrimOne(CHARACTER_DOUBLE_QUOTE);

                                    // expanded the path
                                    argument = PathUtilities.Expand(argument);

                                    // and the file type should match
                                    if (GetFileTypeFromFilePath(argument) == fileType)
                                    {
                                        // get properties from file and also file information
                                        if (properites == null)
                                        {
                                            if (TryGetFilePathProperties(argument, out properites))
                                            {
                                                properites[MACRO_FILE_TYPE] = fileTypeString;
                                                properites[MACRO_ARGUMENT] = restArgs ?? string.Empty;
                                            }
                                        }

                                        if (properites != null)
                                        {
                                            path = argument;
                                            UpdateFileInfoProperties(argument, requestedCriterion, properites);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// get the rundll32.exe properties
            /// </summary>
            /// <param name="fileType">file type to get properites</param>
            /// <param name="arguments">application arguments</param>
            /// <param name="properites">collection properites to retrieve</param>
            /// <param name="requestedCriterion">requested criterion</param>
            /// <param name="path">application file path</param>
            private static void GetPropertiesForRunShell32Dll(FileType fileType, string application, string arguments, IEnumerable<string> requestedCriterion, ref Dictionary<string, object> properites, out string path)
            {
                var fileTypeString = GetFileTypeString(fileType);
                path = null;

                if (g_whiteListApplications.ContainsKey(application))
                {
                    if (g_whiteListApplications[application].ContainsKey(fileType))
                    {
                        string parsedArgs;
                        string restArgs;
                        ExtractFirstArgument(CHARACTER_SPACE, arguments, out parsedArgs, out restArgs);

                        // the first argument should be "shell32.dll,Control_RunDLL"
                        if (!string.IsNullOrEmpty(parsedArgs))
                        {
                            // The first token must be exactly shell32.dll,Control_RunDLL. What
                            // follows is split on a comma, like the control.exe form.
                            if (string.Equals(parsedArgs, @"shell32.dll,Control_RunDLL", StringComparison.OrdinalIgnoreCase))
                            {
                                // get target
                                string target = restArgs;
                                ExtractFirstArgument(CHARACTER_COMMA, target, out parsedArgs, out restArgs);

                                if (!string.IsNullOrEmpty(parsedArgs))
                                {
                                    var targetArguments = parsedArgs.Trim();

                                    // but sometimes need to consider with the following format
                                    // "c:\windows\system32\appwiz.cpl",3
                                    targetArguments = targetArguments.TrimOne(CHARACTER_DOUBLE_QUOTE);
                                    targetArguments = PathUtilities.Expand(targetArguments);

                                    if (GetFileTypeFromFilePath(targetArguments) == fileType)
                                    {
                                        if (properites == null)
                                        {
                                            if (TryGetFilePathProperties(targetArguments, out properites))
                                            {
                                                properites[MACRO_FILE_TYPE] = fileTypeString;
                                                properites[MACRO_ARGUMENT] = restArgs ?? string.Empty;
                                            }
                                        }

                                        if (properites != null)
                                        {
                                            path = targetArguments;
                                            UpdateFileInfoProperties(targetArguments, requestedCriterion, properites);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// get script exe properties (could be wscript.exe or cscript.exe)
            /// </summary>
            /// <param name="fileType">file type to get properites</param>
            /// <param name="arguments">application arguments</param>
            /// <param name="properites">collection properites to retrieve</param>
            /// <param name="requestedCriterion">requested criterion</param>
            /// <param name="path">application file path</param>
            private static void GetPropertiesForScriptExe(FileType fileType, string application, string arguments, IEnumerable<string> requestedCriterion, ref Dictionary<string, object> properites, out string path)
            {
                var fileTypeString = GetFileTypeString(fileType);
                path = null;

                if (g_whiteListApplications.ContainsKey(application))
                {
                    if (g_whiteListApplications[application].ContainsKey(fileType))
                    {
                        string parsedArgs;
                        string restArgs;
                        ExtractFirstArgument(CHARACTER_SPACE, arguments, out parsedArgs, out restArgs);

                        if (!string.IsNullOrEmpty(parsedArgs))
                        {
                            string argument = parsedArgs.TrimOne(CHARACTER_DOUBLE_QUOTE);

                            // expanded the path
                            argument = PathUtilities.Expand(argument);

                            // and the file type should match
                            if (GetFileTypeFromFilePath(argument) == fileType)
                            {
                                // get properties from file and also file information
                                if (properites == null)
                                {
                                    if (TryGetFilePathProperties(argument, out properites))
                                    {
                                        properites[MACRO_FILE_TYPE] = fileTypeString;
                                        properites[MACRO_ARGUMENT] = restArgs ?? string.Empty;
                                    }
                                }

                                if (properites != null)
                                {
                                    path = argument;
                                    UpdateFileInfoProperties(argument, requestedCriterion, properites);
                                }
                            }
                        }
                    }
                }
            }

            // Get argument functions

            /// <summary>
            /// Generate the arguments for cmd.exe
            /// </summary>
            /// <param name="target">target path of the cmd.exe</param>
            /// <param name="arguments">arguments of the cmd.exe</param>
            /// <returns></returns>
            private static string GetArgumentsForCmdExe(string target, string arguments)
            {
                // This output must re-parse through TranslateCmdExeArgument into the same string.
                // Example: target C:\a.bat with args x gives /c "C:\a.bat" x.
                return !string.IsNullOrEmpty(arguments) ? string.Format(@"/c ""{0}"" {1}", target, arguments) : string.Format(@"/c ""{0}""", target);
            }

            /// <summary>
            /// Generate the arguments for control.exe
            /// </summary>
            /// <param name="target">target path of the control.exe</param>
            /// <param name="arguments">arguments of the control.exe</param>
            /// <returns></returns>
            private static string GetArgumentsForControlExe(string target, string arguments)
            {
                return !string.IsNullOrEmpty(arguments) ? string.Format(@"""{0}"",{1}", target, arguments) : string.Format(@"""{0}""", target);
            }

            /// <summary>
            /// Generate the arguments for mmc.exe
            /// </summary>
            /// <param name="target">target path of the mmc.exe</param>
            /// <param name="arguments">arguments of the mmc.exe</param>
            /// <returns></returns>
            private static string GetArgumentsForMmcExe(string target, string arguments)
            {
                return !string.IsNullOrEmpty(arguments) ? string.Format(@"""{0}"" {1}", target, arguments) : string.Format(@"""{0}""", target);
            }

            /// <summary>
            /// Generate the arguments for the <i>package</i> command of the msiexec.exe
            /// </summary>
            /// <param name="target">target path of the msiexec.exe</param>
            /// <param name="arguments">arguments of the msiexec.exe</param>
            /// <returns></returns>
            private static string GetArgumentsForMsiexecPackage(string target, string arguments)
            {
                return !string.IsNullOrEmpty(arguments) ? string.Format(@"/i ""{0}"" {1}", target, arguments) : string.Format(@"/i ""{0}""", target);
            }

            /// <summary>
            /// Generate the arguments for the <i>patch</i> command of the msiexec.exe
            /// </summary>
            /// <param name="target">target path of the msiexec.exe</param>
            /// <param name="arguments">arguments of the msiexec.exe</param>
            /// <returns></returns>
            private static string GetArgumentsForMsiexecPatch(string target, string arguments)
            {
                return !string.IsNullOrEmpty(arguments) ? string.Format(@"/p ""{0}"" {1}", target, arguments) : string.Format(@"/p ""{0}""", target);
            }

            /// <summary>
            /// Generate the arguments for powershell.exe
            /// </summary>
            /// <param name="target">target path of the powershell.exe</param>
            /// <param name="arguments">arguments of the powershell.exe</param>
            /// <returns></returns>
            private static string GetArgumentsForPowershellExe(string target, string arguments)
            {
                // -file is quoted as well. The parser trims the quotes off the option before it
                // compares.
                return !string.IsNullOrEmpty(arguments) ? string.Format(@"""-file"" ""{0}"" {1}", target, arguments) : string.Format(@"""-file"" ""{0}""", target);
            }

            /// <summary>
            /// Generate the arguments for rundll32.exe
            /// </summary>
            /// <param name="target">target path of the rundll32.exe</param>
            /// <param name="arguments">arguments of the rundll32.exe</param>
            /// <returns></returns>
            private static string GetArgumentsForRunShell32Dll(string target, string arguments)
            {
                return !string.IsNullOrEmpty(arguments) ? string.Format(@"shell32.dll,Control_RunDLL ""{0}"",{1}", target, arguments) : string.Format(@"shell32.dll,Control_RunDLL ""{0}""", target);
            }

            /// <summary>
            /// Generate the arguments for script executable (could be wscript.exe or cscript.exe)
            /// </summary>
            /// <param name="target">target path of the wscript.exe/cscript.exe</param>
            /// <param name="arguments">arguments of the wscript.exe/cscript.exe</param>
            /// <returns></returns>
            private static string GetArgumentsForScriptExe(string target, string arguments)
            {
                return !string.IsNullOrEmpty(arguments) ? string.Format(@"""{0}"" {1}", target, arguments) : string.Format(@"""{0}""", target);
            }

            // Translate argument functions
            /// <summary>
            /// Translate the whitelist arguments for cmd.exe for getting default start in
            /// </summary>
            /// <param name="fileType">file type of the application (command should be cmd.exe)</param>
            /// <param name="application">application full path</param>
            /// <param name="arguments">application arguments</param>
            /// <returns></returns>
            private static string TranslateCmdExeArgument(FileType fileType, string application, string arguments)
            {
                if (g_whiteListApplications.ContainsKey(application))
                {
                    // note: we already know it's a cmd.exe
                    if (g_whiteListApplications[application].ContainsKey(fileType))
                    {
                        string parsedArgs;
                        string restArgs;
                        ExtractFirstArgument(CHARACTER_SPACE, arguments, out parsedArgs, out restArgs);

                        // first argument should be "/c"
                        if (string.Equals(parsedArgs, @"/c", StringComparison.OrdinalIgnoreCase))
                        {
                            // the rest of the argument is target file path and its own arguments
                            var targetArguments = restArgs.TrimOne(CHARACTER_DOUBLE_QUOTE);

                            // the first argument is target file path
                            ExtractFirstArgument(CHARACTER_SPACE, targetArguments, out parsedArgs, out restArgs);

                            // expanded the path
                            parsedArgs = PathUtilities.Expand(parsedArgs);

                            // and the file type should match
                            if (!string.IsNullOrEmpty(parsedArgs) && GetFileTypeFromFilePath(parsedArgs) == fileType)
                            {
                                // Returns the target with expanded environment variables and
                                // uniform quoting, so stored rules and runtime launches use the
                                // same text.
                                return GetArgumentsForCmdExe(parsedArgs, restArgs);
                            }
                        }
                    }
                }

                // no need to change the arguments
                return arguments;
            }

            /// <summary>
            /// Translate the whitelist arguments for control.exe for getting default start in
            /// </summary>
            /// <param name="fileType">file type of the application (command should be control.exe)</param>
            /// <param name="application">application full path</param>
            /// <param name="arguments">application arguments</param>
            /// <returns></returns>
            private static string TranslateControlExeArgument(FileType fileType, string application, string arguments)
            {
                if (g_whiteListApplications.ContainsKey(application))
                {
                    // note: we already know it's a control.exe
                    if (g_whiteListApplications[application].ContainsKey(fileType))
                    {
                        string parsedArgs;
                        string restArgs;
                        ExtractFirstArgument(CHARACTER_COMMA, arguments, out parsedArgs, out restArgs);

                        if (!string.IsNullOrEmpty(parsedArgs))
                        {
                            var targetArguments = parsedArgs.Trim();

                            // but sometimes need to consider with the following format
                            // "c:\windows\system32\appwiz.cpl",3
                            targetArguments = targetArguments.TrimOne(CHARACTER_DOUBLE_QUOTE);
                            targetArguments = PathUtilities.Expand(targetArguments);

                            if (GetFileTypeFromFilePath(targetArguments) == fileType)
                            {
                                return GetArgumentsForControlExe(targetArguments, restArgs);
                            }
                        }
                    }
                }

                // no need to change the arguments
                return arguments;
            }

            /// <summary>
            /// Translate the whitelist arguments for mmc.exe for getting default start in
            /// </summary>
            /// <param name="fileType">file type of the application (command should be mmc.exe)</param>
            /// <param name="application">application full path</param>
            /// <param name="arguments">application arguments</param>
            /// <returns></returns>
            private static string TranslateMmcExeArgument(FileType fileType, string application, string arguments)
            {
                if (g_whiteListApplications.ContainsKey(application))
                {
                    // note: we already know it's a mmc.exe
                    if (g_whiteListApplications[application].ContainsKey(fileType))
                    {
                        string parsedArgs;
                        string restArgs;
                        ExtractMmcFirstArgument(arguments, out parsedArgs, out restArgs);
                        
                        if (!string.IsNullOrEmpty(parsedArgs))
                        {
                            string targetArguments = PathUtilities.Expand(parsedArgs);

                            if (GetFileTypeFromFilePath(targetArguments) == fileType)
                            {
                                return GetArgumentsForMmcExe(targetArguments, restArgs);
                            }
                        }
                    }
                }

                // no need to change the arguments
                return arguments;
            }

            /// <summary>
            /// Translate the whitelist arguments for the <i>package</i> command of msiexec.exe for getting default start in
            /// </summary>
            /// <param name="fileType">file type of the application (command should be msiexec.exe)</param>
            /// <param name="application">application full path</param>
            /// <param name="arguments">application arguments</param>
            /// <returns></returns>
            private static string TranslateMsiexecPackageArgument(FileType fileType, string application, string arguments)
            {
                if (g_whiteListApplications.ContainsKey(application))
                {
                    // note: we already know it's a msiexec.exe
                    if (g_whiteListApplications[application].ContainsKey(fileType))
                    {
                        string parsedArgs;
                        string restArgs;
                        ExtractFirstArgument(CHARACTER_SPACE, arguments, out parsedArgs, out restArgs);

                        // first argument should be "/i" (case insensitive since the msi is case insensitive)
                        if (string.Equals(parsedArgs, @"/i", StringComparison.OrdinalIgnoreCase))
                        {
                            // the rest of the argument is target file path and its own arguments
                            var targetArguments = restArgs;

                            // the first argument is target file path
                            ExtractFirstArgument(CHARACTER_SPACE, targetArguments, out parsedArgs, out restArgs);

                            if (!string.IsNullOrEmpty(parsedArgs))
                            {
                                string argument = parsedArgs.TrimOne(CHARACTER_DOUBLE_QUOTE);

                                // expanded the path
                                argument = PathUtilities.Expand(argument);

                                // and the file type should match
                                if (GetFileTypeFromFilePath(argument) == fileType)
                                {
                                    return GetArgumentsForMsiexecPackage(argument, restArgs);
                                }
                            }
                        }
                    }
                }

                // no need to change the arguments
                return arguments;
            }

            /// <summary>
            /// Translate the whitelist arguments for the <i>patch</i> command of msiexec.exe for getting default start in
            /// </summary>
            /// <param name="fileType">file type of the application (command should be msiexec.exe)</param>
            /// <param name="application">application full path</param>
            /// <param name="arguments">application arguments</param>
            /// <returns></returns>
            private static string TranslateMsiexecPatchArgument(FileType fileType, string application, string arguments)
            {
                if (g_whiteListApplications.ContainsKey(application))
                {
                    // note: we already know it's a msiexec.exe
                    if (g_whiteListApplications[application].ContainsKey(fileType))
                    {
                        string parsedArgs;
                        string restArgs;
                        ExtractFirstArgument(CHARACTER_SPACE, arguments, out parsedArgs, out restArgs);

                        // first argument should be "/p" (case insensitive since the msi is case insensitive)
                        if (string.Equals(parsedArgs, @"/p", StringComparison.OrdinalIgnoreCase))
                        {
                            // the rest of the argument is target file path and its own arguments
                            var targetArguments = restArgs;

                            // the first argument is target file path
                            ExtractFirstArgument(CHARACTER_SPACE, targetArguments, out parsedArgs, out restArgs);

                            if (!string.IsNullOrEmpty(parsedArgs))
                            {
                                string argument = parsedArgs.TrimOne(CHARACTER_DOUBLE_QUOTE);

                                // expanded the path
                                argument = PathUtilities.Expand(argument);

                                // and the file type should match
                                if (GetFileTypeFromFilePath(argument) == fileType)
                                {
                                    return GetArgumentsForMsiexecPatch(argument, restArgs);
                                }
                            }
                        }
                    }
                }

                // no need to change the arguments
                return arguments;
            }

            /// <summary>
            /// Translate the whitelist arguments for powershell.exe for getting default start in
            /// </summary>
            /// <param name="fileType">file type of the application (command should be powershell.exe)</param>
            /// <param name="application">application full path</param>
            /// <param name="arguments">application arguments</param>
            /// <returns></returns>
            private static string TranslatePowershellExeArgument(FileType fileType, string application, string arguments)
            {
                if (g_whiteListApplications.ContainsKey(application))
                {
                    // note: we already know it's a powershell.exe
                    if (g_whiteListApplications[application].ContainsKey(fileType))
                    {
                        string parsedArgs;
                        string restArgs;
                        ExtractFirstArgument(CHARACTER_SPACE, arguments, out parsedArgs, out restArgs);

                        if (!string.IsNullOrEmpty(parsedArgs))
                        {
                            // the first argument should be "-file"
                            string options = parsedArgs.TrimOne(CHARACTER_DOUBLE_QUOTE);

                            if (string.Equals(options, @"-file", StringComparison.OrdinalIgnoreCase))
                            {
                                // get target
                                string target = restArgs;
                                ExtractFirstArgument(CHARACTER_SPACE, target, out parsedArgs, out restArgs);

                                if (!string.IsNullOrEmpty(parsedArgs))
                                {
                                    var argument = parsedArgs.TrimOne(CHARACTER_DOUBLE_QUOTE);

                                    // expanded the path
                                    argument = PathUtilities.Expand(argument);

                                    // and the file type should match
                                    if (GetFileTypeFromFilePath(argument) == fileType)
                                    {
                                        return GetArgumentsForPowershellExe(argument, restArgs);
                                    }
                                }
                            }
                        }
                    }
                }

                // no need to change the arguments
                return arguments;
            }

            /// <summary>
            /// Translate the whitelist arguments for rundll32.exe for getting default start in
            /// </summary>
            /// <param name="fileType">file type of the application (command should be rundll32.exe)</param>
            /// <param name="application">application full path</param>
            /// <param name="arguments">application arguments</param>
            /// <returns></returns>
            private static string TranslateRunShell32DllArgument(FileType fileType, string application, string arguments)
            {
                if (g_whiteListApplications.ContainsKey(application))
                {
                    // note: we already know it's a rundll32.exe
                    if (g_whiteListApplications[application].ContainsKey(fileType))
                    {
                        string parsedArgs;
                        string restArgs;
                        ExtractFirstArgument(CHARACTER_SPACE, arguments, out parsedArgs, out restArgs);

                        if (!string.IsNullOrEmpty(parsedArgs))
                        {
                            if (string.Equals(parsedArgs, @"shell32.dll,Control_RunDLL", StringComparison.OrdinalIgnoreCase))
                            {
                                string target = restArgs;

                                // script file path and rest of its arguments
                                ExtractFirstArgument(CHARACTER_COMMA, target, out parsedArgs, out restArgs);

                                if (!string.IsNullOrEmpty(parsedArgs))
                                {
                                    var targetArguments = parsedArgs.Trim();

                                    // but sometimes need to consider with the following format
                                    // "c:\windows\system32\appwiz.cpl",3
                                    targetArguments = targetArguments.TrimOne(CHARACTER_DOUBLE_QUOTE);
                                    targetArguments = PathUtilities.Expand(targetArguments);

                                    if (GetFileTypeFromFilePath(targetArguments) == fileType)
                                    {
                                        return GetArgumentsForRunShell32Dll(targetArguments, restArgs);
                                    }
                                }
                            }
                        }
                    }
                }

                // no need to change the arguments
                return arguments;
            }

            /// <summary>
            /// Translate the whitelist arguments for wscript.exe or cscript.exe for getting default start in
            /// </summary>
            /// <param name="fileType">file type of the application (command should be wscript.exe or cscript.exe)</param>
            /// <param name="application">application full path</param>
            /// <param name="arguments">application arguments</param>
            /// <returns></returns>
            private static string TranslateScriptExeArgument(FileType fileType, string application, string arguments)
            {
                if (g_whiteListApplications.ContainsKey(application))
                {
                    // note: we already know it's a wscript.exe or cscript.exe
                    if (g_whiteListApplications[application].ContainsKey(fileType))
                    {
                        string parsedArgs;
                        string restArgs;
                        ExtractFirstArgument(CHARACTER_SPACE, arguments, out parsedArgs, out restArgs);

                        if (!string.IsNullOrEmpty(parsedArgs))
                        {
                            string argument = parsedArgs.TrimOne(CHARACTER_DOUBLE_QUOTE);

                            // expanded the path
                            argument = PathUtilities.Expand(argument);

                            // and the file type should match
                            if (GetFileTypeFromFilePath(argument) == fileType)
                            {
                                return GetArgumentsForScriptExe(argument, restArgs);
                            }
                        }
                    }
                }

                // no need to change the arguments
                return arguments;
            }
        }

        /// <summary>
        /// logger to filter definition
        /// </summary>
        class Logger : ILogger
        {
            /// <summary>
            /// Verbose to log
            /// </summary>
            /// <param name="message">message text</param>
            /// <param name="args">message arguments</param>
            public void Verbose(string message, params object[] args)
            {
                Log.Verbose(message, args);
            }

            /// <summary>
            /// Verbose ex to log
            /// </summary>
            /// <param name="message">message text</param>
            /// <param name="ex">exception</param>
            public void Verbose(string message, Exception ex)
            {
                Log.Verbose(message);
                // The exception is passed as an extra format argument after message. Whether it
                // appears depends on the format placeholders in Log.Verbose.
                Log.Verbose("Details: {0}", message, ex);
            }
        }

        /// <summary>
        /// STA thread to get signature
        /// </summary>
        /// <typeparam name="T">type for argument</typeparam>
        class STATaskThread<T> : IDisposable
        {
            /// <summary>
            /// wait time out
            /// </summary>
            private static readonly TimeSpan WAIT_TIMEOUT = TimeSpan.FromMinutes(2);

            /// <summary>
            /// task delegate
            /// </summary>
            private readonly Action<T> m_taskThreadStart;

            /// <summary>
            /// synchronization
            /// </summary>
            private EventWaitHandle m_waitHandle;

            /// <summary>
            /// indicating if disposed
            /// </summary>
            private bool m_disposed = false;
            
            /// <summary>
            /// Initializes a new instance of the <see cref="STATaskThread&lt;T&gt;"/> class.
            /// </summary>
            /// <param name="start">thread fucntion</param>
            public STATaskThread(Action<T> start)
            {
                // Set member variable
                m_taskThreadStart = start;

                // Create a wait handle
                m_waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
            }
            
            /// <summary>
            /// Starts a new thread.
            /// </summary>
            /// <param name="data">data to pass into thread.</param>
            public void StartAndWait(T data)
            {
                ThrowIfDisposed();

                // Create an apartment state
                Thread taskThread = new Thread(InternalThreadStart);
                taskThread.SetApartmentState(ApartmentState.STA);

                // Start the thread
                taskThread.Start(data);

                // Wait until done or timeout
                if (!m_waitHandle.WaitOne(WAIT_TIMEOUT))
                {
                    Log.Verbose("STA task wait timeout, continue calling thread.");
                }
            }
            
            /// <summary>
            /// Internal thread method for delegate
            /// </summary>
            /// <param name="data">data argument to pass into</param>
            private void InternalThreadStart(object data)
            {
                // If data is not a T, the handle is never set, and StartAndWait waits the full
                // timeout.
                if (data is T)
                {
                    T tdata = (T)data;

                    // Start the thread
                    if (m_taskThreadStart != null)
                    {
                        m_taskThreadStart(tdata);
                    }

                    // Set is not in a finally block, so an exception in the delegate also leaves
                    // the caller waiting until the timeout.
                    try
                    {
                        m_waitHandle.Set();
                    }
                    catch (ObjectDisposedException)
                    {
                        // the caller stopped waiting and released the handle
                    }
                }
            }           
            
            #region IDisposable Members

            /// <summary>
            /// Finalizes an instance of the <see cref="STATaskThread&lt;T&gt;"/> class.
            /// </summary>
            ~STATaskThread()
            {
                // Do not re-create Dispose clean-up code here.
                // Calling Dispose(false) is optimal in terms of
                // readability and maintainability.
                Dispose(false);
            }

            /// <summary>
            /// Disposes service and wait handle
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            #endregion

            /// <summary>
            /// Disposes service and wait handle
            /// </summary>
            /// <param name="disposing">posing state</param>
            private void Dispose(bool disposing)
            {
                // only dispose once!
                if (!m_disposed)
                {
                    if (disposing)
                    {
                        if (m_waitHandle != null)
                        {
                            // Only an explicit Dispose closes the handle. The finalizer path skips
                            // it, because the handle may already have been finalized.
                            m_waitHandle.Close();
                        }
                    }

                    m_disposed = true;
                }
            }

            /// <summary>
            /// Throws if disposed.
            /// </summary>
            private void ThrowIfDisposed()
            {
                if (m_disposed) throw new ObjectDisposedException("STATaskThread");
            }
        }

        /// <summary>
        /// Wrapper for certificate
        /// </summary>
        class CertificateData
        {
            /// <summary>
            /// subject lock object for synchronization
            /// </summary>
            private readonly object m_subjectLock = new object();

            /// <summary>
            /// subject for certificate
            /// </summary>
            private string m_subject;

            /// <summary>
            /// Initializes a new instance of the <see cref="CertificateData"/> class.
            /// </summary>
            /// <param name="filePath">file path for certificate</param>
            public CertificateData(string filePath)
            {
                FilePath = filePath;
            }

            /// <summary>
            /// Gets the file path.
            /// </summary>
            public string FilePath
            {
                get;
                private set;
            }

            /// <summary>
            /// Gets or sets the subject.
            /// </summary>
            public string Subject
            {
                get
                {
                    lock (m_subjectLock)
                    {
                        return m_subject;
                    }
                }

                set
                {
                    lock (m_subjectLock)
                    {
                        m_subject = value;
                    }
                }
            }
        }

        /// <summary>
        /// Get application file information
        /// </summary>
        class ApplicationFileInfo
        {
            /// <summary>
            /// max file hash length to read
            /// </summary>
            const int MAX_FILE_HASH_LENGTH = 1024 * 1024 * 500; // 500M

            /// <summary>
            /// Initializes a new instance of the <see cref="ApplicationFileInfo"/> class.
            /// </summary>
            /// <param name="path">file path</param>
            public ApplicationFileInfo(string path)
            {
                Path = path;
            }

            /// <summary>
            /// Get/private set file path
            /// </summary>
            public string Path
            {
                get;
                private set;
            }

            /// <summary>
            /// Get hash value of the application file
            /// </summary>
            /// <returns>file hash</returns>
            public string GetHash()
            {
                var fileInfo = new FileInfo(Path);

                if (fileInfo.Exists)
                {
                    // Files over 500 MB (524,288,000 bytes) are not hashed, which bounds the time
                    // spent reading. Their hash is null and cannot match a hash rule.
                    if (fileInfo.Length <= MAX_FILE_HASH_LENGTH)
                    {
                        Log.Verbose("Get file hash: {0}", Path);

                        try
                        {
                            using (var fileStream = new FileStream(Path, FileMode.Open, FileAccess.Read))
                            {
                                // The hash is SHA-256 over the whole stream. Its string form is
                                // whatever ExtendedFileInfo returns.
                                return ExtendedFileInfo.GetHash(ExtendedFileInfo.HashAlgorithmType.SHA256, fileStream);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Warning("Failed to get hash from file '{0}': {1}", Path, ex.Message);
                        }
                    }
                    else
                    {
                        Log.Verbose("File has size exceeds 500MB, not reading hash from file '{0}'", Path);
                    }
                }

                return null;
            }

            /// <summary>
            /// get file company name
            /// </summary>
            /// <returns>file company name</returns>
            public string GetCompanyName()
            {
                var fileInfo = new FileInfo(Path);

                if (fileInfo.Exists)
                {
                    Log.Verbose("Get company name: {0}", Path);
                    var versionInfo = ExtendedFileInfo.GetVersionInfo(Path);
                    if (versionInfo != null)
                    {
                        return versionInfo.CompanyName;
                    }
                    Log.Verbose("No company name found in file '{0}'.", Path);
                }

                return null;
            }

            /// <summary>
            /// Get file description
            /// </summary>
            /// <returns>file description</returns>
            public string GetFileDescription()
            {
                var fileInfo = new FileInfo(Path);

                if (fileInfo.Exists)
                {
                    Log.Verbose("Get file description: {0}", Path);
                    var versionInfo = ExtendedFileInfo.GetVersionInfo(Path);
                    if (versionInfo != null)
                    {
                        return versionInfo.FileDescription;
                    }
                    Log.Verbose("No file description found in file '{0}'.", Path);
                }

                return null;
            }

            /// <summary>
            /// Get file version
            /// </summary>
            /// <returns>file version</returns>
            public string GetFileVersion()
            {
                var fileInfo = new FileInfo(Path);

                if (fileInfo.Exists)
                {
                    Log.Verbose("Get file version: {0}", Path);
                    string version = GetFileVersionPart(ExtendedFileInfo.GetVersionInfo(Path));
                    if (version != null)
                    {
                        return version;
                    }
                    Log.Verbose("No file version found in file '{0}'.", Path);
                }

                return null;
            }

            /// <summary>
            /// Get product name
            /// </summary>
            /// <returns>product name</returns>
            public string GetProductName()
            {
                var fileInfo = new FileInfo(Path);

                if (fileInfo.Exists)
                {
                    Log.Verbose("Get product name: {0}", Path);
                    var versionInfo = ExtendedFileInfo.GetVersionInfo(Path);
                    if (versionInfo != null)
                    {
                        return versionInfo.ProductName;
                    }
                    Log.Verbose("No product name found in file '{0}'.", Path);
                }

                return null;
            }

            /// <summary>
            /// Get file version
            /// </summary>
            /// <returns>file version (fileInfo.ProductVersion)</returns>
            public string GetProductVersion()
            {
                var fileInfo = new FileInfo(Path);

                if (fileInfo.Exists)
                {
                    Log.Verbose("Get product version: {0}", Path);
                    string version = GetProductVersionPart(ExtendedFileInfo.GetVersionInfo(Path));
                    if (version != null)
                    {
                        return version;
                    }
                    Log.Verbose("No product version found in file '{0}'.", Path);
                }

                return null;
            }

            /// <summary>
            /// Get file owner
            /// </summary>
            /// <returns>file owner of this file</returns>
            public string GetFileOwner()
            {
                var fileInfo = new FileInfo(Path);

                if (fileInfo.Exists)
                {
                    Log.Verbose("Get file owner: {0}", Path);
                    try
                    {
                        var identityReference = ExtendedFileInfo.GetFileOwner(Path);
                        if (identityReference != null)
                        {
                            // see if it's local
                            var sid = identityReference.Translate(typeof(SecurityIdentifier)) as SecurityIdentifier;

                            if (sid != null)
                            {
                                // A local account is recorded as "u:name" or "g:name". Any other
                                // account is recorded as its SID string. GetFileOwner parses this
                                // same encoding back.
                                if (Account.IsSidLocalAccount(sid))
                                {
                                    // if it is local, determine if it is a group or user account
                                    var ntAccount = identityReference.Translate(typeof (NTAccount)) as NTAccount;

                                    if (ntAccount != null)
                                    {
                                        if (!string.IsNullOrEmpty(ntAccount.Value))
                                        {
                                            // compare for every strings...
                                            var slashIndex = ntAccount.Value.IndexOf(@"\");
                                            // The domain or machine prefix before the backslash is
                                            // removed. Example: HOST\Admins gives "Admins", so the
                                            // name matches on any machine.
                                            var account = (slashIndex >= 0 && slashIndex < ntAccount.Value.Length) ? 
                                                ntAccount.Value.Substring(slashIndex + 1) : ntAccount.Value;

                                            var prefix = Account.IsLocalGroup(account) ? PREFIX_LOCAL_GROUP : PREFIX_LOCAL_USER;

                                            return SafeFormat.Format(LOCAL_OWNER_FORMAT, prefix, account);
                                        }
                                    }
                                }
                                else
                                {
                                    return sid.ToString();
                                }
                            }
                        }
                        else
                        {
                            Log.Verbose("No file owner found in file '{0}'.", Path);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("Failed to get owner from file '{0}': {1}", Path, ex.Message);
                    }
                }

                return null;
            }

            /// <summary>
            /// Get file publisher
            /// </summary>
            /// <returns>>file publisher subject</returns>
            public string GetPublisher()
            {
                var fileInfo = new FileInfo(Path);

                string publisher = null;

                /* 
                 * Native API will hang if calling the X509Certificate2.Subject in a MTA...
                 * so we have to wrap this calling into a STA thread
                 * http://social.msdn.microsoft.com/Forums/en-US/clr/thread/747299e8-99db-44b7-844b-071f934d7e6f
                 */
                if (fileInfo.Exists)
                {
                    Log.Verbose("Get publisher: {0}", Path);
                    
                    CertificateData data = new CertificateData(Path);

                    // The Subject read is done on an STA thread. CertificateData locks the subject
                    // because the worker thread writes it while this thread reads it.
                    using (var thread = new STATaskThread<CertificateData>(d =>
                        {
                            try
                            {
                                var certificate = ExtendedFileInfo.GetFileSignature(d.FilePath);
                                d.Subject = (certificate == null || certificate.Subject == null) ? null : certificate.Subject;
                            }
                            catch (System.Security.Cryptography.CryptographicException ex)
                            {
                                Log.Verbose("Failed to get signature from file '{0}': {1}", d.FilePath, ex.Message);
                                // A CryptographicException is expected for unsigned files, so it
                                // is logged only at verbose level.
                                d.Subject = null;
                            }
                            catch (Exception ex)
                            {
                                Log.Warning("Failed to get signature from file '{0}': {1}", d.FilePath, ex.Message);
                                d.Subject = null;
                            }
                        }))
                    {
                        thread.StartAndWait(data);
                    }

                    // After a timeout the worker may still be running, so Subject can be null here
                    // and may be set later, unseen.
                    publisher = data.Subject;
                }

                return publisher;
            }

            /// <summary>
            /// Get requested execution level for file
            /// </summary>
            /// <returns>execution level</returns>
            public string GetRequestedExecutionLevel()
            {
                var fileInfo = new FileInfo(Path);

                // An execution level is read only for .exe paths, since only those carry an
                // application manifest.
                if (fileInfo.Exists && GetFileTypeFromFilePath(Path) == FileType.Exe)
                {
                    Log.Verbose("Get requested execution level: {0}", Path);
                    try
                    {
                        return ExtendedFileInfo.GetExecutionLevelFromApplicationManifest(Path);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("Failed to get requested execution level from file '{0}': {1}", Path, ex.Message);
                    }
                }

                return null;
            }

            /// <summary>
            /// Get serial number for the file, actually the serial number is from the CD/DVD drive
            /// </summary>
            /// <returns>serial number for this file</returns>
            public string GetSerialNumber()
            {
                var fileInfo = new FileInfo(Path);

                // A serial number exists only for files on optical drives. It is formatted as
                // eight uppercase hex digits, for example 0x1A2B3C4D gives "1A2B3C4D".
                if (fileInfo.Exists && ExtendedFileInfo.GetDriveType(Path) == DriveType.CDRom)
                {
                    Log.Verbose("Get serial number: {0}", Path);
                    try
                    {
                        return ExtendedFileInfo.GetDriveVolumeSerial(Path).ToString("X8");
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("Failed to get volume serial number from '{0}': {1}", Path, ex.Message);
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// create a filter definition from a set of key/value pairs
        /// </summary>
        /// <param name="properties">collection of properties</param>
        /// <returns>a filter definition</returns>
        public static FilterDefinition CreateFilterDefinition(Dictionary<string, KeyValuePair<string, string>> properties)
        {
            FilterDefinition filter = new FilterDefinition();

            foreach (var p in properties)
            {
                var key = p.Key;
                var value = p.Value;

                if (string.Equals(key, MACRO_FILE_TYPE, StringComparison.OrdinalIgnoreCase))
                {
                    // File type accepts only "==". FileType is always emitted with "==" in
                    // GetFilterProperties, so any other operator could not round-trip.
                    if (value.Key != "==")
                    {
                        throw new NotSupportedException("Invalid file type operator.");
                    }

                    if (!ValidateFileType(value.Value))
                    {
                        throw new NotSupportedException("Invalid file type.");
                    }

                    filter.FileType = value.Value;
                }
                else if (string.Equals(key, MACRO_FILE_NAME, StringComparison.OrdinalIgnoreCase))
                {
                    if (value.Key != "==")
                    {
                        throw new NotSupportedException("Invalid file name operator.");
                    }

                    filter.FileName = value.Value;
                    filter.FileNameOperator = value.Key;
                }
                else if (string.Equals(key, MACRO_PATH, StringComparison.OrdinalIgnoreCase))
                {
                    if (value.Key != "==")
                    {
                        throw new NotSupportedException("Invalid path operator.");
                    }

                    filter.Path = value.Value;
                    filter.PathOperator = value.Key;
                }
                else if (string.Equals(key, MACRO_ARGUMENT, StringComparison.OrdinalIgnoreCase))
                {
                    // Argument accepts case-insensitive and case-sensitive (":" prefix), exact and
                    // wildcard forms. CreateAuthorizationCriteria maps these to MatchCase and
                    // MatchWholeString.
                    switch (value.Key)
                    {
                        case "==":
                        case ":==":
                        case "~~":
                        case ":~~":
                            break;
                        default:
                            throw new NotSupportedException("Invalid argument operator.");
                    }

                    filter.Argument = value.Value;
                    filter.ArgumentOperator = value.Key;
                }
                else if (string.Equals(key, MACRO_COMPANY_NAME, StringComparison.OrdinalIgnoreCase))
                {
                    if (!ValidateStringOperator(value.Key))
                    {
                        throw new NotSupportedException("Invalid company name operator.");
                    }

                    filter.CompanyName = value.Value;
                    filter.CompanyNameOperator = value.Key;
                }
                else if (string.Equals(key, MACRO_FILE_DESCRIPTION, StringComparison.OrdinalIgnoreCase))
                {
                    if (!ValidateStringOperator(value.Key))
                    {
                        throw new NotSupportedException("Invalid file description operator.");
                    }

                    filter.FileDescription = value.Value;
                    filter.FileDescriptionOperator = value.Key;
                }
                else if (string.Equals(key, MACRO_PRODUCT_NAME, StringComparison.OrdinalIgnoreCase))
                {
                    if (!ValidateStringOperator(value.Key))
                    {
                        throw new NotSupportedException("Invalid product name operator.");
                    }

                    filter.ProductName = value.Value;
                    filter.ProductNameOperator = value.Key;
                }
                else if (string.Equals(key, MACRO_PRODUCT_VERSION, StringComparison.OrdinalIgnoreCase))
                {
                    if (!ValidateVersionOperator(value.Key))
                    {
                        throw new NotSupportedException("Invalid product version operator.");
                    }

                    filter.ProductVersion = value.Value;
                    filter.ProductVersionOperator = value.Key;
                }
                else if (string.Equals(key, MACRO_FILE_VERSION, StringComparison.OrdinalIgnoreCase))
                {
                    if (!ValidateVersionOperator(value.Key))
                    {
                        throw new NotSupportedException("Invalid file version operator.");
                    }

                    filter.FileVersion = value.Value;
                    filter.FileVersionOperator = value.Key;
                }
                else if (string.Equals(key, MACRO_FILE_HASH, StringComparison.OrdinalIgnoreCase))
                {
                    if (value.Key != "==")
                    {
                        throw new NotSupportedException("Invalid file hash operator.");
                    }

                    filter.FileHash = value.Value;
                    filter.FileHashOperator = value.Key;
                }
                else if (string.Equals(key, MACRO_FILE_OWNER, StringComparison.OrdinalIgnoreCase))
                {
                    if (value.Key != "==")
                    {
                        throw new NotSupportedException("Invalid owner operator.");
                    }

                    filter.Owner = value.Value;
                    filter.OwnerOperator = value.Key;
                }
                else if (string.Equals(key, MACRO_PUBLISHER, StringComparison.OrdinalIgnoreCase))
                {
                    if (!ValidateExtendedStringOperator(value.Key))
                    {
                        throw new NotSupportedException("Invalid publisher operator.");
                    }

                    filter.Publisher = value.Value;
                    filter.PublisherOperator = value.Key;
                }
                else if (string.Equals(key, MACRO_SERIAL_NUMBER, StringComparison.OrdinalIgnoreCase))
                {
                    if (!ValidateExtendedStringOperator(value.Key))
                    {
                        throw new NotSupportedException("Invalid serial number operator.");
                    }

                    filter.SerialNumber = value.Value;
                    filter.SerialNumberOperator = value.Key;
                }
                else if (string.Equals(key, MACRO_REQUEST_EXECUTION_LEVEL, StringComparison.OrdinalIgnoreCase))
                {
                    if (value.Key != "==")
                    {
                        throw new NotSupportedException("Invalid execution level operator.");
                    }

                    filter.ExecutionLevel = value.Value;
                    filter.ExecutionLevelOperator = value.Key;
                }
                else
                {
                    // Unknown keys are rejected rather than ignored, so a rule never silently
                    // loses a condition.
                    throw new NotSupportedException(string.Format("The macro is not supported: {0}", key));
                }
            }

            // GetFileType calls ToUpper, so a filter with no FileType entry leaves a null that
            // throws here.
            if (GetFileType(filter.FileType) == FileType.Exe)
            {
                var arg = filter.Argument;
                // Only exe rules are normalised, through the launcher's translate function. A rule
                // for cmd.exe written with a %var% target or extra quotes then matches the
                // translated form produced at runtime.
                ResolveWhiteListArguments(filter.FileName, filter.Path, ref arg);
                filter.Argument = arg;
            }

            return filter;
        }
        
        /// <summary>
        /// create a authorization criteria from filter query
        /// </summary>
        /// <param name="rightReference">right reference</param>
        /// <param name="criteriaProperties">properties criteria</param>
        /// <param name="sourceProperties">source properites</param>
        /// <returns>authorization criteria</returns>
        public static AuthorizationCriteria CreateAuthorizationCriteria(RightReference rightReference, Dictionary<string, KeyValuePair<string, string>> criteriaProperties, Dictionary<string, KeyValuePair<string, string>> sourceProperties)
        {
            AuthorizationCriteria criteria = new AuthorizationCriteria();

            // basic info
            criteria.RightReference = rightReference;

            if (criteriaProperties != null)
            {
                foreach (var p in criteriaProperties)
                {
                    var key = p.Key;
                    var value = p.Value;

                    if (string.Equals(key, MACRO_FILE_TYPE, StringComparison.OrdinalIgnoreCase))
                    {
                        // Unrecognised type strings map to Unknown instead of throwing, unlike in
                        // CreateFilterDefinition.
                        if (string.Equals(value.Value, FILE_TYPE_BAT, StringComparison.OrdinalIgnoreCase))
                        {
                            criteria.FileType = CommonFileType.Bat;
                        }
                        else if (string.Equals(value.Value, FILE_TYPE_CMD, StringComparison.OrdinalIgnoreCase))
                        {
                            criteria.FileType = CommonFileType.Cmd;
                        }
                        else if (string.Equals(value.Value, FILE_TYPE_COM, StringComparison.OrdinalIgnoreCase))
                        {
                            criteria.FileType = CommonFileType.Com;
                        }
                        else if (string.Equals(value.Value, FILE_TYPE_CPL, StringComparison.OrdinalIgnoreCase))
                        {
                            criteria.FileType = CommonFileType.Cpl;
                        }
                        else if (string.Equals(value.Value, FILE_TYPE_EXE, StringComparison.OrdinalIgnoreCase))
                        {
                            criteria.FileType = CommonFileType.Exe;
                        }
                        else if (string.Equals(value.Value, FILE_TYPE_MSC, StringComparison.OrdinalIgnoreCase))
                        {
                            criteria.FileType = CommonFileType.Msc;
                        }
                        else if (string.Equals(value.Value, FILE_TYPE_MSI, StringComparison.OrdinalIgnoreCase))
                        {
                            criteria.FileType = CommonFileType.Msi;
                        }
                        else if (string.Equals(value.Value, FILE_TYPE_MSP, StringComparison.OrdinalIgnoreCase))
                        {
                            criteria.FileType = CommonFileType.Msp;
                        }
                        else if (string.Equals(value.Value, FILE_TYPE_PS1, StringComparison.OrdinalIgnoreCase))
                        {
                            criteria.FileType = CommonFileType.Ps1;
                        }
                        else if (string.Equals(value.Value, FILE_TYPE_VBS, StringComparison.OrdinalIgnoreCase))
                        {
                            criteria.FileType = CommonFileType.Vbs;
                        }
                        else if (string.Equals(value.Value, FILE_TYPE_WSF, StringComparison.OrdinalIgnoreCase))
                        {
                            criteria.FileType = CommonFileType.Wsf;
                        }
                        else
                        {
                            criteria.FileType = CommonFileType.Unknown;
                        }
                    }
                    else if (string.Equals(key, MACRO_FILE_NAME, StringComparison.OrdinalIgnoreCase))
                    {
                        criteria.FileName = value.Value;
                    }
                    else if (string.Equals(key, MACRO_PATH, StringComparison.OrdinalIgnoreCase))
                    {
                        // A single Path value may expand to several directories, for example a
                        // system-path macro.
                        criteria.Paths = PathUtilities.ExpandPath(value.Value);
                    }
                    else if (string.Equals(key, MACRO_ARGUMENT, StringComparison.OrdinalIgnoreCase))
                    {
                        criteria.Arguments = value.Value;

                        // An unrecognised operator leaves MatchCase and MatchWholeString at their
                        // defaults.
                        if (string.Equals(value.Key, ":==", StringComparison.Ordinal))
                        {
                            criteria.MatchCase = true;
                            criteria.MatchWholeString = true;
                        }
                        else if (string.Equals(value.Key, "==", StringComparison.Ordinal))
                        {
                            criteria.MatchCase = false;
                            criteria.MatchWholeString = true;
                        }
                        else if (string.Equals(value.Key, ":~~", StringComparison.Ordinal))
                        {
                            criteria.MatchCase = true;
                            criteria.MatchWholeString = false;
                        }
                        else if (string.Equals(value.Key, "~~", StringComparison.Ordinal))
                        {
                            criteria.MatchCase = false;
                            criteria.MatchWholeString = false;
                        }
                    }
                    else if (string.Equals(key, MACRO_COMPANY_NAME, StringComparison.OrdinalIgnoreCase))
                    {
                        criteria.CompanyName = value.Value;
                        criteria.CompanyNameMatchType = GetMatchType(value.Key);
                    }
                    else if (string.Equals(key, MACRO_FILE_DESCRIPTION, StringComparison.OrdinalIgnoreCase))
                    {
                        criteria.FileDescription = value.Value;
                        criteria.FileDescriptionMatchType = GetMatchType(value.Key);
                    }
                    else if (string.Equals(key, MACRO_PRODUCT_NAME, StringComparison.OrdinalIgnoreCase))
                    {
                        criteria.ProductName = value.Value;
                        criteria.ProductNameMatchType = GetMatchType(value.Key);
                    }
                    else if (string.Equals(key, MACRO_PRODUCT_VERSION, StringComparison.OrdinalIgnoreCase))
                    {
                        criteria.ProductVersion = value.Value;
                        criteria.ProductVersionMatchType = GetMatchType(value.Key);
                    }
                    else if (string.Equals(key, MACRO_FILE_VERSION, StringComparison.OrdinalIgnoreCase))
                    {
                        criteria.FileVersion = value.Value;
                        criteria.FileVersionMatchType = GetMatchType(value.Key);
                    }
                    else if (string.Equals(key, MACRO_FILE_HASH, StringComparison.OrdinalIgnoreCase))
                    {
                        criteria.FileHash = value.Value;
                    }
                    else if (string.Equals(key, MACRO_FILE_OWNER, StringComparison.OrdinalIgnoreCase))
                    {
                        FileOwnerType fileOwnerType;
                        string ownerString;
                        GetFileOwner(value.Value, out fileOwnerType, out ownerString);
                        criteria.FileOwnerType = fileOwnerType;
                        criteria.FileOwner = ownerString;
                    }
                    else if (string.Equals(key, MACRO_PUBLISHER, StringComparison.OrdinalIgnoreCase))
                    {
                        criteria.Publisher = value.Value;
                        criteria.PublisherMatchType = GetMatchType(value.Key);
                    }
                    else if (string.Equals(key, MACRO_SERIAL_NUMBER, StringComparison.OrdinalIgnoreCase))
                    {
                        criteria.SerialNumber = value.Value;
                        criteria.SerialNumberMatchType = GetMatchType(value.Key);
                    }
                    else if (string.Equals(key, MACRO_REQUEST_EXECUTION_LEVEL, StringComparison.OrdinalIgnoreCase))
                    {
                        if (value.Key != "==")
                        {
                            throw new NotSupportedException("Invalid execution level operator.");
                        }

                        // Only "requireAdministrator" (in any case) sets the flag. Every other
                        // level maps to false.
                        criteria.RequireAdministrator = IsRequireAdministrator(value.Value);
                    }
                    else
                    {
                        throw new NotSupportedException(string.Format("The macro is not supported: {0}", key));
                    }
                }
            }

            // source properties
            if (sourceProperties != null && sourceProperties.ContainsKey(MACRO_DESCRIPTION))
            {
                var value = sourceProperties[MACRO_DESCRIPTION];

                criteria.Description = value.Value;
            }

            return criteria;
        }

        /// <summary>
        /// get filter condition to a list of properties
        /// </summary>
        /// <param name="filter">filter definition</param>
        /// <returns>collection of properties</returns>
        public static Dictionary<string, KeyValuePair<string, string>> GetFilterProperties(FilterDefinition filter)
        {
            Dictionary<string, KeyValuePair<string, string>> properties = new Dictionary<string, KeyValuePair<string, string>>();

            // file type (mandatory)
            properties.Add(MACRO_FILE_TYPE, new KeyValuePair<string, string>(@"==", filter.FileType));

            // file name (optional)
            if (filter.FileName != null)
            {
                properties.Add(MACRO_FILE_NAME, new KeyValuePair<string, string>(filter.FileNameOperator, filter.FileName));
            }

            // path (optional)
            if (filter.Path != null)
            {
                properties.Add(MACRO_PATH, new KeyValuePair<string, string>(filter.PathOperator, filter.Path));
            }

            // arguments (optional)
            if (filter.Argument != null)
            {
                properties.Add(MACRO_ARGUMENT, new KeyValuePair<string, string>(filter.ArgumentOperator, filter.Argument));
            }

            // request execution level (optional)
            if (filter.ExecutionLevel != null)
            {
                properties.Add(MACRO_REQUEST_EXECUTION_LEVEL, new KeyValuePair<string, string>(filter.ExecutionLevelOperator, filter.ExecutionLevel));
            }

            // product name (optional)
            if (filter.ProductName != null)
            {
                properties.Add(MACRO_PRODUCT_NAME, new KeyValuePair<string, string>(filter.ProductNameOperator, filter.ProductName));
            }

            // company name (optional)
            if (filter.CompanyName != null)
            {
                properties.Add(MACRO_COMPANY_NAME, new KeyValuePair<string, string>(filter.CompanyNameOperator, filter.CompanyName));
            }

            // file description (optional)
            if (filter.FileDescription != null)
            {
                properties.Add(MACRO_FILE_DESCRIPTION, new KeyValuePair<string, string>(filter.FileDescriptionOperator, filter.FileDescription));
            }

            // file owner (optional)
            if (filter.Owner != null)
            {
                properties.Add(MACRO_FILE_OWNER, new KeyValuePair<string, string>(filter.OwnerOperator, filter.Owner));
            }

            // product version (optional)
            if (filter.ProductVersion != null)
            {
                properties.Add(MACRO_PRODUCT_VERSION, new KeyValuePair<string, string>(filter.ProductVersionOperator, filter.ProductVersion));
            }

            // file version (optional)
            if (filter.FileVersion != null)
            {
                properties.Add(MACRO_FILE_VERSION, new KeyValuePair<string, string>(filter.FileVersionOperator, filter.FileVersion));
            }

            // file hash (optional)
            if (filter.FileHash != null)
            {
                properties.Add(MACRO_FILE_HASH, new KeyValuePair<string, string>(filter.FileHashOperator, filter.FileHash));
            }

            // publisher (optional)
            if (filter.Publisher != null)
            {
                properties.Add(MACRO_PUBLISHER, new KeyValuePair<string, string>(filter.PublisherOperator, filter.Publisher));
            }

            // serial number (optional)
            if (filter.SerialNumber != null)
            {
                properties.Add(MACRO_SERIAL_NUMBER, new KeyValuePair<string, string>(filter.SerialNumberOperator, filter.SerialNumber));
            }

            return properties;
        }

        /// <summary>
        /// evaluate the filter definition and properties according to implementation
        /// </summary>
        /// <param name="filters">filter definition list</param>
        /// <param name="variables">collection of variables</param>
        /// <returns>true if match</returns>
        public static bool Evaluate(IList<FilterDefinition> filters, Dictionary<string, object> variables)
        {
            // Builds one OR expression from all filters. Each filter is an AND of
            // "($(Key)op\"value\")" terms. Example: three filters A, B, C become
            // "#1#((A)||(B))||(C)".
            string criterion = string.Empty;
            int index = 0;
            foreach (var filter in filters)
            {
                // Values are escaped before they are quoted, so a quote or backslash in a rule
                // value cannot end the literal early.
                string properties = GetFilterProperties(filter).Aggregate(string.Empty, (a, b) => string.IsNullOrEmpty(a) ? string.Format(PROPERTY_FORMAT, b.Key, b.Value.Key, GetEscapedString(b.Value.Value)) : string.Format(COMBINE_PROPERIES_FORMAT, a, string.Format(PROPERTY_FORMAT, b.Key, b.Value.Key, GetEscapedString(b.Value.Value))));
                
                // the property should be like this: ($(FileType)==".exe" && $(FileName)=="*")
                // for combination condition, the criterion is (#1#filter1+*)||(filter2+*)

                switch(index)
                {
                    case 0:
                        criterion = properties;
                        break;
                    case 1:
                        // Only the first combination wraps both sides. Later ones wrap just the
                        // new part, since the left side is already parenthesised.
                        criterion = string.Format(COMBINE_CRITERION_FORMAT_FIRST, criterion, properties);
                        break;
                    default:
                        criterion = string.Format(COMBINE_CRITERION_FORMAT_GENERAL, criterion, properties);
                        break;
                }

                index++;
            }

            // #1#filter1+*
            criterion = string.Format(FILTER_FORMAT, 1, criterion);
            
            return ExpressionParser.Evaluate(criterion, variables);
        }

        /// <summary>
        /// Get the application properties
        /// </summary>
        /// <param name="application">application path</param>
        /// <param name="arguments">application arguments</param>
        /// <param name="associateApplication">associate application</param>
        /// <param name="associateArguments">associate arguments</param>
        /// <param name="requestedCriterion">requested criterion</param>
        /// <returns>property collection</returns>
        public static Dictionary<string, Dictionary<string, object>> GetApplicationProperties(string application, string arguments, string associateApplication, string associateArguments, IEnumerable<string> requestedCriterion)
        {
            Dictionary<string, Dictionary<string, object>> propertyCollection = new Dictionary<string, Dictionary<string, object>>();

            UpdateApplicationProperties(application, arguments, associateApplication, associateArguments, requestedCriterion, propertyCollection);

            return propertyCollection;
        }

        /// <summary>
        /// Update the properties collection with newly incoming attributes
        /// </summary>
        /// <param name="application">>application full path</param>
        /// <param name="arguments">application arguments</param>
        /// <param name="associateApplication">associate application</param>
        /// <param name="associateArguments">associate arguments</param>
        /// <param name="requestedCriterion">>requested criterion</param>
        /// <param name="possibleProperties">>properties collection with properties as value and filepath of the properties as the key</param>
        public static void UpdateApplicationProperties(string application, string arguments, string associateApplication, string associateArguments, IEnumerable<string> requestedCriterion, Dictionary<string, Dictionary<string, object>> possibleProperties)
        {
            Log.Verbose("Get application properties, application: {0}, arguments: {1}, associateApplication: {2}, associateArguments: {3}", application, arguments, associateApplication, associateArguments);

            /*
             * Apparently DZ support more kinds of command than currently the client code.
             * Have to check the command first and enforce DZ to what we prefer the user to use.
             * 
             * UpdateApplicationProperties is currently in case of
             * BITS active which means the application is the complete absoult path of the final command (which cannot be changed by client side code except DLL hacks)
             * 
             * Source of the FilterDefinition is :
             * 1) create filter 
             * 2) send to dz
             * 3) get filter and display as text in the filter editor
             * 
             * There are two set of logic flows:
             * a) application != null && associatedApplication != null && application is not author white-listed
             * if application is not exe, we then fall back onto the associatedApplication
             * b) application != null && arguments is not white-listed and application is author white-listed
             * 
             */

            var fileType = GetFileTypeFromFilePath(application);

            /*
             * fallback to checking associated file for non exe
             * ie. notepad.exe test.log will have the application = notepad.exe and association = test.log
             */
            if (fileType != FileType.Unknown)
            {
                // A non-exe file gets its own property set only when its associated launcher is
                // registered for its type. Otherwise only the associated launcher's properties are
                // collected, in the else branch below.
                if (fileType == FileType.Exe || (g_whiteListApplications.ContainsKey(associateApplication) && g_whiteListApplications[associateApplication].ContainsKey(fileType)))
                {
                    Dictionary<string, object> properties = null;
                    // An existing entry is reused so that properties gathered for the same path in
                    // an earlier call are only updated, not rebuilt.
                    if (!possibleProperties.TryGetValue(application, out properties))
                    {
                        if (TryGetFilePathProperties(application, out properties))
                        {
                            properties[MACRO_FILE_TYPE] = GetFileTypeString(fileType);
                            properties[MACRO_ARGUMENT] = arguments ?? string.Empty;
                        }
                    }

                    if (properties != null)
                    {
                        Log.Verbose("Get properties of application {0} (supported file type: {1})", application, fileType);

                        // get additional informations
                        UpdateFileInfoProperties(application, requestedCriterion, properties);

                        // save into collection
                        possibleProperties[application] = properties;
                    }
                }
            }

            // only handling whitelist applications
            if (fileType == FileType.Exe)
            {
                // additional information for arguments
                // cmdexe.exe /c "c:\windows\system32\notepad.exe" c:\windows\system32\driver\etc\hosts

                if (g_whiteListApplications.ContainsKey(application))
                {
                    Dictionary<FileType, ApplicationInfo> allApplicationInfos = g_whiteListApplications[application];

                    foreach (var info in allApplicationInfos)
                    {
                        FileType type = info.Key;
                        ApplicationInfo applicationInfo = info.Value;

                        if (applicationInfo.GetPropertiesFunc != null)
                        {
                            Dictionary<string, object> properties = null;
                            // Properties for the target inside the arguments are keyed by the
                            // whole argument string, not by the target path. The same launch line
                            // therefore finds its earlier entry again.
                            if (arguments != null)
                            {
                                possibleProperties.TryGetValue(arguments, out properties);
                            }

                            // get properties of the target file in the arguments
                            string path;
                            applicationInfo.GetPropertiesFunc.Invoke(type, application, arguments, requestedCriterion, ref properties, out path);

                            // Rewrites the launcher's stored Argument into the same canonical form
                            // CreateFilterDefinition produces, so filter and runtime strings
                            // compare equally. This indexer throws if the launcher itself produced
                            // no entry above, for example when the file does not exist.
                            possibleProperties[application][MACRO_ARGUMENT] = applicationInfo.TranslateArgumentsFunc.Invoke(type, application, arguments);

                            if (properties != null)
                            {
                                // The key names read here are always set by
                                // TryGetFilePathProperties, so the lookup cannot miss once
                                // properties is non-null.
                                Log.Verbose("Get properties of file {0}{1} in arguments {2} (supported file type: {3})", properties[MACRO_PATH], properties[MACRO_FILE_NAME], arguments, fileType);

                                // save into collection
                                possibleProperties[arguments] = properties;
                            }
                        }
                    }
                }
            }
            else
            {
                // the second checking will be after the associated application retrieved
                var associateAppList = new List<string> { associateApplication };

                // and Microsoft management console can also be a whitelist
                if (fileType == FileType.Msc && g_whiteListApplications.ContainsKey(associateApplication) && g_whiteListApplications[associateApplication].ContainsKey(fileType))
                {
                    // Management console files also accept every other registered mmc.exe path as
                    // an associated application, so either bitness of the console matches.
                    ApplicationInfo mmcApplicationinfo = g_whiteListApplications[associateApplication][fileType];

                    foreach (var entry in mmcApplicationinfo.GetExePaths().Where(p => !associateAppList.Contains(p)))
                    {
                        associateAppList.Add(entry);
                    }
                }
                
                foreach (var entry in associateAppList)
                {
                    // may become exe too
                    // ie. associate application = cmd.exe with all arguments which we can parse to get notepad.exe
                    if (GetFileTypeFromFilePath(entry) == FileType.Exe)
                    {
                        Dictionary<string, object> properties = null;
                        if (!possibleProperties.TryGetValue(entry, out properties))
                        {
                            if (TryGetFilePathProperties(entry, out properties))
                            {
                                properties[MACRO_FILE_TYPE] = FILE_TYPE_EXE;
                                properties[MACRO_ARGUMENT] = associateArguments ?? string.Empty;
                            }
                        }

                        if (properties != null)
                        {
                            Log.Verbose("Get properties of assoicated application {0}", entry);

                            // get additional informations
                            UpdateFileInfoProperties(entry, requestedCriterion, properties);

                            // save into collection
                            possibleProperties[entry] = properties;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Get a association and an arguments for using other tools as the bridge to start an application
        /// </summary>
        /// <param name="application">application path of the application</param>
        /// <param name="arguments">arguments of the application</param>
        /// <param name="association">associated application</param>
        /// <param name="associationArgument">arguments of the associated application</param>
        public static void GetAssociateCommand(string application, string arguments, out string association, out string associationArgument)
        {
            association = application;
            associationArgument = arguments;
            
            var fileType = GetFileTypeFromFilePath(application);

            if (fileType != FileType.Exe)
            {
                try
                {
                    var updatedVerb = false;

                    // The extension is lower-cased before verb lookup. The association store is
                    // keyed by extension text.
                    var extension = (Path.GetExtension(application) ?? string.Empty).ToLower();

                    // PowerShell is run by default with Open verb which opens .ps1 files for editing
                    if (fileType == FileType.Ps1)
                    {
                        // Start with NonInteractive powershell support for newer versions.
                        try
                        {
                            // Verb "0" is tried first, then "Run with PowerShell", and then the
                            // default verb. A missing verb surfaces as NotFoundException, which is
                            // swallowed here so the next verb can be tried.
                            association = ProcessCreator2.GetAssociationFromVerb(extension, "0");
                            updatedVerb = true;
                        }
                        catch (NotFoundException)
                        {
                            /* do nothing */
                        }

                        // if still not updated
                        if (!updatedVerb)
                        {
                            try
                            {
                                association = ProcessCreator2.GetAssociationFromVerb(extension, "Run with PowerShell");
                                updatedVerb = true;
                            }
                            catch (NotFoundException)
                            {
                                /* do nothing */
                            }
                        }
                    }

                    // use the default verb
                    if (!updatedVerb)
                    {
                        association = ProcessCreator2.GetAssociationFromVerb(extension, null);
                    }

                    Log.Verbose("Get assoication for application {0}: {1}", application, association);

                    // 3. If there is no association, we want to give a decent error message
                    // here this will be run as the user, so we can't actually create an association.
                    var runasRoleDialog = Path.Combine(Environment.CurrentDirectory, @"RunAsRoleDialog.exe");
                    // A launcher equal to RunAsRoleDialog.exe in the current directory counts as
                    // no association. It is turned into a not-found error with a resource message.
                    if (string.Equals(association, runasRoleDialog, StringComparison.OrdinalIgnoreCase))
                    {
                        // RunAsRoleDialog.exe returned do not support this app error message
                        Log.Information("The assoication for '{0}' is runasroledialog.exe, treat it as no assoication found", application);
                        throw new NotFoundException(SafeFormat.Format(Resources.ErrorAssoicationNotFound, extension));
                    }

                    if (Path.HasExtension(association))
                    {
                        var assocFileName = Path.GetFileName(association);
                        // A shell32.dll handler cannot be started directly. It is replaced by
                        // rundll32.exe from the folder that Environment.SpecialFolder.System
                        // returns in this process.
                        if (string.Equals(assocFileName, @"shell32.dll", StringComparison.OrdinalIgnoreCase))
                        {
                            // IF associated program is 64-bit but the target file is 32-bit application, the result should be the path of the rundll32.exe in the 32-bit search path
                            // if associated program is 32-bit and the target file is 32-bit application, the result should be the path of the rundll32.exe in the 32-bit search path
                            // if associated program is 32-bit and the target file is 64-bit application, the path should be the path of the rundll32.exe in the 32-bit search path
                            
                            // occurance: CPL file that will MessageBox.Show a .NET dialog, try to open a .cpl on 64bit windows
                            var systemDllPath = Environment.GetFolderPath(Environment.SpecialFolder.System);
                            association = Path.Combine(systemDllPath, @"rundll32.exe");
                        }
                    }

                    if (!String.IsNullOrEmpty(arguments))
                    {
                        // The default form quotes the target and appends its arguments. A
                        // registered launcher then overrides this with its own syntax, such as
                        // "/c" for cmd.exe.
                        associationArgument = SafeFormat.Format(@"""{0}"" {1}", application, arguments);
                    }
                    else
                    {
                        associationArgument = SafeFormat.Format(@"""{0}""", application);
                    }

                    // check for whilte-listed application
                    if (g_whiteListApplications.ContainsKey(association) && g_whiteListApplications[association].ContainsKey(fileType))
                    {
                        var applicationInfo = g_whiteListApplications[association][fileType];
                        if (applicationInfo.GetArgumentsFunc != null)
                        {
                            // get special arguments for different well-known file types
                            associationArgument = applicationInfo.GetArgumentsFunc.Invoke(application, arguments);
                            Log.Verbose("Generate apprioprate arguments for supported file type '{0}': {1}", fileType, associationArgument);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Information("Failed to get associate command for application '{0}': {1}", application, ex.Message);
                    // The exception is rethrown after logging, so callers see association
                    // failures, including the RunAsRoleDialog case above.
                    throw;
                }
            }

            Log.Verbose("Get associate command for application: {0}, arguments: {1}, result is association: {2}, associationArgument: {3}", application, arguments, association, associationArgument);
        }

        /// <summary>
        /// Indicating the application is for default startin
        /// </summary>
        /// <param name="application">application path</param>
        /// <param name="applicationArguments">application argument</param>
        /// <returns>true if default startin</returns>
        public static bool IsDefaultStartIn(string application, string applicationArguments)
        {
            // Matches only an exact COMSPEC path with no arguments. If COMSPEC is unset, the
            // comparison is against null and fails for any non-null application.
            return string.Equals(application, Environment.GetEnvironmentVariable("COMSPEC"), StringComparison.OrdinalIgnoreCase) &&
                   String.IsNullOrEmpty(applicationArguments);
        }

        /// <summary>
        /// Try to get a collection of given properites for the file path
        /// </summary>
        /// <param name="filePath">file path</param>
        /// <param name="properties">file properties</param>
        /// <returns>true if succeed</returns>
        private static bool TryGetFilePathProperties(string filePath, out Dictionary<string, object> properties)
        {
            properties = null;

            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
            {
                try
                {
                    properties = new Dictionary<string, object>();
                    properties[MACRO_FILE_NAME] = Path.GetFileName(filePath);
                    // Trailing backslashes are trimmed so that a root folder such as C:\ is stored
                    // as C:. Path.GetDirectoryName returns null for a root path, and that would
                    // throw here.
                    properties[MACRO_PATH] = Path.GetDirectoryName(filePath).TrimEnd(CHARACTER_BACKSLASH);
                    return true;
                }
                catch (ArgumentException ex)
                {
                    Log.Verbose("Invalid file path '{0}': {1}", filePath, ex);
                }
            }

            return false;
        }

        /// <summary>
        /// Try to get the prperties for the file path
        /// </summary>
        /// <param name="filePath">file path</param>
        /// <param name="requestedCriterion">requested criterion</param>
        /// <param name="properties">required valus</param>
        private static void UpdateFileInfoProperties(string filePath, IEnumerable<string> requestedCriterion, Dictionary<string, object> properties)
        {
            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
            {
                var applicationFileInfo = new ApplicationFileInfo(filePath);
                // Only the requested attributes are computed, because hash, signature and owner
                // lookups read the file and can be slow. Unrecognised names are ignored.
                foreach (var criterion in requestedCriterion)
                {
                    if (string.Equals(criterion, MACRO_COMPANY_NAME, StringComparison.OrdinalIgnoreCase))
                    {
                        properties[MACRO_COMPANY_NAME] = applicationFileInfo.GetCompanyName();
                    }
                    else if (string.Equals(criterion, MACRO_FILE_DESCRIPTION, StringComparison.OrdinalIgnoreCase))
                    {
                        properties[MACRO_FILE_DESCRIPTION] = applicationFileInfo.GetFileDescription();
                    }
                    else if (string.Equals(criterion, MACRO_FILE_VERSION, StringComparison.OrdinalIgnoreCase))
                    {
                        properties[MACRO_FILE_VERSION] = applicationFileInfo.GetFileVersion();
                    }
                    else if (string.Equals(criterion, MACRO_PRODUCT_NAME, StringComparison.OrdinalIgnoreCase))
                    {
                        properties[MACRO_PRODUCT_NAME] = applicationFileInfo.GetProductName();
                    }
                    else if (string.Equals(criterion, MACRO_PRODUCT_VERSION, StringComparison.OrdinalIgnoreCase))
                    {
                        properties[MACRO_PRODUCT_VERSION] = applicationFileInfo.GetProductVersion();
                    }
                    else if (string.Equals(criterion, MACRO_FILE_HASH, StringComparison.OrdinalIgnoreCase))
                    {
                        properties[MACRO_FILE_HASH] = applicationFileInfo.GetHash();
                    }
                    else if (string.Equals(criterion, MACRO_FILE_OWNER, StringComparison.OrdinalIgnoreCase))
                    {
                        properties[MACRO_FILE_OWNER] = applicationFileInfo.GetFileOwner();
                    }
                    else if (string.Equals(criterion, MACRO_PUBLISHER, StringComparison.OrdinalIgnoreCase))
                    {
                        properties[MACRO_PUBLISHER] = applicationFileInfo.GetPublisher();
                    }
                    else if (string.Equals(criterion, MACRO_REQUEST_EXECUTION_LEVEL, StringComparison.OrdinalIgnoreCase))
                    {
                        properties[MACRO_REQUEST_EXECUTION_LEVEL] = applicationFileInfo.GetRequestedExecutionLevel();
                    }
                    else if (string.Equals(criterion, MACRO_SERIAL_NUMBER, StringComparison.OrdinalIgnoreCase))
                    {
                        properties[MACRO_SERIAL_NUMBER] = applicationFileInfo.GetSerialNumber();
                    }
                }
            }
            else
            {
                // A missing file still gets every attribute key, set to null, so expressions that
                // reference them find a variable.
                properties[MACRO_FILE_HASH] = null;
                properties[MACRO_PUBLISHER] = null;
                properties[MACRO_SERIAL_NUMBER] = null;
                properties[MACRO_FILE_OWNER] = null;
                properties[MACRO_COMPANY_NAME] = null;
                properties[MACRO_FILE_DESCRIPTION] = null;
                properties[MACRO_FILE_VERSION] = null;
                properties[MACRO_PRODUCT_NAME] = null;
                properties[MACRO_PRODUCT_VERSION] = null;
                properties[MACRO_REQUEST_EXECUTION_LEVEL] = null;
            }
        }

        /// <summary>
        /// Resolve whitelist arguments
        /// </summary>
        /// <param name="fileName">file name</param>
        /// <param name="path">file path (including all environment variable or all absoulte path in Path)</param>
        /// <param name="arguments">arguments that needs to resolve</param>
        private static void ResolveWhiteListArguments(string fileName, string path, ref string arguments)
        {
            /* the first argument already got translated, the others will be translated inside the method for correct behavior */
            var paths = PathUtilities.ExpandPath(path);

            foreach (var p in paths)
            {
                var execPath = Path.Combine(p, fileName);

                // Only the first whitelisted launcher, with its first registered type, translates
                // the arguments. After that the method returns.
                if (!g_whiteListApplications.ContainsKey(execPath))
                {
                    continue;
                }

                var allApplicationInfos = g_whiteListApplications[execPath];
                foreach (var info in allApplicationInfos)
                {
                    var type = info.Key;
                    var applicationInfo = info.Value;

                    if (applicationInfo.TranslateArgumentsFunc != null)
                    {
                        arguments = applicationInfo.TranslateArgumentsFunc.Invoke(type, execPath, arguments);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Extracts the first argument from an input string (special path parsing for mmc.exe because mmc.exe is unstandard)
        /// </summary>
        /// <param name="arguments">input string to extract the first argument</param>
        /// <param name="firstArg">first argument</param>
        /// <param name="otherArgs">rest of the string</param>
        private static void ExtractMmcFirstArgument(string arguments, out string firstArg, out string otherArgs)
        {
            firstArg = null;
            otherArgs = null;

            // Null arguments leave both outputs null. Empty or whitespace-only arguments give an
            // empty firstArg and a null otherArgs.
            if (arguments == null) return;

            // all the to be parsed arguments
            var parsedArguments = arguments.Trim();

            StringBuilder builder = new StringBuilder();
            int index = 0;

            bool isInString = false;

            // Walks the trimmed arguments with command-line quoting rules. Spaces inside quotes
            // stay in the first argument, and quote characters themselves are dropped from it.
            while (index < parsedArguments.Length)
            {
                if (parsedArguments[index] == '\\')
                {
                    // ParseBackSlashing advances index through its out parameter. It always moves
                    // past at least one backslash, so the loop cannot stall.
                    builder.Append(ParseBackSlashing(index, parsedArguments, out index));
                }
                else
                {
                    if (parsedArguments[index] == '\"')
                    {
                        isInString = !isInString;
                        // A quote at the very end closes the argument, and index then equals the
                        // length, so otherArgs stays null.
                        if (++index >= parsedArguments.Length)
                        {
                            break;
                        }

                        // A doubled quote just after a closing quote ("") is kept as a literal
                        // quote character. Any other character after the toggle is examined again
                        // by the next pass.
                        if (isInString || parsedArguments[index] != '\"')
                        {
                            continue;
                        }
                    }

                    if (!isInString && parsedArguments[index] == ' ')
                    {
                        break;
                    }

                    builder.Append(parsedArguments[index++]);
                }
            }

            firstArg = builder.ToString();

            // otherArgs keeps its leading space, because index stops on the separating space.
            // Callers trim it later or pass it through as is.
            if (index < parsedArguments.Length)
            {
                otherArgs = parsedArguments.Substring(index);
            }
        }

        /// <summary>
        /// Parse back slashing store at the position in the argument
        /// </summary>
        /// <param name="start">slashing start position</param>
        /// <param name="str">argument with slashing</param>
        /// <param name="end">argument with slashing store at at the end position</param>
        /// <returns>parsed arugment store at  the remaining position</returns>
        private static char[] ParseBackSlashing(int start, string str, out int end)
        {
            var retChars = new char[0];
            end = start;

            if (start >= str.Length || str[start] != '\\')
            {
                return retChars;
            }

            int count = 0;
            int i = start;

            for (; i < str.Length && str[i] == '\\'; i++, count++)
            {
            }

            // If no quote follows, backslashes are literal. Example: c:\\dir keeps both
            // backslashes and end stops at the 'd'.
            end = i;
            int outCount = count;

            if (i < str.Length && str[i] == '\"')
            {
                // Halves the run. An odd run adds one output slot for the literal quote and
                // consumes that quote, so the caller does not see it as a string toggle.
                outCount = count / 2;

                if (count % 2 != 0)
                {
                    outCount += 1;
                    end = i + 1;
                }

                // From here count means the number of backslashes to emit. Any extra slot in
                // outCount is the escaped quote written below.
                count = count / 2;
            }

            retChars = new char[outCount];

            for (int j = 0; j < count; j++)
            {
                retChars[j] = '\\';
            }

            if (outCount > count)
            {
                retChars[outCount - 1] = '\"';
            }

            return retChars;
        }

        /// <summary>
        /// Extracts the first argument from an input string
        /// </summary>
        /// <param name="expectedCharacter">expected charater for split</param>
        /// <param name="arguments">input string to extract the first argument</param>
        /// <param name="firstArg">first argument</param>
        /// <param name="otherArgs">rest of the string</param>
        private static void ExtractFirstArgument(char expectedCharacter, string arguments, out string firstArg, out string otherArgs)
        {
            firstArg = null;
            otherArgs = null;

            if (arguments == null) return;

            // all the to be parsed arguments including path of the control.exe
            var parsedArguments = arguments.Trim();

            StringBuilder builder = new StringBuilder();
            int index = 0;

            // This is a plain split on the first separator, with no quote handling. A quoted path
            // that contains the separator is cut at it, which is why callers trim a single pair of
            // quotes afterwards.
            while (index < parsedArguments.Length)
            {
                // index has already moved past the separator, so otherArgs starts after it.
                // Example: "/c x.bat" with a space separator gives "/c" and "x.bat".
                char c = parsedArguments[index++];
                if (c == expectedCharacter)
                {
                    // we already locate the file path and its arguments
                    break;
                }

                // append to the builer
                builder.Append(c);
            }

            firstArg = builder.ToString();

            // If the separator is missing, or is the last character, otherArgs is null rather than
            // empty. Callers map null to an empty string.
            if (index < parsedArguments.Length)
            {
                otherArgs = parsedArguments.Substring(index);
            }
        }

        /// <summary>
        /// Get the file type by the file path string
        /// </summary>
        /// <param name="filePath">file path string</param>
        /// <returns>file type</returns>
        private static FileType GetFileTypeFromFilePath(string filePath)
        {
            FileType fileType = FileType.Unknown;

            if (!string.IsNullOrEmpty(filePath))
            {
                try
                {
                    string extension = Path.GetExtension(filePath);

                    if (!string.IsNullOrEmpty(extension))
                    {
                        fileType = GetFileType(extension.TrimStart(CHARACTER_DOT));
                    }
                }
                catch (ArgumentException ex)
                {
                    Log.Verbose("Invalid file path '{0}': {1}", filePath, ex);
                }
            }

            return fileType;
        }

        /// <summary>
        /// Get the file type
        /// </summary>
        /// <param name="val">value (case insesitive)</param>
        /// <returns>file type</returns>
        private static FileType GetFileType(string val)
        {
            // val must not be null. Values are matched in upper case against the FILE_TYPE
            // constants, so "exe" and "Exe" both map to Exe.
            switch (val.ToUpper())
            {
                case FILE_TYPE_BAT:
                    return FileType.Bat;
                case FILE_TYPE_CMD:
                    return FileType.Cmd;
                case FILE_TYPE_COM:
                    return FileType.Com;
                case FILE_TYPE_CPL:
                    return FileType.Cpl;
                case FILE_TYPE_EXE:
                    return FileType.Exe;
                case FILE_TYPE_MSC:
                    return FileType.Msc;
                case FILE_TYPE_MSI:
                    return FileType.Msi;
                case FILE_TYPE_MSP:
                    return FileType.Msp;
                case FILE_TYPE_PS1:
                    return FileType.Ps1;
                case FILE_TYPE_VBS:
                    return FileType.Vbs;
                case FILE_TYPE_WSF:
                    return FileType.Wsf;
                default:
                    return FileType.Unknown;
            }
        }

        /// <summary>
        /// Used to get file type of the enum
        /// </summary>
        /// <param name="fileType">input value</param>
        /// <returns>file type</returns>
        private static string GetFileTypeString(FileType fileType)
        {
            string fileTypeString = FILE_TYPE_UNKNOWN;
            switch (fileType)
            {
                case FileType.Bat:
                    fileTypeString = FILE_TYPE_BAT;
                    break;
                case FileType.Cmd:
                    fileTypeString = FILE_TYPE_CMD;
                    break;
                case FileType.Com:
                    fileTypeString = FILE_TYPE_COM;
                    break;
                case FileType.Cpl:
                    fileTypeString = FILE_TYPE_CPL;
                    break;
                case FileType.Exe:
                    fileTypeString = FILE_TYPE_EXE;
                    break;
                case FileType.Msc:
                    fileTypeString = FILE_TYPE_MSC;
                    break;
                case FileType.Msi:
                    fileTypeString = FILE_TYPE_MSI;
                    break;
                case FileType.Msp:
                    fileTypeString = FILE_TYPE_MSP;
                    break;
                case FileType.Ps1:
                    fileTypeString = FILE_TYPE_PS1;
                    break;
                case FileType.Vbs:
                    fileTypeString = FILE_TYPE_VBS;
                    break;
                case FileType.Wsf:
                    fileTypeString = FILE_TYPE_WSF;
                    break;
            }

            return fileTypeString;
        }

        /// <summary>
        /// Get the file version part
        /// </summary>
        /// <param name="versionInfo">version info</param>
        /// <returns>file version or null if invalid info</returns>
        private static string GetFileVersionPart(ExtendedFileInfo versionInfo)
        {
            var fileVersion = (versionInfo != null && versionInfo.FileVersion != null) ? versionInfo.FileVersion.Trim() : null;

            if (!string.IsNullOrEmpty(fileVersion))
            {
                try
                {
                    // fileVersion value is something like "3.0.6912.0 built by: WIN7SP1GDR"
                    // we need to parse the "3.0.6912.0" only
                    return new Version(ParseVersionString(fileVersion)).ToString();
                }
                catch (ArgumentException ex)
                {
                    Log.Verbose("Failed to get the file version: {0}", ex);
                    Log.Verbose("File version - '{0}'", fileVersion);
                }
                catch (FormatException ex)
                {
                    Log.Verbose("Failed to get the product version: {0}", ex);
                    Log.Verbose("File version - '{0}'", fileVersion);
                }
            }

            return null;
        }

        /// <summary>
        /// Get the product version
        /// </summary>
        /// <param name="versionInfo">version info</param>
        /// <returns>product version or null if invalid info</returns>
        private static string GetProductVersionPart(ExtendedFileInfo versionInfo)
        {
            var productVersion = (versionInfo != null && versionInfo.ProductVersion != null) ? versionInfo.ProductVersion.Trim() : null;
            if (!string.IsNullOrEmpty(productVersion))
            {
                try
                {
                    // productVersion value is something like "3.0.6912.0 built by: WIN7SP1GDR" or "5.0.3718.0 (Longhorn.080318-0905)"
                    // we need to parse the "3.0.6912.0" or "5.0.3718.0" only
                    return new Version(ParseVersionString(productVersion)).ToString();
                }
                catch (ArgumentException ex)
                {
                    Log.Verbose("Failed to get the product version: {0}", ex);
                    Log.Verbose("Product version - '{0}'", productVersion);
                }
                catch (FormatException ex)
                {
                    Log.Verbose("Failed to get the product version: {0}", ex);
                    Log.Verbose("Product version - '{0}'", productVersion);
                }
            }

            return null;
        }

        /// <summary>
        /// Parse version string
        /// </summary>
        /// <param name="version">version string</param>
        /// <returns>a parsed version string (example: input = "5.0.1266 (xpclient.010817-1148)", return "5.0.1266")</returns>
        private static string ParseVersionString(string version)
        {
            var match = Regex.Match(version, VERSION_REGEX);

            if (match.Success)
            {
                return match.Value;
            }

            // When the regex finds no match, the raw text is passed to Version, which will usually
            // fail and return null.
            return version;
        }

        /// <summary>
        /// Get escaped string for filter criterion
        /// </summary>
        /// <param name="value">value source</param>
        /// <returns>escaped string</returns>
        private static string GetEscapedString(string value)
        {
            if (value == null) return null;

            StringBuilder builder = new StringBuilder();

            foreach (var c in value)
            {
                if (c == '\"')
                {
                    // Only quote and backslash are escaped, which is the pair needed inside the
                    // quoted literals of PROPERTY_FORMAT. Example: a"b\c becomes a\"b\\c.
                    builder.Append('\\').Append('\"');
                }
                else if (c == '\\')
                {
                    builder.Append('\\').Append('\\');
                }
                else
                {
                    builder.Append(c);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Get match type
        /// </summary>
        /// <param name="op">operation</param>
        /// <returns>match type value</returns>
        private static MatchType GetMatchType(string op)
        {
            if (string.Equals(op, @"==", StringComparison.Ordinal))
            {
                return MatchType.CaseInsensitiveEqual;
            }
            else if (string.Equals(op, @":==", StringComparison.Ordinal))
            {
                return MatchType.CaseSensitiveEqual;
            }
            else if (string.Equals(op, @"~~", StringComparison.Ordinal))
            {
                return MatchType.CaseInsensitiveWildcard;
            }
            else if (string.Equals(op, @":~~", StringComparison.Ordinal))
            {
                return MatchType.CaseSensitiveWildcard;
            }
            else if (string.Equals(op, @">=", StringComparison.Ordinal))
            {
                return MatchType.GreaterOrEqual;
            }
            else if (string.Equals(op, @"<=", StringComparison.Ordinal))
            {
                return MatchType.LessOrEqual;
            }
            else if (string.Equals(op, @"@=", StringComparison.Ordinal))
            {
                return MatchType.BeginWithMatch;
            }
            else if (string.Equals(op, @"%=", StringComparison.Ordinal))
            {
                return MatchType.EndWithMatch;
            }
            else
            {
                // An operator not listed here maps to MatchUnknown. The validators in
                // CreateFilterDefinition keep such operators out of filters.
                return MatchType.MatchUnknown;
            }
        }

        /// <summary>
        /// Get boolean value indicating the user matches the vale or not
        /// </summary>
        /// <param name="value">value string to match</param>
        /// <returns>true if match</returns>
        private static bool IsRequireAdministrator(string value)
        {
            return string.Equals(value, EXECUTION_LEVEL_REQUIRE_ADMINISTATOR, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Get file owner
        /// </summary>
        /// <param name="value">>file owner string value</param>
        /// <param name="fileOwnerType">>file pwner type</param>
        /// <param name="ownerString">>owner string value</param>
        private static void GetFileOwner(string value, out FileOwnerType fileOwnerType, out string ownerString)
        {
            fileOwnerType = FileOwnerType.Unknown;
            ownerString = null;

            if (value == null) return;

            // These prefixes mirror the "g:" and "u:" encoding that
            // ApplicationFileInfo.GetFileOwner produces. They are checked case-insensitively.
            if (value.StartsWith(PREFIX_LOCAL_GROUP, StringComparison.OrdinalIgnoreCase))
            {
                fileOwnerType = FileOwnerType.LocalGroup;
                ownerString = value.Substring(PREFIX_LOCAL_GROUP.Length);
            }
            else if (value.StartsWith(PREFIX_LOCAL_USER, StringComparison.OrdinalIgnoreCase))
            {
                fileOwnerType = FileOwnerType.LocalUser;
                ownerString = value.Substring(PREFIX_LOCAL_USER.Length);
            }
            else
            {
                fileOwnerType = FileOwnerType.SID;

                try
                {
                    var sid = new SecurityIdentifier(value);

                    // special handling for TrustedInstaller
                    // the runtime will fail to translate 'NT SERVICE\TrustedInstaller' to NTAccount after the system reboot
                    if (sid.Equals(WellKnownSid.TrustedInstaller.Sid))
                    {
                        // TrustedInstaller is resolved by its fixed SID to a resource name,
                        // because translating that SID can fail after a reboot.
                        ownerString = WellKnownSid.TrustedInstaller.Name;
                    }
                    else
                    {
                        var ntAccount = sid.Translate(typeof(NTAccount)) as NTAccount;

                        // If translation returns nothing, ownerString stays null while the type is
                        // SID.
                        if (ntAccount != null && !string.IsNullOrEmpty(ntAccount.Value))
                        {
                            // translated name
                            ownerString = ntAccount.Value;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Verbose("Failed to get the file owner: {0}", ex);

                    // using SID for fallback
                    ownerString = value;
                }
            }
        }
        
        #region Validate functions
        /// <summary>
        /// Validate a file type
        /// </summary>
        /// <param name="val">string value for validating</param>
        /// <returns>true if valid</returns>
        private static bool ValidateFileType(string val)
        {
            // val must not be null. This list must stay in step with GetFileType, or rules would
            // validate but resolve to Unknown.
            switch (val.ToUpper())
            {
                case FILE_TYPE_BAT:
                case FILE_TYPE_CMD:
                case FILE_TYPE_COM:
                case FILE_TYPE_CPL:
                case FILE_TYPE_EXE:
                case FILE_TYPE_MSC:
                case FILE_TYPE_MSI:
                case FILE_TYPE_MSP:
                case FILE_TYPE_PS1:
                case FILE_TYPE_VBS:
                case FILE_TYPE_WSF:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Validate a string operator
        /// </summary>
        /// <param name="val">string value for validating</param>
        /// <returns>true if valid</returns>
        private static bool ValidateStringOperator(string val)
        {
            switch (val)
            {
                case @"==":
                case @"~~":
                    return true;
            }
            
            return false;
        }

        /// <summary>
        /// Validate a extended string operator
        /// </summary>
        /// <param name="val">string value for validating</param>
        /// <returns>true if valid</returns>
        private static bool ValidateExtendedStringOperator(string val)
        {
            switch (val)
            {
                case @"==":
                case @"~~":
                case @"@=":
                case @"%=":
                    return true;
            }
            
            return false;
        }

        /// <summary>
        /// Validate a version operator
        /// </summary>
        /// <param name="val">string value for validating</param>
        /// <returns>true if valid</returns>
        private static bool ValidateVersionOperator(string val)
        {
            switch (val)
            {
                case @"==":
                case @">=":
                case @"<=":
                    return true;
            }

            return false;
        }
        #endregion
    }
}
