/*
 * Holds a directory object's canonical name and converts between it and the distinguished name
 * through the native DsCrackNames function. Instances come from factory methods: from a known
 * canonical string, from an entry's canonicalName attribute, or by cracking a distinguished name
 * locally without contacting a server. CrackNames binds to a server only when the conversion is
 * not purely syntactic, reads the single result item, turns nonzero return codes and item statuses
 * into TranslationException, and frees the bind handle and result buffer whether or not it
 * succeeds. The distinguished name is cracked on first request and then cached, while equality and
 * hashing use only the canonical string.
 */
using System;
using ADAM = Zalmevik.SolraFen.Util.AD;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Zalmevik.SolraFen.Util.DirectoryServices
{
public class CanonicalName
{
    // http://msdn.microsoft.com/library/en-us/ad/ad/converting_account_names.asp
    enum DS_NAME_ERROR
    {
        /// <summary>
        /// Values are implicit and follow declaration order from zero, so they line up with the
        /// status codes DsCrackNames writes into each result item; reordering them would misreport
        /// statuses.
        /// </summary>
        DS_NAME_NO_ERROR = 0,
        DS_NAME_ERROR_RESOLVING,
        DS_NAME_ERROR_NOT_FOUND,
        DS_NAME_ERROR_NOT_UNIQUE,
        DS_NAME_ERROR_NO_MAPPING,
        DS_NAME_ERROR_DOMAIN_ONLY,
        DS_NAME_ERROR_NO_SYNTACTICAL_MAPPING,
        DS_NAME_ERROR_TRUST_REFERRAL,
    }

    // http://msdn.microsoft.com/library/en-us/ad/ad/ds_name_flags.asp
    [Flags]
    enum DS_NAME_FLAGS
    {
        DS_NAME_NO_FLAGS = 0x0,
        DS_NAME_FLAG_SYNTACTICAL_ONLY = 0x1,
        DS_NAME_FLAG_EVAL_AT_DC = 0x2,
        DS_NAME_FLAG_GCVERIFY = 0x4,
        DS_NAME_FLAG_TRUST_REFERRAL = 0x8,
    }

    /// <summary>
    /// These numbers go straight to the native call, so each must equal the native constant; 4 and
    /// 5 are not declared here.
    /// </summary>
    enum DS_NAME_FORMAT
    {
        DS_UNKNOWN_NAME = 0,
        DS_FQDN_1779_NAME = 1,
        DS_NT4_ACCOUNT_NAME = 2,
        DS_DISPLAY_NAME = 3,
        DS_UNIQUE_ID_NAME = 6,
        DS_CANONICAL_NAME = 7,
        DS_USER_PRINCIPAL_NAME = 8,
        DS_CANONICAL_NAME_EX = 9,
        DS_SERVICE_PRINCIPAL_NAME = 10,
        DS_SID_OR_SID_HISTORY_NAME = 11,
        DS_DNS_DOMAIN_NAME = 12,
    };

    // http://msdn.microsoft.com/library/en-us/ad/ad/ds_name_error.asp
    [StructLayoutAttribute(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct DS_NAME_RESULT_ITEM
    {
        /// <summary>
        /// Field order and CharSet.Auto match the native result item and the Auto imports, so
        /// PtrToStructure reads the status and converts both string pointers with the character
        /// width the API used.
        /// </summary>
        public DS_NAME_ERROR status;
        public string pDomain;
        public string pName;
    };

    [DllImport("ntdsapi.dll", CharSet = CharSet.Auto)]
    static extern uint DsBind(string DomainControllerName, string DnsDomainName, out IntPtr phDS);

    [DllImport("ntdsapi.dll", CharSet = CharSet.Auto)]
    static extern uint DsUnBind(ref IntPtr phDS);

    [DllImport("ntdsapi.dll", CharSet = CharSet.Auto)]
    static extern uint DsCrackNames(
		IntPtr hDS,
		DS_NAME_FLAGS flags,
		DS_NAME_FORMAT formatOffered,
		DS_NAME_FORMAT formatDesired,
		uint cNames,
		string[] rpNames,
		out IntPtr ppResult);

    [DllImport("ntdsapi.dll", CharSet = CharSet.Auto)]
    static extern void DsFreeNameResult(IntPtr pResult);

	[SerializableAttribute]
	public class TranslationException : System.Exception
	{
		public TranslationException() { }
		public TranslationException(string message) : base(message) { }

		public TranslationException(string message, Exception inner) : base(message, inner) { }

		protected TranslationException(System.Runtime.Serialization.SerializationInfo info,
			StreamingContext context)
			: base(info, context)
		{
		}

	}

    private static void ThrowTranslationExceptionFromHR(uint hr, string source, DS_NAME_FORMAT targetFormat)
    {
        if (hr != 0)
        {
            throw new TranslationException(
				string.Format(
				Properties.Resources.ERROR_CANONICAL_NAME_TRANSLATION,
				source,
				targetFormat,
				hr));
        }

    }

    /// <summary>
    /// Checks the per-name status stored inside the result, which can report failure even when
    /// DsCrackNames itself returned zero.
    /// </summary>
    private static void ThrowTranslationExceptionFromStatus(DS_NAME_ERROR err, string source, DS_NAME_FORMAT targetFormat)
    {
        if (err != DS_NAME_ERROR.DS_NAME_NO_ERROR)
        {
            throw new TranslationException(
				string.Format(
				Properties.Resources.ERROR_CANONICAL_NAME_TRANSLATION,
				source,
				targetFormat,
				err));
        }
    }

    /// <summary>
    /// Cracks exactly one name. With SYNTACTICAL_ONLY no bind happens, the handle stays IntPtr.Zero
    /// and ds may be null; otherwise ds supplies the server host to bind to.
    /// </summary>
    private static void CrackNames(string source, DS_NAME_FORMAT sourceFormat, DS_NAME_FORMAT targetFormat, DS_NAME_FLAGS flags, DirectoryService ds, out string name, out string domain)
    {

        uint hr;
        // Both start at zero so the finally block can tell which native resources were actually
        // acquired before a failure.
        IntPtr phDS = IntPtr.Zero;
        IntPtr ppResult = IntPtr.Zero;
        try
        {
            if ((flags & DS_NAME_FLAGS.DS_NAME_FLAG_SYNTACTICAL_ONLY) == 0)
            {
                hr = DsBind(ds.ServerHostName, null, out phDS);
                Trace.Information("DsBind '{0}': {1}", ds.ServerHostName, hr);
                ThrowTranslationExceptionFromHR(hr, source, targetFormat);
            }

            hr = DsCrackNames(
				phDS,
				flags,
				sourceFormat,
				targetFormat,
				1,
				new string[] { source },
				out ppResult);
            Trace.Information("DsCrackNames '{0}': {1}", source, hr);
            ThrowTranslationExceptionFromHR(hr, source, targetFormat);

            // DS_NAME_RESULT starts with the item count followed by a pointer to the item array;
            // with alignment that pointer sits at offset IntPtr.Size on both 32-bit and 64-bit.
            // Only the first item is read because one name was offered.
            uint	cItems = (uint)Marshal.ReadInt32(ppResult);
            IntPtr	rItems = Marshal.ReadIntPtr(ppResult, IntPtr.Size);

			DS_NAME_RESULT_ITEM status = (DS_NAME_RESULT_ITEM)
				Marshal.PtrToStructure(
					rItems,
					typeof(DS_NAME_RESULT_ITEM));
            ThrowTranslationExceptionFromStatus(status.status, source, targetFormat);

            name = status.pName;
            domain = status.pDomain;
        }
        finally
        {
            // Unbind failures are only traced, so they cannot replace an exception already leaving
            // the try block.
            if (phDS != IntPtr.Zero)
            {
                hr = DsUnBind(ref phDS);
                if (hr != 0)
                {
                    Trace.Warning("Failed to do DsUnBind: {0}", hr);
                }
            }
            if (ppResult != IntPtr.Zero)
            {
                DsFreeNameResult(ppResult);
            }
        }
    }

    const string ATTRIBUTE_CANONICALNAME = "canonicalName";

    string m_canonicalName;
    DistinguishedName m_dn;

    private CanonicalName()
    {
    }

    internal static CanonicalName CreateInstance(string canonicalName)
    {
        CanonicalName newCN = new CanonicalName();
        newCN.m_canonicalName = canonicalName;
        return newCN;
    }

    internal static CanonicalName CreateInstance(System.DirectoryServices.DirectoryEntry de)
    {
        CanonicalName newCN = new CanonicalName();
        System.DirectoryServices.PropertyValueCollection properties =
			ADAM.DirectoryEntryEx.GetProperties(de, ATTRIBUTE_CANONICALNAME);
        newCN.m_canonicalName = (string)properties.Value;
        return newCN;
    }

    /// <summary>
    /// Converts from syntax alone, e.g. CN=Users,DC=corp,DC=example becomes corp.example/Users, and
    /// keeps the given DN so GetDistinguishedName never has to crack it back.
    /// </summary>
    internal static CanonicalName CreateInstanceFromDN(string dn)
    {
        CanonicalName newCN = new CanonicalName();
        string name, domain;
        CrackNames(
			dn,
			DS_NAME_FORMAT.DS_FQDN_1779_NAME,
			DS_NAME_FORMAT.DS_CANONICAL_NAME,
			DS_NAME_FLAGS.DS_NAME_FLAG_SYNTACTICAL_ONLY,
			null,
			out name,
			out domain);

        newCN.m_dn = DistinguishedName.CreateInstance(dn);

        newCN.m_canonicalName = name;

        return newCN;
    }

    /// <summary>
    /// Resolves the DN on the first call by binding to ds's server; later calls return the cache
    /// and ignore ds. A failed crack throws before m_dn is set, so the next call tries again.
    /// </summary>
    public DistinguishedName GetDistinguishedName(DirectoryService ds)
    {
        if (m_dn == null)
        {
			string dn, domain;

            CrackNames(
				m_canonicalName,
				DS_NAME_FORMAT.DS_CANONICAL_NAME,
				DS_NAME_FORMAT.DS_FQDN_1779_NAME,
				DS_NAME_FLAGS.DS_NAME_FLAG_TRUST_REFERRAL,
				ds,
				out dn,
				out domain);
            m_dn = DistinguishedName.CreateInstance(dn);
        }

        return m_dn;
    }

    public override string ToString()
    {
        return m_canonicalName;
    }

    #region Object overrides

    /// <summary>
    /// Compares canonical strings ordinally, case included, so names that differ only in case are
    /// unequal; GetHashCode uses the same string.
    /// </summary>
    public override bool Equals(object obj)
    {
        bool returnValue = false;
        CanonicalName cn = obj as CanonicalName;
        if (cn != null && m_canonicalName.Equals(cn.m_canonicalName))
        {
            returnValue = true;
        }
        return returnValue;
    }

    public override int GetHashCode()
    {
        return m_canonicalName.GetHashCode();
    }

    #endregion
}
}
