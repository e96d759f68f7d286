/*
 * A COM-visible collection of Unix profiles that can be counted, tested for emptiness, refreshed
 * and enumerated; Find returns one profile per zone and is marked obsolete.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Summary description for IUserUnixProfiles.
    /// </summary>
    [ComVisible(true)]
    public interface IUserUnixProfiles
    {
        [Obsolete("Cannot handle multi profiles in one zone - first one will be used.")]
        IUserUnixProfile Find([MarshalAs(UnmanagedType.IDispatch)] IZone zone);
        int Count { get; }
        bool IsEmpty { get; }
        void Refresh();
        IEnumerator GetEnumerator();
    }
}
