using System;
using Microsoft.Win32;

namespace Zalmevik.DirectAuthorize.Common
{
    /// <summary>
    /// Reads the current user's settings. A group policy value (under Software\Policies\ plus the
    /// same key) wins over the user's own value; the default stands when neither is set.
    /// </summary>
    public static class RegistryReader
    {
        private const string PolicyRoot = @"Software\Policies\";

        public static string GetUserString(string key, string name, string policyName, string defaultValue)
        {
            return ReadString(PolicyRoot + key, policyName) ?? ReadString(key, name) ?? defaultValue;
        }

        public static string GetUserString(string key, string name, bool checkPolicy, string defaultValue)
        {
            return (checkPolicy ? ReadString(PolicyRoot + key, name) : null) ?? ReadString(key, name) ?? defaultValue;
        }

        public static string GetPolicyUserString(string key, string name, string defaultValue)
        {
            return ReadString(PolicyRoot + key, name) ?? defaultValue;
        }

        public static bool GetUserBool(string key, string name, string policyName, bool defaultValue)
        {
            var value = GetUserString(key, name, policyName, null);
            if (value == null) return defaultValue;
            bool result;
            if (bool.TryParse(value, out result)) return result;
            int number;
            return int.TryParse(value, out number) ? number != 0 : defaultValue;
        }

        private static string ReadString(string key, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            using (var subKey = Registry.CurrentUser.OpenSubKey(key))
            {
                var value = subKey == null ? null : subKey.GetValue(name);
                return value == null ? null : Convert.ToString(value);
            }
        }
    }
}
