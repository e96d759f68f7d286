namespace Zalmevik.SolraFen.API.Dz
    {
    using System;

    /// <summary>
    /// Minimal logging contract used by the import code.
    /// </summary>
    internal interface ILogger
        {
        /// <summary>
        /// Log a message at LogLevel.Verbose
        /// </summary>
        /// <param name="message"></param>
        /// <param name="args"></param>
        void Verbose(string message, params object[] args);

        /// <summary>
        /// Log a message together with an exception
        /// </summary>
        /// <param name="message"></param>
        /// <param name="ex"></param>
        void Verbose(string message, Exception ex);
        }
    }
