/*
 * Declares the COM-visible contracts for one parsed license key (type, expiry, count, validity,
 * eval flag, serial) and for a collection of keys that can be added to, removed from, indexed,
 * counted and enumerated.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// IKey interface
    /// </summary>
    [ComVisible(true)]
    public interface IKey
    {
        LicenseType Type { get; }
        DateTime ExpiryDate { get; }
        int Count { get; }
        bool IsValid { get; }
        bool IsEval { get; }
        int SerialNumber { get; }
    }

    [ComVisible(true)]
    public interface IKeys
    {
        Key Add(string key);
        void Remove(string key);
        IKey this[int i] {get;}
        int Count { get; }

        IEnumerator GetEnumerator();
    }
}
