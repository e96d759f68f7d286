/*
 * Three COM-visible contracts nest licensing data: ILicensesCollection holds ILicenses by integer
 * index, each ILicenses holds one ILicense per LicenseType through its indexer, and each ILicense
 * reports Count beside UsedCount.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// ILicense interface
    /// </summary>
    [ComVisible(true)]
    public interface ILicense
    {
        LicenseType Type { get; }
        int Count { get; }
        int UsedCount { get; }
        Keys Keys { get; }
        bool IsEval { get; }
    }

    /// <summary>
    /// ILicenses interface
    /// </summary>
    [ComVisible(true)]
    public interface ILicenses
    {
        IKey AddLicenseKey(string key);
        void RemoveLicenseKey(string key);
        /// <summary>
        /// Indexed by LicenseType rather than by position, unlike ILicensesCollection, which uses
        /// an int.
        /// </summary>
        ILicense this[LicenseType type]{get;}
        int Count { get; }
        bool IsReadable { get; }
        bool IsWritable { get; }
        void Refresh();
        void Commit();
        IEnumerator GetEnumerator();

        bool HasEvaluation { get;}
        bool HasMachineLicense { get; }

        [ComVisible(false)]
        System.DirectoryServices.DirectoryEntry GetDirectoryEntry();
        string ID{get;}
    }

    /// <summary>
    /// ILicensesCollection interface
    /// </summary>
    [ComVisible(true)]
    public interface ILicensesCollection
    {
        int GetLicensedCount(LicenseType type);
        int GetUsedCount(LicenseType type);
        bool HasMachineLicense { get; }
        bool HasEvaluation { get; }
        int Count { get; }
        ILicenses this[int index] { get; }

        /// <summary>
        /// Find takes the same DirectoryEntry type that ILicenses.GetDirectoryEntry returns; both
        /// are hidden from COM.
        /// </summary>
        [ComVisible(false)]
        ILicenses Find(System.DirectoryServices.DirectoryEntry licenseContainer);
        IEnumerator GetEnumerator();
    }
}
