using System;
using System.IO;
using System.Windows.Forms;
using Zalmevik.Cfw;

namespace Zalmevik.DirectAuthorize.Common
{
    /// <summary>
    /// Opens a topic of the help file that is installed in the doc folder beside the program.
    /// </summary>
    public static class HelpUtils
    {
        private const string HelpFile = @"doc\dzwinagent.chm";

        public static void ShowHelp(Control parent, string topic)
        {
            try
            {
                Help.ShowHelp(parent, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, HelpFile), HelpNavigator.Topic, topic);
            }
            catch (Exception e)
            {
                Log.Error("Failed to show help topic {0}: {1}", topic, e.Message);
            }
        }
    }
}
