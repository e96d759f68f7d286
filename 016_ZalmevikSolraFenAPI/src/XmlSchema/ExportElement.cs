/*
 * Defines string constants for the XML element and attribute names of an exported document of
 * roles and the rights they reference (PAM, command, SSH, desktop, application and network
 * access), plus the document version value. Many names repeat across types, such as "desc",
 * "name", "zone" and "runas", so a name's meaning depends on its parent element. Readers and
 * writers of the format must use the same constants to stay compatible.
 */
namespace Zalmevik.SolraFen.API.XmlSchema
{
    /// <summary>
    /// Version strings written to the root's version attribute.
    /// </summary>
    public class ExportVersion
    {
        /// <summary>
        /// Value of ExportAttribute.ROOT_VERSION for the initial format.
        /// </summary>
        public const string VERSION_INITIAL         = "1";
        
    }

    public class ExportElement
    {
        /// <summary>
        /// The root element, followed by the top-level collection elements and the reference-list
        /// elements.
        /// </summary>
        public const string ROOT        = "root";
        public const string ROLES       = "roles";
        public const string PAMS        = "pams";
        public const string COMMANDS    = "commands";
        public const string PAMREFS     = "pamrefs";
        public const string CMDREFS     = "commandrefs";
        public const string DESKTOPS    = "desktops";
        public const string APPLICATIONS = "applications";
        public const string NETACCESSES  = "netaccesses";
        public const string DESKTOPREFS  = "desktoprefs";
        public const string APPLICATIONREFS = "applicationrefs";
        public const string NETACCESSREFS    = "netaccessrefs";

        /// <summary>
        /// Children of a role element. ROLE_PAMS and ROLE_CMDS have the same strings as the
        /// top-level PAMS and COMMANDS, so they are told apart only by nesting.
        /// </summary>
        public const string ROLE                   = "role";
        public const string ROLE_DESC              = "desc";
        public const string ROLE_ALLOW_LOCAL_USER  = "allowlocaluser";
        public const string ROLE_SYS_RIGHTS        = "sysrights";
        public const string ROLE_TIMEBOX           = "timebox";
        public const string ROLE_PAMS              = "pams";
        public const string ROLE_PAM               = "pam";
        public const string ROLE_CMDS              = "commands";
        public const string ROLE_CMD               = "command";
        public const string ROLE_SSHS              = "sshs";
        public const string ROLE_SSH               = "ssh";
        public const string ROLE_DESKTOPS          = "desktops";
        public const string ROLE_DESKTOP           = "desktop";
        public const string ROLE_APPLICATIONS      = "applications";
        public const string ROLE_APPLICATION       = "application";
        public const string ROLE_NETACCESSES       = "netaccesses";
        public const string ROLE_NETACCESS         = "netaccess";
        
        /// <summary>
        /// Elements inside a PAM definition.
        /// </summary>
        public const string PAM                    = "pam";
        public const string PAM_APP                = "app";
        public const string PAM_DESC               = "desc";
        
        /// <summary>
        /// Elements inside a command definition; "command" is also ROLE_CMD, the reference form
        /// inside a role.
        /// </summary>
        public const string CMD                    = "command";
        public const string CMD_DESC               = "desc";
        /// <summary>
        /// Its pattern kind is carried by the CMD_PATTERN_TYPE attribute.
        /// </summary>
        public const string CMD_PATTERN            = "pattern";
        public const string CMD_MATCHPATH          = "matchpath";
        public const string CMD_DZSH_RUNAS         = "dzshrunas";
        public const string CMD_DZDO_RUNAS         = "dzdorunas";
        public const string CMD_DZDO_RUNAS_GROUP   = "dzdorunasgroup";
        /// <summary>
        /// Carries the CMD_KEEPDEL_VAR_ISRESET attribute.
        /// </summary>
        public const string CMD_KEEPDEL_VAR        = "keepdeletevars";
        public const string CMD_ADD_VAR            = "addvars";
        public const string CMD_ATHEN_TYPE         = "authentype";
        public const string CMD_PRESERVE_GROUP     = "preservegroup";
        public const string CMD_ALLOW_NESTED       = "allownested";
        public const string CMD_UMASK              = "umask";
        public const string CMD_WEIGHT             = "weight";

