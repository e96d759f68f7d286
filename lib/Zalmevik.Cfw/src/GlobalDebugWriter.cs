using System;
using System.IO;
using System.Text;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// A writer for a program run by hand: every line goes to the console and to the debugger's
    /// output.
    /// </summary>
    public class GlobalDebugWriter : TextWriter
    {
        public override Encoding Encoding
        {
            get { return Console.OutputEncoding; }
        }

        public override void Write(char value)
        {
            Write(value.ToString());
        }

        public override void Write(string value)
        {
            Console.Out.Write(value);
            System.Diagnostics.Debugger.Log(0, null, value);
        }

        public override void WriteLine(string value)
        {
            Write(value + Environment.NewLine);
        }

        protected override void Dispose(bool disposing)
        {
            Console.Out.Flush();
            base.Dispose(disposing);
        }
    }
}
