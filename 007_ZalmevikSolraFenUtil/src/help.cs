/*
 * Maps the console's screens, wizard pages, dialogs and tree nodes to topic names inside a
 * compiled HTML help file, and opens that file or the documentation folder on request. HelpPath
 * finds the help file once under the install directory from Paths.InstallPath and caches the
 * result in a static field, so later reads reuse it without looking again. Both ShowHelp overloads
 * read HelpPath and do nothing when it is null; otherwise they pass the path, and in one overload
 * a topic constant from this class, to the Windows Forms help viewer. ShowAdminGuide asks the
 * shell to open the doc folder instead, and reports a missing folder or a failed launch in a
 * message box.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace Zalmevik.SolraFen.Util
{
	/// <summary>
	/// Holds only constants and static members, and the private constructor below blocks instances,
	/// so callers write Help.X. Every topic name is a public const, so its value is copied into
	/// each calling assembly at compile time. A changed value reaches other assemblies only after
	/// they are rebuilt.
	/// </summary>
	public class Help  
	{
		/// <summary>
		/// Relative to the install directory, not the working directory: HelpPath joins it onto
		/// Paths.InstallPath. Its first segment is the same folder as DOC_PATH, so the help file
		/// sits inside the folder that ShowAdminGuide opens.
		/// </summary>
		private const string HELP_PATH = "doc\\centrifydc.chm";
        /// <summary>
        /// Folder that ShowAdminGuide opens, joined onto Paths.InstallPath in the same way as
        /// HELP_PATH.
        /// </summary>
        private const string DOC_PATH = "doc";
		/// <summary>
		/// Cache behind HelpPath, with three states: null means not looked up yet, an empty string
		/// means looked up while no install path was known, and any other value is the full file
		/// path. Access is not locked, so two threads that read HelpPath first at the same moment
		/// may both compute it.
		/// </summary>
		private static string m_helpPath;
		private const int ERROR_NO_ASSOCIATION = 1155;

		//
		// Help document reference
		//
		// defs for Master
		public const string CONNECT_FOREST = "ADM_D_Connect_to_a_different_forest.html";

        // Zone Management
        public const string ZONES = "adm_Managing_zones.html";
        /// <summary>
        /// From here on, each public string is a topic name for ShowHelp(Control, string). The
        /// value reaches the help viewer unchanged, so it must name a page the file holds, with the
        /// case and adm_ or ADM_ prefix that the page uses.
        /// </summary>
        public const string ZONES_UNDERSTAND = "Understanding_zones.html";
        public const string ZONES_CREATE = "adm_Creating_new_zones.html";

        /// <summary>
        /// The plain General page and its _SFU variant are separate topics. A caller picks one by
        /// constant; nothing in this class chooses between them.
        /// </summary>
        public const string ZONE_PROPERTY_GENERAL = "ADM_T_ZoneProperties_General.html";
        public const string ZONE_PROPERTY_GENERAL_SFU = "ADM_T_ZoneProperties_General_SFU.html";
        public const string ZONE_PROPERTY_UID = "ADM_T_ZoneProperties_UID.html";
        public const string ZONE_PROPERTY_GID = "ADM_T_ZoneProperties_GID.html";
        public const string ZONE_PROPERTY_PENDINGDATASTORAGE = "ADM_T_ZoneProperties_PendingDataStorage.html";
        public const string ZONE_PROPERTY_DEFAULTVALUE = "ADM_T_ZoneProperties_DefaultValue.html";

        // Autozone Management
        public const string AUTO_ZONE = "adm_Managing_autozone.html";

        // Computer Management
        public const string COMPUTERS = "adm_Managing_computers.html";

        // Computer Properties
        public const string COMPUTER_PROPERTY = "ADM_T_ComputerProperties_ZalmevikProfile.html";
        /// <summary>
        /// A separate page from the plain profile page just above; each constant opens only its own
        /// topic.
        /// </summary>
        public const string COMPUTER_PROPERTY_ZALMEVIKPROFILE_INFO_PUBLISHED = "ADM_T_ComputerProperties_ZalmevikProfile_Info_Published.html";
        public const string COMPUTER_PROPERTY_VARIABLES = "ADM_T_Computer_Properties_Variables_ngz.html";
        public const string COMPUTERPROPERTY_ZALMEVIKWINPROFILE = "ADM_T_ComputerProperties_ZalmevikWinProfile.html";

        // User Management
        public const string USERS = "adm_ManagingUsers.html";
        public const string USER_PROPERTY = "ADM_D_Set_Unix_User_Profile.html";

        // New User Wizard
		public const string ADM_W_Add_User_Select_ngz = "ADM_W_Add_User_Select_ngz.html";
		/// <summary>
		/// No order is enforced on these wizard pages. The order a wizard shows them in is set by
		/// its callers, not by the order of this list.
		/// </summary>
		public const string USER_ADD_TO_ZONE = "ADM_W_Add_User_Add_User_to_Zone_ngz.html";
        public const string USER_ASSGIN_ROLE = "ADM_D_Assgin_Roles_NGZ.html";   
        public const string USER_UNIX_PROFILE_SET = "ADM_D_Define_UNIX_Profile_NGZ.html";     
        public const string USER_ROLE_CONFIRM_FINISH = "ADM_N_Role_Assignment_Confirm_NGZ.html";  
        /// <summary>
        /// Unix and Windows effective-user views each have their own page, so a caller must pick
        /// the constant that fits the view it shows.
        /// </summary>
        public const string USER_SHOW_EFFECTIVE = "ADM_M_Show_Effective_Users_NGZ.html";        
        public const string USER_WIN_SHOW_EFFECTIVE = "ADM_M_Show_Effective_WinUsers.html";   

        // Group Management
        public const string GROUPS = "adm_ManagingGroups.html";
        public const string GROUP_PROPERTY = "ADM_D_Set_Unix_Group_Profile.html";

        // License Management
        public const string LICENSES = "ADM_Managing_licenses.html";
        /// <summary>
        /// Separate pages from the LICENSES overview; pointing at one of them opens that page and
        /// not the overview.
        /// </summary>
        public const string LICENSE_SUMMARY ="ADM_T_License_Summary.html";
        public const string LICENSE_UPDATE ="ADM_T_License_Update.html";

        // Analyse
        public const string ANALYSE = "adm_Analyzing_the_forest.html";

        // Creation Wizard
        public const string WIZARD_NEW_ZONE_GENERAL = "ADM_W_Create_new_zone_Name.html";
        /// <summary>
        /// Names in this wizard group are ADM_W_Create_new_zone_ followed by a step name, but the
        /// constant names do not always echo the step. TYPE maps to the _SFU page and
        /// DEFAULT_VALUE_ZONE to existing_profiles, so check the value before reusing a constant.
        /// </summary>
        public const string WIZARD_NEW_ZONE_TYPE = "ADM_W_Create_new_zone_SFU.html";
        public const string WIZARD_NEW_ZONE_COMPATIBILITY = "ADM_W_Create_new_zone_3x_compatibility.html";
        public const string WIZARD_NEW_ZONE_DEFAULT_VALUE_ZONE = "ADM_W_Create_new_zone_existing_profiles.html";
        public const string WIZARD_NEW_ZONE_UID = "ADM_W_Create_new_zone_UID.html";
        public const string WIZARD_NEW_ZONE_GID = "ADM_W_Create_new_zone_GID.html";
        public const string WIZARD_NEW_ZONE_HOME = "ADM_W_Create_new_zone_Home.html";
        public const string WIZARD_NEW_ZONE_SHELL = "ADM_W_Create_new_zone_Shell.html";
        public const string WIZARD_NEW_ZONE_PRIMARY_GROUP = "ADM_W_Create_new_zone_PrimaryGroup.html";
        public const string WIZARD_NEW_ZONE_SELECT_AD_GROUP = "ADM_W_Create_new_zone_Select_AD_Group.html";
        public const string WIZARD_NEW_ZONE_FINISH = "ADM_W_Create_new_zone_Finish.html";
        public const string WIZARD_NEW_ZONE_AGENTLESS_SUPPORT = "ADM_W_Create_new_zone_Specify_Agentless_Suport_Info.html";

        // Import Users
        public const string IMPORTS = "adm_users_importing_information.html";

        // Report Management
        public const string REPORTS = "adm_Run_reports.html";
        /// <summary>
        /// Keeps the lower-case adm_ prefix of REPORTS above; the viewer gets the value exactly as
        /// written.
        /// </summary>
        public const string REPORT_VIEWER = "adm_Report_Viewer.html";

        // find dialog
        public const string FIND_OBJECT = "ADM_D_FindObject.html";

        // Setup Wizard
        public const string WIZARD_SETUP_WELCOME = "ADM_W_Setup_Welcome.html";
        /// <summary>
        /// Setup wizard pages share the ADM_W_Setup_ prefix, and each step has its own topic even
        /// where two steps are alike, such as the zone container and change zone container pages.
        /// </summary>
        public const string WIZARD_SETUP_USER_CREDENTIALS = "ADM_W_Setup_UserCredentials.html";
        public const string WIZARD_SETUP_LICENSE_CONTAINER = "ADM_W_Setup_LicenseContainer.html";
        public const string WIZARD_SETUP_LICENSE_KEYS = "ADM_W_Setup_LicenseKeys.html";
        public const string WIZARD_SETUP_LICENSE_ACCEPT_PERMISSIONS = "ADM_W_Setup_AcceptPermissions.html";
        public const string WIZARD_SETUP_ZONE_CONTAINER = "ADM_W_Setup_ZoneContainer.html";
        public const string WIZARD_SETUP_CHANGE_ZONE_CONTAINER = "ADM_W_Setup_Change_ZoneContainer.html";
        public const string WIZARD_SETUP_ZONE_LOCATION = "ADM_W_Setup_ZoneLocation.html";
        public const string WIZARD_SETUP_DEFAULT_ZONE = "ADM_W_Setup_defaultZone.html";
        public const string WIZARD_SETUP_DEFAULT_ZONE_DEFAULT_VALUE_ZONE = "ADM_W_Setup_ExistingProfilesZone.html";
        public const string WIZARD_SETUP_DEFAULT_LOCATION = "ADM_W_Setup_defaultLocation.html";
        public const string WIZARD_SETUP_CONVERT_ZONES = "ADM_W_Setup_Convert_Zones.html";
        public const string WIZARD_SETUP_SELECT_ZONES_TO_CONVERT = "ADM_W_Setup_Select_Zones_to_Convert.html";
        public const string WIZARD_SETUP_PRIVATE_CONTAINER = "ADM_W_Setup_PrivateContainer.html";
        public const string WIZARD_SETUP_PRIVATE_LOCATION = "ADM_W_Setup_PrivateLocation.html";
        /// <summary>
        /// The identifier and the page name here use different wording. The viewer receives only
        /// the page name in the string.
        /// </summary>
        public const string WIZARD_SETUP_ZALMEVIK_PROFILE = "ADM_W_Setup_NotificationHandler.html";
        public const string WIZARD_SETUP_DELEGATION_PERMISSION = "ADM_W_Setup_Delegate_Permission.html"; 
        public const string WIZARD_SETUP_SUMMARY = "ADM_W_Setup_Summary.html";
        // Delegation Wizard
        public const string WIZARD_DELEGATE_ZONE_CONTROL_WELCOME = "ADM_W_Delegate_Zone_Control_Welcome.html";
        /// <summary>
        /// Delegation pages follow a Welcome, Users, Tasks, Finish naming set under one prefix.
        /// </summary>
        public const string WIZARD_DELEGATE_ZONE_CONTROL_USERS = "ADM_W_Delegate_Zone_Control_Users.html";
        public const string WIZARD_DELEGATE_ZONE_CONTROL_TASKS = "ADM_W_Delegate_Zone_Control_Tasks.html";
        public const string WIZARD_DELEGATE_ZONE_CONTROL_FINISH = "ADM_W_Delegate_Zone_Control_Finish.html";

        // Import Wizard
        public const string WIZARD_IMPORT_UNIX_SOURCE = "ADM_W_Import_Unix_Source.html";
        /// <summary>
        /// General import wizard pages. The NIS ones below form their own set, with separate map
        /// source, file definition and finish pages.
        /// </summary>
        public const string WIZARD_IMPORT_COMPUTERS = "ADM_W_Import_Computers.html";
        public const string WIZARD_IMPORT_OBJECTS = "ADM_W_Import_Objects.html";
        public const string WIZARD_IMPORT_FINISH = "ADM_W_Import_Finish.html";
        public const string WIZARD_IMPORT_DESTINATION = "ADM_W_Import_Destination.html";
        public const string WIZARD_IMPORT_NIS_MAP_SOURCE = "ADM_W_Import_NIS_Map_Source.html";
        public const string WIZARD_IMPORT_NIS_FILE_DEFINITION = "ADM_W_Import_NIS_File_Definition.html";
        public const string WIZARD_IMPORT_NIS_FINISH = "ADM_W_Import_NIS_Finish.html";
		/// <summary>
		/// A dialog page (ADM_D_) listed with the import wizard names; it is still a topic of its
		/// own.
		/// </summary>
		public const string ADD_NIS_MAP = "ADM_D_Add_NIS_map.html";

		// NIS Extension
		public const string ADM_M_NIS_EXTENSION = "ADM_M_NIS_Extensions_Help.html";
		
		// NIS Map/Entry dialogs
		public const string ADM_D_NIS_NEW_AUTOMASTER = "ADM_D_NIS_New_AutoMaster.html";
		/// <summary>
		/// Each map kind named in this New_ run also has a MapEntry_ page below, for example Host
		/// with ADM_D_NIS_MAPENTRY_HOST. The MapEntry run adds an Options page that has no New_
		/// counterpart.
		/// </summary>
		public const string ADM_D_NIS_NEW_AUTOMOUNT = "ADM_D_NIS_New_AutoMount.html";
		public const string ADM_D_NIS_NEW_GENERIC = "ADM_D_NIS_New_Generic.html";
		public const string ADM_D_NIS_NEW_ALIAS = "ADM_D_NIS_New_Alias.html";
		public const string ADM_D_NIS_NEW_AUTHATTR = "ADM_D_NIS_New_AuthAttr.html";
		public const string ADM_D_NIS_NEW_AUUSER = "ADM_D_NIS_New_AuUser.html";
		public const string ADM_D_NIS_NEW_BOOTPARAMS = "ADM_D_NIS_New_Bootparams.html";
		public const string ADM_D_NIS_NEW_ETHER = "ADM_D_NIS_New_Ether.html";
		public const string ADM_D_NIS_NEW_EXECATTR = "ADM_D_NIS_New_ExecAttr.html";
		public const string ADM_D_NIS_NEW_HOST = "ADM_D_NIS_New_Host.html";
		public const string ADM_D_NIS_NEW_NETMASK = "ADM_D_NIS_New_Netmask.html";
		public const string ADM_D_NIS_NEW_NETWORK = "ADM_D_NIS_New_Network.html";
		public const string ADM_D_NIS_NEW_PRINTER = "ADM_D_NIS_New_Printer.html";
		public const string ADM_D_NIS_NEW_PROFATTR = "ADM_D_NIS_New_ProfAttr.html";
		public const string ADM_D_NIS_NEW_PROJECT = "ADM_D_NIS_New_Project.html";
		public const string ADM_D_NIS_NEW_PROTOCOL = "ADM_D_NIS_New_Protocol.html";
		public const string ADM_D_NIS_NEW_RPC = "ADM_D_NIS_New_Rpc.html";
		public const string ADM_D_NIS_NEW_SERVICE = "ADM_D_NIS_New_Service.html";
		public const string ADM_D_NIS_NEW_USERATTR = "ADM_D_NIS_New_UserAttr.html";
		public const string ADM_D_NIS_MAPENTRY_AUTOMASTER = "ADM_D_NIS_MapEntry_AutoMaster.html";
		public const string ADM_D_NIS_MAPENTRY_AUTOMOUNT = "ADM_D_NIS_MapEntry_AutoMount.html";
		public const string ADM_D_NIS_MAPENTRY_OPTIONS = "ADM_D_NIS_MapEntry_Options.html";
		public const string ADM_D_NIS_MAPENTRY_GENERIC = "ADM_D_NIS_MapEntry_Generic.html";
		/// <summary>
		/// Three netgroup pages: one for a new entry, and two for adding a netgroup or an entry.
		/// Each is a separate topic.
		/// </summary>
		public const string ADM_D_NEW_NETGROUP_ENTRY = "ADM_D_New_Netgroup_Entry.html";
		public const string ADM_D_NIS_NETGROUP_ADDNETGROUP = "ADM_D_NIS_Netgroup_AddNetgroup.html";
		public const string ADM_D_NIS_NETGROUP_ADDENTRY = "ADM_D_NIS_Netgroup_AddEntry.html";
		public const string ADM_D_NIS_MAPENTRY_ALIAS = "ADM_D_NIS_MapEntry_Alias.html";
		public const string ADM_D_NIS_MAPENTRY_AUTHATTR = "ADM_D_NIS_MapEntry_AuthAttr.html";
		public const string ADM_D_NIS_MAPENTRY_AUUSER = "ADM_D_NIS_MapEntry_AuUser.html";
		public const string ADM_D_NIS_MAPENTRY_BOOTPARAMS = "ADM_D_NIS_MapEntry_Bootparams.html";
		public const string ADM_D_NIS_MAPENTRY_ETHER = "ADM_D_NIS_MapEntry_Ether.html";
		public const string ADM_D_NIS_MAPENTRY_EXECATTR = "ADM_D_NIS_MapEntry_ExecAttr.html";
		public const string ADM_D_NIS_MAPENTRY_HOST = "ADM_D_NIS_MapEntry_Host.html";
		public const string ADM_D_NIS_MAPENTRY_NETMASK = "ADM_D_NIS_MapEntry_Netmask.html";
		public const string ADM_D_NIS_MAPENTRY_NETWORK = "ADM_D_NIS_MapEntry_Network.html";
		public const string ADM_D_NIS_MAPENTRY_PRINTER = "ADM_D_NIS_MapEntry_Printer.html";
		public const string ADM_D_NIS_MAPENTRY_PROFATTR = "ADM_D_NIS_MapEntry_ProfAttr.html";
		public const string ADM_D_NIS_MAPENTRY_PROJECT = "ADM_D_NIS_MapEntry_Project.html";
		public const string ADM_D_NIS_MAPENTRY_PROTOCOL = "ADM_D_NIS_MapEntry_Protocol.html";
		public const string ADM_D_NIS_MAPENTRY_RPC = "ADM_D_NIS_MapEntry_Rpc.html";
		public const string ADM_D_NIS_MAPENTRY_SERVICE = "ADM_D_NIS_MapEntry_Service.html";
		public const string ADM_D_NIS_MAPENTRY_USERATTR = "ADM_D_NIS_MapEntry_UserAttr.html";
		// Analyze Wizard
        public const string WIZARD_ANALYZE_AD_WELCOME = "ADM_W_Analyze_Welcome.html";
        /// <summary>
        /// The welcome page name lacks the AD that the other three carry (ADM_W_Analyze_Welcome
        /// against ADM_W_AnalyzeAD_), so a name guessed from the pattern would miss it.
        /// </summary>
        public const string WIZARD_ANALYZE_AD_SELECT = "ADM_W_AnalyzeAD_Select.html";
        public const string WIZARD_ANALYZE_AD_FINISH = "ADM_W_AnalyzeAD_Finish.html";
        public const string WIZARD_ANALYZE_AD_SUMMARY = "ADM_W_AnalyzeAD_Summary.html";
        // Pending Import Wizard
        public const string WIZARD_PENDING_SELECT_EXISTING_GROUP = "ADM_W_Pending_Select_Existing_Group.html";
        /// <summary>
        /// Group and user pending-import pages form two parallel runs, each with select-existing,
        /// enable-finish, create-new and finish pages. Only the user run has a review page.
        /// </summary>
        public const string WIZARD_PENDING_ENABLE_GROUP_FINISH = "ADM_W_Pending_Enable_Group_Finish.html";
        public const string WIZARD_PENDING_CREATE_NEW_GROUP = "ADM_W_Pending_Create_New_Group.html";
        public const string WIZARD_PENDING_CREATE_NEW_GROUP_FINISH = "ADM_W_Pending_Create_New_Group_Finish.html";

        public const string WIZARD_PENDING_SELECT_EXISTING_USER = "ADM_W_Pending_Select_Existing_User.html";
        public const string WIZARD_PENDING_ENABLE_USER_FINISH = "ADM_W_Pending_Enable_User_Finish.html";
        public const string WIZARD_PENDING_CREATE_NEW_USER = "ADM_W_Pending_Create_New_User.html";
        public const string WIZARD_PENDING_NEW_USER_REVIEW = "ADM_W_Pending_New_User_Review.html";
        public const string WIZARD_PENDING_NEW_USER_FINISH = "ADM_W_Pending_New_User_Finish.html";
        // Options Dialog
        public const string SMTP_OPTIONS = "ADM_D_Options_SMTP_Configuration.html";
        /// <summary>
        /// Option dialog pages share ADM_D_Options_; OPTION_PENDING_DATA_STORAGE further down uses
        /// the same prefix.
        /// </summary>
        public const string LOGGING_OPTIONS = "ADM_D_Options_Logging.html";
        public const string FILTER_OPTIONS = "ADM_D_Options_Filter.html";

        // Licenses
        public const string LICENSE_ADD_KEY ="ADM_D_Add_License_Key.html";

        // Edit zone information dialog
        public const string ZONE_EDIT_INFORMATION = "ADM_D_Edit_Zone_Information.html";

        // open zone dialog
        public const string OPEN_ZONE = "ADM_D_OpenZone.html";

        // enter available shell
        public const string ENTER_AVAILABLE_SHELL = "ADM_D_Enter_Available_Shell.html";

        // select a group dialog
        public const string SELECT_A_GROUP = "ADM_D_Select_a_Group.html";

        // find groups dialog
        public const string FIND_GROUPS = "ADM_D_FindGroups.html";
        /// <summary>
        /// Browse-container and new-container pages sit under the find-groups heading but are
        /// topics of their own.
        /// </summary>
        public const string BROWSE_CONTAINER = "ADM_D_BrowseContainer.html";
        public const string NEW_CONTAINER_OBJECT = "ADM_D_NewContainerObject.html";

        // select UID dialog
        public const string RESERVED_UID = "ADM_D_Reserved_UID.html";
        /// <summary>
        /// The reserved GID page sits beside the reserved UID page under one heading; each opens
        /// its own topic.
        /// </summary>
        public const string RESERVED_GID = "ADM_D_Reserved_GID.html";

        // add group to zone dialog
        public const string ADD_GROUPS_TO_ZONE = "ADM_D_Add_Groups_to_Zone.html";

        // add users to zone dialog
        public const string ADD_USERS_TO_ZONE = "ADM_D_Add_Users_to_Zone.html";
		/// <summary>
		/// Sits beside ADD_USERS_TO_ZONE but names a different page.
		/// </summary>
		public const string ADD_ZAG_TO_ZONE = "ADM_D_Add_Zags_to_Zone.html";
		
		//Add Users to group dialog
		public const string ADD_USERS_TO_GROUP ="ADM_D_Add_User_to_Group.html";

        // Group Property
        public const string GROUP_PROPERTIES_ZALMEVIK_PROFILE = "ADM_T_GroupProperties_ZalmevikProfile.html";

        // FindZone
        public const string FIND_ZONES = "ADM_D_Find%20Zones.html";

        // User Properties
        public const string USER_PROPERTIES_ZALMEVIK_PROFILE = "ADM_T_UserProperties_ZalmevikProfile.html";   

        // Pending Data Storage
        public const string OPTION_PENDING_DATA_STORAGE = "ADM_D_Options_Pending_Data_Storage.html";
        /// <summary>
        /// Three separate topics touch pending data storage: the Options page above, this
        /// zone-level page, and ZONE_PROPERTY_PENDINGDATASTORAGE in the zone property group.
        /// Callers must pick the one that matches their screen.
        /// </summary>
        public const string OPTION_PENDING_DATA_STORAGE_ZONE = "ADM_D_Pending_Data_Storage_Zone.html";

        // Group Policy
        public const string GROUP_POLICY = "adm_computers_customizing_authentication.html";
        /// <summary>
        /// Listed under the group policy heading, but it names its own dialog page.
        /// </summary>
        public const string MASTER_DOMAIN_CONTROLLER ="ADM_D_Master_Domain_Controller.html";

        // Pre-create Computer Object
        public const string PRECREATE_COMPTER_WELCOME = "ADM_W_Precreate_Computer_Object_Welcome.html";
        /// <summary>
        /// Constant and page names part ways at the end of these groups.
        /// PRECREATE_COMPUTER_COMPLETE maps to a _Summary page, while the NGZ group's
        /// PRECREATE_COMPUTER_CONFIRM maps to _Complete, so match by value and not by constant
        /// name.
        /// </summary>
        public const string PRECREATE_COMPUTER_SPECIFY_COMPUTER = "ADM_W_Precreate_Computer_Object_Specify_Computer.html";
        public const string PRECREATE_COMPUTER_COMPUTER_INFO = "ADM_W_Precreate_Computer_Object_Specify_Computer_Info.html";
        public const string PRECREATE_COMPUTER_OBJECT_SPN_CONFIGURATION = "ADM_W_Precreate_Computer_Object_SPN_Configuration.html";
        public const string PRECREATE_COMPUTER_DELEGATED_USER = "ADM_W_Precreate_Computer_Object_Specify_Delegated_User.html";
        public const string PRECREATE_COMPUTER_COMPLETE = "ADM_W_Precreate_Computer_Object_Summary.html";

        // Pre-create Computer Object NGZ
        public const string PRECREATE_COMPTER_WELCOME_NGZ = "ADM_W_Precreate_Computer_Object_Welcome_ngz.html";
        /// <summary>
        /// The NGZ group has its own welcome, delegate-machine and complete pages; all other steps
        /// have no _ngz page here.
        /// </summary>
        public const string PRECREATE_COMPUTER_DELEGATED_MACHINE = "ADM_W_Precreate_Computer_Object_Delegate_Machine_Overrides_NGZ.html";
        public const string PRECREATE_COMPUTER_CONFIRM = "ADM_W_Precreate_Computer_Object_Complete.html";

        // New Report Wizard
        public const string NEW_REPORT_WELCOME = "ADM_W_New_Report_Welcome.html"; 
        /// <summary>
        /// New report wizard pages, each named ADM_W_New_Report_ plus its step.
        /// </summary>
        public const string NEW_REPORT_GENERAL_INFO = "ADM_W_New_Report_General_Info.html"; 
        public const string NEW_REPORT_SELECT_OBJECTS = "ADM_W_New_Report_Select_Objects.html"; 
        public const string NEW_REPORT_SELECT_OBJECT_PROPERTIES = "ADM_W_New_Report_Select_Object_Properties.html"; 
        public const string NEW_REPORT_ADD_FILTERS = "ADM_W_New_Report_Add_Filters.html";
        public const string NEW_REPORT_SUMMARY = "ADM_W_New_Report_Summary.html";
        public const string NEW_REPORT_SELECT_RELEATED_OBJECTS = "ADM_W_New_Report_Select_Related_Objects.html";
        // Format Report Dialog
        public const string REPORT_FORMAT = "ADM_T_Format_Report.html";
        /// <summary>
        /// Format report pages. The font color, paper and header pages of the same set are defined
        /// further down under their own headings, all with the ADM_T_Format_Report_ prefix.
        /// </summary>
        public const string REPORT_FORMAT_GROUP = "ADM_T_Format_Report_Group.html";
        public const string REPORT_FORMAT_SORT = "ADM_T_Format_Report_Sort.html";
        public const string REPORT_FORMAT_LAYOUT = "ADM_T_Format_Report_Layout.html";
        public const string REPORT_FORMAT_STYLE = "ADM_T_Format_Report_Style.html";

        // Merge pending profile
        public const string MERGE_PENDING_GROUP_FINISH = "ADM_W_Pending_Merge_Finish.html";
        /// <summary>
        /// FINISH is listed before the merge page itself; no order is enforced.
        /// </summary>
        public const string MERGE_PENDING_GROUP_PROFILE = "ADM_W_Pending_Merge.html";

        // Pending Import
        public const string PENDING_IMPORT_GROUP_STATUS = "ADM_T_GroupsPendingImport_Status.html";
        /// <summary>
        /// Group pending import has Status, Members and UNIX pages; the user set below has only
        /// Status and UNIX.
        /// </summary>
        public const string PENDING_IMPORT_GROUP_MEMBERS = "ADM_T_GroupsPendingImport_Members.html";
        public const string PENDING_IMPORT_GROUP_UNIX_INFO = "ADM_T_GroupsPendingImport_UNIX.html";

        public const string PENDING_IMPORT_USER_STATUS = "ADM_T_UsersPendingImport_Status.html";
        public const string PENDING_IMPORT_USER_UNIX_INFO = "ADM_T_UsersPendingImport_UNIX.html";

        // Default Reports 
        public const string DEFAULT_REPORT_COMPUTER_ACCESS = "ADM_N_Report_Computer_Access.html"; 
        /// <summary>
        /// Default report pages share the ADM_N_Report_ prefix, and each report has its own topic.
        /// </summary>
        public const string DEFAULT_REPORT_COMPUTER = "ADM_N_Report_Computers.html"; 
        public const string DEFAULT_REPORT_GROUP = "ADM_N_Report_Groups.html";
        public const string DEFAULT_REPORT_LICENSE_DETAIL = "ADM_N_Report_LicenseDetail.html";
        public const string DEFAULT_REPORT_LICENSE_SUMMARY = "ADM_N_Report_LicenseSummary.html";
        public const string DEFAULT_REPORT_USER_ACCOUNT = "ADM_N_Report_UserAccount.html";
        public const string DEFAULT_REPORT_USER = "ADM_N_Report_Users.html";
        public const string DEFAULT_REPORT_ZONE_DELEGATION = "ADM_N_Report_Delegation.html";
        public const string DEFAULT_REPORT_ZONE = "ADM_N_Report_Zones.html";

        // DZ Reports
        public const string DEAULT_REPORT_USER_ACCESS = "ADM_N_Report_User_Access.html";
        /// <summary>
        /// These continue the ADM_N_Report_ naming of the default report pages.
        /// </summary>
        public const string DEFAULT_REPORT_USER_PRIVILEGED_CMDS = "ADM_N_Report_User_Privileged_Cmds.html";
        public const string DEFAULT_REPORT_USER_ROLE_ASSIGNMENTS = "ADM_N_Report_User_Role_Assignments.html";



        // connect to forest
        public const string CONNECT_TO_FOREST = "ADM_D_Connect_Forest.html";


        // group zone setting
        public const string GROUP_ZONE_SETTING = "ADM_T_Group_ZoneSettings.html";

        // user zone setting
        public const string USER_ZONE_SETTING = "ADM_T_User_ZoneSettings.html";

        // reset password
        public const string RESET_PASSWORD = "ADM_D_Reset_Password.html";
        
        // report formate font color
        public const string REPORT_FORMAT_FONT_COLOR = "ADM_T_Format_Report_Font_Color.html";

        // report formate paper
        public const string REPORT_FORMAT_PAPER = "ADM_T_Format_Report_Paper.html";

        // report format header and footer
        public const string REPORT_FORMAT_HEADER_FOOTER = "ADM_T_Format_Report_Header.html";

        // zone convertion wizard
        public const string ZONE_CONVERSION_NAME = "ADM_W_ZoneConversionName.html";
        /// <summary>
        /// The conversion wizard has only a name page and a finish page here.
        /// </summary>
        public const string ZONE_CONVERSION_FINISH = "ADM_W_ZoneConversionFinish.html";

        //
        // DirectAuthorize
        //
        public const string DZ_EXTENSION_HELP = "What_does_DirectAuthorize_provide.html";

        // Rights Node
        public const string ADM_N_DZ_RIGHTS_NODE = "ADM_N_Rights_Node.html";

        // Privileged Commands Properties
        public const string ADM_T_DZ_PRIVCMD_GENERAL = "ADM_T_DZ_PrivCmd_General.html";
        /// <summary>
        /// Tab pages (ADM_T_) and dialog pages (ADM_D_) are mixed in this run. The env-var dialog
        /// page sits next to the Env tab page.
        /// </summary>
        public const string ADM_T_DZ_PRIVCMD_RUNAS = "ADM_T_DZ_PrivCmd_RunAs.html";
        public const string ADM_D_DZ_PRIVCMD_NEW_USER = "ADM_D_DZ_PrivCmd_New_User.html";
        public const string ADM_T_DZ_PRIVCMD_ENV = "ADM_T_DZ_PrivCmd_Env.html";
        public const string ADM_D_DZ_ENTER_ENV_VAR = "ADM_D_DZ_Enter_Env_Var.html";
        public const string ADM_T_DZ_PRIVCMD_ATTR = "ADM_T_DZ_PrivCmd_Attr.html";

        /// <summary>
        /// PAM rights dialog page, separate from the PAM role pages below.
        /// </summary>
        public const string ADM_D_DZ_PAM_RIGHTS = "ADM_D_DZ_PAM_Rights.html";

        // Restricted Shell Properties
        public const string ADM_T_DZ_SHELL_GENERAL = "ADM_T_DZ_Shell_General.html";
        /// <summary>
        /// Shell command pages repeat the General, Env and Attr set of privileged commands under
        /// the ADM_T_DZ_Shell_Cmd_ prefix.
        /// </summary>
        public const string ADM_T_DZ_SHELL_CMDS = "ADM_T_DZ_Shell_Cmds.html";
        public const string ADM_T_DZ_SHELL_CMD_GENERAL = "ADM_T_DZ_Shell_Cmd_General.html";
        public const string ADM_T_DZ_SHELL_CMD_ENV = "ADM_T_DZ_Shell_Cmd_Env.html";
        public const string ADM_T_DZ_SHELL_CMD_ATTR = "ADM_T_DZ_Shell_Cmd_Attr.html";

        // New Role Wizard
        public const string ADM_T_DZ_NEW_ROLE_GENERAL ="ADM_T_DZ_New_Role_General.html";
        /// <summary>
        /// The CmdAccess and PAM pages here have matching Role_Properties pages below. New-role and
        /// property pages stay separate topics.
        /// </summary>
        public const string ADM_T_DZ_NEW_ROLE_CMDACCESS = "ADM_T_DZ_New_Role_CmdAccess.html";
        public const string ADM_T_DZ_NEW_ROLE_PAM = "ADM_T_DZ_New_Role_PAM.html";

        // Role Properties Dialog
        public const string ADM_T_DZ_ROLE_PROPERTIES_GENERAL = "ADM_T_DZ_Role_Properties_General.html";
        /// <summary>
        /// Same General, CmdAccess and PAM set as the new-role pages, under Role_Properties.
        /// </summary>
        public const string ADM_T_DZ_ROLE_PROPERTIES_CMDACCESS = "ADM_T_DZ_Role_Properties_CmdAccess.html";
        public const string ADM_T_DZ_ROLE_PROPERTIES_PAM = "ADM_T_DZ_Role_Properties_PAM.html";

        // Role Dialogs
        public const string ADM_D_DZ_ROLE_AVAILABILITY = "ADM_D_DZ_Role_Availability.html";
        /// <summary>
        /// Role availability dialog and the two pickers for available commands and PAM
        /// applications.
        /// </summary>
        public const string ADM_D_DZ_ROLE_AVAILABLE_PRIVCMDS = "ADM_D_DZ_Role_Available_PrivCmds.html";
        public const string ADM_D_DZ_ROLE_AVAILABLE_PAM_APPS = "ADM_D_DZ_Role_Available_PAM_apps.html";

        // NGZ Nodes
        public const string ADM_N_Desktop_Rights = "ADM_N_Desktop_Rights.html";
        /// <summary>
        /// Node pages use the ADM_N_ prefix; the SSH node page ends in _NGZ, unlike the three
        /// before it.
        /// </summary>
        public const string ADM_N_Application_Rights = "ADM_N_Application_Rights.html";
        public const string ADM_N_NetworkAccess_Rights = "ADM_N_NetworkAccess_Rights.html";
        public const string ADM_N_DZ_PAM_ACCESS_NODE = "ADM_N_DZ_PAM_Access_Node.html";
        public const string ADM_N_DZ_SSH_Rights_Node_NGZ = "ADM_N_DZ_SSH_Rights_Node_NGZ.html";

        // Obsoleted, but we need these to support previous versions.
        public const string ADM_N_DZ_PRIVILEGED_CMDS_NODE_NGZ = "ADM_N_DZ_Privileged_Cmds_Node_NGZ.html"; // Privileged Commands
        public const string ADM_N_DZ_RESTRICTED_ENV_NODE = "ADM_N_DZ_Restricted_Env_Node.html";          // Restricted Environment

        // Role Assignment Nodes
        public const string ADM_N_DZ_ROLE_ASSIGNMENTS_NODE = "ADM_N_DZ_Role_Assignments_Node.html";

        // New Role Assignment Wizard
        public const string ADM_D_DZ_NEW_ROLE_ASSIGNMENT = "ADM_D_DZ_New_Role_Assignment.html";

        // Role Assignment Properties Dialog
        public const string ADM_T_DZ_ROLE_ASSIGNMENT_PROPERTIES_GENERAL = "ADM_T_DZ_Role_Assignment_Properties_General.html";

        // Properties dialog for All Node Types
        public const string ADM_T_DZ_PAM_ACCESS_RIGHT_GENERAL = "ADM_T_DZ_PAM_Access_Right_General.html";

        // Direct Authorize properties dialog in ADUC
        public const string ADM_T_DZ_ZONEPROPERTIES_DIRECTAUTHORIZE = "ADM_T_ZoneProperties_DirectAuthorize.html";

        // User Right properties dialog
        public const string ADM_T_DZ_USERRIGHTS_ROLE_ASSIGNMENT = "ADM_T_UserRights_Role_Assignment.html";
        /// <summary>
        /// User rights pages: role assignment, privileged commands and PAM access, each its own
        /// topic.
        /// </summary>
        public const string ADM_T_DZ_USERRIGHTS_PRIVCOMMANDS = "ADM_T_UserRights_PrivCommands.html";
        public const string ADM_T_DZ_USERRIGHTS_PAM_ACCESS = "ADM_T_UserRights_PAM_Access.html";

        // DZ Import
        public const string ADM_W_DZ_IMPORT_WELCOME = "ADM_W_DZ_Import_Welcome.html";
        /// <summary>
        /// Import uses the same Welcome, SelectData, Path, Finish set as export below, listed in
        /// another order; the order here has no effect.
        /// </summary>
        public const string ADM_W_DZ_IMPORT_PATH = "ADM_W_DZ_Import_Path.html";
        public const string ADM_W_DZ_IMPORT_SELECTDATA = "ADM_W_DZ_Import_SelectData.html";
        public const string ADM_W_DZ_IMPORT_FINISH = "ADM_W_DZ_Import_Finish.html";
        /// <summary>
        /// The lower-case _ngz suffix is part of the page name and is passed as written.
        /// </summary>
        public const string ADM_W_DZ_IMPORT_OVERWRITE_NGZ = "ADM_W_DZ_Import_Overwrite_ngz.html";

        // DZ Export
        public const string ADM_W_DZ_EXPORT_WELCOME = "ADM_W_DZ_Export_Welcome.html";
        public const string ADM_W_DZ_EXPORT_SELECTDATA = "ADM_W_DZ_Export_SelectData.html";
        public const string ADM_W_DZ_EXPORT_PATH = "ADM_W_DZ_Export_Path.html";
        public const string ADM_W_DZ_EXPORT_FINISH = "ADM_W_DZ_Export_Finish.html";
        /// <summary>
        /// Only export has a ConfigData page.
        /// </summary>
        public const string ADM_W_DZ_EXPORT_CONFIGDATA_NGZ = "ADM_W_DZ_Export_ConfigData_ngz.html";

        // DZ Find Dialogs
        public const string ADM_D_DZ_FINDOBJECTS_DZ_ADMINS = "ADM_D_FindObjects_DZ_Admins.html";
        /// <summary>
        /// Two find dialogs, one for admins and one for users in the user rights view.
        /// </summary>
        public const string ADM_D_DZ_FINDUSER_USERRIGHTS = "ADM_D_FindUser_UserRights.html";

        public const string ADM_D_DZ_ENABLE_DIRECTAUTHORIZE = "ADM_D_Enable_DirectAuthorize.html";

        // DZ properties dialogs - Privileged Commands
        public const string ADM_T_DZ_PrivCmd_RunAS_NGZ = "ADM_T_DZ_PrivCmd_RunAS_NGZ.html";
        /// <summary>
        /// NGZ property and role pages. Their constant names keep the page name's own casing
        /// instead of the upper-case style of most other constants.
        /// </summary>
        public const string ADM_T_DZ_PrivCmd_RestrictShell_NGZ ="ADM_T_DZ_PrivCmd_RestrictShell_NGZ.html";
        public const string ADM_T_DZ_New_Role_General_NGZ = "ADM_T_DZ_New_Role_General_NGZ.html";
        public const string ADM_T_DZ_New_Role_System_Rights_NGZ = "ADM_T_DZ_New_Role_System_Rights_NGZ.html";
        public const string ADM_T_DZ_New_Role_Audit_NGZ ="ADM_T_DZ_New_Role_Audit_NGZ.html";
        public const string ADM_D_DZ_Role_Add_Rights_NGZ = "ADM_D_DZ_Role_Add_Rights_NGZ.html";
        //
        // Set User Profile DirectManage DirectAuthorize extension
        //
        public const string ADM_N_UNIX_data_NGZ = "ADM_N_UNIX_data_NGZ.html";
        /// <summary>
        /// The NGZ user data, properties and set-profile pages are separate topics.
        /// </summary>
        public const string ADM_T_User_Properties_NGZ = "ADM_T_User_Properties_NGZ.html";
        public const string ADM_D_SetUnixProfile_NGZ = "ADM_D_SetUnixProfile_NGZ.html";

        /// <summary>
        /// Unlike the _NGZ name just above, this value names a page in a guide-section form with
        /// dots in it. The dots are part of the name the viewer receives.
        /// </summary>
        public const string ADM_D_SetUnixProfile = "AdminGuide_ManageUsers.08.04.html";
        //
        // Role Assignment (User Role) Dialog
        //
        public const string ADM_N_Authorization_NGZ = "ADM_N_Authorization_NGZ.html";
        /// <summary>
        /// Role assignment pages for the authorization node, its assignments, their properties and
        /// role selection.
        /// </summary>
        public const string ADM_N_Role_Assignments_NGZ = "ADM_N_Role_Assignments_NGZ.html";
        public const string ADM_N_Role_Assignment_Properties_NGZ = "ADM_N_Role_Assignment_Properties_NGZ.html";
        public const string ADM_D_Select_Role_NGZ = "ADM_D_Select_Role_NGZ.html";
        public const string ADM_N_ASSIGN_ROLE_PROPERTIES_NGZ = "ADM_N_Assign_Role_Properties_NGZ.html";

        //
        // Set Computer Role Dialog
        //
        public const string ADM_N_Computer_Roles_NGZ = "ADM_N_Computer_Roles_NGZ.html";
        /// <summary>
        /// Computer role pages, including the dialog for creating an AD group from this view.
        /// </summary>
        public const string ADM_D_New_Computer_Role_NGZ = "ADM_D_New_Computer_Role_NGZ.html";
        public const string ADM_D_Create_AD_Group_NGZ = "ADM_D_Create_AD_Group_NGZ.html";
        public const string ADM_N_Member_Computers_NGZ = "ADM_N_Member_Computers_NGZ.html";

        /// <summary>
        /// Node pages for roles, rights, Windows right definitions and users.
        /// </summary>
        public const string ADM_N_Roles_Node_NGZ = "ADM_N_Roles_Node_NGZ.html";
        public const string ADM_N_Rights_Node_NGZ = "ADM_N_Rights_Node_NGZ.html";
        public const string ADM_N_Windows_Right_Definitions = "ADM_N_Windows_Right_Definitions.html";
        public const string ADM_N_Users_node_NGZ = "ADM_N_Users_node_NGZ.html";

        //
        // Zone properties in ADUC
        //
        public const string ADM_T_ZoneProperties_General_NGZ = "ADM_T_ZoneProperties_General_NGZ.html";
        /// <summary>
        /// NGZ zone property pages: general, user defaults, group defaults and variables.
        /// </summary>
        public const string ADM_T_ZoneProperties_User_Defaults_NGZ = "ADM_T_ZoneProperties_User_Defaults_NGZ.html";
        public const string ADM_T_ZoneProperties_Group_Defaults_NGZ = "ADM_T_ZoneProperties_Group_Defaults_NGZ.html";
        public const string ADM_T_ZoneProperties_Variables_NGZ = "ADM_T_ZoneProperties_Variables_NGZ.html";

        // DZ Reports
        public const string ADM_N_Report_User_Privileged_Cmds_By_Zone = "ADM_N_Report_User_Privileged_Cmds_By_Zone.html";
        /// <summary>
        /// HZ report pages share the ADM_N_Report_HZ_ prefix.
        /// </summary>
        public const string ADM_N_Report_HZ_Computer_Role_Assignments = "ADM_N_Report_HZ_Computer_Role_Assignments.html";
        public const string ADM_N_Report_HZ_Computer_Role_Membership = "ADM_N_Report_HZ_Computer_Role_Membership.html";
        public const string ADM_N_Report_HZ_Computer_Role_Membership_Zone = "ADM_N_Report_HZ_Computer_Role_Membership_Zone.html";
        public const string ADM_N_Report_HZ_User_Effective_Rights = "ADM_N_Report_HZ_User_Effective_Rights.html";
        public const string ADM_N_Report_HZ_Win_User_Effective_Rights = "ADM_N_Report_HZ_Win_User_Effective_Rights.html";
        public const string ADM_N_Report_HZ_Zone_Role_Privileges = "ADM_N_Report_HZ_Zone_Role_Privileges.html";
        /// <summary>
        /// The constant name mentions Zone but its page name does not; the viewer gets only the
        /// value.
        /// </summary>
        public const string ADM_N_Report_HZ_Zone_Computer_Effective_Audit_Level = "ADM_N_Report_HZ_Computer_Effective_Audit_Level.html";
        public const string ADM_N_Report_HZ_Zone_Computer_Effective_Rights = "ADM_N_Report_HZ_Zone_Computer_Effective_Rights.html";
        public const string ADM_N_Report_HZ_Zone_Computer_Effective_Roles = "ADM_N_Report_HZ_Zone_Computer_Effective_Roles.html";
        public const string ADM_N_Report_User_Role_Assignments_Grouped_by_Zone = "ADM_N_Report_User_Role_Assignments_Grouped_by_Zone.html";
        public const string ADM_N_Report_Zone_Role_Privileges = "ADM_N_Report_Zone_Role_Privileges.html";

        /// <summary>
        /// Computer summary and stale computer report pages.
        /// </summary>
        public const string ADM_N_Report_Computers_Summary = "ADM_N_Report_Computers_Summary.html";
        public const string ADM_N_Report_Stale_Computers = "ADM_N_Report_Stale_Computers.html";

        // Sudoers
        public const string ADM_W_Import_Sudoers_file =  "ADM_W_Import_Sudoers_file.html";              
        /// <summary>
        /// Sudoers import wizard pages: file, preview, parsing and finish.
        /// </summary>
        public const string ADM_W_Import_Sudoers_preview = "ADM_W_Import_Sudoers_preview.html";            
        public const string ADM_W_Import_Sudoers_parsing = "ADM_W_Import_Sudoers_parsing.html";            
        public const string ADM_W_Import_Sudoers_file_finish = "ADM_W_Import_Sudoers_file_finish.html";
        /// <summary>
        /// Sudoers node page followed by one page for each alias kind.
        /// </summary>
        public const string ADM_N_Sudoers = "ADM_N_Sudoers.html";
        public const string ADM_N_User_Alias = "ADM_N_User_Alias.html";
        public const string ADM_N_Runas_Alias = "ADM_N_Runas_Alias.html";
        public const string ADM_N_Host_Alias = "ADM_N_Host_Alias.html";
        public const string ADM_N_Command_Alias = "ADM_N_Command_Alias.html";
        public const string ADM_N_User_Specifications_Alias = "ADM_N_User_Specifications_Alias.html";

        // Modified for NGZ
        public const string ADM_T_DZ_Desktop_Right_General ="ADM_T_DZ_Desktop_Right_General.html";
        /// <summary>
        /// General and RunAs pages for desktop and application rights, and General and Access pages
        /// for network rights.
        /// </summary>
        public const string ADM_T_DZ_Desktop_Right_RunAs = "ADM_T_DZ_Desktop_Right_RunAs.html";
        public const string ADM_T_DZ_Application_Right_General = "ADM_T_DZ_Application_Right_General.html";
        public const string ADM_T_WinApp_MatchCriteria = "ADM_T_WinApp_MatchCriteria.html";
        public const string ADM_T_DZ_Application_Right_RunAs = "ADM_T_DZ_Application_Right_RunAs.html";
        public const string ADM_T_DZ_Network_Right_General ="ADM_T_DZ_Network_Right_General.html";
        public const string ADM_T_DZ_Network_Right_Access = "ADM_T_DZ_Network_Right_Access.html";
        public const string ADM_D_DZ_BULITIN_GROUPS = "ADM_D_DZ_Bulitin_Groups.html";
        public const string ADM_D_DZ_PREDEFINED_RIGHTS = "ADM_D_DZ_Predefined_Rights.html";
        /// <summary>
        /// WinApp definition and import dialog pages.
        /// </summary>
        public const string ADM_D_WinApp_Definition_Settings = "ADM_D_WinApp_Definition_Settings.html";
        public const string ADM_D_WinApp_Import_Process = "ADM_D_WinApp_Import_Process.html";

        // OpenFile Dialog
        public const string ADM_D_OpenFile = "ADM_D_OpenFile.html";

        //Email Report
        public const string ADM_D_EMAIL_REPORT_TO = "ADM_D_Email_Report_To.html";
    

        /// <summary>
        /// Private and empty, so no code outside the class can create an instance; every member is
        /// used statically.
        /// </summary>
        private Help() 
		{
		}

        /// <summary>
        /// Returns the full path of the help file, or null when it could not be found. The file's
        /// existence on disk is not checked, so a non-null path may still name a missing file.
        /// </summary>
        public static string HelpPath
        {
            // The first read does the lookup and later reads return the cached result. For
            // example, if Paths.InstallPath is null on the first read, the empty marker is stored
            // and every later read returns null, even if the install path becomes known
            // afterwards.
            get
            {
                // Null here means no lookup has run yet; the empty string marks a finished lookup
                // that found nothing.
                if (m_helpPath == null)
                {
                    // Storing the empty marker first means a missing install path is remembered
                    // and not retried on each read.
                    m_helpPath = string.Empty;
                    // try to find help file from install path
                    if (null != Paths.InstallPath)
                    {
                        // For example, an install path of C:\Program Files\App gives C:\Program
                        // Files\App\doc\zalmevikdc.chm.
                        m_helpPath = Path.Combine(Paths.InstallPath, HELP_PATH);

                    }
                }
                // Turns the empty marker back into null, so callers only need a null check. A
                // found path such as the install directory plus the doc folder and file name is
                // returned as is.
                return m_helpPath != string.Empty ? m_helpPath : null;
            }
        }

        /// <summary>
        /// Opens the help file at its default page, with the parent control as owner of the help
        /// window. When no path is known it returns without showing anything.
        /// </summary>
        public static void ShowHelp(Control parent)
        {
            // HelpPath is read twice in this method, but the second read returns the value cached
            // by the first, so both see the same path.
            if (HelpPath != null)
                System.Windows.Forms.Help.ShowHelp(parent, HelpPath);
        }

        /// <summary>
        /// Open Admin guide doc folder which contains all the related pdf and htmls.
        /// </summary>
        public static void ShowAdminGuide()
        {
            // Only Win32Exception is caught. Other exception types from the path or process calls
            // pass to the caller.
            try
            {
                // When no install path is known, nothing happens and no message is shown.
                if (Paths.InstallPath != null)
                {
                    // Joined the same way as the help file path, so both resolve under the same
                    // install directory.
                    string docFolderPath = Path.Combine(Paths.InstallPath, DOC_PATH);
                    // A missing folder leads to the error message below. Directory.Exists also
                    // returns false when the folder cannot be checked, so that case shows the same
                    // message.
                    if (Directory.Exists(docFolderPath))
                    {
                        // The start target is a folder, not an executable, so the shell decides
                        // how to open it. A failure to start surfaces as a Win32Exception, which
                        // is caught below.
                        ProcessStartInfo startInfo = new ProcessStartInfo(docFolderPath);
                        Process.Start(startInfo);
                    }
                    else
                    {
                        // MessageBox here is a type from this or an enclosing namespace, which
                        // takes precedence over System.Windows.Forms.MessageBox. That is why
                        // ShowError resolves.
                        MessageBox.ShowError(Properties.Resources.ERROR_NOT_FIND_DOCUMENTATION_FOLDER);
                    }
                }
            } catch (Win32Exception e)
            {
                // The full exception text goes to the log, while the user sees only its message.
                // Trace resolves to a type from an enclosing namespace, because it takes
                // precedence over the imported System.Diagnostics.Trace.
                Trace.Warning(e.ToString());
                MessageBox.ShowError(e.Message);
            }
        }


        /// <summary>
        /// Opens the help file at the given topic, normally one of the constants above. Like the
        /// other overload, it does nothing when HelpPath is null.
        /// </summary>
        public static void ShowHelp(Control parent, string keyword)
        {
            // Fully qualified because this class is itself named Help, and an unqualified name
            // would bind here first.
            if (HelpPath != null)
                System.Windows.Forms.Help.ShowHelp(parent, HelpPath, keyword);
        }
    }
}
