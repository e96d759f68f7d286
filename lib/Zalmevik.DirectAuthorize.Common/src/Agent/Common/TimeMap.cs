using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The hours of the week a role is available: 168 bits, one for each hour from Sunday 0:00 UTC, written as 42 hexadecimal digits (the form of the directory's logon hours).
    /// </summary>
    [Serializable]
    public class TimeMap
    {
        private const int HoursPerWeek = 7 * 24;

        private readonly bool[] m_hours = new bool[HoursPerWeek];

        public TimeMap(string map)
        {
            if (map == null || map.Length != HoursPerWeek / 4)
                throw new FormatException(SafeFormat.Format("A time map has {0} hexadecimal digits: '{1}'", HoursPerWeek / 4, map));
            for (var digit = 0; digit < map.Length; digit++)
            {
                var value = Convert.ToInt32(map.Substring(digit, 1), 16);
                for (var bit = 0; bit < 4; bit++)
                    m_hours[digit * 4 + bit] = (value & (8 >> bit)) != 0;
            }
        }

        /// <summary>
        /// Whether the role is available at the given time (converted to UTC).
        /// </summary>
        public bool IsEnabled(DateTime time)
        {
            var utc = time.ToUniversalTime();
            return m_hours[(int)utc.DayOfWeek * 24 + utc.Hour];
        }

        public override string ToString()
        {
            var text = new System.Text.StringBuilder();
            for (var digit = 0; digit < HoursPerWeek / 4; digit++)
            {
                var value = 0;
                for (var bit = 0; bit < 4; bit++)
                    if (m_hours[digit * 4 + bit]) value |= 8 >> bit;
                text.Append(value.ToString("x"));
            }
            return text.ToString();
        }
    }
}
