using System;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// The message levels that Log writes; a program sets the ones it wants as flags.
    /// </summary>
    [Flags]
    public enum LoggingLevel
    {
        LogNone = 0,
        LogFatal = 1,
        LogError = 2,
        LogWarning = 4,
        LogInfo = 8,
        LogTrace = 16,
        LogVerbose = 32,
        LogAll = LogFatal | LogError | LogWarning | LogInfo | LogTrace | LogVerbose,
    }
}
