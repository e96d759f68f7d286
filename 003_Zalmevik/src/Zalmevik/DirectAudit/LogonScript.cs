/*
 * Inserts a notification entry into the [Logon] section of a group policy script ini file and
 * removes it again, keeping the section's numbered lines in step. AddPopupScriptEntries rebuilds
 * the file line by line. It writes new slot-0 CmdLine and Parameters lines and a batch file that
 * runs the executing assembly with the popup argument, shifts later numbered lines up one,
 * rewrites the file and then calls UpdateGPT. UpdateGPT raises the user part of the version in the
 * system gpt.ini and makes sure the extension list line is present. RemovePopupScriptEntries drops
 * the entries, shifts the following lines down one and leaves gpt.ini as it is.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using Zalmevik.Cfw;
using System.Globalization;

namespace Zalmevik.DirectAudit
{
    class LogonScript
    {
        private const String LogonTag = "[Logon]";
        /// <summary>
        /// Slot number for the new CmdLine and Parameters lines; the section's other numbered lines
        /// are moved up one so this slot is free for them.
        /// </summary>
        private const String PopupScriptIndex = "0";
        private const String PopupScriptCmdPrefixString = "CmdLine=";
        private const String PopupScriptParamPrefixString = "Parameters=";        
        
        /// <summary>
        /// Both add and remove treat any script line containing this name or PopupScriptParams as
        /// an earlier popup entry and drop it.
        /// </summary>
        private const String PopupScriptName = "cdanotification.bat";
        /// <summary>
        /// Passed to the executable both in the ini Parameters line and inside the generated batch
        /// file.
        /// </summary>
        private const String PopupScriptParams = "cdapopup";


        private string m_scriptFile; // gpscript file path. 

        /// <summary>
        /// One gpt.ini line that UpdateGPT looks for by prefix, plus the text appended when no line
        /// has that prefix; AttributeSetFlag records whether a match was seen in the current pass.
        /// </summary>
        class GPTIniEntry
        {
            private static string general = "[General]";
            private static string version = "Version=";
            private static string userexten = "gPCUserExtensionNames=";
            
            /// <summary>
            /// Concatenated to a string it gives its decimal form, so the default version line
            /// reads "Version=65536".
            /// </summary>
            private const uint userPolicyChange = 0x00010000;

            /// <summary>
            /// Default for a missing extension line; CSEandMMCGuilds is the same bracketed pair
            /// without the prefix and is appended to an existing line that lacks CSEforScript.
            /// </summary>
            public static string userExtFullstr = "gPCUserExtensionNames=" + "[{42B5FAAE-6536-11D2-AE5A-0000F87571E3}" /* CSE for Script*/ + "{40B66650-4972-11D1-A7CA-0000F87571E3}" /* MMC extention guid */ + "]";
            public static string CSEforScript = "{42B5FAAE-6536-11D2-AE5A-0000F87571E3}";
            public static string CSEandMMCGuilds = "[{42B5FAAE-6536-11D2-AE5A-0000F87571E3}" /* CSE for Script*/ + "{40B66650-4972-11D1-A7CA-0000F87571E3}" /* MMC extention guid */ + "]";
            private static string GroupPolicyPath = "GroupPolicy\\gpt.ini";

            public String AttributeName { get; set; }

            public bool AttributeSetFlag { get; set; }

            public String AttributeDefaultValue { get; set; }

            public static string GetGptFilePath()
            {
                return Path.Combine(System.Environment.SystemDirectory, GroupPolicyPath);
            }

            public GPTIniEntry(string name, string strDefaultValue)
            {
                AttributeName = name;
                AttributeSetFlag = false;
                AttributeDefaultValue = strDefaultValue;
            }

            /// <summary>
            /// Builds a new array with cleared flags on each call, in the fixed order [General],
            /// Version, extension list; UpdateGPT reads them by index 0 to 2, so this order must be
            /// kept.
            /// </summary>
            public static GPTIniEntry[] GetGPTIniEntryies()
            {
                GPTIniEntry[] giEntries = new GPTIniEntry[3];

                giEntries[0] = new GPTIniEntry(general, general);
                giEntries[1] = new GPTIniEntry(version, version + userPolicyChange);
                giEntries[2] = new GPTIniEntry(userexten, userExtFullstr);

                return giEntries;
            }

            // increment version by 2^16 for every change to user's Group Policy
            public static string GetModifiedVersion(String versionStr)
            {
                Log.Verbose("Modifying version for  " + versionStr);

                String versionFullStr = version + userPolicyChange;

                // Only a line with text after the prefix is parsed: "Version=3" becomes
                // "Version=65539". A bare "Version=" or a value that fails to convert falls back
                // to "Version=65536".
                if (versionStr.StartsWith(version) && versionStr.Trim() != version)
                {

                    try
                    {
                        uint dwTemp = Convert.ToUInt32(versionStr.Substring(version.Length));
                        versionFullStr = version + (dwTemp + userPolicyChange);
                    }
                    catch (Exception)
                    {
                        Log.Verbose("Error while modifing version. Error {0}" + versionFullStr);
                    }
                }
                
                Log.Verbose("Modified version is  " + versionFullStr);
                return versionFullStr;
            }
        }

        public LogonScript(String scriptfile)
        {
            m_scriptFile = scriptfile;
        }

        /// <summary>
        /// Recurses on Parent until it reaches an existing directory or a root (Parent null), then
        /// creates each missing level on the way back down; a directory that already exists is left
        /// alone.
        /// </summary>
        public static void CreateDirectory(DirectoryInfo dirInfo)
        {
            if (dirInfo.Parent != null)
            {
                if (!dirInfo.Exists)
                {
                    LogonScript.CreateDirectory(dirInfo.Parent);
                }
            }

            if (!dirInfo.Exists)
            {
                dirInfo.Create();
                dirInfo.Refresh();
            }

            return;
        }

        /// <summary>
        /// Add the notification script to the gpscript file
        /// </summary>
        public void AddPopupScriptEntries()
        {
            List<string> lines = new List<string>();
            bool bLogonTagFound = false;
            bool bPopupTagUpdated = false;

            // Write the logged on user name 
            Log.Information("Logged user is {0}", WindowsIdentity.GetCurrent().Name ?? "null");

            // Without a script path nothing is changed, though the user name above has already
            // been logged.
            if (string.IsNullOrEmpty(m_scriptFile))
                return;

            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(Path.GetDirectoryName(m_scriptFile));
                if (!dirInfo.Exists)
                {
                    LogonScript.CreateDirectory(dirInfo);
                }

                // OpenOrCreate turns a missing script file into an empty one, so the loop is
                // skipped and the entries are appended below.
                using (StreamReader sr = new StreamReader(File.Open(m_scriptFile, FileMode.OpenOrCreate, FileAccess.ReadWrite)))
                {
                    String line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        line = line.Trim();
                        //We will remove entry if already there and update it
                        if (line.Contains(PopupScriptName) || line.Contains(PopupScriptParams))
                        {
                            // Dropping an old entry also stops renumbering, so later lines of that
                            // section keep their numbers.
                            bLogonTagFound = false;
                        }
                        else if (line == LogonTag)
                        {
                            // The [Logon] header itself is not copied. AppendPopupScriptEntries
                            // writes a new header and the slot-0 lines, and the flag sends each
                            // later line of this section through ProcessALine to move its number
                            // up one.
                            bLogonTagFound = true;

                            AppendPopupScriptEntries(lines);

                            bPopupTagUpdated = true;
                        }
                        else
                        {
                            // Any other section header ends the [Logon] section, so its lines are
                            // copied unchanged.
                            if (line.StartsWith("["))
                            {
                                bLogonTagFound = false;
                            }
                            lines.Add(bLogonTagFound == true ? ProcessALine(line,true) : line);
                        }
                    }
                }
                // Reached when no [Logon] header was met, which includes an empty or newly created
                // file.
                if (!bPopupTagUpdated)
                {
                    //Append the popup logon details at the End of line 
                    AppendPopupScriptEntries(lines);
                }

                //Write the lines to the file
                WriteToScript(m_scriptFile, lines);

                // Runs even if the write failed, because WriteToScript logs its own errors instead
                // of throwing.
                UpdateGPT();
          
            }
            catch (Exception e)
            {
                Log.Error("Failed to add PopupScriptEntries  error : {0}", e.Message);
            }
        }

        /// <summary>
        /// Write to the file content-
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="lines"></param>
        private void WriteToScript(string filename, List<string> lines)
        {
            // An empty list leaves the file unchanged rather than truncating it.
            if (lines == null || lines.Count == 0)
                return;

            try
            {
                // StreamWriter with append false opens with FileMode.Create, which throws for a
                // hidden file, so Hidden is cleared for the write and set again afterwards; both
                // callers pass m_scriptFile as filename.
                bool bHidden = ((File.GetAttributes(filename) & FileAttributes.Hidden) == FileAttributes.Hidden);
                if (bHidden)
                {
                    File.SetAttributes(m_scriptFile, File.GetAttributes(m_scriptFile) & ~FileAttributes.Hidden);                                
                }
                // write the content to the file
                using (StreamWriter sw = new StreamWriter(m_scriptFile, false))
                {
                    foreach (string line in lines)
                    {
                        sw.WriteLine(line);
                    }                    
                }
                if (bHidden)
                {
                    File.SetAttributes(m_scriptFile, File.GetAttributes(m_scriptFile) | FileAttributes.Hidden);                    
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to write to script file {0}, error : {1}", filename, e.Message);
            }
        }

        /// <summary>
        /// Remove the notification script from the gpscript file
        /// </summary>
        public void RemovePopupScriptEntries()
        {
            List<string> lines = new List<string>();
            bool bRemove = false;

            FileStream fs = null;
            try
            {
                // A script file that is missing or cannot be opened means there is nothing to
                // remove, so the method returns quietly; unlike the add path it neither creates
                // the file nor updates gpt.ini.
                fs = File.Open(m_scriptFile, FileMode.Open, FileAccess.ReadWrite);
            }
            catch (Exception)
            {                
                return;
            }
            using (StreamReader sr = new StreamReader(fs))
            {
                String line;
                while ((line = sr.ReadLine()) != null)
                {
                    // we will remove entry if present
                    if (line.Trim().Contains(PopupScriptName) || line.Trim().Contains(PopupScriptParams))
                    {
                        // The matched line is dropped, and following lines of the same section are
                        // renumbered down one until the next header, mirroring the shift made on
                        // add; lines are kept untrimmed here.
                        bRemove = true;
                    }
                    else
                    {
                        if (line.Trim().StartsWith("["))
                        {
                            bRemove = false;
                        }
                        lines.Add(bRemove == true ? ProcessALine(line,false) : line);
                    }
                }
            }
            WriteToScript(m_scriptFile, lines);
        }

        /// <summary>
        /// Finds the longest prefix that Convert.ToInt32 accepts by growing it one character at a
        /// time until conversion throws, then rebuilds the line with that number plus or minus one.
        /// For "2CmdLine=x", "2" parses and "2C" throws, giving "3CmdLine=x" when incrementing or
        /// "1CmdLine=x" when decrementing. A line with no numeric start comes back unchanged, and a
        /// decrement never goes below 0.
        /// </summary>
        private string ProcessALine(string line, bool bIncrementIndex)
        {
            
            // Get the prefix number.
            Int32? attributeNo = null;
            for (int i = 0; i < line.Length; i++)
            {
                try
                {
                    attributeNo = Convert.ToInt32(line.Substring(0, i+1));
                }
                catch(Exception)
                {
                    break;
                }
            }
            

            if (attributeNo != null)
            {
                // The remainder is cut after as many characters as the number's decimal form,
                // measured before the number changes.
                string remainString = line.Substring(attributeNo.ToString().Length);
                if (bIncrementIndex)
                {
                    attributeNo = ++attributeNo;
                }
                else
                {
                    if (attributeNo > 0)
                    {
                        attributeNo = --attributeNo;
                    }
                    
                }
                line = attributeNo.ToString() + remainString;
            }

            return line;
        }

        /// <summary>
        /// append notification script details to the  end of the gpscript.ini file
        /// </summary>
        /// <param name="lines"></param>
        private void AppendPopupScriptEntries(List<string> lines)
        {
            lines.Add(LogonTag);

            string exeFullFileName = Assembly.GetExecutingAssembly().Location.ToLower(CultureInfo.CurrentCulture);

            // Swaps the last three characters of the lowercased assembly path for "bat", so
            // app.exe becomes app.bat in the same folder.
            string batchFullFileName = exeFullFileName.Substring(0, exeFullFileName.Length - 3) + "bat";
            lines.Add(PopupScriptIndex + PopupScriptCmdPrefixString + batchFullFileName);
            lines.Add(PopupScriptIndex + PopupScriptParamPrefixString + PopupScriptParams);

            // The batch file is overwritten on each call; if that fails only a warning is logged,
            // and the ini lines pointing at it are still written.
            CreateBatchFile(batchFullFileName, exeFullFileName);

            Log.Verbose("Appending : " + exeFullFileName);
        }

        private void CreateBatchFile(string batchFileName, string exeName)
        {
            try
            {
                using (StreamWriter batchSW = new StreamWriter(batchFileName, false))
                {
                    // The batch holds a single line: the quoted exe path, two spaces and the popup
                    // parameter.
                    batchSW.WriteLine("\"" + exeName + "\"" + "  " + PopupScriptParams);
                    Log.Verbose("Batch file created : " + batchFileName);
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Batch file creation exception " + ex.Message);
            }

        }

        /// <summary>
        /// Rebuilds gpt.ini line by line, matching by StartsWith in the order [General], Version,
        /// extension list. The Version line gets the user increment, and the extension line gets
        /// the pair appended unless it already contains CSEforScript. Any of the three entries not
        /// seen is appended at the end with its default, so a missing file yields "[General]",
        /// "Version=65536" and the full extension line.
        /// </summary>
        private void UpdateGPT()
        {
            GPTIniEntry[] gpIniEntries = GPTIniEntry.GetGPTIniEntryies();
            List<string> lstTobeWritten = new List<string>();
            List<string> lstOriginal = new List<string>();
            string gptFilePath = GPTIniEntry.GetGptFilePath(); ;

            try
            {
                if (File.Exists(gptFilePath))
                {
                    string[] lines = File.ReadAllLines(gptFilePath);
                    lstOriginal.AddRange(new List<string>(lines));
                }

                foreach (string src in lstOriginal)
                {
                    if (src.StartsWith(gpIniEntries[0].AttributeName))
                    {
                        lstTobeWritten.Add(gpIniEntries[0].AttributeDefaultValue);
                        gpIniEntries[0].AttributeSetFlag = true;

                    }
                    else if (src.StartsWith(gpIniEntries[1].AttributeName))
                    {
                        lstTobeWritten.Add(GPTIniEntry.GetModifiedVersion(src));
                        gpIniEntries[1].AttributeSetFlag = true;
                    }
                    else if (src.StartsWith(gpIniEntries[2].AttributeName))
                    {

                        lstTobeWritten.Add(src.Contains(GPTIniEntry.CSEforScript) ? src : src + GPTIniEntry.CSEandMMCGuilds);
                        gpIniEntries[2].AttributeSetFlag = true;
                    }
                    else
                    {
                        lstTobeWritten.Add(src);
                    }
                }
                //Write back to gpt.ini
                //some entries were missing
                foreach(GPTIniEntry gpEntry in gpIniEntries)
                {
                    if (!gpEntry.AttributeSetFlag)
                    {
                        lstTobeWritten.Add(gpEntry.AttributeDefaultValue);
                    }
                }
                // The file is written from the rebuilt list, and created if it is absent; any
                // failure in this method is only logged.
                using (TextWriter tw = new StreamWriter(gptFilePath))
                {
                    foreach (string str in lstTobeWritten)
                         tw.WriteLine(str);
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Failed to modify the gpt.ini file. error: " + ex.Message);
            }
        }

    }
}
