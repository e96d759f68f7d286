/*
 * Stores SMTP mail settings as named values under the current user's registry key. Every property
 * reads or writes the registry on each access, with no caching, and holds g_lock while it does.
 * Getters open the key with false and setters with true. When the key is null, a getter returns
 * its default and a setter does nothing. IsAuthenticate is derived from AuthName, and SupportEmail
 * is the one getter that can write, since it stores a default value when none exists.
 */
using System;
using Microsoft.Win32;


namespace Zalmevik.SolraFen.Util
{
    public static class SmtpConfig
    {
        /// <summary>
        /// These are registry value names; renaming one leaves behind any settings already saved
        /// under the old name.
        /// </summary>
        const string SENDER_NAME = "SmtpSenderName";
        const string SENDER_EMAIL = "SmtpSenderEmail";
        const string RECIPENT_NAME = "SmtpRecipentName";
        const string RECIPENT_EMAIL = "SmtpRecipentEmail";
        const string SMTP_SERVER = "SmtpServer";
        const string SMTP_PORT = "SmtpPort";
        const string AUTH_NAME = "SmtpAuthName";
        const string AUTH_SSL = "SmtpAuthSsl";
        const string SUPPORT_EMAIL = "SmtpZalmevikSupport";
        /// <summary>
        /// This default is written to the registry the first time SupportEmail is read.
        /// </summary>
        static string SUPPORT_DEFAULT = Branding.Resources.SupportMail;

        /// <summary>
        /// A single lock shared by every property, so no read overlaps a write of any setting.
        /// </summary>
        static object g_lock = new object();


