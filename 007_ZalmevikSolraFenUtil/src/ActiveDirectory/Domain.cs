/*
 * Builds a Domain from the RootDSE entry of a directory server. Create reads defaultNamingContext
 * and domainFunctionality, logs a warning and throws ApplicationException when either is missing
 * or unusable, and then derives the flat name from the DN. GetName does only the name lookup, and
 * it turns COM errors raised while reading the entry into ApplicationException. Domain objects are
 * built only inside this class, through Create, because the constructor is private.
 */
using System;
using System.DirectoryServices;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.Util.ActiveDirectory
{
    using DirectoryServices = Zalmevik.SolraFen.Util.AD.DirectoryServices;


    /// <summary>
    /// A domain in the context of Active Directory (AD).
    /// </summary>
    public class Domain
    {
        #region Public Properties

        /// <summary>
        /// The forest this domian belongs to
        /// </summary>
        public Forest Forest { get; private set; }

        /// <summary>
        /// The name of the domain. This is not the fully-qualified
        /// DNS name of the domain, although it will be the old-style
        /// "flat" name from NT.
        /// </summary>
        public String Name { get; private set; }

        /// <summary>
        /// The DN of the domain.
        /// </summary>
        public String Dn { get; private set; }

        /// <summary>
        /// The functional version of the domain.
        /// </summary>
        public int Functionality { get; private set; }

        /// <summary>
        /// The environment associated with this domain.
        /// </summary>
        public Environment Environment { get; private set; }

        #endregion


        #region Utilities

        internal static Domain Create(Environment env, Forest forest, DirectoryEntry rootDseEntry)
        {
            // The DN is stored as Dn and is also the only input for the flat Name, so an empty
            // value is rejected before either is set.
            string defaultNamingContext = (string)rootDseEntry.GetProperties("defaultNamingContext").Value;
            if (string.IsNullOrEmpty(defaultNamingContext))
            {
                string message = string.Format("Empty defaultNamingContext from RootDSE, server: {0}", DirectoryServices.GetServer(rootDseEntry.Path));
                Trace.Warning("Domain.Create: {0}", message);
                throw new ApplicationException(message);
            }

            int funcLevel;
            string domainFunctionality = (string)rootDseEntry.GetProperties("domainFunctionality").Value;
            // A missing value and a non-numeric one such as "abc" both throw. A value of "7"
            // parses and becomes Functionality 7.
            if (string.IsNullOrEmpty(domainFunctionality) || !int.TryParse(domainFunctionality, out funcLevel))
            {
                // The null fallback lets the log tell a missing attribute apart from an empty
                // string.
                string message = string.Format("Empty or invalid domainFunctionality from RootDSE, server: {0}, value: {1}", DirectoryServices.GetServer(rootDseEntry.Path), domainFunctionality ?? "<null>");
                Trace.Warning("Domain.Create: {0}", message);
                throw new ApplicationException(message);
            }

            Domain newDomain = new Domain()
            {
                Forest = forest,
                Name = DirectoryServices.GetDomainNameFromDN(defaultNamingContext),
                Dn = defaultNamingContext,
                Functionality = funcLevel,
                Environment = env
            };

            Trace.Information(
                "Loaded domain {0} information from {1}",
                newDomain.Name,
                rootDseEntry.Path);

            return newDomain;
        }

        /// <summary>
        /// Unlike Create, this catches COM errors. Reading a property can fail at this point when
        /// the server cannot be reached.
        /// </summary>
        internal static string GetName(DirectoryEntry rootDseEntry)
        {
            String domainName;
            // The ApplicationException thrown for an empty DN is not a COMException, so it leaves
            // this method without being wrapped again.
            try
            {
                String dn = (string)rootDseEntry.GetProperties("defaultNamingContext").Value;
                if (string.IsNullOrEmpty(dn))
                {
                    string message = string.Format("Empty defaultNamingContext from RootDSE, server: {0}", DirectoryServices.GetServer(rootDseEntry.Path));
                    Trace.Warning("Domain.GetName: {0}", message);
                    throw new ApplicationException(message);
                }
                domainName = DirectoryServices.GetDomainNameFromDN(dn);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                string message = string.Format("Error reading defaultNamingContext from RootDSE, server: {0}", DirectoryServices.GetServer(rootDseEntry.Path));
                // The COM exception is passed both to the trace and as the inner exception, so
                // callers keep the original error code.
                Trace.Warning(string.Format("Domain.GetName: {0}", message), ex);
                throw new ApplicationException(message, ex);
            }
            return domainName;
        }

        private Domain()
        {
        }

        #endregion
    }
}
