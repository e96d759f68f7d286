#region

using System;
using System.ComponentModel;
using System.DirectoryServices;
using System.Drawing;
using System.IO;
using System.Security;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.UI;
using Microsoft.Win32; 

#endregion

namespace Zalmevik.SolraFen.Util
{
	/// <summary>
	/// Some Utilities for validataion
	/// </summary>
    public sealed class Validation
    {
        /// <summary>
        /// This is the key passed to WarningWithCheckBox.ShowIfRequired. It controls whether the
        /// Unix-name compatibility dialog is shown again.
        /// </summary>
        const string SUPPRESS_TRUNCATE_WARNING = "SuppressTruncateWarning";

        #region User SAM Account Name Validation

        /// <summary>
        /// This matches the characters blocked by UserSamAccountNameKeyPressHandler. Change the two
        /// together.
        /// </summary>
        const string USER_SAM_ACCOUNT_PATTERN = @"^[^/\\[\]:;|=,\+\*\?<>@""]+$";

        /// <summary>
        /// Max length of user name
        /// See:  http://support.microsoft.com/kb/163311
        /// </summary>
        const int LIMIT_USER_SAM_ACCOUNT_SIZE = 20;

        #endregion

        #region Group SAM Account Name Validation

        /// <summary>
        /// The illegal characters list for group SAN.
        /// See http://support.microsoft.com/kb/909264/en-us.
        /// </summary>
        const string GROUP_SAM_ACCOUNT_PATTERN = @"^[^/\\[\]:;|=,\+\*\?<>""]+$";

        /// <summary>
        /// Max length of group name
        /// See:  http://support.microsoft.com/kb/163311
        /// </summary>
        const int LIMIT_GROUP_SAM_ACCOUNT_SIZE = 256;

        #endregion

        #region Local Account Name Validation

        const string LOCAL_ACCOUNT_PATTERN = @"^[^/\\[\]:;|=,\+\*\?<>@""]+$";
        const int LIMIT_LOCAL_USER_SIZE = 20;
        const int LIMIT_LOCAL_GROUP_SIZE = 256;

        #endregion

        #region Zone Name Validation

        /// <summary>
        /// Max length of zone name
        /// </summary>
        const int LIMIT_ZONE_NAME_SIZE = 64;

        /// <summary>
        /// it is ascii code less than 256 without =,;"
        /// </summary>
        const string ZONE_NAME_PATTERN = "^([\\x00-\\x2B\\x2D\\x2E\\x30-\\x3C\\x3E-\\x5B\\x5D-\\xFF]+)$";

        #endregion

        #region CN Validation

        const int LIMIT_CN_SIZE = 64;

        #endregion

        #region Email Validation

        const string EMAIL_PATTERN = @"^[a-zA-Z_0-9+\-.]+@[a-zA-Z_0-9\-+]+(\.[a-zA-Z_0-9\-+]+)+$";

        #endregion

        private Validation()
        {
        }

        #region Unix Path

