using Zalmevik.SolraFen.Util.UI;

namespace Zalmevik.DirectAuthorize.Mfa.OfflineWizard
{
    /// <summary>
    /// The offline multi-factor authentication wizard that the offline notice opens, in the wizard
    /// frame of Zalmevik.SolraFen.Util.UI: it tells the user how the offline passcode works.
    /// </summary>
    public class Wizard : Zalmevik.SolraFen.Util.UI.Wizard
    {
        public Wizard()
            : base("Offline Passcode")
        {
            Header = "Offline multi-factor authentication";
            HeaderDescription = "Multi-factor authentication is offline on this computer.";
            FirstWizardPage = new WizardSummaryPage(
                "The authentication service cannot be reached.\n" +
                "Roles that require multi-factor authentication ask for an offline passcode instead, " +
                "once an offline profile has been set up for you; until then the challenge is skipped " +
                "as the agent's offline setting says.");
        }
    }
}
