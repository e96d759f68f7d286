using System;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The file type an application filter asks for.
    /// </summary>
    [Serializable]
    public enum FileType
    {
        Unknown,
        Exe,
        Bat,
        Cmd,
        Com,
        Cpl,
        Msc,
        Msi,
        Msp,
        Ps1,
        Vbs,
        Wsf,
        Application = Exe,
        Batch = Bat,
        Command = Cmd,
        DosApplication = Com,
        ControlPanel = Cpl,
        MicrosoftManagementConsole = Msc,
        Installer = Msi,
        Patch = Msp,
        PowerShell = Ps1,
        Script = Vbs,
        WindowsScript = Wsf
    }
}
