/*
 * Resolves rights, access-token data, SAM names and SIDs through four caches (m_rights,
 * m_accessTokenInfo, m_sids, m_names). On a miss each lookup goes to a live source, and both
 * successes and failures are stored. When not connected, only cached entries or local-machine
 * lookups can answer. When a fresh lookup fails with DisconnectedException, a stale cached value
 * is tried before giving up. GetAccessTokenInfo relies on LookupAccountSid and LookupAccountName,
 * and LookupAccountSid also seeds the name-to-SID cache. CreateAccessTokenInfo builds elevated
 * token data from a Right, and two static validators check call arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.Cfw.DirectoryServices.ActiveDirectory;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Agent.Service.Properties;
using Zalmevik.DirectAuthorize.Common;
using System.Security;

namespace Zalmevik.DirectAuthorize.Agent.Service
{
  public partial class MemoryRoleProvider : IRoleProvider
  {
    #region Private methods

    /// <summary>
    /// Returns one result per handle, holding either a value or an exception, so cached failures
    /// come back as results rather than being thrown. Misses are batched into a single
    /// m_roleSource.GetRights call. If that batch call itself throws, each missing handle is cached
    /// with that exception and it is rethrown. throwIfDisconnected turns a disconnected result into
    /// an immediate throw instead of a stale fallback.
    /// </summary>
    private List<Result<string, Right>> GetRights(IEnumerable<string> rightHandles, TimeSpan maximumAge, bool expectCacheHit, bool throwIfDisconnected = false)
    {
      var results = new List<Result<string, Right>>();
      List<CacheResult<string, Right>> cachedResults;
      // cachedResults has one entry per handle; entries with Found false are the ones refetched
      // below.
      m_rights.GetValues(rightHandles, maximumAge, AgentSettings.RefreshTimeout, out cachedResults);
      var missingKeys = new List<string>();
      foreach (var cachedResult in cachedResults)
      {
        var right = cachedResult.Key;
        if (cachedResult.Found)
        {
          if (cachedResult.Exception == null)
          {
            Log.Verbose("Using cached value for right {0}", right);
            results.Add(new Result<string, Right> { Key = right, Value = cachedResult.Value });
          }
          else
          {
            Log.Verbose("Using cached negative value for right {0}: {1}", right, cachedResult.Exception);
            results.Add(new Result<string, Right> { Key = right, Exception = cachedResult.Exception });
          }
        }
        else
        {
          // expectCacheHit only changes logging; a miss is fetched either way.
          if (expectCacheHit)
          {
            Log.Verbose("Cache miss for right {0}", right);
          }
          Log.Verbose("Getting fresh value for right {0}", right);
          missingKeys.Add(right);
        }
      }

      if (missingKeys.Count > 0)
      {
        try
        {
          var newResults = m_roleSource.GetRights(missingKeys);
          // The fresh batch, including its per-key exceptions, is stored before the loop reads it,
          // so negative results are cached too.
          m_rights.SetValues(newResults);
          foreach (var result in newResults)
          {
            var right = result.Key;
            var value = result.Value;
            var exception = result.Exception;
            if (exception != null)
            {
              var disconnected = exception as DisconnectedException;
              if (disconnected != null)
              {
                Log.Verbose("Disconnected exception for {0}", right);
                // When set, a single disconnected key aborts the whole call, and the results
                // gathered so far are discarded.
                if (throwIfDisconnected)
                {
                  throw new Exception(SafeFormat.Format("Unable to get right definition because domain is unreachable for {0}", right));
                }
                try
                {
                  Right staleRight;
                  // Stale fallback after SetValues, using the overload without maximumAge. A
                  // stored value gives a normal result and no value gives a generic exception
                  // result. If TryGetValue throws, that exception becomes the right's result.
                  if (m_rights.TryGetValue(right, out staleRight))
                  {
                    Log.Verbose("Using stale right definition for {0}", right);
                    results.Add(new Result<string, Right> { Key = right, Value = staleRight });
                  }
                  else
                  {
                    Log.Verbose("No stale right definition available for {0}", right);
                    results.Add(new Result<string, Right> { Key = right, Exception = new Exception("Right definition is not available") });
                  }

                }
                catch (Exception e)
                {
                  Log.Verbose("Using stale negative right definition for {0}", right);
                  results.Add(new Result<string, Right> { Key = right, Exception = e });
                }
              }
              else
              {
                Log.Verbose("Cached negative result for right {0}: {1}", right, exception);
                results.Add(new Result<string, Right> { Key = right, Exception = exception });
              }
            }
            else
            {
              Log.Verbose("Cached value for right {0}: {1}", right, value);
              results.Add(new Result<string, Right> { Key = right, Value = value });
            }
          }
        }
        catch (Exception e)
        {
          // Every missing key is stored with the same exception; keys already answered from cache
          // are not touched.
          var failures = new List<Result<string, Right>>();
          foreach (var key in missingKeys)
          {
            failures.Add(new Result<string, Right> { Key = key, Exception = e });
          }
          m_rights.SetValues(failures);
          throw;
        }
      }
      return results;
    }

    /// <summary>
    /// Uses the configured cache expiration and logs any miss as unexpected.
    /// </summary>
    private AccessTokenInfo GetAccessTokenInfo(SecurityIdentifier sid)
    {
      return GetAccessTokenInfo(sid, AgentSettings.CacheExpiration, true);
    }

    private AccessTokenInfo GetAccessTokenInfo(SecurityIdentifier sid, TimeSpan maximumAge, bool expectCacheHit)
    {
      // Reads IsConnected once and passes it down, so this call and its nested SID and name
      // lookups all follow the same connectivity decision.
      return GetAccessTokenInfo(sid, maximumAge, expectCacheHit, IsConnected);
    }

    /// <summary>
    /// Builds token data (primary SID, groups, owner, primary group, default DACL) for sid. Local
    /// accounts are built by hand from their local group membership. Domain accounts come from a
    /// WindowsIdentity created from the account's UPN. The result or the failure is cached under
    /// the SID string.
    /// </summary>
    private AccessTokenInfo GetAccessTokenInfo(SecurityIdentifier sid, TimeSpan maximumAge, bool expectCacheHit, bool isConnected)
    {
      var sidString = sid.ToString();

      // Offline with a non-local SID there is no live source, so only the cache is read (no
      // maximumAge is passed); absence throws.
      if (!isConnected && !Account.IsSidLocalAccount(sid))
      {
        Log.Verbose("Not connected");
        AccessTokenInfo token;
        if (!m_accessTokenInfo.TryGetValue(sidString, out token))
        {
          throw new Exception(SafeFormat.Format("Access token for {0} not available", sid));
        }
        return token;
      }
      if (isConnected) 
        Log.Verbose("Connected");
      else
        Log.Verbose("Not connected, SID is local");

      AccessTokenInfo accessTokenInfo;
      var found = m_accessTokenInfo.TryGetValue(sidString, maximumAge, AgentSettings.RefreshTimeout, out accessTokenInfo);
      if (found)
      {
        Log.Verbose("Using cached access token info for {0}", sid);
        // A found entry is expected to be non-null; null is treated as an internal error.
        if (accessTokenInfo == null) throw new Exception("Internal logic error.  Cached access token info is null");
      }
      else
      {
        try
        {
          if (expectCacheHit)
          {
            Log.Verbose("Cache miss for access token info for {0}", sid);
          }

          Log.Verbose("Getting fresh access token info for {0}", sid);
          // Uses the normal cache expiration rather than maximumAge, and the same isConnected
          // flag. A failure here lands in the catch below and is cached against this SID.
          SamName user = LookupAccountSid(sid, AgentSettings.CacheExpiration, false, isConnected);

          if (string.IsNullOrEmpty(user.Domain))
          {
            throw new Exception(SafeFormat.Format("User is missing a domain name: {0}", user));
          }

          // if local account, set information by ourselves
          if (Account.IsSidLocalAccount(sid))
          {
            // SDDL DACL granting generic all access to the user's SID and to Local System; its
            // binary form becomes DefaultDacl.
            var accessString = string.Format("D:(A;;GA;;;{0})(A;;GA;;;SY)", sid);
            var acl = new RawSecurityDescriptor(accessString);
            var accDacl = new byte[acl.DiscretionaryAcl.BinaryLength];
            acl.DiscretionaryAcl.GetBinaryForm(accDacl, 0);

            var groupSids = new List<SidAndAttributes>();
            // Group expansion is best effort. A failing group lookup is logged and skipped, and a
            // failing enumeration leaves groupSids empty, so the token is still built with fewer
            // groups.
            try
            {
              var groups = NetManagement.GetLocalUserGroups(null, user.User);
              foreach (var group in groups)
              {
                try
                {
                  // Uses the same isConnected flag; offline, domainless or machine-qualified names
                  // are looked up on the local machine.
                  var groupSid = LookupAccountName(group, AgentSettings.CacheExpiration, false, isConnected);
                  groupSids.Add(new SidAndAttributes { Sid = new SerializableSid(groupSid), Attributes = GroupAttributes.Mandatory | GroupAttributes.EnabledByDefault | GroupAttributes.Enabled });
                }
                catch
                {
                  Log.Error("Failed to get sid for group {0}", group);
                }
              }
            }
            catch (Exception e)
            {
              Log.Error("Failed to expand groups for user {0} : {1}", user, e);
            }
            accessTokenInfo = new AccessTokenInfo
            {
              PrimarySid = new SerializableSid(sid),
              SamName = user,
              GroupSids = groupSids,
              Owner = new SerializableSid(sid),
              PrimaryGroup = new SerializableSid(new SecurityIdentifier(WellKnownSidType.AccountDomainUsersSid, sid.AccountDomainSid)),
              DefaultDacl = accDacl
            };
          }
          else
          {
            // Only a SecurityException from building the identity is handled below; any other
            // exception goes straight to the outer catch.
            var upn = user.ToUpn(sid);
            try
            {
              using (var identity = new WindowsIdentity(upn))
              {
                accessTokenInfo = new AccessTokenInfo(identity);
              }
            }
            catch (SecurityException e1)
            {
              Log.Error("Unable to initialize a WindowsIdentity for upn {0}. {1}", upn, e1);
              // Retries only when the UPN contains a backslash or slash, using the form from
              // ToImplicitUpn. A second failure is wrapped in a DirectAuthorizeException naming
              // the second UPN, and other first failures are wrapped directly.
              if (upn.Contains('\\') || upn.Contains('/'))
              {
                try
                {
                  upn = user.ToImplicitUpn(sid);
                  Log.Verbose("Try implicit upn {0} for WindowsIdentity", upn);
                  using (var identity = new WindowsIdentity(upn))
                  {
                    accessTokenInfo = new AccessTokenInfo(identity);
                  }
                }
                catch (SecurityException e2)
                {
                  ExceptionHandler.ThrowIfDisconnectedException(e2);
                  throw new DirectAuthorizeException(SafeFormat.Format(Resources.UserS4UFail, upn, e2.Message), e2);
                }
              }
              else
              {
                ExceptionHandler.ThrowIfDisconnectedException(e1);
                throw new DirectAuthorizeException(SafeFormat.Format(Resources.UserS4UFail, upn, e1.Message), e1);
              }
            }
            
            // Rejects an identity whose primary SID differs from the requested one; the exception
            // is cached as this SID's failure.
            if (accessTokenInfo.PrimarySid.Value != sid)
            {
              Log.Verbose("Found object with SID {0} instead of object with SID {1}", accessTokenInfo.PrimarySid, sid);
              throw new Exception("Unable to find object with matching SID");
            }
            // Only the domain path is filtered; the local path builds its group list solely from
            // local group membership.
            CleanAccessTokenInfo(accessTokenInfo);
          }
        }
        catch (Exception e)
        {
          // The failure is stored before any fallback. For a disconnected error a stale value is
          // returned if present; otherwise the exception thrown here, or by TryGetValue,
          // propagates in place of the original DisconnectedException.
          m_accessTokenInfo.SetException(sidString, e);
          var disconnected = e as DisconnectedException;
          if (disconnected != null)
          {
            Log.Verbose("Disconnected exception for {0}", sid);
            try
            {
              if (m_accessTokenInfo.TryGetValue(sidString, out accessTokenInfo))
              {
                Log.Verbose("Using stale value for access token");
                return accessTokenInfo;
              }
              throw new Exception("Access token info not available");
            }
            catch (Exception)
            {
              Log.Verbose("Using stale negative value for access token");
              throw;
            }
          }
          Log.Verbose("Cached negative result for access token sid {0}: {1}", sid, e);
          throw;
        }
        // Reached only on success, so only valid tokens overwrite the cached entry.
        m_accessTokenInfo[sidString] = accessTokenInfo;
      }

      return accessTokenInfo;
    }

    /// <summary>
    /// Drops groups whose SID string starts with S-1-5-5 or S-1-16 (ignoring case), then the group
    /// equal to NetworkSid. Each step assigns a new list rather than editing the existing one.
    /// </summary>
    private void CleanAccessTokenInfo(AccessTokenInfo accessTokenInfo)
    {
        // remove these well-known sids, they have no meaning for db agent. Confuse things.
        accessTokenInfo.GroupSids = new List<SidAndAttributes>(
            accessTokenInfo.GroupSids.Where(s => !s.Sid.ToString().StartsWith("S-1-5-5", StringComparison.OrdinalIgnoreCase)));

        accessTokenInfo.GroupSids = new List<SidAndAttributes>(
            accessTokenInfo.GroupSids.Where(s => !s.Sid.ToString().StartsWith("S-1-16", StringComparison.OrdinalIgnoreCase)));

        // remove network sid
        accessTokenInfo.GroupSids = new List<SidAndAttributes>(
            accessTokenInfo.GroupSids.Where(s => !s.Sid.Value.Equals(NetworkSid)));
    }

    private SamName LookupAccountSid(SecurityIdentifier sid, TimeSpan maximumAge, bool expectCacheHit = true)
    {
      return LookupAccountSid(sid, maximumAge, expectCacheHit, IsConnected);
    }

    /// <summary>
    /// Uses the same offline rules as the token lookup. A fresh success also writes the reverse
    /// mapping into m_names, so a later LookupAccountName for that name is served from cache.
    /// </summary>
    private SamName LookupAccountSid(SecurityIdentifier sid, TimeSpan maximumAge, bool expectCacheHit, bool isConnected)
    {
      ThrowIfDisposed();

      var sidString = sid.ToString();
      if (!isConnected && !Account.IsSidLocalAccount(sid))
      {
        Log.Verbose("Not connected");
        SamName name;
        if (!m_sids.TryGetValue(sidString, out name))
        {
          // Offline, an uncached domain SID is reported as an unknown user rather than as
          // disconnected.
          throw new DirectAuthorizeException(SafeFormat.Format(Resources.UserNotFound, sid));
        }
        return name;
      }
      if (isConnected) 
        Log.Verbose("Connected");
      else 
        Log.Verbose("Not connected, SID is local");

      SamName result;
      var found = m_sids.TryGetValue(sidString, maximumAge, AgentSettings.CacheExpiration, out result);
      if (found)
      {
        Log.Verbose("Using cached SAM name for {0}", sid);
        if (result == null) throw new Exception("Internal logic error.  Cached SAM name is null");
      }
      else
      {
        try
        {
          if (expectCacheHit)
          {
            Log.Verbose("Cache miss for SAM name for {0}", sid);
          }

          Log.Verbose("Getting fresh SAM name for {0}", sid);
          // An empty name is treated as an unreachable domain and thrown as DisconnectedException,
          // which sends it into the stale-value fallback below.
          var name = NameFormats.GetAccountName(sid);
          if (string.IsNullOrEmpty(name))
          {
            Log.Error(SafeFormat.Format("Unable to find SAM name for {0}.  Assuming domain is not connected", sid));
            throw new DisconnectedException(SafeFormat.Format(Resources.UserNotFound, sid));
          }
          result = new SamName(name);

          // A name without a domain part is rejected, and the rejection is cached as this SID's
          // failure.
          if (string.IsNullOrEmpty(result.Domain))
          {
            throw new Exception(SafeFormat.Format("User is missing a domain name: {0}", name));
          }
        }
        catch (Exception e)
        {
          m_sids.SetException(sidString, e);
          var disconnected = e as DisconnectedException;
          if (disconnected != null)
          {
            Log.Verbose("Disconnected exception for {0}", sid);
            try
            {
              if (m_sids.TryGetValue(sidString, out result))
              {
                Log.Verbose("Using stale value for SAM name");
                return result;
              }
              // When no stale value exists, a plain exception with the same message is thrown, so
              // callers no longer receive a DisconnectedException.
              throw new Exception(e.Message);
            }
            catch (Exception)
            {
              Log.Verbose("Using stale negative value for SAM name");
              throw;
            }
          }
          Log.Verbose("Caching negative result for SAM name sid {0}: {1}", sid, e);
          throw;
        }
        m_sids[sidString] = result;
        // The key is the lowercased string form of the SAM name, matching the lowercased keys
        // LookupAccountName uses; it is written through SetValueIfUnlocked rather than the
        // indexer.
        m_names.SetValueIfUnlocked(result.ToString().ToLower(), new SerializableSid(sid));
      }

      return result;
    }

    private SecurityIdentifier LookupAccountName(string name, TimeSpan maximumAge, bool expectCacheHit = true)
    {
      return LookupAccountName(name, maximumAge, expectCacheHit, IsConnected);
    }

    /// <summary>
    /// Cache keys are the lowercased name, so "CORP\Alice" and "corp\alice" share one entry.
    /// Offline, only the cache or a local-machine lookup can answer. Online, a name containing '@'
    /// together with a backslash or slash is first rewritten by searching trusted domains, then
    /// resolved with Account.LookupAccountName.
    /// </summary>
    private SecurityIdentifier LookupAccountName(string name, TimeSpan maximumAge, bool expectCacheHit, bool isConnected)
    {
      if (string.IsNullOrEmpty(name)) throw new ArgumentException("Name may not be null or empty", "name");
      ThrowIfDisposed();

      var key = name.ToLower();

      if (!isConnected)
      {
        Log.Verbose("Not connected");
        if (!m_names.TryGetValue(key, out SerializableSid sid))
        {
          Log.Verbose("Name is not in cache");
          sid = null;

          var samName = new SamName(name);
          // Offline, only names with no domain, or qualified by this machine's name, are looked up
          // locally; any other uncached name throws ErrorFindSIDFromCache.
          if (string.IsNullOrEmpty(samName.Domain) || string.Equals(samName.Domain, m_machineName, StringComparison.OrdinalIgnoreCase))
          {
            Log.Verbose("Looking up name locally");
            try
            {
              var sidString = Account.LookupAccountName(m_machineName, name);
              Log.Verbose("LookupAccount name done");
              if (!string.IsNullOrEmpty(sidString)) sid = new SerializableSid(sidString);
              // The local result is cached only when a SID came back, so repeated offline lookups
              // are served from the cache.
              if (sid != null) m_names[key] = sid;
            }
            catch (Exception e)
            {
              Log.Verbose("Name {0} not found: {1}", name, e);
            }
          }
          if (sid == null)
          {
            throw new ZalmevikException(SafeFormat.Format(Resources.ErrorFindSIDFromCache, name));
          }
        }
        // Offline hits skip the age check and the negative-cache handling used on the connected
        // path.
        return (SecurityIdentifier)sid;
      }
      Log.Verbose("Connected");

      SerializableSid result;
      var found = m_names.TryGetValue(key, maximumAge, AgentSettings.RefreshTimeout, out result);
      if (found)
      {
        Log.Verbose("Using cached SID for name {0}", name);
        if (result == null) throw new Exception("Internal logic error.  Cache SID is null");
      }
      else
      {
        try
        {
          if (expectCacheHit)
          {
            Log.Verbose("Cache miss for name {0}", name);
          }

          Log.Verbose("Getting fresh SID for {0}", name);

          // first try to figure out if the name is UPN
          if (name.Contains('@') && (name.Contains('\\') || name.Contains('/')))
          {
            Log.Verbose("Searching user sid for upn {0}", name);
            var parts = name.Split('@');
            if (2 == parts.Length)
            {
              var upnSuffix = parts[1];
              // Binds the domain named by the UPN suffix and walks its trusts. A trust is searched
              // when its DNS name ends with the suffix, or when the bound domain's name ends with
              // the trust's name. A found user rewrites name to the trusted domain's form of its
              // SID, and a later matching trust can overwrite it.
              BindingCache.UsingDomain(upnSuffix, pq =>
              {
                var domainSam = new SamName(pq.DomainDnsName);
                foreach (var adTrust in pq.DomainTrusts)
                {
                  Log.Verbose("Domain {0} has trust {1}", domainSam, adTrust);
                  var adTrustSam = new SamName(adTrust.TrustedDomainInformation.DnsName);
                  if (adTrust.TrustedDomainInformation.DnsName.EndsWith(upnSuffix, StringComparison.OrdinalIgnoreCase))
                  {
                    Log.Verbose("Searching on trust {0}", adTrustSam);
                    BindingCache.UsingDomain(adTrustSam.Domain, pq2 =>
                    {
                      foreach (var searchResult in pq2.SearchDomain(SearchFilters.HasUserPrincipalName(parts[0])))
                      {
                        using (var obj = pq2.GetObjectInfo(searchResult, ADDomain.ObjectInfoLevel.Name, ADDomain.ObjectInfoLevel.Sid))
                        {
                          Log.Verbose("Found object {0} in domain {1}. Check sid", obj.Name, pq2.DomainDnsName);
                          // A value that doesn't start with S-1- is read as a binary SID held in a
                          // string, and is turned back into bytes with Encoding.Default.
                          if (!obj.Sid.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
                          {
                            var sidFromBytes = new SecurityIdentifier(Encoding.Default.GetBytes(obj.Sid), 0);
                            name = adTrustSam.ToUpnSam(sidFromBytes);
                          }
                          else
                          {
                            name = adTrustSam.ToUpnSam(new SecurityIdentifier(obj.Sid));
                          }
                          Log.Verbose("Set account name to {0}", name);
                          // Stops after the first search result in this trusted domain.
                          break;
                        }
                      }
                    });
                  }
                  else if (domainSam.Domain.EndsWith(adTrust.TrustedDomainInformation.DnsName, StringComparison.OrdinalIgnoreCase))
                  {
                    Log.Verbose("Searching on trust {0}", adTrustSam);
                    BindingCache.UsingDomain(adTrustSam.Domain, pq2 =>
                    {
                      foreach (var searchResult in pq2.SearchDomain(SearchFilters.HasUserPrincipalName(parts[0])))
                      {
                        using (var obj = pq2.GetObjectInfo(searchResult, ADDomain.ObjectInfoLevel.Name, ADDomain.ObjectInfoLevel.Sid))
                        {
                          Log.Verbose("Found object {0} in domain {1}. Check sid", obj.Name, pq2.DomainDnsName);
                          if (!obj.Sid.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
                          {
                            var sidFromBytes = new SecurityIdentifier(Encoding.Default.GetBytes(obj.Sid), 0);
                            name = adTrustSam.ToUpnSam(sidFromBytes);
                          }
                          else
                          {
                            name = adTrustSam.ToUpnSam(new SecurityIdentifier(obj.Sid));
                          }
                          Log.Verbose("Set account name to {0}", name);
                          break;
                        }
                      }
                    });
                  }
                }
              });
            }
          }

          // The trust search only rewrites name and never sets result. The lookup therefore runs
          // on the possibly rewritten name, while the cache key stays the original lowercased
          // input.
          if (result == null)
          {
            var sidString = Account.LookupAccountName(null, name);
            if (string.IsNullOrEmpty(sidString))
            {
              throw new Exception(SafeFormat.Format("Unable to get SID for '{0}'", name));
            }
            result = new SerializableSid(sidString);
          }

        }
        catch (Exception e)
        {
          // Same negative caching and stale fallback as the SID lookup, keyed by the lowercased
          // original name.
          m_names.SetException(key, e);
          var disconnected = e as DisconnectedException;
          if (disconnected != null)
          {
            Log.Verbose("Disconnected exception for {0}", name);
            try
            {
              if (m_names.TryGetValue(key, out result))
              {
                Log.Verbose("Using stale value for SID");
                return (SecurityIdentifier)result;
              }
              throw new Exception("SID not available");
            }
            catch (Exception)
            {
              Log.Verbose("Using stale negative value for SID");
              throw;
            }
          }
          Log.Verbose("Caching negative result for {0}", name, e);
          throw;
        }

        m_names[key] = result;
      }

      return (SecurityIdentifier)result;
    }

    /// <summary>
    /// ElevatedSelfAccount yields a copy of the caller's own token, plus the account's extra groups
    /// returned in additionalGroups. ElevatedServiceAccount yields the service account's token with
    /// an empty additionalGroups. Any other account type throws.
    /// </summary>
    private void CreateAccessTokenInfo(SecurityIdentifier userSid, Right right, out AccessTokenInfo accessTokenInfo, out List<SidAndAttributes> additionalGroups)
    {
      additionalGroups = new List<SidAndAttributes>();

      if (right.ElevatedAccount is ElevatedSelfAccount)
      {
        var account = (ElevatedSelfAccount)right.ElevatedAccount;
        // Works on the result of Clone rather than on the cached instance returned by
        // GetAccessTokenInfo.
        accessTokenInfo = GetAccessTokenInfo(userSid).Clone();
        foreach (SerializableSid additionalGroup in account.AdditionalGroups)
        {
          string sam = null;
          // Connectivity is sampled before each lookup. An unresolvable group SID is fatal only
          // when connected; offline it is added without verification.
          var connected = IsConnected;
          try
          {
            sam = LookupAccountSid((SecurityIdentifier)additionalGroup).ToString();
          }
          catch (Exception)
          {
            // ignored
          }

          if (connected && string.IsNullOrEmpty(sam))
          {
            throw new Exception(SafeFormat.Format("Invalid elevated group SID {0}", additionalGroup));
          }

          // Uses the same Mandatory, EnabledByDefault and Enabled attributes as local group
          // membership in GetAccessTokenInfo.
          additionalGroups.Add(new SidAndAttributes { Sid = new SerializableSid((SecurityIdentifier)additionalGroup), Attributes = GroupAttributes.Mandatory | GroupAttributes.EnabledByDefault | GroupAttributes.Enabled });
        }
      }
      else if (right.ElevatedAccount is ElevatedServiceAccount)
      {
        var account = (ElevatedServiceAccount)right.ElevatedAccount;
        try
        {
          accessTokenInfo = GetAccessTokenInfo((SecurityIdentifier)account.Sid);
        }
        catch (Exception e)
        {
          // Any token failure, including a disconnected one, is rethrown as a plain exception
          // naming the right and the account SID.
          throw new Exception(SafeFormat.Format("Right '{0}' references bad user account {1}. {2}", right.RightReference, account.Sid, e.Message));
        }
      }
      else
      {
        throw new Exception(SafeFormat.Format("Don't know about elevated account type {0}", right.ElevatedAccount.GetType()));
      }
    }

    /// <summary>
    /// Rejects null or empty application names with an ArgumentException.
    /// </summary>
    private static void VerifyApplication(string application)
    {
      if (string.IsNullOrEmpty(application)) throw new ArgumentException("Application may not be null or empty", "application");
    }

    /// <summary>
    /// Exactly one of Console and Remote must be set: Console|Remote throws, as does a value with
    /// neither. Other flag bits are not checked.
    /// </summary>
    private static void VerifyLogonType(LogonType logonType)
    {
      var isConsole = ((logonType & LogonType.Console) != 0);
      var isRemote = ((logonType & LogonType.Remote) != 0);
      if (!isConsole && !isRemote) throw new ArgumentException("Logon type must be set", "logonType");
      if (isConsole && isRemote) throw new ArgumentException("Logon type must not be both console and remote", "logonType");
    }

    #endregion
  }
}
