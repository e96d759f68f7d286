namespace Zalmevik.SolraFen.API
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Define the type of license
    /// </summary>
    [ComVisible(true)]
    public enum LicenseType
    {
        // Workstation(0x0006E), Server(0x0006F), WindowsServer(0x00070), WindowsWorkstation(0x00071), Tomcat(0x000D2), JBoss(0x000D3), WebLogic(0x000D4), WebSphere(0x000D5), Apache(0x000D6), DB2(0x000D7)
        // NotDefined =-1, Workstation = 110, Server = 111, WindowsServer = 112, WindowsWorkstation = 113, Tomcat = 210, JBoss = 211, WebLogic = 212, WebSphere = 213, Apache = 214, DB2 = 215, InstallEval = 310, SpecificEval = 311, LimitedInstallEval = 312, LimitedSpecificEval = 313

        NotDefined = -1,

        /// <summary>
        /// Desktop OS: Windows XP, Vista, mac, linux
        /// </summary>
        Workstation = 0x0006E,

        /// <summary>
        /// Server OS: Windows Server, linux, solaris
        /// </summary>
        Server = 0x0006F,

        /// <summary>
        /// Windows server OS
        /// </summary>
        WindowsServer = 0x00070,

        /// <summary>
        /// Windows Desktop OS
        /// </summary>
        WindowsWorkstation = 0x00071,

        /// <summary>
        /// Tomcat server
        /// </summary>
        Tomcat = 0x000D2,

        /// <summary>
        /// JBoss Server
        /// </summary>
        JBoss = 0x000D3,

        /// <summary>
        /// Back Weblogic bridge server
        /// </summary>
        WebLogic = 0x000D4,

        /// <summary>
        /// WebSphere server
        /// </summary>
        WebSphere = 0x000D5,

        /// <summary>
        /// Web Server - Apache
        /// </summary>
        Apache = 0x000D6,

        /// <summary>
        /// Database Server - DB2
        /// </summary>
        DB2 = 0x000D7,

        /// <summary>
        /// Evaluation licence kinds; values continue the numbering of the codes above.
        /// </summary>
        InstallEval = 0x00136,
        SpecificEval = 0x00137,
        LimitedInstallEval = 0x00138,
        LimitedSpecificEval = 0x00139
    }
}