        /// <summary>
        /// Checks where a string is a valid Unix Path
        /// </summary>
        public static bool IsValidUnixPath(string path)
        {
            bool result = true;
            if ((path == null) || (path.Length <= 0))
            {
                result = false;
            }
            else if (path.IndexOf("\\") > 0)
            {
                result = false;
            }
            else if (!path.StartsWith("/"))
            {
                result = false;
            }
            else if (path.Contains(" "))
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Translate path to a valid Unix path if it is not.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string TranslateToUnixPath(string path)
        {
            string result = path;
            if ((result != null) && (result.Length > 0))
            {
                result = result.Replace("\\", "/");
                result = result.Trim();
            }
            return result;
        }

        /// <summary>
        /// Key press event handler to accept to valid unix path.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public static void UnixPathKeyPressHandler(object sender, KeyPressEventArgs args)
        {
            // Backspace and space are swallowed at entry. IsValidUnixPath rejects both, so they
            // would never pass validation.
            args.Handled = ((args.KeyChar == '\\') || (args.KeyChar == ' '));
        }

        /// <summary>
        /// Validate event handler to accept to valid unix path.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public static void UnixPathValidateHandler(object sender, CancelEventArgs args)
        {
            Control theControl = sender as Control;
            if (theControl != null)
            {
                if (!IsValidUnixPath(theControl.Text))
                {
                    args.Cancel = true;
                    MessageBox.ShowWarning(
                       String.Format("Invalid Unix path '{0}'", theControl.Text)
                    );
                }
            }
        }

        #endregion

        #region Number Format

        static readonly string[] DIGITS = new string[] { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9" };

        /// <summary>
        /// Checks where a string is a valid Number
        /// </summary>
        public static bool IsValidNumber(string text)
        {
            bool result = true;
            if ((text == null) || (text.Length <= 0))
            {
                result = false;
            }
            else
            {
                // A first character that is not a digit is accepted only as '-', and only when at
                // least one character follows. So "-" alone fails and "-5" passes.
                result = Char.IsDigit(text, 0);

                if (text.Length > 1)
                {
                    result = result || (text[0] == '-');
                }

                // Every character after the first must be a digit. No sign is allowed past the
                // first position, and decimal points are never allowed.
                for (int i = 1; result && i < text.Length; i++)
                {
                    result = Char.IsDigit(text, i);
                }
            }
            return result;
        }

        /// <summary>
        /// Checks where a string is a valid Number Range
        /// </summary>
        public static bool IsValidNumberRange(string range)
        {
            bool result = false;
            if ((range != null) && (range.Length > 0))
            {
                // A range is either one number or two numbers joined by '-', as in "100-200". A
                // leading minus adds an extra split part, so "-5-10" fails.
                string[] strArray = range.Split(new char[] { '-' });
                if (strArray.Length == 1)
                {
                    result = IsValidNumber(range);
                }
                else if (strArray.Length == 2)
                {
                    result = IsValidNumber(strArray[0]) &&
                             IsValidNumber(strArray[1]);
                }
            }

            return result;
        }

        /// <summary>
        /// Key press event handler to accept to valid number.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public static void NumberKeyPressHandler(object sender, KeyPressEventArgs args)
        {
            // Control characters pass so that Backspace and clipboard keys still work. '-' is
            // blocked here even though IsValidNumber accepts it.
            if (!Char.IsControl(args.KeyChar) && !Char.IsDigit(args.KeyChar))
            {
                args.Handled = true;
            }
        }

        /// <summary>
        /// Key press event handler to accept to valid number list.
        /// The number list devided with ','
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public static void NumberListKeyPressHandler(object sender, KeyPressEventArgs args)
        {
            if (!Char.IsControl(args.KeyChar) && !Char.IsDigit(args.KeyChar))
            {
                char ch = args.KeyChar;
                // Only '-' and ',' are allowed besides digits and control keys, as in the list
                // "1-5,8".
                if (!ch.Equals('-'))
                {
                    if (!args.KeyChar.Equals(','))
                    {
                        args.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Validate event handler to accept to valid number.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public static void NumberValidateHandler(object sender, CancelEventArgs args)
        {
            Control theControl = sender as Control;
            if (theControl != null && theControl.Text != null)
            {
                // An empty field is not flagged. Only nonempty, non-numeric text cancels
                // validation.
                if (theControl.Text.Length == 0)
                {
                    return;
                }

                if (!IsValidNumber(theControl.Text))
                {
                    args.Cancel = true;
                    MessageBox.ShowWarning(
                       "Please input number in this field."
                    );
                }
            }
        }

        #endregion

        #region Octal Number Handling

        /// <summary>
        /// Checks where a string is a valid Octal Number
        /// </summary>
        public static bool IsValidOctalNumber(string text)
        {
            bool result = true;
            if ((text == null) || (text.Length <= 0))
            {
                result = false;
            }
            else
            {
                for (int i = 0; result && i < text.Length; i++)
                {
                    // Only the characters '0'..'7' are accepted. There is no length limit and no
                    // leading-zero rule, so "0755" and "7" both pass.
                    result = ((text[i] >= '0') && (text[i] <= '7'));
                }
            }
            return result;
        }

        /// <summary>
        /// Key press event handler to accept to valid Octal number.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public static void OctalNumberKeyPressHandler(object sender, KeyPressEventArgs args)
        {
            if (!Char.IsControl(args.KeyChar))
            {
                if ((args.KeyChar < '0') || (args.KeyChar > '7'))
                {
                    args.Handled = true;
                }
            }
        }
        #endregion

        #region White Space Handling

        public static bool IsContainsWhiteSpace(string text)
        {
            bool result = false;
            if ((text == null) || (text.Length <= 0))
            {
                result = false;
            }
            // The loop stops at the first whitespace character. Null and empty text yield false.
            for (int i = 0; !result && (text != null) && (i < text.Length); i++)
            {
                result = Char.IsWhiteSpace(text, i);
            }
            return result;
        }

        public static void NonWhiteSpaceKeyPressHandler(object sender, KeyPressEventArgs args)
        {
            if (Char.IsWhiteSpace(args.KeyChar))
            {
                args.Handled = true;
            }
        }

        public static void NonWhiteSpaceValidateHandler(object sender, CancelEventArgs args)
        {
            Control theControl = sender as Control;
            if (theControl != null && theControl.Text != null)
            {
                if (IsContainsWhiteSpace(theControl.Text))
                {
                    args.Cancel = true;
                    MessageBox.ShowWarning(
                       "White spaces are not allowed in this field."
                    );
                }
            }
        }
        #endregion

        #region Unix User Name

#pragma warning disable 1584,1591
        /// <summary>
        /// Windows OS Version Name prefix.
        /// </summary>
        /// <param name="operatingSystem"></param>
        /// <returns></returns>
        public static bool IsWindowsOS(string operatingSystem)
        {
            bool result = false;
            if (operatingSystem == null)
            {
                result = false;
            }
            else if (operatingSystem.StartsWith("Windows"))
            {
                result = true;
            }
            return result;
        }

        public static bool Is64BitWindowsOS()
        {
            bool result = false;
            try
            {
                // PROCESSOR_ARCHITEW6432 is set for a 32-bit process on 64-bit Windows, so
                // checking both variables detects 64-bit Windows from either process type.
                string architecture = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
                string wow64Architecture = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432");
                if (string.Compare(architecture, "amd64", true) == 0 || string.Compare(wow64Architecture, "amd64", true) == 0)
                {
                    result = true;
                }
                else
                {
                    result = false;
                }
            }
            catch (SecurityException)
            {
            }
            return result;
        }

#pragma warning restore 1584,1591

        const int LIMIT_UNIX_USER_NAME_SIZE = 64;

        /// <summary>
        /// With checkSamAccountNameLength the text is an account name, of which only the first 20
        /// characters (the most an account name holds) are used.
        /// </summary>
        public static string GetUnixUserName(string text, bool isTruncateUnixName, bool checkSamAccountNameLength)
        {
            if (checkSamAccountNameLength && text != null && text.Length > 20)
            {
                text = text.Substring(0, 20);
            }
            return GetUnixUserName(text, isTruncateUnixName);
        }

        public static string GetUnixUserName(string text, bool isTruncateUnixName)
        {
			// An empty result, not null, is returned for null or empty input and for input with no
			// usable characters.
			string result = "";

            if ((text != null) && (text.Length > 0))
			{
                // Leading non-letters are stripped first so the generated name always starts with
                // a letter. For example, "9_jdoe" becomes "jdoe" before the character filter runs.
                while ((text.Length > 0) && !Char.IsLetter(text[0]))
                {
                    text = text.Remove(0, 1);
                }
                foreach (char c in text.ToCharArray())
                {
					// Each character is kept only if the name built so far stays valid. Disallowed
					// characters are dropped one by one, and growth stops counting once the length
					// limit would be passed. For example, "j.doe smith" gives "j.doesmith".
					if (Validation.IsValidUnixUserName(result + c))
						result = result + c;
				}

                // Lower-casing happens after filtering. Any letter accepted by Char.IsLetter is
                // lower-cased here.
                result = result.ToLower();// Password.unix_login_name is case sensitive.

                // Truncation to 8 characters happens only when isTruncateUnixName is set.
                // Otherwise the name may run up to LIMIT_UNIX_USER_NAME_SIZE (64). For example,
                // "administrator" becomes "administ".
                if ((result != null) && (result.Length > 8))
                {
                    if (isTruncateUnixName)
                       result = result.Substring (0, 8);
                }
            }
            return result;
		}

        public static bool IsReservedNisMap(string text)
        {
            bool result = false;
            // This comparison ignores case, so "Passwd" and "GROUP" are also reserved.
            if (string.Equals(text, "group", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(text, "passwd", StringComparison.OrdinalIgnoreCase))
            {
                result = true;
            }

            return result;
        }

        public static bool IsValidUnixUserName(string text)
        {
			// Allowed characters: Letters, numbers, . (dot character), - (dash or hyphen), _ (underscore)

            bool result = true;
            // The length check comes before the loop. The loop condition requires result to be
            // true, so it never reads text once this check has failed.
            if ((text == null) || (text.Length <= 0) || (text.Length > LIMIT_UNIX_USER_NAME_SIZE))
            {
                result = false;
            }
            for (int i = 0; result && i < text.Length; i++)
            {
                if ((!Char.IsLetter(text, i)) && (!Char.IsNumber(text, i)) && (text[i] != '-') && (text[i] != '_') && (text[i] != '.'))
                {
                    result = false;
                }
            }
            return result;
        }
        public static void UnixUserNameKeyPressHandler(object sender, KeyPressEventArgs args)
        {
            // Validate the chars: Letter, Num, -, _, .
            if ((!Char.IsControl(args.KeyChar)) && (!Char.IsLetter(args.KeyChar)) &&
                (!Char.IsDigit(args.KeyChar)) && (args.KeyChar != '_') && (args.KeyChar != '-') &&
                (args.KeyChar != '.'))
            {
                args.Handled = true;
            }
        }
        /// <summary>
        /// Validate event handler to accept to valid unix user name.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public static void UnixUserNameValidateHandler(object sender, CancelEventArgs args)
        {
            Control theControl = sender as Control;
            if (theControl != null)
            {
                // No Cancel is set here. The dialog in ConfirmValidUnixName lets the user accept a
                // questionable name, and focus just returns to the control when the user declines.
                if (!ConfirmValidUnixName(theControl.Text, false))
                {
                    theControl.Focus();
                }
            }
        }

        #endregion

        #region Unix Name Convention(Compatibility)

        /// <summary>
        /// Confirms that a unixname should be fully compatible with the original gtool unixname restrictions
        /// If there if something wrong, a warning will be popup
		/// return false if the operation will be canceled
        /// </summary>
        public static bool ConfirmValidUnixName(string text, bool isTruncateName)
        {
			bool result = true;
			// Null or empty text passes with no dialog. Emptiness is left to the other validators.
			if (text != null && text != string.Empty)
			{
				string warningMessage = null;

				// If the first character is not [A-Za-z]
				// You will get this error:
				// "Action X failed on host Y: For many operating systems, a 'login name' must start with an alphabetic character "
				if (!char.IsLetter(text[0]))
				{
					warningMessage += "    - Some Unix systems may require the first character of a user or group name to be alphabetic.\n";
				}

                // The 8-character warning appears only when the caller intends to truncate, which
                // matches the 8-character cut in GetUnixUserName.
                if (isTruncateName && text.Length > 8)
				{
                    warningMessage += "    - Some Unix systems may not accept user or group names longer than 8 characters.\n";
				}


				bool hasUppcaseChar = false;
				for(int i = 0; !hasUppcaseChar && i < text.Length; i++)
				{
					if(char.IsUpper(text[i]))
						hasUppcaseChar = true;
				}
                if (hasUppcaseChar)
                {
                    warningMessage += "    - Unix user and group names are case sensitive and by convention are usually only lower case characters.\n";
                }

				// warningMessage stays null until at least one rule adds a line. The dialog is
				// built only when there is something to warn about.
				if (warningMessage != null)
				{
					using (Zalmevik.SolraFen.Util.UI.WarningWithCheckBox theCheckBox =
							new Zalmevik.SolraFen.Util.UI.WarningWithCheckBox(String.Format("This Unix name '{0}' may not be compatible with some operating systems:\n{1}\nDo you want to continue?",
                            text, warningMessage)))
					{
						theCheckBox.PictureIcon.Image = SystemIcons.Warning.ToBitmap();
                        // ShowIfRequired uses the SUPPRESS_TRUNCATE_WARNING key. When the dialog
                        // is not shown, result stays true. Only an explicit No from the user
                        // cancels.
                        if (theCheckBox.ShowIfRequired(SUPPRESS_TRUNCATE_WARNING))
                        {
						    if (theCheckBox.DialogResult == DialogResult.No)
						    {
							    result = false;
						    }
                        }
					}
				}
            }
			return result;
		}

        #endregion

        #region Canonical Name Validation

        public static bool IsValidCanonicalName(string canonicalName)
        {
            //  Valid canonical names looks like the following:
            //      zone/dnsZoneName.dnsZoneName/cn.cn
            //
            //  Valid cannonical zone names looks like the following
            //      zone/dnsZoneName.dnsZoneName

            bool result = true;
            // A '/' is required, and not at index 0, so that a nonempty zone part comes before the
            // first separator. For example, "/x" and "x" both fail.
            if( (canonicalName == null) || (canonicalName.IndexOf( '/' ) <= 0) )
            {
                result = false;
            }
            else
            {
                //  A name ending with its only '/' is valid

                if( canonicalName.IndexOf( '/' ) == (canonicalName.Length - 1) )
                {
                    return( true );
                }

                //  Split Canonical Name into parts...

                string[] parts = canonicalName.Split( new char[] { '/' } );

                //  Check each part of a canonical name if it is missing a part or more than 64 chars

                for(int i = 1; i < parts.Length; i++)
                {
                    if( (parts[i].Length > LIMIT_CN_SIZE) || (String.IsNullOrEmpty(parts[i])) )
                    {
                        result = false;
                        break;
                    }
                }

                //  check if the zone name part is missing

                if( parts[0].Length <= 0 )
                {
                    result = false;
                }
            }

            return (result);
        }

        #endregion

        #region ZoneName Validation / Key Handlers

        /// <summary>
        /// Checks if name is a reserved zone name
        /// </summary>
        /// <param name="name"> name to check</param>
        /// <returns></returns>
        public static bool IsReservedZoneName(string name)
        {
            bool result = false;

            if (name == null)
            {
                return (result);
            }

            //Some basic techniques to check the reserved name using string.Compare ignore case
            if ((name.Equals("null", StringComparison.OrdinalIgnoreCase)) ||
                (name.Equals("null_auto", StringComparison.OrdinalIgnoreCase))||
                (name.Equals("auto zone", StringComparison.OrdinalIgnoreCase)))
            {
                result = true;
            }
            
            return (result);
        }

        /// <summary>
        /// Checks where a string is a valid
        /// ZoneName
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static bool IsValidZoneName(string name)
        {
            bool result = false;
            // The pattern allows only characters 0x00..0xFF and excludes ',', '/', '=' and '\\'.
            Regex regEx = new Regex(ZONE_NAME_PATTERN);
            if ((name != null) && (name.Length > 0) && (name.Length <= LIMIT_ZONE_NAME_SIZE))
            {
                // Names with leading or trailing whitespace are rejected outright. Inner spaces
                // are still allowed by ZONE_NAME_PATTERN.
                if (name.Length != name.Trim().Length)
                {
                    return result;
                }
                //  Validate the name using regr ex
                Match match = regEx.Match(name);
                if (match.Success)
                {
                    // A name that matches the pattern is still rejected if it is reserved. The
                    // reserved-name check ignores case, so "NULL" is rejected too.
                    if(!IsReservedZoneName(name))
                       result = true;
                }
            }
            return (result);
        }

        /// <summary>
        /// Key press event handler to accept to valid zone name characters.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public static void ZoneNameKeyPressHandler(object sender, KeyPressEventArgs args)
        {
            // Characters above 255 are blocked at entry to match the single-byte range of
            // ZONE_NAME_PATTERN.
            if ((args.KeyChar > 255) || (args.KeyChar == '=') || (args.KeyChar == ',') ||
                (args.KeyChar == '\\') || (args.KeyChar == '/'))
            {
                args.Handled = true;
            }
        }

        /// <summary>
        /// Validate event handler to accept to valid zone name.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public static void ZoneNameValidateHandler(object sender, CancelEventArgs args)
        {
            Control theControl = sender as Control;
            // An empty field is not cancelled here. Requiring a value is left to the form.
            if (theControl != null && theControl.Text != null && theControl.Text.Length > 0)
            {
                if (!IsValidZoneName(theControl.Text))
                {
                    args.Cancel = true;
                }
            }
        }

        #endregion

        #region CN Validation

        /// <summary>
        /// Checks where a string is a valid CN
        /// </summary>
        /// <param name="cn"></param>
        /// <returns></returns>
        public static bool IsValidCN(string cn)
        {
            bool result = false;
            if ((cn != null) && (cn.Length > 0) && (cn.Length <= LIMIT_CN_SIZE))
            {
                result = true;
            }
            return result;
        }

        #endregion

        #region NSS Map Validation

        /// <summary>
        /// Check if one of the NSS maps is valid
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static bool IsValidNssVarName(string text)
        {
            bool result = true;
            if (string.IsNullOrEmpty(text))
            {
                result = false;
            }
            for (int i = 0; result && i < text.Length; i++)
            {
                // Unlike Unix user names, '.' is not allowed here. Only letters, digits, '-' and
                // '_' pass.
                if ((!Char.IsLetter(text, i)) && (!Char.IsNumber(text, i)) && (text[i] != '-') && (text[i] != '_'))
                {
                    result = false;
                }
            }
            return result;
        }

        #endregion

        #region Email Address Validation

        /// <summary>
        /// Checks where a string is a valid Email Address
        /// </summary>
        public static bool IsValidEmail(string email)
        {
            bool result = false;
            Regex regEx = new Regex(EMAIL_PATTERN);
            if (!string.IsNullOrEmpty(email))
            {
                Match match = regEx.Match(email);
                result = match.Success;
            }
            return (result);
        }

        #endregion

        #region Display Name Handling
        /// <summary>
        /// Truncate display name according to the length specified 
        /// </summary> 
        /// <param name="dname"></param> 
        /// <param name="length"></param> 
        /// <returns></returns> 
        public static string TruncateDisplayName(string dname, int length)
        {
            string displayName = string.Empty;
            if (dname == null)
            {
                return displayName;
            }

            if (dname.Length <= length)
            {
                return dname;
            }

            // The "..." is added after cutting, so the result is length + 3 characters. For
            // example, ("abcdef", 3) gives "abc...".
            displayName = dname.Substring(0, length) + "...";
            return displayName;
        }
        #endregion

        #region DNS Name Validation
        private static readonly string[] ILLEGAL_COMP_NAME = new string[] { "!", "@", "#", "$", "%", "^", "&", "*", "(", ")", ".", " ", "+", "=", "\\", "|", "{", "}", "[", "]", ":", ";", "\"", "'", "/", "?", ",", "<", ">", "~", "`" };
        private static readonly string[] ILLEGAL_DOMAIN_NAME = new string[] { "!", "\"", "#", "$", "&", "(", ")", "*", "+", ",", "'", "/", ":", ";", "<", "=", ">", "?", "@", "[", "\\", "]", "^", "`", "{", "|", "}", "~"," " };

        /// <summary>
        /// Check if computer name contains illegal characters
        /// </summary>
        /// <param name="computerName"></param>
        /// <returns></returns>
        public static bool IsValidComputerName(string computerName)
        {
            // Illegal charaters of DNS
            bool result = (computerName != null); 
            if (result) {
                // "localhost" and "localdomain" are rejected regardless of case.
                if (string.Compare(computerName, "localhost",true)==0) {
                    // Localhost should be an invalid name to AD.
                    result = false;
                }
                if (string.Compare(computerName, "localdomain",true)==0) {
                    // For this case, use "Name (RFC 1035)"
                    result = false;
                }
            }

            if (result) {
				// The list includes '.' and ' ', so a computer name here is a single label and
				// never a dotted DNS name.
				foreach (string s in ILLEGAL_COMP_NAME){
					if (computerName.Contains(s)){
						result = false;
						break;
					}
				}
            }

			//  Check if the string is only consiting of numberic chars.
			//  If so, then return fail
            if (result)
            {
                try
                {
                    // A name made only of digits, such as "12345", parses as a long and is
                    // rejected. A name with any non-digit throws FormatException and is accepted.
                    long tryValue = long.Parse(computerName);
					result = false; //  parse should fail for a valid name
                }
                catch (FormatException)
                {    //  It could not be parsed, this should be the case for 
					//	a valid name

                    result = true;
                }
                catch (OverflowException)
                {
                    // Cannot be parsed, this should be the case for a valid name
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Check if dns name contains illegal characters
        /// </summary>
        /// <param name="dnsName"></param>
        /// <returns></returns>
        public static bool IsValidDnsName(string dnsName)
        {
            // Illegal charaters of DNS
            bool result = !string.IsNullOrEmpty(dnsName) && dnsName.Contains(".");
			string [] strTokens = result ? dnsName.Split(new string []{"."},StringSplitOptions.None) : new string[0];
            if (result) {
                if (string.Compare(dnsName, "localhost", true) == 0) {
                    // Localhost should be an invalid name to AD.
                    result = false;
                }
                if (string.Compare(dnsName, "localdomain", true) == 0) {
                    // For this case, use "Name (RFC 1035)"
                    result = false;
                }
            }

			//	Check each label length
			if (result) {
				// Labels are limited to 1..63 characters. Splitting with StringSplitOptions.None
				// keeps empty labels, so "a..b" and a trailing "." are rejected.
				foreach(string label in strTokens)
					if (label.Length > 63 || label.Length <= 0)
					{
						result = false;
						break;
					}

			}

			//	Check if each label contain illegal chars
			if (result) {
				foreach (string label in strTokens) {
					// Unlike ILLEGAL_COMP_NAME, this list allows '-', '_', '%' and '.' inside
					// labels.
					foreach (string s in ILLEGAL_DOMAIN_NAME) {
						if (label.Contains(s)) {
							result = false;
							break;
						}
					}
					if (!result) {
						break;
					}
				}
			}

			//	Check if each label is only numeric
			if (result)
			{
				foreach (string label in strTokens) {
					try
					{
						long tryValue = long.Parse(label);
						result = false; //  parse should fail for a valid name
					}
					catch (FormatException)
					{    //  It could not be parsed, this should be the case for 
						//	a valid name

						result = true;
						break;
					}
					catch (OverflowException)
					{
						// Cannot be parsed, this should be the case for a valid name
						result = false;
					}
				}
			}
            return result;
        }

        #endregion
        #region SAM Account Name Handling

        /// <summary>
        /// Key press event handler to accept to valid user account.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public static void UserSamAccountNameKeyPressHandler(object sender, KeyPressEventArgs args)
        {
            bool isInValidChar = false;
            char[] invalidChar = new char[] { '/', '\\', '[', ']', ':', ';', '|', '=', ',', '+', '*', '?', '<', '>', '@', '"' };
            System.Collections.ArrayList invalidCharList = new System.Collections.ArrayList(invalidChar);
            // The key is blocked only when it is in invalidChar. Letters, digits and control keys
            // are never blocked.
            if (invalidCharList.Contains(args.KeyChar))
            {
                isInValidChar = true;
            }
            if (!Char.IsControl(args.KeyChar) && (!Char.IsLetterOrDigit(args.KeyChar)))
            {
                if (isInValidChar)
                    args.Handled = true;
            }
        }

        /// <summary>
        /// Key press event handler to accept to valid group account.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public static void GroupSamAccountNameKeyPressHandler(object sender, KeyPressEventArgs args)
        {
            bool isInValidChar = false;
            char[] invalidChar = new char[] { '/', '\\', '[', ']', ':', ';', '|', '=', ',', '+', '*', '?', '<', '>', '"' };
            System.Collections.ArrayList invalidCharList = new System.Collections.ArrayList(invalidChar);
            if (invalidCharList.Contains(args.KeyChar))
            {
                isInValidChar = true;
            }
            if (!Char.IsControl(args.KeyChar) && (!Char.IsLetterOrDigit(args.KeyChar)))
            {
                if (isInValidChar)
                    args.Handled = true;
            }
        }

        /// <summary>
        /// Checks where a string is a valid
        /// Unix SamAccount Name
        /// </summary>
        /// <param name="samAccount"></param>
        /// <param name="isUserSAN"></param>
        /// <returns></returns>
        public static bool IsValidSamAccountName(string samAccount, bool isUserSAN)
        {
            bool result = false;
            // The user pattern also excludes '@'. That is the only difference from the group
            // pattern.
            Regex regEx = new Regex(isUserSAN ? USER_SAM_ACCOUNT_PATTERN : GROUP_SAM_ACCOUNT_PATTERN);
            int sizeLimit = isUserSAN ? LIMIT_USER_SAM_ACCOUNT_SIZE : LIMIT_GROUP_SAM_ACCOUNT_SIZE;
            // The name is rejected when it ends in '.', whatever the pattern says. The length
            // limit is 20 for users and 256 for groups.
            if (!String.IsNullOrEmpty(samAccount) && !samAccount.EndsWith(".") && samAccount.Length <= sizeLimit)
            {
                Match match = regEx.Match(samAccount);
                if (match.Success)
                {
                    result = true;
                }
            }
            return (result);
        }
        #endregion



		#region Local Account

        /// <summary>
        /// Checks where a string is a valid
        /// Unix SamAccount Name
        /// 
        /// The character handing code is same with SAM.
        /// 
        /// </summary>
        /// <param name="localAccountName"></param>
        /// <param name="isUserType"></param>
        /// <returns></returns>
        public static bool IsValidLocalAccountName(string localAccountName, bool isUserType)
        {
            bool result = false;
            Regex regEx = new Regex(LOCAL_ACCOUNT_PATTERN);
            int sizeLimit = isUserType ? LIMIT_LOCAL_USER_SIZE : LIMIT_LOCAL_GROUP_SIZE;
            // This applies the same trailing-dot and length rules as SAM names: 20 characters for
            // users, 256 for groups.
            if (!String.IsNullOrEmpty(localAccountName) && !localAccountName.EndsWith(".") && localAccountName.Length <= sizeLimit)
            {
                Match match = regEx.Match(localAccountName);
                if (match.Success)
                {
                    result = true;
                }
            }
            return (result);
        }

		#endregion

        #region Group Membership

        /// <summary>
        /// Checks that the user can be set as a member of the group.
        /// Throws if the membership is not allowed.
        /// </summary>
        /// <param name="groupEntry"></param>
        /// <param name="userEntry"></param>
        public static void ValidateGroupMembership(DirectoryEntry groupEntry, DirectoryEntry userEntry)
        {
            // Returns early when the user is already a member, so the domain-match and
            // access-right checks below are applied only to new memberships.
            if (AD.DirectoryServices.IsMember(groupEntry, userEntry))
            {
                return;
            }

            //  A global group can only contain users of its own domain
            if (string.Compare(AD.DirectoryServices.GetDomainNameFromDN(groupEntry.Path),
                               AD.DirectoryServices.GetDomainNameFromDN(userEntry.Path), true) != 0)
            {
                // groupType is read as an int only after this type check. If the value is missing
                // or of another type, the group scope cannot be judged, and the add is refused in
                // the else branch.
                if (DirectoryEntryEx.GetProperties(groupEntry, "groupType").Value is int)
                {
                    int groupType = (int)DirectoryEntryEx.GetProperties(groupEntry, "groupType").Value;
                    // Bit value 2 of groupType marks a global-scope group. A global group cannot
                    // take a member from another domain, so the cross-domain add is refused here.
                    if ((groupType & 2) != 0)
                    {
                        throw new ApplicationException(String.Format(
                            "Cannot set user {0} as a member of global group {1} becasue the global groups can only contains user from the same domain.",
                            AD.DirectoryServices.GetCanonicalNameFromDN(userEntry.Path),
                            AD.DirectoryServices.GetCanonicalNameFromDN(groupEntry.Path)));
                    }
                }
                else
                {
                    string message = String.Format(
                        "Cannot set user {0} as a member of group {1} because the group type '{0}' is unknown.",
                        AD.DirectoryServices.GetCanonicalNameFromDN(userEntry.Path),
                        AD.DirectoryServices.GetCanonicalNameFromDN(groupEntry.Path),
                        DirectoryEntryEx.GetProperties(groupEntry, "groupType"));
                    Trace.Error(message);
                    throw new ApplicationException(message);
                }
            }

            // The cache is refreshed for allowedAttributesEffective because that attribute is
            // computed for the current caller and is not in the default cache. Without the
            // refresh, the "member" check would read an empty or stale list.
            DirectoryEntryEx.RefreshCache(groupEntry, new string[] { "allowedAttributesEffective" });
            // "member" appears in the effective list only when the caller may write group
            // membership. A WarningException is raised, rather than an ApplicationException, so
            // callers can tell a rights problem apart from a domain-rule violation.
            if (!DirectoryEntryEx.GetProperties(groupEntry, "allowedAttributesEffective").Contains("member"))
            {
                throw new WarningException(String.Format(
                    "Insufficient access rights to set user '{0}' as a member of group '{1}'.",
                    AD.DirectoryServices.GetCanonicalNameFromDN(userEntry.Path),
                    AD.DirectoryServices.GetCanonicalNameFromDN(groupEntry.Path)));
            }
        }

        #endregion

        /// <summary>
        /// Check if the log folder path length is shorter than 210
        /// </summary>
        /// <param name="folderPath"></param>
        /// <returns></returns>
        public static bool IsValidLogFolderPathLength(string folderPath)
        {
            const int maxFolderPathLength = 210;
            bool result = false;
            // Paths of 210 characters or more, and null or empty paths, are rejected.
            if (!string.IsNullOrEmpty(folderPath) && (folderPath.Length < maxFolderPathLength))
            {
                result = true;
            }
            return result;
        }
	}
}
