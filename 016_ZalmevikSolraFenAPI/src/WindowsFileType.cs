namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Describes the file type of a Windows command
    /// </summary>
    public enum WindowsFileType
    {
        /// <summary>
        /// An unknown type program
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// An .EXE program
        /// </summary>
        EXE = 1,

        /// <summary>
        /// A .BAT script
        /// </summary>
        BAT = 2,

        /// <summary>
        /// A .CMD script
        /// </summary>
        CMD = 3,

        /// <summary>
        /// A .COM program
        /// </summary>
        COM = 4,

        /// <summary>
        /// A .CPL program
        /// </summary>
        CPL = 5,

        /// <summary>
        /// A .MSC file
        /// </summary>
        MSC = 6,

        /// <summary>
        /// A .MSI package
        /// </summary>
        MSI = 7,

        /// <summary>
        /// A .MSP package
        /// </summary>
        MSP = 8,

        /// <summary>
        /// A PowerShell cmdlet
        /// </summary>
        PS1 = 9,

        /// <summary>
        /// A .VBS script
        /// </summary>
        VBS = 10,

        /// <summary>
        /// A .WSF script
        /// </summary>
        WSF = 11
    } ;
}
