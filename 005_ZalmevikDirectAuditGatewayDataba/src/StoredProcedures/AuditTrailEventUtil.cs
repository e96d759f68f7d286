/*
 * Picks the audit store that serves the machine running this code, and through it the active store
 * database. The local IPv4 addresses are first matched against subnet entries from the store site
 * list, and the longest prefix wins. Only when none matches does it fall back to the server's
 * Active Directory site and forest. These are read from the gateway database or the Netlogon
 * registry key and compared with site entries written as site@forest. Failures in either lookup
 * are rethrown as plain exceptions whose message names the step that failed.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Microsoft.SqlServer.Server;
using System.Linq;
using System.Dynamic;
using System.Data.Common;
using System.Transactions;
using System.Collections;
using System.Security.Cryptography;
using System.Resources;
using System.Security.AccessControl;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Net;
using System.Net.Sockets;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
	public class AuditTrailEventUtil
	{
        /// <summary>
        /// The DynamicSiteName value under this key supplies the site when the database holds none.
        /// </summary>
        private const string SITE_REGISTRY_KEY_PATH = @"SYSTEM\CurrentControlSet\Services\Netlogon\Parameters";
        /// <summary>
        /// Splits combined names such as SiteA@ForestB into a site part and a forest part.
        /// </summary>
        private const char SEPARATOR = '@';

        /// <summary>
        /// Holds an IPv4 subnet parsed from network/prefix text. The masked 32-bit network value is
        /// kept in a long, so a membership test is one AND and one compare.
        /// </summary>
        private class Subnet
        {
            #region private members
            private IPAddress m_networkIp;
            private long m_network;
            private int m_bitsMasked;
            private long m_mask;

            public static long GetIp(IPAddress address)
            {
                if (address.AddressFamily != AddressFamily.InterNetwork)
                {
                    throw new ArgumentException(String.Format("IP address of type {0} is not supported", address.AddressFamily));
                }

                long value = 0;

                foreach (byte part in address.GetAddressBytes())
                {
                    value = value << 8 | part;
                }

                return value;
            }
            #endregion

            /// <summary>
            /// Construct a subnet based on a string of the broadcast address and bits masked; e.g. 192.168.0.0/24
            /// </summary>
            /// <param name="name">string format of address</param>
            public Subnet(string name)
            {
                if (String.IsNullOrEmpty(name))
                {
                    throw new ArgumentException("Subnet string may not be null or empty", "name");
                }

                try
                {
                    var parts = name.Split('/');
                    if (parts.Length != 2)
                    {
                        throw new ArgumentException(String.Empty);
                    }

                    var network = IPAddress.Parse(parts[0]);
                    var bitsMasked = Int32.Parse(parts[1]);
                    if (bitsMasked < 0 || bitsMasked > 32)
                    {
                        throw new ArgumentException("Bits masked out of range", "bitsMasked");
                    }

                    // initialize all the values
                    m_networkIp = network;
                    m_bitsMasked = bitsMasked;
                    m_mask = 0;
                    // Shifts the mask right and sets the top bit once per masked bit, filling the
                    // high bits from the left. For /24 the loop yields 0xFFFFFF00; for /0 the mask
                    // stays 0.
                    for (int i = 0; i < m_bitsMasked; ++i)
                    {
                        m_mask >>= 1;
                        m_mask |= 0x80000000L;
                    }

                    m_network = GetIp(network) & m_mask;
                }
                catch (Exception ex)
                {
                    // Every parse or range error is rewrapped with the expected nn.nn.nn.nn/m form
                    // in the message. This includes a missing slash and an IPv6 address that GetIp
                    // rejects.
                    throw new Exception(String.Format("Badly formed subnet.  Expected {0} to be in form nn.nn.nn.nn/m {1}", name, ex.Message));
                }
            }

            /// <summary>
            /// Does this subnet represent the address
            /// </summary>
            /// <param name="address">IPv4 address to check</param>
            /// <returns>Number of bitsMasked if this contains the address yields subnet; else, 0</returns>
            public int Contains(IPAddress address)
            {
                long check = GetIp(address);

                // Returns the prefix length on a match so callers can prefer the most specific
                // subnet. A /0 subnet matches every address but returns 0, which the caller's
                // greater-than test never selects.
                if ((check & m_mask) == m_network)
                {
                    return m_bitsMasked;
                }
                else
                {
                    return 0;
                }
            }
        }

        public static void GetAuditServerSite(out string site, out string forest)
        {
            site = string.Empty;
            forest = string.Empty;
            try
            {
                SiteInformationGet.Output output = SiteInformationGet.ExecuteNonQuery(
                                "context connection=true", default(SiteInformationGet.Input));

                // Only a single result row is parsed. SiteA@ForestB yields both parts and SiteA
                // alone yields an empty forest. A name with two separators, or a row count other
                // than one, falls through to the registry.
                if (output.Count == 1)
                {
                    string[] components = output.SiteAndForest.Split(SEPARATOR);
                    if (components.Length == 2)
                    {
                        site = components[0];
                        forest = components[1];
                        return;
                    }
                    else if (components.Length == 1)
                    {
                        site = components[0];
                        forest = string.Empty;
                        return;
                    }
                }
            }
            catch (SqlException e)
            {
                throw new Exception(String.Format("Cannot get site information from Audit Server database: {0}", e.Message));
            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("Cannot get site information: {0}", ex.Message));
            }
            // The registry fallback sets only the site, so the forest stays empty.
            try
            {
                using (RegistryKey netlogon = Registry.LocalMachine.OpenSubKey(SITE_REGISTRY_KEY_PATH))
                {
                    site = (string)(netlogon.GetValue("DynamicSiteName") ?? String.Empty);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("Cannot get site information from registry: {0}", ex.Message));
            }
        }

        // Get the associated audit store database item.
        public static int GetAssociatedAuditStoreDatabase()
        {
            // Stays 0 when no listed store has the associated ID, which callers read as no store.
            int storeDbId = 0;

            try
            {
                IEnumerable<AuditStoreListV3.Output> auditStores = AuditStoreListV3.Execute(
                               "context connection=true", default(AuditStoreListV3.Input));

                // The store ID chosen by address or by site; that store's ActiveDatabaseId is the
                // value returned.
                int auditStoreId = AuditTrailEventUtil.GetAssociatedAuditStore();
                foreach (AuditStoreListV3.Output store in auditStores)
                {
                    if (store.Id == auditStoreId)
                    {
                        storeDbId = store.ActiveDatabaseId;
                        break;
                    }
                }

            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("Cannot get active store database ID for audit server: {0}", ex.Message));
            }

            return storeDbId;
        }

        // Get the associated audit store item.
        public static int GetAssociatedAuditStore()
        {
	        // bitCount holds the longest prefix matched so far, so a later subnet replaces the
	        // choice only when it is strictly more specific.
	        int bitCount = 0;
	        int auditStoreId = 0;
            bool found = false;
            try
            {
                // An empty host name makes Dns return the local machine's addresses; only the IPv4
                // ones are compared below.
                IPAddress[] auditServerIpAddrList = Dns.GetHostAddresses(string.Empty);
                IEnumerable<AuditStoreSiteGetAll.Output> auditStoreSiteList = AuditStoreSiteGetAll.Execute(
                                   "context connection=true", default(AuditStoreSiteGetAll.Input));

                // search IP
                foreach (IPAddress auditServerIpAddr in auditServerIpAddrList)
                {
                    if (auditServerIpAddr.AddressFamily != AddressFamily.InterNetwork)
                    {
                        continue;
                    }

                    foreach (AuditStoreSiteGetAll.Output auditStoreSite in auditStoreSiteList)
                    {
                        if (auditStoreSite.Type != (int)SiteType.Subnet)
                        {
                            break;
                        }
                        Subnet storeSite = new Subnet(auditStoreSite.Name);
                        int bits = storeSite.Contains(auditServerIpAddr);
                        if (bits > bitCount)
                        {
                            bitCount = bits;
                            auditStoreId = auditStoreSite.AuditStoreId;
                            found = true;
                        }
                    }
                }

                // search site
                if (!found)
                {
                    // The site pass runs only when no subnet matched any local IPv4 address.
                    string auditServerSite;
                    string auditServerForest;
                    GetAuditServerSite(out auditServerSite, out auditServerForest);

                    foreach (AuditStoreSiteGetAll.Output auditStoreSite in auditStoreSiteList)
                    {
                        if (auditStoreSite.Type != (int)SiteType.ADSite)
                        {
                            continue;
                        }

                        // Without a server site, the first AD site entry in list order is chosen.
                        if (auditServerSite == string.Empty)
                        {
                            // no site info for the audit server. Use the first store.
                            auditStoreId = auditStoreSite.AuditStoreId;
                            found = true;
                            break;
                        }

                        // Entry names with more than one separator are skipped, and a name without
                        // one is treated as having a blank forest.
                        string[] components = auditStoreSite.Name.Split(SEPARATOR);
                        if (components.Length > 2)
                        {
                            continue;
                        }
                        if (components.Length == 1)
                        {
                            components = new string[] { components[0], string.Empty };
                        }
                        // A blank site part matches any server site; otherwise the names are
                        // compared ignoring case.
                        if (!String.IsNullOrEmpty(components[0]) && !components[0].Equals(auditServerSite, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // With no server forest, an entry with a blank forest ends the search. An
                        // entry that names a forest is kept only as the first fallback.
                        if (string.IsNullOrEmpty(auditServerForest))
                        {
                            if (string.IsNullOrEmpty(components[1]))
                            {
                                // no forest info for the audit server. Match forest with blank.
                                auditStoreId = auditStoreSite.AuditStoreId;
                                found = true;
                                break;
                            }

                            if (!found)
                            {
                                auditStoreId = auditStoreSite.AuditStoreId;
                                found = true;
                            }
                        }
                        else if (string.IsNullOrEmpty(components[1]))
                        {
                            // matches the site of a store, but exist store with forest matching
                            if (!found)
                            {
                                // With a server forest, the first blank-forest entry is only a
                                // fallback, and scanning goes on in case an entry names the same
                                // forest.
                                auditStoreId = auditStoreSite.AuditStoreId;
                                found = true;
                            }
                        }
                        else if (components[1].Equals(auditServerForest, StringComparison.OrdinalIgnoreCase))
                        {
                            // exact match
                            auditStoreId = auditStoreSite.AuditStoreId;
                            // An entry whose forest equals the server's, ignoring case, replaces
                            // any fallback and ends the search. For server SiteA@ForestB, entries
                            // SiteA (ID 3) and then SiteA@ForestB (ID 7) give 7. Entries naming
                            // another forest are ignored.
                            found = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("Cannot get active store ID for audit server: {0}", ex.Message));
            }

	        // 0 means neither pass found a store.
	        return auditStoreId;
        }
    }
}
