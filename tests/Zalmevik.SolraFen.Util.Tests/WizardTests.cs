using System.Collections.Generic;
using System.Windows.Forms;
using Xunit;
using Zalmevik.SolraFen.Util.UI;

namespace Zalmevik.SolraFen.Util.Tests
{
    /// <summary>
    /// Opens the wizard on an X display (xvfb-run in CI).
    /// </summary>
    public class WizardTests
    {
        class TestWizard : Wizard
        {
            public TestWizard() : base("Set up a zone") { }
            public void Forward() { StepNext(); }
            public void Backward() { StepBack(); }
        }

        [Fact]
        public void WalksItsPagesForwardAndBack()
        {
            WizardSummaryPage first = new WizardSummaryPage("Zone: Sales\nDomain: example.com");
            WizardSummaryPage last = new WizardSummaryPage("Done");
            first.NextPage = last;
            last.PreviousPage = first;
            List<string> active = new List<string>();
            first.PageActive += (s, e) => active.Add("first");
            last.PageActive += (s, e) => active.Add("last");
            bool cancelNext = true;
            first.Next += (s, e) => e.Cancel = cancelNext;

            using (TestWizard wizard = new TestWizard())
            {
                wizard.FirstWizardPage = first;
                wizard.ShowWizard(false);
                Application.DoEvents();
                Assert.Equal("Set up a zone", wizard.Title);
                Assert.Same(first, wizard.CurrentWizardPage);
                Assert.Same(wizard, first.Wizard);
                Assert.Equal("Zone: Sales\nDomain: example.com", first.Summary);

                wizard.Forward();   // the page cancels the move
                Assert.Same(first, wizard.CurrentWizardPage);
                cancelNext = false;
                wizard.Forward();
                Assert.Same(last, wizard.CurrentWizardPage);
                wizard.Backward();
                Assert.Same(first, wizard.CurrentWizardPage);
                Assert.Equal(new[] { "first", "last", "first" }, active);
                wizard.Close();
            }
        }
    }
}
