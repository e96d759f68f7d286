/*
 * Connects an agent to a cloud tenant over HTTP and drives a multi-step authentication against it.
 * On each StartChallenge, ConnectTenant builds a fresh HttpClient. It first tries a direct
 * connection using a stored client certificate, after a silent cloud join if one is needed. If
 * that fails, it falls back to a one-time pass fetched from an on-premises connector, which it
 * exchanges for a session cookie. StartChallenge then asks the tenant to authorize the request
 * type and, when a challenge is required, stores the challenge, session and tenant ids. The public
 * AdvanceAuthentication reuses those ids, so StartChallenge must run first. Tenant, ChallengeId,
 * Client and Post each sit behind their own reader-writer lock, and ConnectorStatus is rewritten
 * as connectors fail or succeed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Zalmevik.Cfw;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Agent.Common.RestPost;
using Zalmevik.DirectAuthorize.Agent.Common.RestResponses;
using Zalmevik.DirectAuthorize.Common;
using Zalmevik.DirectAuthorize.Mfa;
using Zalmevik.DirectAuthorize.Session.Common;
using Newtonsoft.Json;

namespace Zalmevik.DirectAuthorize.Agent.Service
{
	/// <summary>
	/// One instance holds a single connection and a single in-progress challenge, because
	/// ChallengeId and Post are plain single-valued fields that each new StartChallenge overwrites.
	/// </summary>
	public class CloudHttpService : ICisService, IDisposable
	{
		#region Private member variables

		/// <summary>
		/// Each lock guards exactly one backing field and is held only for one read or write
		/// through its property, so no two locks are ever held together.
		/// </summary>
		private readonly ReaderWriterLockSlim m_tenantLock = new ReaderWriterLockSlim();
		private readonly ReaderWriterLockSlim m_challengeIdLock = new ReaderWriterLockSlim();
		private readonly ReaderWriterLockSlim m_clientLock = new ReaderWriterLockSlim();
		private readonly ReaderWriterLockSlim m_postLock = new ReaderWriterLockSlim();
		/// <summary>
		/// Static, so all instances share it; FindConnector uses it to pick among connectors that
		/// are equally eligible.
		/// </summary>
		private static readonly Random g_rand = new Random();

		private string m_tenant;
		private string m_challengeId;
		private HttpClient m_client;
		private AdvanceAuthentication m_post;
		/// <summary>
		/// When supplied, this handler is passed to most clients built here with disposeHandler
		/// false, so those clients never dispose it. When null, each client builds and owns its own
		/// handler instead.
		/// </summary>
		private readonly HttpMessageHandler CustomHandler;

		private readonly ICisSettingSource Settings;

		#endregion

		#region interfaces

		/// <summary>
		/// The member name becomes the last path segment of the authorization URL; for example,
		/// mfalogin gives /cssintegration/mfalogin.
		/// </summary>
		public enum Type
		{
			mfalogin,
			dzdoexecute
		}

		#endregion

		#region Private Properties

		public string Tenant
		{
			get
			{
				m_tenantLock.EnterReadLock();
				try
				{
					return m_tenant;
				}
				finally
				{
					m_tenantLock.ExitReadLock();
				}
			}
			private set
			{
				m_tenantLock.EnterWriteLock();
				try
				{
					m_tenant = value;
				}
				finally
				{
					m_tenantLock.ExitWriteLock();
				}
			}
		}

		private string ChallengeId
		{
			get
			{
				m_challengeIdLock.EnterReadLock();
				try
				{
					return m_challengeId;
				}
				finally
				{
					m_challengeIdLock.ExitReadLock();
				}
			}
			set
			{
				m_challengeIdLock.EnterWriteLock();
				try
				{
					m_challengeId = value;
				}
				finally
				{
					m_challengeIdLock.ExitWriteLock();
				}
			}
		}

		private HttpClient Client
		{
			get
			{
				m_clientLock.EnterReadLock();
				try
				{
					return m_client;
				}
				finally
				{
					m_clientLock.ExitReadLock();
				}
			}
			set
			{
				m_clientLock.EnterWriteLock();
				try
				{
					m_client = value;
				}
				finally
				{
					m_clientLock.ExitWriteLock();
				}
			}
		}

		/// <summary>
		/// The getter returns a Clone, so callers cannot change the stored ids. It dereferences
		/// m_post, so it is usable only after StartChallenge has set it on a ChallengeRequired
		/// reply.
		/// </summary>
		private AdvanceAuthentication Post
		{
			get
			{
				m_postLock.EnterReadLock();
				try
				{
					return m_post.Clone();
				}
				finally
				{
					m_postLock.ExitReadLock();
				}
			}
			set
			{
				m_postLock.EnterWriteLock();
				try
				{
					m_post = value;
				}
				finally
				{
					m_postLock.ExitWriteLock();
				}
			}
		}

		#endregion

		#region Public Members

		/// <summary>
		/// Reads its settings from AgentCloudSettings.
		/// </summary>
		public CloudHttpService(Type requestType, List<ConnectorStatus> connectorStatus) : this(requestType, connectorStatus,
			new AgentCloudSettings())
		{
		}

		public CloudHttpService(Type requestType, List<ConnectorStatus> connectorStatus, ICisSettingSource settingsSource) :
			this(requestType, connectorStatus, settingsSource, null)
		{
		}

		/// <summary>
		/// Makes no network call; the connection is built later, each time StartChallenge runs
		/// ConnectTenant.
		/// </summary>
		public CloudHttpService(Type requestType, List<ConnectorStatus> connectorStatus, ICisSettingSource settingsSource,
			HttpMessageHandler customHandler)
		{
			ServiceType = requestType;
			ConnectorStatus = connectorStatus;
			Settings = settingsSource;
			CustomHandler = customHandler;
		}

		public List<ConnectorStatus> ConnectorStatus { get; private set; }

		public Type ServiceType { get; }

		#endregion

		#region Private Functions

		/// <summary>
		/// Returns true once Client is set; it can be true with a null Client when GetSessionClient
		/// fails impersonation. Returns false only if GetOtp yields null, and GetOtp failures throw
		/// out of this method. The direct path's exceptions are swallowed and lead to the connector
		/// path.
		/// </summary>
		private bool ConnectTenant(ICisUser user = null, CancellationTokenSource source = null)

		{
			// Any earlier client and tenant are dropped, so every call starts a new cloud session.
			if (Client != null)
			{
				Client.Dispose();
				Client = null;
			}

			Tenant = null;

			Log.Verbose("Initializing...");

			// Let's allow the override configuration for connector/proxy to make sure
			// we can connect to the cloud regardless the agent is cloud joined or not.
			var connectorOverride = Settings.ConnectorOverride;
			var tenantOverride = Settings.TenantOverride;
			// Both overrides must be non-empty. The comma-separated connector URLs then replace
			// ConnectorStatus, each paired with the tenant override; two URLs, one https and one
			// http, yield two entries, the first recording SecurePort and the second Port.
			if (!string.IsNullOrEmpty(connectorOverride) && !string.IsNullOrEmpty(tenantOverride))
			{
				var connectors = connectorOverride.Split(',');
				ConnectorStatus = new List<ConnectorStatus>();
				foreach (var connectorUrl in connectors)
				{
					ConnectorStatus.Add(new ConnectorStatus(GetConnector(new Uri(tenantOverride), new Uri(connectorUrl))));
				}

				Log.Verbose("Use connector override value: '{0}'", connectorOverride);
			}

			try
			{
				Uri tenantUrl = null;

				if (ConnectorStatus != null && ConnectorStatus.Count > 0)
				{
					// A direct tenant is chosen only when all connectors agree on one tenant URL;
					// if they name two or more, tenantUrl stays null and the direct path is
					// skipped.
					var tenantUrls = ConnectorStatus.Select(c => c.Connector.Tenant).Distinct().ToList();
					if (tenantUrls.Count == 1)
						tenantUrl = tenantUrls.First();
				}
				else
				{
					Log.Verbose("No connectors found, use the cached tenant url: {0}",
						Utilities.NoneIfNullOrEmpty(AgentSettings.CurrentTenantUrl));
					if (!string.IsNullOrEmpty(AgentSettings.CurrentTenantUrl))
						tenantUrl = new Uri(AgentSettings.CurrentTenantUrl);
				}

				if (tenantUrl != null)
				{
					Tenant = tenantUrl.DnsSafeHost;
					// The full URL is cached so a later run with no connectors can still find the
					// tenant.
					AgentSettings.CurrentTenantUrl = tenantUrl.OriginalString;

					// A silent join may replace Tenant with the host the cloud reports and saves a
					// certificate under that name, which is why it runs before GetCloudClient
					// loads the certificate for Tenant.
					TrySilentCloudJoin(user);

					var httpsProxy = CloudConfig.GetHttpsProxy();
					Client = GetCloudClient(httpsProxy, user);
				}
			}
			catch (Exception e)
			{
				// Any failure on the direct path, including the silent join, is logged here and
				// not rethrown, so control falls through to the connector path.
				Log.Error("Cloud join to {0} failed, fallback to cloud connector connection: {1}", Tenant, e);
				if (Client != null)
				{
					Client.Dispose();
					Client = null;
				}
			}

			// Client is also null here when no certificate is stored or impersonation failed,
			// because GetCloudClient returns null in both cases.
			if (Client != null)
				return true;

			// The agent is NOT cloudjoined or
			// Failed to get a valid cert to connect to Tenant through web proxy

			Log.Verbose("Retrieving the OTP...");
			Connector connector;
			var result = GetOtp(out connector);
			if (result == null)
				return false;

			Log.Verbose("sitecheck reply: {0}", result);
			Log.Verbose("Retrieved the OTP");

			Log.Verbose("Select the connector: '{0}' for cloud authentication", connector);
			var webproxyOverride = Settings.WebProxyOverride;
			var webproxy = !string.IsNullOrEmpty(webproxyOverride)
				? new Uri(webproxyOverride)
				: connector.IsProxyEnable ? new Uri($"http://{connector.WebProxy}") : null;

			// The tenant is taken from the connector that answered, replacing any value the direct
			// path set.
			Tenant = connector.Tenant.DnsSafeHost;
			AgentSettings.CurrentTenantUrl = connector.Tenant.OriginalString;

			Log.Verbose("Retrieving the cookie...");
			// Errors from GetSessionClient propagate out of ConnectTenant into StartChallenge's
			// caller.
			Client = GetSessionClient(result.Otp, webproxy, user);
			Log.Verbose("Retrieved the cookie");
			Log.Verbose("Initialization has completed");
			return true;
		}

		/// <summary>
		/// Returns the CallResponse as-is when it reports success, because no challenge is needed.
		/// Returns the ChallengeResponse with the mechanisms when ErrorId is ChallengeRequired, and
		/// null if the reply deserializes to null. Any other error throws.
		/// </summary>
		public Response StartChallenge(ICisUser user = null, CancellationTokenSource source = null)
		{
			if (!ConnectTenant(user, source))
				throw new Exception("Initialization has not completed");

			if (Client == null)
				throw new Exception("Client has not been initialized");

			// Clearing the id stops a stale challenge from an earlier run reaching
			// AdvanceAuthentication if this run needs none.
			ChallengeId = string.Empty;
			ChallengeResponse challengeResponse = null;
			var response = Authenticate();

			if (response != null)
			{
				Log.Verbose("{0} reply: {1}", ServiceType, response);
				if (response.Success)
				{
					Log.Verbose("Challenge is skipped");
					return response;
				}
				if (response.ErrorId == "ChallengeRequired")
				{
					ChallengeId = response.Result.ChallengeId;
					Log.Verbose("Challenge is required");
					Log.Verbose("Querying challenge mechanisms...");
					challengeResponse = StartChallenge(response.Result.ChallengeId);
					Log.Verbose("startchallenge reply: {0}", challengeResponse);
					// Every later public AdvanceAuthentication copies these two ids into its
					// request.
					Post = new AdvanceAuthentication
					{
						SessionId = challengeResponse.Result.SessionId,
						TenantId = challengeResponse.Result.TenantId
					};
				}
				else
				{
					throw new Exception(string.Format("Failed to authentication: {0}", response));
				}
			}

			return challengeResponse;
		}

		/// <summary>
		/// Gives each built connector a new random Guid and sets only SecurePort or Port depending
		/// on the scheme; Uri.Port supplies 443 or 80 when the URL gives no port.
		/// </summary>
		private static Connector GetConnector(Uri tenantUrl, Uri connectorUrl)
		{
			var connector = new Connector(Guid.NewGuid())
			{
				Tenant = tenantUrl, IwaHostName = connectorUrl.DnsSafeHost
			};

			if (connectorUrl.Scheme == Uri.UriSchemeHttps)
			{
				connector.IsHttpsEnabled = true;
				connector.SecurePort = (uint)connectorUrl.Port;
			}
			else
			{
				connector.IsHttpsEnabled = false;
				connector.Port = (uint)connectorUrl.Port;
			}

			return connector;
		}

		/// <summary>
		/// Picks the available connector with the most recent LastUpdate within
		/// ConnectorPersistentTimeout. The limit shrinks to each match's age, so later candidates
		/// must be at least as recent. With a 10-minute limit and ages 8, 3 and 5, the 8 is taken,
		/// then the 3, and the 5 is rejected. On equal ages, the later one wins because of &gt;=.
		/// </summary>
		private ConnectorStatus HasPreferred(IEnumerable<ConnectorStatus> connectors)
		{
			// Using CachedConnector preference
			var cachedTimeout = Settings.ConnectorPersistentTimeout;
			ConnectorStatus preferredConnector = null;
			var now = DateTime.UtcNow;

			foreach (var cachedConnector in
				connectors.Where(c => c.Available && c.LastUpdate.HasValue))
			{
				var timeout = now.Subtract(cachedConnector.LastUpdate.Value);
				if (cachedTimeout >= timeout)
				{
					preferredConnector = cachedConnector;
					cachedTimeout = timeout;
				}
			}

			return preferredConnector;
		}

		/// <summary>
		/// Tries a recently used connector first, then same-site connectors, then any eligible one;
		/// it returns null when none qualify.
		/// </summary>
		private ConnectorStatus FindConnector(IEnumerable<ConnectorStatus> connectorStatus)
		{
			List<ConnectorStatus> siteConnectors = null;
			var enableConnectors = connectorStatus;
			var preferredConnector = HasPreferred(enableConnectors);
			if (preferredConnector != null)
			{
				Log.Verbose("Select persistent connector: '{0}'", preferredConnector.Connector);
				return preferredConnector;
			}

			// Keeps available connectors, plus unavailable ones whose last update is older than
			// InvalidConnectorTimeout, so failed connectors get retried after that period.
			// Unavailable connectors with no LastUpdate are dropped.
			enableConnectors = enableConnectors.Where(c =>
				c.Available || (c.LastUpdate.HasValue
				                && (DateTime.UtcNow.Subtract(c.LastUpdate.Value) > Settings.InvalidConnectorTimeout)));

			// Used same site connector preference
			var currentSite = string.Empty;
			try
			{
				currentSite = SystemInfo.GetSiteName();
			}
			catch (Exception e)
			{
				Log.Verbose("Cannot get the local site name. Reason: {0}", e);
			}

			// The site filter is applied only if at least one connector matches; otherwise the
			// whole eligible set is kept.
			if (!string.IsNullOrEmpty(currentSite))
			{
				siteConnectors = enableConnectors.Where(c => c.Connector.Site == currentSite).ToList();
				if (siteConnectors.FirstOrDefault() == null)
				{
					Log.Verbose("Cannot find connector from the same site: '{0}'", currentSite);
				}
				else
				{
					enableConnectors = siteConnectors;
				}
			}
			else
			{
				Log.Verbose("Cannot retrieve the current site of the client");
			}

			var count = enableConnectors.Count();
			if (count == 0)
			{
				Log.Error("No connectors have been found");
				return null;
			}
			// Random.Next excludes its upper bound, so with count 3 the index is 0, 1 or 2.
			return enableConnectors.ElementAt(count == 1 ? 0 : g_rand.Next(0, count));
		}

		/// <summary>
		///     Return the url of this connector. Only an https url on port
		///     <see cref="Connector.SecurePort" /> is returned, if https is configured.
		/// </summary>
		/// <param name="connector"></param>
		/// <returns></returns>
		private static List<Uri> GetConnectorUrls(Connector connector)
		{
			var result = new List<Uri>();
			// Support https only
			var uriBuilder = new UriBuilder {Host = connector.IwaHostName};
			// Scheme and port number cannot be set simultaneously on UriBuilder
			if (connector.IsHttpsEnabled)
			{
				uriBuilder.Scheme = Uri.UriSchemeHttps;
				uriBuilder.Port = (int)connector.SecurePort;
				result.Add(uriBuilder.Uri);
			}
			return result;
		}

		/// <summary>
		/// Returns a sitecheck reply from the first connector URL that answers successfully and
		/// outputs that connector. Throws when the list is empty or every connector chosen fails.
		/// </summary>
		private SiteCheckResponse GetOtp(out Connector connector)
		{
			if (ConnectorStatus == null || ConnectorStatus.Count == 0)
			{
				Log.Error("No connectors have been found");
			}
			else
			{
				// Reset all connectors as available as last check
				if (ConnectorStatus.All(c => !c.Available))
				{
					Log.Verbose("All connectors are marked as not available");
					ConnectorStatus.ForEach(c => c.SetAvailablility(true));
				}

				// The statuses are keyed by connector Guid; ToDictionary throws if two entries
				// share a Guid.
				var connectorStatus = ConnectorStatus.ToDictionary(c => c.Connector.Guid, c => c);
				var handler = this.CustomHandler;
				if (handler == null)
				{
					handler = new HttpClientHandler {UseDefaultCredentials = true};
				}

				Log.Verbose("Start getting OTP...");
				// The client disposes the handler only when it built that handler itself, leaving
				// a supplied handler intact.
				using (var client = new HttpClient(handler, this.CustomHandler == null))
				{
					var status = FindConnector(connectorStatus.Values);
					while (status != null)
					{
						foreach (var connectorUrl in GetConnectorUrls(status.Connector))
						{
							HttpResponseMessage response = null;
							try
							{
								response =
									client.GetAsync(
										$"{connectorUrl.Scheme}{Uri.SchemeDelimiter}{connectorUrl.Host}:{connectorUrl.Port}/iwa/sitecheck")
										.GetAwaiter().GetResult();
								// A non-success status throws into the catch, which moves on to
								// the next URL or connector.
								response.EnsureSuccessStatusCode();
								connector = status.Connector;

								if (connectorStatus.ContainsKey(status.Connector.Guid))
								{
									connectorStatus[status.Connector.Guid].SetAvailablility(true);
									ConnectorStatus = connectorStatus.Values.ToList();
								}

								Log.Verbose("Getting OTP done.");

								var content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
								// Remove JSONP functionality
								var startPos = content.IndexOf('(');
								var otpResponse =
									JsonConvert.DeserializeObject<SiteCheckResponse>(content.Substring(startPos + 1,
										content.LastIndexOf(')') - startPos - 1));
								return otpResponse;
							}
							catch (Exception e)
							{
								Log.Verbose("Failed to get OTP from connector URL - '{0}'. Reason: {1}", connectorUrl, e);
							}
							finally
							{
								response?.Dispose();
							}
						}

						// After all of this connector's URLs fail, it is marked unavailable so
						// FindConnector favours another.
						if (connectorStatus.ContainsKey(status.Connector.Guid))
						{
							connectorStatus[status.Connector.Guid].SetAvailablility(false);
						}
						// Go to next best connector
						status = FindConnector(connectorStatus.Values);
					}

					// The updated statuses are saved before the final exception is thrown.
					ConnectorStatus = connectorStatus.Values.ToList();
				}
			}

			throw new Exception("Failed to get OTP from connector");
		}

		/// <summary>
		/// Passing false to WebProxy means local addresses are not exempted from the proxy. When
		/// DisableCloudProxy is set, UseProxy is false and no proxy is used at all.
		/// </summary>
		private HttpMessageHandler GetHttpHandler(CookieContainer cookieContainer, Uri webproxy)
		{
			var httpHandler = new HttpClientHandler
			{
				CookieContainer = cookieContainer,
				Proxy = webproxy != null ? new WebProxy(webproxy, false) : null,
				UseProxy = !Settings.DisableCloudProxy
			}; // for HTTP proxy
			return httpHandler;
		}

		/// <summary>
		/// If the user already has cookies, the one-time pass sign-in is skipped and those cookies
		/// are used as they are. Otherwise the method signs in with the OTP, impersonates the user,
		/// and rebuilds a client holding only the resulting cookies. Returns null if impersonation
		/// fails.
		/// </summary>
		private HttpClient GetSessionClient(string otp, Uri webproxy, ICisUser user = null)
		{
			var handler = this.CustomHandler;
			CookieContainer cookieContainer = null;
			if (user != null && user.Cookies != null)
			{
				cookieContainer = new CookieContainer();
				cookieContainer.Add(user.Cookies);
			}
			cookieContainer = cookieContainer ?? new CookieContainer();
			if (handler == null)
			{
				handler = GetHttpHandler(cookieContainer, webproxy);
			}
			var client = new HttpClient(handler, this.CustomHandler == null);
			try
			{
				// If we are using cached cookies, we don't have to call OTP to setup session
				if (cookieContainer.Count == 0)
				{
					using (var otpResponseMessage =
						client.GetAsync($"https://{Tenant}/security/sso?OneTimePass={otp}").GetAwaiter().GetResult())
					{
						otpResponseMessage.EnsureSuccessStatusCode();
						var otpResponse = otpResponseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();
						Log.Verbose("OTP reply: {0}", JsonConvert.DeserializeObject<OtpResponse>(otpResponse));
					}

					client.DefaultRequestHeaders.Add("X-ZALMEVIK-NATIVE-CLIENT", "1");
					client.DefaultRequestHeaders.Add("X-CFY-SRC", "CSS");

					// StartImpersonate returns true at once for a null user, so the session
					// continues as the signed-in identity.
					var success = StartImpersonate(client, user);

					// Disposing the client also disposes its handler unless it is the custom one, but
					// cookieContainer is a separate object and keeps the cookies the tenant set.
					client.Dispose();
					client = null;

					if (success)
					{
						// Only cookies that apply to the startimpersonate URL are copied, so the
						// rebuilt client carries just the impersonated session.
						var cookies = cookieContainer.GetCookies(new Uri($"https://{Tenant}/security/startimpersonate"));
						cookieContainer = new CookieContainer();
						cookieContainer.Add(cookies);
						handler = GetHttpHandler(cookieContainer, webproxy);
						// A handler is always built here, even when a custom one was supplied, so
						// this client owns and disposes it.
						client = new HttpClient(handler, true);
						client.DefaultRequestHeaders.Add("X-ZALMEVIK-NATIVE-CLIENT", "1");
						client.DefaultRequestHeaders.Add("X-CFY-SRC", "CSS");
					}
					else
					{
						// The client stays null and is returned. ConnectTenant still reports true,
						// so StartChallenge then throws "Client has not been initialized".
						Log.Error("Failed get the impersonate cookies");
					}
				}
				else
				{
					client.DefaultRequestHeaders.Add("X-ZALMEVIK-NATIVE-CLIENT", "1");
					client.DefaultRequestHeaders.Add("X-CFY-SRC", "CSS");
				}
			}
			catch
			{
				if (client != null)
				{
					client.Dispose();
					client = null;
				}
				throw;
			}
			return client;
		}

		/// <summary>
		/// Runs only when CloudConfig reports a join is needed for Tenant. It signs in with a
		/// connector's one-time pass, requests a user certificate, and saves it under Tenant for
		/// GetCloudClient to load.
		/// </summary>
		private void TrySilentCloudJoin(ICisUser user = null)
		{
			if (!CloudConfig.CloudJoinNeeded(this.Tenant))
				return;

			Log.Verbose("Try silent cloud join to '{0}'...", Tenant);

			Connector connector;
			var result = GetOtp(out connector);
			if (result == null)
				return;

			var otp = result.Otp;

			var webproxyOverride = Settings.WebProxyOverride;
			var webproxy = !string.IsNullOrEmpty(webproxyOverride)
				? new Uri(webproxyOverride)
				: connector.IsProxyEnable ? new Uri($"http://{connector.WebProxy}") : null;

			// If we are silent cloud joined on a system joined to AD and able to talk to cloud directly by NegotiateCert, the Tenant
			// URL we got from registry is a DNS alias name of the standard Tenant URL and cannot be authenticated by the root cert.
			// Here take the tenant name from the Connector object which is returned from the cloud.
			Tenant = connector.Tenant.DnsSafeHost;

			var handler = this.CustomHandler;
			CookieContainer cookieContainer = null;
			if (user != null && user.Cookies != null)
			{
				cookieContainer = new CookieContainer();
				cookieContainer.Add(user.Cookies);
			}
			// The cookie container is attached only to a handler built here; a supplied custom
			// handler keeps its own cookie handling.
			if (handler == null)
			{
				cookieContainer = cookieContainer ?? new CookieContainer();
				handler = GetHttpHandler(cookieContainer, webproxy);
			}
			using (var client = new HttpClient(handler, this.CustomHandler == null))
			{
				using (var otpResponseMessage =
						client.GetAsync($"https://{Tenant}/security/sso?OneTimePass={otp}").GetAwaiter().GetResult())
				{
					otpResponseMessage.EnsureSuccessStatusCode();
					var otpResponse = otpResponseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();
					Log.Verbose("OTP reply: {0}", JsonConvert.DeserializeObject<OtpResponse>(otpResponse));
				}

				client.DefaultRequestHeaders.Add("X-ZALMEVIK-NATIVE-CLIENT", "1");
				client.DefaultRequestHeaders.Add("X-CFY-SRC", "CSS");

				using (var issueCertResponseMessage = client.GetAsync($"https://{Tenant}/core/issueusercert").Result)
				{
					var issueCertResponse = issueCertResponseMessage.Content.ReadAsStringAsync().Result;
					var issueCertReply = JsonConvert.DeserializeObject<IssueCertResponse>(issueCertResponse);
					var cert = issueCertReply.Result;
					CloudConfig.SaveCert(Tenant, cert);
					Log.Verbose("Silent cloud join done.");
				}

			}
		}

		/// <summary>
		/// Returns null when no certificate is saved for Tenant. Otherwise it presents the base64
		/// certificate as a client certificate, signs in through negotiatecertsecurity, and
		/// impersonates the user; it returns null if impersonation fails. Other errors dispose the
		/// client and propagate to ConnectTenant.
		/// </summary>
		private HttpClient GetCloudClient(Uri httpsProxy, ICisUser user)
		{
			var cert = CloudConfig.LoadCert(Tenant);
			if (string.IsNullOrEmpty(cert))
				return null;

			var cookieContainer = new CookieContainer();

			var handler = new WebRequestHandler { CookieContainer = cookieContainer };
			var clientCert = new X509Certificate2(Convert.FromBase64String(cert));
			handler.ClientCertificates.Add(clientCert);

			// The proxy comes from CloudConfig and still obeys DisableCloudProxy below.
			handler.Proxy = httpsProxy != null ? new WebProxy(httpsProxy, false) : null; // for HTTP proxy
			handler.UseProxy = !Settings.DisableCloudProxy;

			var client = new HttpClient(handler, true);
			try
			{
				client.DefaultRequestHeaders.Add("X-ZALMEVIK-NATIVE-CLIENT", "1");
				client.DefaultRequestHeaders.Add("X-CFY-SRC", "CSS");
				Log.Verbose("Start NegoCert...");
				var response = client.GetAsync($"https://{Tenant}/negotiatecertsecurity/sso").GetAwaiter().GetResult();
				using (response)
				{
					response.EnsureSuccessStatusCode();
					var responseString = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
					Log.Verbose("NegoCert reply: {0}", JsonConvert.DeserializeObject<OtpResponse>(responseString));
					var success = StartImpersonate(client, user);
					if (!success)
					{
						client.Dispose();
						client = null;
					}
					Log.Verbose("Connected to cloud directly '{0}'", Tenant);
					return client;
				}
			}
			catch
			{
				if (client != null)
				{
					client.Dispose();
					client = null;
				}
				throw;
			}
		}

		/// <summary>
		/// Posts the challenge state id with version 1.0 and returns the mechanisms the tenant
		/// offers for that challenge.
		/// </summary>
		private ChallengeResponse StartChallenge(string challengeId)
		{
			var startChallengePost = new StartChallenge {ChallengeStateId = challengeId, Version = "1.0"};
			Log.Verbose("startchallenge post: {0}", startChallengePost);
			using (
				var challengeResponseMessage =
					Client.PostAsync($"https://{Tenant}/security/startchallenge",
						new StringContent(JsonConvert.SerializeObject(startChallengePost), Encoding.UTF8,
							"application/json")).GetAwaiter().GetResult())
			{
				challengeResponseMessage.EnsureSuccessStatusCode();
				var challengeResponse = challengeResponseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();
				return JsonConvert.DeserializeObject<ChallengeResponse>(challengeResponse);
			}
		}

		/// <summary>
		/// HTTP failures throw to the caller, while a body that cannot be parsed counts as a failed
		/// impersonation and returns false.
		/// </summary>
		private bool StartImpersonate(HttpClient client, ICisUser user)
		{
			// No user (StartChallenge's default) leaves no one to impersonate: the session goes on
			// as the identity that signed it in.
			if (user == null)
				return true;

			StartImpersonate startImpersonatePost = new StartImpersonate
			{
				UserName = user.Upn
			};
			Log.Verbose("startImpersonate post: {0}", startImpersonatePost);

			using (var startImpersonateResponseMessage =
				   client.PostAsync($"https://{Tenant}/security/startimpersonate",
					   new StringContent(JsonConvert.SerializeObject(startImpersonatePost), Encoding.UTF8,
						   "application/json")).GetAwaiter().GetResult())
			{
				startImpersonateResponseMessage.EnsureSuccessStatusCode();
				var json = startImpersonateResponseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();
				try
				{
					var startImpersonateResponse = JsonConvert.DeserializeObject<AuthenticationResponse>(json);
					Log.Verbose("StartImpersonate reply: {0}", startImpersonateResponse);
					// This flag decides whether GetSessionClient keeps the impersonation cookies
					// and whether GetCloudClient keeps its client.
					return startImpersonateResponse.Success;
				}
				catch
				{
					return false;
				}
			}
		}
		#endregion

		#region ICisService Members

		/// <summary>
		/// The caller's post is changed in place to carry the stored session and tenant ids.
		/// NewPackage, StartNextChallenge and OobPending mean more steps remain, so that reply goes
		/// back unchanged. Any other successful summary means the challenge is complete, so the
		/// request is authorized again with ChallengeId and that result is returned. A failed reply
		/// is returned as-is.
		/// </summary>
		public Response AdvanceAuthentication(string mechanismName, AdvanceAuthentication post,
			CancellationTokenSource source = null)
		{
			post.TenantId = Post.TenantId;
			post.SessionId = Post.SessionId;
			var authenticateResponse = AdvanceAuthentication(post);
			Log.Verbose("advanceauthentication reply: {0}", authenticateResponse);

			// if success is false or we have more mechanisms to go, stall
			// -- DA client will know what it needs to do when it sees result (send request to proceed to next)
			// -- DA client requests challenge reply to continues (after it is done with current step proceed to next)

			if (authenticateResponse.Success && authenticateResponse.Result.Summary != "NewPackage" &&
			    authenticateResponse.Result.Summary != "StartNextChallenge" &&
			    authenticateResponse.Result.Summary != "OobPending")
			{
				var callResponse = Authenticate(ChallengeId);
				Log.Verbose("{0} reply: {1}", ServiceType, callResponse);
				return callResponse;
			}
			return authenticateResponse;
		}

		#endregion

		#region REST

		/// <summary>
		/// Sends one answer for the current mechanism; a non-success status throws.
		/// </summary>
		private AuthenticationResponse AdvanceAuthentication(AdvanceAuthentication post)
		{
			Log.Verbose("advanceauthentication post: {0}", post);
			using (
				var authenticateResponseMessage =
					Client.PostAsync($"https://{Tenant}/security/advanceauthentication",
						new StringContent(JsonConvert.SerializeObject(post), Encoding.UTF8, "application/json"))
						.GetAwaiter()
						.GetResult())
			{
				authenticateResponseMessage.EnsureSuccessStatusCode();
				var authenticateResponse = authenticateResponseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();
				return JsonConvert.DeserializeObject<AuthenticationResponse>(authenticateResponse);
			}
		}

		/// <summary>
		/// The first authorization call carries no challenge id; an ErrorId of ChallengeRequired
		/// makes StartChallenge begin a challenge.
		/// </summary>
		private CallResponse Authenticate()
		{
			using (var callResponseMessage = Client.GetAsync($"https://{Tenant}/cssintegration/{ServiceType}").GetAwaiter().GetResult())
			{
				callResponseMessage.EnsureSuccessStatusCode();
				var callResponse = callResponseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();
				return JsonConvert.DeserializeObject<CallResponse>(callResponse);
			}
		}

		/// <summary>
		/// The repeat call passes the completed challenge's id in the query string so the tenant
		/// can accept it.
		/// </summary>
		private CallResponse Authenticate(string challengeId)
		{
			using (
				var callResponseMessage =
					Client.GetAsync($"https://{Tenant}/cssintegration/{ServiceType}?challengeId={challengeId}")
						.GetAwaiter()
						.GetResult())
			{
				callResponseMessage.EnsureSuccessStatusCode();
				var callResponse = callResponseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();
				return JsonConvert.DeserializeObject<CallResponse>(callResponse);
			}
		}

		#endregion

		/// <summary>
		/// Disposes m_client directly rather than through Client, before its lock is disposed. Any
		/// property used after this throws ObjectDisposedException from its lock.
		/// </summary>
		public void Dispose()
		{
			m_postLock?.Dispose();
			m_challengeIdLock?.Dispose();
			m_tenantLock?.Dispose();
			m_client?.Dispose();
			m_clientLock?.Dispose();
		}
	}
}
