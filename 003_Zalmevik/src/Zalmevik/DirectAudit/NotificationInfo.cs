/*
 * Finds the directory service connection point (SCP) that describes an agent installation and
 * reads its popup notification settings from it. The static LoadNotificationInfo picks the
 * installation from a Group Policy GUID, then from a GUID in the agent settings, then from an
 * installation id in the agent settings, and builds an instance through the matching constructor.
 * Both constructors search an Active Directory forest and pass the found object to the private
 * DirectoryObject loader. That loader decodes the serviceBindingInformation values into name/value
 * pairs and copies the popup entries into m_popupInfo. Any exception during selection or lookup
 * makes the static loader return null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.Cfw.DirectoryServices.ActiveDirectory;
using Zalmevik.Cfw.Vegas.Common;
using Zalmevik.DirectAudit.Common.Logic;
using attenum = Zalmevik.Cfw.DirectoryServices.AttributeType;

namespace Zalmevik.DirectAudit
{
    /// <summary>
    /// Instances are filled in only by their constructors, and GetNotificationPopup hands out the
    /// same PopupInfo object on every call.
    /// </summary>
    public class NotificationInfo
    {
        /// <summary>
        /// The id-based search matches only SCPs whose Keywords hold both this version value and
        /// the pair "InstallationId:&lt;id&gt;".
        /// </summary>
        const string VEGAS_INSTALLATION_VERSION = "Version:Zalmevik.Vegas.Installation.1";
        const string INSTALLATION_ID_KEYWORD = "InstallationId";
        const string INSTALLATION_NAME_KEYWORD = "InstallationName";


        //
        // This is the externally callable function that is used to load the NotificationInfo
        // object. It handles various exceptions that could be thrown and either logs an error
        // or uses defaults.
        //
        public static NotificationInfo LoadNotificationInfo()
        {
            try
            {
                Log.Verbose("getting InstallationInfo ");

                // There are three ways the agent can determine the installation to use.
                //   GP -- indicates to use a particular guid
                //   The agent settings -- indicate a particular guid
                //   The agent settings -- indicate an installation id
                // They are analyzed in that order.
                AdGuid installationGuid = null;
				// Any exception while reading the policy or building the AdGuid is only logged, so
				// the lookup still falls back to the agent settings.
				try
				{
					List<GroupPolicy.PolicyObject> pols = GroupPolicy.GetMachineGPOList(GPExtension.REGISTRY_GP_EXTENSION);
					PolicyList policies = new PolicyList(pols, RegistrySchema.Common.COMMON_KEY);
					string basePath = policies.GetString(RegistrySchema.Common.INSTALLATION_GUID, null);
					Log.Verbose("Group Policy indicates the InstallationGuid is: {0}", basePath ?? "not set");
					if (!string.IsNullOrEmpty(basePath))
					{
						installationGuid = new AdGuid(basePath);
					}
				}
				catch (Exception e)
				{
					Log.Verbose("Unable to read group policy: {0}", e.Message);
				}

				if (installationGuid == null)
                {
                    installationGuid = AgentSettings.InstallationGuid;
                }

                // The id path runs only when neither source gave a GUID. If a GUID is configured
                // but its SCP is missing, the method logs a warning and returns null without
                // trying the id.
                if (installationGuid != null)
                {
                    Log.Verbose("The agent has been configured with GP to use the Installation with Guid {0}", installationGuid);
                    try
                    {
                        // Only NotFoundException is handled here. The GUID constructor throws a
                        // plain Exception when it finds zero or several matches, so that case
                        // reaches the outer catch and also yields null.
                        return new NotificationInfo(installationGuid);
                    }
                    catch (NotFoundException)
                    {
                        string message = SafeFormat.Format("Unable to find an installation with Guid {0}", installationGuid);
                        Log.Warning("{0}", message);
                    }
                }
                else
                {
                    // Check the Registry for an installation id
                    Log.Verbose("No installation guid has been configured with GP.");

                    Guid installationId = AgentSettings.InstallationId;
                    // An empty Guid counts as not configured and leads to the verbose message in
                    // the final else branch.
                    string installationIdString = installationId == Guid.Empty ? null : installationId.ToString();
                    if (installationIdString != null)
                    {
                        Log.Verbose("The Agent has been locally configured to use the installation with id {0}", installationIdString);
                        try
                        {
                            // This constructor passes an empty domain name, which the loader turns
                            // into null before it creates the forest.
                            return new NotificationInfo(installationIdString);
                        }
                        catch (NotFoundException)
                        {
                            string message = SafeFormat.Format("Unable to find an installation with id {0}", installationIdString);
                            Log.Warning("{0}", message);
                        }
                    }
                    else
                    {
                        Log.Verbose("{0}", "The Agent has not been configured with an installation");
                    }
                }
                return null;
            }
            catch (Exception error)
            {
                // Other constructor failures end here, such as a PopupEnabled value that cannot be
                // converted. The caller gets null either way.
                Log.Verbose("Unable to determine Agent configuration: {0}", error);
                string message = SafeFormat.Format("Unable to update the agent configuration at this time -- will try again later.");
                Log.Verbose("{0}  Detailed error: {1}", message, error);
                return null;
            }
        }

        // Installation settings
        private PopupInfo m_popupInfo = new PopupInfo();

        // The various keywords are listed here
        public static readonly string POPUPENABLED_KEYWORD = "PopupEnabled";
        public static readonly string POPUPIMAGE_KEYWORD = "PopupImage";
        public static readonly string POPUPIMAGEFILENAME_KEYWORD = "PopupImageFile";
        public static readonly string POPUPMESSAGEFILENAME_KEYWORD = "PopupMessageFile";
        public static readonly string POPUPMESSAGE_KEYWORD = "PopupMessage";

        public NotificationInfo(AdGuid adGuid)
        {
            // The forest and the result collection are both disposed before the constructor
            // returns, so the popup values are copied out inside these using blocks.
            using (ADForest forest = ADForest.CreateInstance(adGuid.DomainName))
            {
                forest.Connect();

                // objectGUID is stored in binary form, so the filter compares it with the Guid's
                // byte array.
                SearchFilter filter = SearchFilter.EqualityMatch(attenum.ObjectGuid, adGuid.Guid.ToByteArray());

                using (IDirectoryObjectCollection dirObjectCollection = DirectoryServiceHelper.Find(forest,
                            filter,
                            new AttributeType[] {
                                    attenum.Keywords, // 'Keywords' stores the CrammedAttributes
                                    attenum.ServiceBindingInformation,
                                    attenum.DistinguishedName
                                }))
                {
                    if (dirObjectCollection == null || dirObjectCollection.Count == 0)
                    {
                        throw new Exception("Unable to find the Installation SCP with Guid " + adGuid.Guid);
                    }
                    // The GUID must identify exactly one SCP. Both the zero-match case and the
                    // duplicate case throw.
                    if (dirObjectCollection.Count > 1)
                    {
                        throw new Exception("Multiple Installation SCP's found with same Guid " + adGuid.Guid);
                    }
                    DirectoryObject installation = dirObjectCollection.GetOne();
                    LoadNotificationInfo(installation);
                }
            }
        }

        public NotificationInfo(string installationId) : this(installationId, "")
        {
            // Empty
        }

        public NotificationInfo(string installationId, string domainName)
        {
            LoadNotificationInfo(installationId, domainName);
        }

        private void LoadNotificationInfo(string installationId, string domainName)
        {
            SearchFilter filter;
            // The one-argument constructor always passes an empty string and so always takes this
            // branch. A null domain also appears as "<any>" in the not-found message.
            if (string.IsNullOrEmpty(domainName))
            {
                domainName = null;
            }

            using (ADForest forest = ADForest.CreateInstance(domainName))
            {
                forest.Connect();

                // If there is no domain name then search all domains
                filter = SearchFilter.And(SearchFilter.EqualityMatch(attenum.Keywords, VEGAS_INSTALLATION_VERSION), 
                                          SearchFilter.EqualityMatch(attenum.Keywords, $"{INSTALLATION_ID_KEYWORD}:{installationId}"));

                using (IDirectoryObjectCollection collection = DirectoryServiceHelper.Find(forest,
                            filter,
                            new AttributeType[] {
                                    attenum.Keywords,
                                    attenum.ServiceBindingInformation
                                }))
                {
                    if (collection == null || collection.Count == 0)
                    {
                        // This is the exception that the static loader catches, logging a warning
                        // instead of handling it as a general failure.
                        throw new NotFoundException(string.Format("Installation with id '{0}' could not be found in domain {1}", installationId, string.IsNullOrEmpty(domainName) ? "<any>" : domainName));
                    }
                    // When several SCPs share the id, each one is traced but only the object
                    // GetOne returns is loaded. The GUID constructor rejects duplicates instead.
                    foreach (DirectoryObject dirObject in collection)
                    {
                        Log.Trace("Found installation SCP {0}", dirObject.DN);
                    }
                    LoadNotificationInfo(collection.GetOne());
                }
            }
        }

        private void LoadNotificationInfo(DirectoryObject installation)
        {
            //
            // First load the urls
            //
            List<string> urls = new System.Collections.Generic.List<string>((string[])installation.Properties[attenum.ServiceBindingInformation]);

            // The settings are decoded from serviceBindingInformation only, even though the
            // searches also request Keywords.
            IEnumerable<CrammedAttribute> attributes = CrammedAttribute.DecodeAttributes(urls);

            string enabled = GetUrlValue(attributes, POPUPENABLED_KEYWORD);
            // A missing or empty entry leaves PopupEnabled at PopupInfo's default. Text other than
            // "True" or "False" (in any case) makes Convert.ToBoolean throw FormatException.
            if (!string.IsNullOrEmpty(enabled))
            {
                m_popupInfo.PopupEnabled = Convert.ToBoolean(enabled);
            }
            // These four properties are assigned even when their entry is absent, so a missing
            // entry sets the property to null.
            m_popupInfo.PopupMessage = GetUrlValue(attributes, POPUPMESSAGE_KEYWORD);
            m_popupInfo.PopupMessageFile = GetUrlValue(attributes, POPUPMESSAGEFILENAME_KEYWORD);
            m_popupInfo.PopupImage = GetUrlValue(attributes, POPUPIMAGE_KEYWORD);
            m_popupInfo.PopupImageFile = GetUrlValue(attributes, POPUPIMAGEFILENAME_KEYWORD);
        }

        /// <summary>
        /// Get the Popup info for this instance
        /// </summary>
        public PopupInfo GetNotificationPopup()
        {
            // The same instance is returned each time, so changes a caller makes to it are seen by
            // later callers.
            return m_popupInfo;
        }


        /// <summary>
        /// Get a url from the service binding info
        /// </summary>
        /// <param name="attributes">The decoded attributes</param>
        /// <param name="urlEntryName">The entry name</param>
        /// <returns>The url or null</returns>
        static string GetUrlValue(IEnumerable<CrammedAttribute> attributes, string urlEntryName)
        {
            // The attributes sequence is scanned again for each keyword and the first matching
            // name wins. For example, with two PopupMessage entries the first one is returned, and
            // with none the result is null.
            foreach (CrammedAttribute attribute in attributes)
            {
                if (attribute.Name == urlEntryName)
                {
                    return attribute.Value;
                }
            }
            return null;
        }

    }
}
