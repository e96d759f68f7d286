/*
 * Hosts the agent configuration wizard as the message-loop context and calls ExitThread when the
 * wizard window closes, which ends that loop.
 */
using System.Windows.Forms;
using Zalmevik.DirectAudit.Configuration.Wizards.ConfigureAgent;

namespace Zalmevik.DirectAudit.Configuration
{
    internal sealed class ConfigureApplication : ApplicationContext
    {
        public ConfigureApplication()
        {
            Wizard confWizard = new Wizard();
            confWizard.FormClosed += wizard_FormClosed;
            confWizard.ShowWizard(false);
        }

        void wizard_FormClosed(object sender, FormClosedEventArgs e)
        {
            ExitThread();
        }
    }
}