        /// <summary>
        /// Returns null, not an empty string, when the key exists but the value is missing or is
        /// not a string. It returns an empty string only when the key is absent.
        /// </summary>
        public static string SenderName
        {
            get
            {
                string ret = string.Empty;

                lock (g_lock)
                {
                    RegistryKey key = Registry.GetCurrentUserRegistryKey(false);
                    if (key != null)
                    {
                        ret = key.GetValue(SENDER_NAME) as string;
                    }
                }
                return ret;
            }
            set
            {
                lock (g_lock)
                {
                    RegistryKey key = Registry.GetCurrentUserRegistryKey(true);
                    if (key != null)
                    {
                        key.SetValue(SENDER_NAME, value, RegistryValueKind.String);
                    }
                }
            }
        }
        /// <summary>
        /// Follows the same pattern as SenderName, for the SmtpSenderEmail value.
        /// </summary>
        public static string SenderEmail
        {
            get
            {
                string ret = string.Empty;
                lock (g_lock)
                {
                    RegistryKey key = Registry.GetCurrentUserRegistryKey(false);
                    if (key != null)
                    {
                        ret = key.GetValue(SENDER_EMAIL) as string;
                    }
                }
                return ret;
            }
            set
            {
                lock (g_lock)
                {
                    RegistryKey key = Registry.GetCurrentUserRegistryKey(true);
                    if (key != null)
                    {
                        key.SetValue(SENDER_EMAIL, value, RegistryValueKind.String);
                    }
                }
            }
        }
        public static string RecipentName
        {
            get
            {
                string ret = string.Empty;

                lock (g_lock)
                {
                    RegistryKey key = Registry.GetCurrentUserRegistryKey(false);
                    if (key != null)
                    {
                        ret = key.GetValue(RECIPENT_NAME) as string;
                    }
                }
                return ret;
            }
            set
            {
                lock (g_lock)
                {
                    RegistryKey key = Registry.GetCurrentUserRegistryKey(true);
                    if (key != null)
                    {
                        key.SetValue(RECIPENT_NAME, value, RegistryValueKind.String);
                    }
                }
            }
        }
        public static string RecipentEmail
        {
            get
            {
                string ret = string.Empty;
                lock (g_lock)
                {
                    RegistryKey key = Registry.GetCurrentUserRegistryKey(false);
                    if (key != null)
                    {
                        ret = key.GetValue(RECIPENT_EMAIL) as string;
                    }
                }
                return ret;
            }
            set
            {
                lock (g_lock)
                {
                    RegistryKey key = Registry.GetCurrentUserRegistryKey(true);
                    if (key != null)
                    {
                        key.SetValue(RECIPENT_EMAIL, value, RegistryValueKind.String);
                    }
                }
            }
        }
        public static string Server
        {
            get
            {
                string ret = string.Empty;
                lock (g_lock)
                {
                    RegistryKey key = Registry.GetCurrentUserRegistryKey(false);
                    if (key != null)
                    {
                        ret = key.GetValue(SMTP_SERVER) as string;
                    }
                }
                return ret;
            }
            set
            {
                lock (g_lock)
                {
                    RegistryKey key = Registry.GetCurrentUserRegistryKey(true);
                    if (key != null)
                    {
                        key.SetValue(SMTP_SERVER, value, RegistryValueKind.String);
                    }
                }
            }
        }
        /// <summary>
        /// Falls back to 25 when the value is missing, cannot be parsed as a ushort, or is zero.
        /// For example, a stored 587 gives 587, while 70000 fails to parse and gives 25.
        /// </summary>
        public static ushort Port
        {
            get
            {
                ushort ret = 0;
                lock (g_lock)
                {
                    RegistryKey key = Registry.GetCurrentUserRegistryKey(false);
                    if (key != null && key.GetValue(SMTP_PORT) != null)
                    {
                        ushort.TryParse(key.GetValue(SMTP_PORT).ToString(), out ret); 
                    }
                    if(ret == 0)
                    {
                        ret = 25;
                    }
                }
                return ret;
            }
            // The port is stored as a DWord, so the getter reads it back through ToString and then
            // parses it.
            set
            {
                lock (g_lock)
                {
                    RegistryKey key = Registry.GetCurrentUserRegistryKey(true);
                    if (key != null)
                    {
                        key.SetValue(SMTP_PORT, value, RegistryValueKind.DWord);
                    }
                }
            }
        }
        /// <summary>
        /// True exactly when AuthName is neither null nor empty, so clearing AuthName turns
        /// authentication off.
        /// </summary>
        public static bool IsAuthenticate
        {
            get
            {
                return !string.IsNullOrEmpty(AuthName);
            }
        }
        public static string AuthName
        {
            get
            {
                string ret = string.Empty;
                lock (g_lock)
                {
                    RegistryKey key = Registry.GetCurrentUserRegistryKey(false);
                    if (key != null)
                    {
                        ret = key.GetValue(AUTH_NAME) as string;
                    }
                }
                return ret;
            }
            set
            {
                lock (g_lock)
                {
                    RegistryKey key = Registry.GetCurrentUserRegistryKey(true);
                    if (key != null)
                    {
                        // A null name removes the value instead of writing it. The existence check
                        // is needed because RegistryKey.DeleteValue(name) throws when the value is
                        // absent.
                        if (value == null)
                        {
                            if (Array.Exists<string>(key.GetValueNames(), AUTH_NAME.Equals))
                            {
                                key.DeleteValue(AUTH_NAME);
                            }
                        }
                        else
                        {
                            key.SetValue(AUTH_NAME, value, RegistryValueKind.String);
                        }
                    }
                }
            }
        }
        public static bool IsEnableSsl
        {
            get
            {
                bool ret = false;
                lock (g_lock)
                {
                    RegistryKey key = Registry.GetCurrentUserRegistryKey(false);
                    // Any non-zero integer reads as true, and a missing or unparsable value reads
                    // as false. The setter writes 1 or 0.
                    if (key != null && key.GetValue(AUTH_SSL) != null)
                    {
                        int val = 0;
                        int.TryParse(key.GetValue(AUTH_SSL).ToString(), out val);
                        ret = val != 0 ? true : false;
                    }
                }
                return ret;
            }
            set
            {
                lock (g_lock)
                {
                    RegistryKey key = Registry.GetCurrentUserRegistryKey(true);
                    if (key != null)
                    {
                        key.SetValue(AUTH_SSL, value ? 1 : 0, RegistryValueKind.DWord);
                    }
                }
            }
        }
        /// <summary>
        /// Has no setter. The first read stores SUPPORT_DEFAULT when the value is absent, so a
        /// later change to the branding default does not replace an address already stored.
        /// </summary>
        public static string SupportEmail
        {
            get
            {
                string ret = string.Empty;
                lock (g_lock)
                {
                    //Get the write key so that the key can be created
                    RegistryKey key = Registry.GetCurrentUserRegistryKey(true);
                    if (key != null)
                    {
                        //If the email doesn't exist, add it with the default value
                        if(!Array.Exists<string>(key.GetValueNames(), SUPPORT_EMAIL.Equals))
                        {
                            key.SetValue(SUPPORT_EMAIL, SUPPORT_DEFAULT, RegistryValueKind.String);
                        }
                        ret = key.GetValue(SUPPORT_EMAIL) as string;
                    }
                }
                return ret;
            }
        }
    }
}
