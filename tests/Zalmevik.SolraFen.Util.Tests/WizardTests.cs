using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using Zalmevik.SolraFen.Util.UI;

namespace Zalmevik.SolraFen.Util.Tests
{
    /// <summary>
    /// Opens the wizard and the warning dialog on an X display (xvfb-run in CI). Shares the
    /// user registry key with SettingsTests, so the two do not run at once.
    /// </summary>
    [Collection("Registry")]
    public class WizardTests
    {
        /// <summary>
        /// Exposes the protected steps so the test can drive the wizard without clicks.
        /// </summary>
        class TestWizard : Wizard
        {
            public TestWizard() : base("Set up a zone") { }
            public void Forward() { StepNext(); }
            public void Backward() { StepBack(); }
            /// <summary>
            /// Calls the Finish handler directly, as the button would.
            /// </summary>
            public void Done() { FinishButtonHandler(this, System.EventArgs.Empty); }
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
            // The lambda reads cancelNext when it runs, so changing the flag later changes the
            // answer.
            first.Next += (s, e) => e.Cancel = cancelNext;

            using (TestWizard wizard = new TestWizard())
            {
                wizard.FirstWizardPage = first;
                // false shows the wizard without blocking; DoEvents lets it load and show its
                // first page before the checks.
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
                // PageActive fires on every arrival, the return to first included.
                Assert.Equal(new[] { "first", "last", "first" }, active);
                wizard.Close();
            }
        }

        [Fact]
        public void ModelessWizardPassesAHiddenLastPageAndClosesOnFinish()
        {
            WizardSummaryPage first = new WizardSummaryPage("Zone: Sales");
            // A hidden page is passed over when stepping forward.
            first.NextPage = new WizardSummaryPage("Not needed") { Visible = false };

            using (TestWizard wizard = new TestWizard())
            {
                wizard.FirstWizardPage = first;
                wizard.ShowWizard(false);
                Application.DoEvents();
                wizard.Forward();   // no visible page follows
                Assert.Null(wizard.CurrentWizardPage);
                wizard.Done();
                Application.DoEvents();
                // Finish sets OK and hides the wizard.
                Assert.Equal(DialogResult.OK, wizard.DialogResult);
                Assert.False(wizard.Visible);
            }
        }

        [Fact]
        public void UnixNameWarningAsksUntilTheUserSuppressesIt()
        {
            const string ROOT = @"SOFTWARE\Zalmevik\CIMS";
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(ROOT))
            {
                // false: no error if the value is already absent; clearing it makes sure the
                // warning shows.
                key.DeleteValue("SuppressTruncateWarning", false);
            }

            // The warning opens; the user ticks "do not show again" and answers No.
            Timer answer = new Timer() { Interval = 200 };
            answer.Tick += (s, e) =>
            {
                WarningWithCheckBox box = Application.OpenForms.OfType<WarningWithCheckBox>().FirstOrDefault();
                if (box != null)
                {
                    // Stopped first so the dialog is answered only once.
                    answer.Stop();
                    box.Controls.OfType<CheckBox>().Single().Checked = true;
                    // Setting DialogResult closes a modal form.
                    box.DialogResult = DialogResult.No;
                }
            };
            answer.Start();
            // "Bob" has an upper-case letter, so the warning shows; the answer No gives false.
            Assert.False(Validation.ConfirmValidUnixName("Bob", false));
            answer.Dispose();

            // Suppressed now: no dialog, the name passes.
            Assert.True(Validation.ConfirmValidUnixName("Bob", false));
            // A lower-case name passes without any warning.
            Assert.True(Validation.ConfirmValidUnixName("bob", false));
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ROOT, true))
            {
                // The suppression is stored as 1 under the user key.
                Assert.Equal(1, key.GetValue("SuppressTruncateWarning"));
                key.DeleteValue("SuppressTruncateWarning");
            }
        }
    }
}
