using System;
using System.IO;

namespace Zalmevik.Cfw.Core.NamedPipe
{
    /// <summary>
    /// A named pipe connection failed while reading or writing.
    /// </summary>
    public class NamedPipeIOException : IOException
    {
        public NamedPipeIOException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
