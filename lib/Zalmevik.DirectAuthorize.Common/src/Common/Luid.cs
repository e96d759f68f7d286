using System;
using System.Runtime.InteropServices;
using Zalmevik.Cfw;

namespace Zalmevik.DirectAuthorize.Common
{
    /// <summary>
    /// A Windows locally unique identifier (LUID), as the logon session ids of tokens.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct Luid : IEquatable<Luid>
    {
        public static readonly Luid Empty = new Luid();

        public uint LowPart;

        public int HighPart;

        public Luid(uint lowPart, int highPart)
        {
            LowPart = lowPart;
            HighPart = highPart;
        }

        public bool Equals(Luid other)
        {
            return LowPart == other.LowPart && HighPart == other.HighPart;
        }

        public override bool Equals(object obj)
        {
            return obj is Luid && Equals((Luid)obj);
        }

        public override int GetHashCode()
        {
            return (int)LowPart ^ HighPart;
        }

        public static bool operator ==(Luid a, Luid b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(Luid a, Luid b)
        {
            return !a.Equals(b);
        }

        public override string ToString()
        {
            return SafeFormat.Format("{0:x}:{1:x8}", HighPart, LowPart);
        }
    }
}