        /// <summary>
        /// Elements inside an SSH definition.
        /// </summary>
        public const string SSH                    = "ssh";
        public const string SSH_APP                = "app";
        public const string SSH_DESC               = "desc";
        
        /// <summary>
        /// Elements inside a desktop definition.
        /// </summary>
        public const string DESKTOP                  = "desktop";
        public const string DESKTOP_DESC             = "desc";
        public const string DESKTOP_PRIORITY         = "priority";
        public const string DESKTOP_RUNAS            = "runas";
        public const string DESKTOP_GROUP            = "group";
        public const string DESKTOP_REQUIREPASSWORD  = "requirepassword";

        /// <summary>
        /// Elements inside an application definition.
        /// </summary>
        public const string APPLICATION                   = "application";
        public const string APPLICATION_DESC              = "desc";
        public const string APPLICATION_APP               = "app";
        public const string APPLICATION_ARGS              = "args";
        public const string APPLICATION_FILTER            = "filter";
        public const string APPLICATION_APP_SRC           = "appsrc";
        public const string APPLICATION_MATCH_CASE        = "matchcase";
        public const string APPLICATION_PATH              = "path";
        public const string APPLICATION_PRIORITY          = "priority";
        public const string APPLICATION_RUNAS             = "runas";
        public const string APPLICATION_GROUP             = "group";
        public const string APPLICATION_REQUIREPASSWORD   = "requirepassword";

        /// <summary>
        /// Elements inside a network access definition.
        /// </summary>
        public const string NETACCESS                    = "netaccess";
        public const string NETACCESS_DESC               = "desc";
        public const string NETACCESS_PRIORITY           = "priority";
        public const string NETACCESS_RUNAS              = "runas";
        public const string NETACCESS_GROUP              = "group";
        public const string NETACCESS_REQUIREPASSWORD    = "requirepassword";
    }

    /// <summary>
    /// Attribute names, grouped by the element they belong to.
    /// </summary>
    public class ExportAttribute
    {
        /// <summary>
        /// Set on the root element, holding a value such as ExportVersion.VERSION_INITIAL.
        /// </summary>
        public const string ROOT_VERSION              = "version";

        public const string ROLE_NAME                 = "name";

        /// <summary>
        /// In the reference elements under a role, name and zone together identify the referenced
        /// definition.
        /// </summary>
        public const string ROLE_PAM_NAME             = "name";
        public const string ROLE_PAM_ZONE             = "zone";

        public const string ROLE_CMD_NAME             = "name";
        public const string ROLE_CMD_ZONE             = "zone";

        public const string ROLE_SSH_NAME             = "name";
        public const string ROLE_SSH_ZONE             = "zone";

        public const string ROLE_DESKTOP_NAME         = "name";
        public const string ROLE_DESKTOP_ZONE         = "zone";

        public const string ROLE_APPLICATION_NAME     = "name";
        public const string ROLE_APPLICATION_ZONE     = "zone";

        public const string ROLE_NETACCESS_NAME       = "name";
        public const string ROLE_NETACCESS_ZONE       = "zone";

        /// <summary>
        /// In the definitions themselves, these attributes carry the same name and zone pair.
        /// </summary>
        public const string PAM_NAME                  = "name";
        public const string PAM_ZONE                  = "zone";

        public const string CMD_NAME                  = "name";
        public const string CMD_ZONE                  = "zone";
        public const string CMD_PATTERN_TYPE          = "type";
        public const string CMD_KEEPDEL_VAR_ISRESET   = "isreset";
        
        public const string SSH_NAME                  = "name";
        public const string SSH_ZONE                  = "zone";

        public const string DESKTOP_NAME              = "name";
        public const string DESKTOP_ZONE              = "zone";

        public const string APPLICATION_NAME          = "name";
        public const string APPLICATION_ZONE          = "zone";

        public const string NETACCESS_NAME            = "name";
        public const string NETACCESS_ZONE            = "zone";        
    }

}
