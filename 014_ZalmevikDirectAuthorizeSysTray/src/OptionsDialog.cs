/*
 * A dialog page where the user turns the desktop-switching hotkey on or off and picks a modifier
 * combination and a run of keys: number, function or letter keys. On load it reads the saved
 * hotkey from HotKeyContext and selects the matching entries. On OK it combines the selected
 * modifiers with the run's first key and passes that key and the run length to
 * HotKeyContext.ConfigureHotKeys, which registers and saves them. If that fails, the dialog stays
 * open and shows a warning.
 */
using System;
using System.Windows.Forms;

using Zalmevik.Cfw;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Agent.Client;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.SysTray
{
    /// <summary>
    /// Configure user experience related settings, at present hotkeys.
    /// </summary>
    public partial class OptionsDialog : Form
    {
        /// <summary>
        /// Combo box entry wrapping one modifier combination; the combo box displays its ToString
        /// text.
        /// </summary>
        private class ModifiersItem
        {
            public Keys Keys { get; private set; }

            public ModifiersItem(Keys keys)
            {
                Keys = keys;
            }

            public override string ToString()
            {
                // always display in "alt + control + shift".
                var s = new System.Text.StringBuilder();
                if ((Keys & Keys.Alt) == Keys.Alt)
                {
                    s.Append(Properties.Resources.KeyAlt);
                }
                if ((Keys & Keys.Control) == Keys.Control)
                {
                    // A plus separator is added only when text comes before it, so Control+Shift
                    // shows the control text, the plus text and the shift text with no leading
                    // plus.
                    if (s.Length > 0)
                    {
                        s.Append(Properties.Resources.KeyPlus);
                    }
                    s.Append(Properties.Resources.KeyControl);
                }
                if ((Keys & Keys.Shift) == Keys.Shift)
                {
                    if (s.Length > 0)
                    {
                        s.Append(Properties.Resources.KeyPlus);
                    }
                    s.Append(Properties.Resources.KeyShift);
                }
                return s.ToString();
            }
        }

        /// <summary>
        /// Combo box entry for a run of consecutive keys: StartKey is the first key and Count is
        /// the number of keys in the run, including StartKey, which is what HotKeyContext
        /// registers.
        /// </summary>
        private class SpecifierItem
        {
            public Keys StartKey { get; private set; }
            public int Count { get; private set; }

            public SpecifierItem(Keys startKey, int count)
            {
                StartKey = startKey;
                Count = count;
            }

            public override string ToString()
            {
                // Only the three runs built by the constructor have display text; any other start
                // key shows an empty string.
                string text = string.Empty;
                if (StartKey == Keys.D1)
                {
                    text = Properties.Resources.KeyNumber;
                }
                else if (StartKey == Keys.F1)
                {
                    text = Properties.Resources.KeyFunction;
                }
                else if (StartKey == Keys.A)
                {
                    text = Properties.Resources.KeyAlphabet;
                }
                return text;
            }
        }

        // Number keys
        private const int NUMBER_KEY_COUNT = 9;
        // Function keys
        private const int FUNCTION_KEY_COUNT = 12;
        // Alphabet keys
        private const int ALPHABET_KEY_COUNT = 26;

        /// <summary>
        /// Fills both lists and selects their first entries, so each list has a selection even when
        /// no saved hotkey matches.
        /// </summary>
        public OptionsDialog()
        {
            InitializeComponent();

            // modifiers
            m_modifiers.Items.Add(new ModifiersItem(Keys.Alt));
            m_modifiers.Items.Add(new ModifiersItem(Keys.Control));
            m_modifiers.Items.Add(new ModifiersItem(Keys.Control | Keys.Alt));
            m_modifiers.Items.Add(new ModifiersItem(Keys.Shift | Keys.Alt));
            m_modifiers.Items.Add(new ModifiersItem(Keys.Shift | Keys.Control));
            m_modifiers.Items.Add(new ModifiersItem(Keys.Shift | Keys.Control | Keys.Alt));
            m_modifiers.SelectedIndex = 0;

            // specifier
            m_specifier.Items.Add(new SpecifierItem(Keys.D1, NUMBER_KEY_COUNT));
            m_specifier.Items.Add(new SpecifierItem(Keys.F1, FUNCTION_KEY_COUNT));
            m_specifier.Items.Add(new SpecifierItem(Keys.A, ALPHABET_KEY_COUNT));
            m_specifier.SelectedIndex = 0;
        }

        private bool EnableHotkey
        {
            get
            {
                return m_enableHotKey.Checked;
            }
            set
            {
                m_enableHotKey.Checked = value;
            }
        }

        /// <summary>
        /// A saved key counts as enabled only when it is not Keys.None and its count is positive.
        /// The saved value is split into its modifier bits and its key code, and each part is
        /// matched against the list entries; if nothing matches, the first entry stays selected.
        /// Setting the check box raises CheckedChanged, which enables the panel.
        /// </summary>
        private void InitializeHotkeySettings()
        {
            Keys keys;
            int count;
            HotKeyContext.GetHotKey(out keys, out count);

            if (keys != Keys.None && count > 0)
            {
                EnableHotkey = true;

                var modifiers = keys & Keys.Modifiers;
                var key = keys & Keys.KeyCode;

                foreach (ModifiersItem item in m_modifiers.Items)
                {
                    if (item.Keys == modifiers)
                    {
                        m_modifiers.SelectedItem = item;
                        break;
                    }
                }
                foreach (SpecifierItem item in m_specifier.Items)
                {
                    if (item.StartKey == key)
                    {
                        m_specifier.SelectedItem = item;
                        break;
                    }
                }
            }
            else
            {
                this.EnableHotkey = false;
            }
        }

        private void OptionsDialog_Load(object sender, EventArgs e)
        {
            InitializeHotkeySettings();
        }

        /// <summary>
        /// With the check box off, Keys.None and 0 are sent, which releases the hotkeys. Example:
        /// Control with the number run gives Control|D1 and count 9.
        /// </summary>
        private void SaveHotKeySettings()
        {
            try
            {
                var keys = Keys.None;
                var count = 0;
                if (EnableHotkey)
                {
                    var item = (SpecifierItem)m_specifier.SelectedItem;
                    var modifiers = (ModifiersItem)m_modifiers.SelectedItem;
                    keys = modifiers.Keys | item.StartKey;
                    count = item.Count;
                }

                HotKeyContext.ConfigureHotKeys(keys, count);
            }
            catch (AlreadyExistsException ex)
            {
                // The already-in-use case is handled first with its own message; other
                // ZalmevikException failures show the system error text.
                Log.Error("Failed to configure hotkeys, error={0}", ex.Message);
                // Setting DialogResult to None cancels the close that the OK button's DialogResult
                // would cause, so the user can pick another key.
                this.DialogResult = DialogResult.None;
                Cfw.Windows.MessageBox.ShowWarning(Properties.Resources.ErrorConfigureHotKeyAlreadyInUse);
            }
            catch (ZalmevikException ex)
            {
                Log.Error("Failed to configure hotkeys, error={0}", ex.Message);
                this.DialogResult = DialogResult.None;
                Cfw.Windows.MessageBox.ShowWarning(SafeFormat.Format(Properties.Resources.ErrorConfigureHotkey, ex.Message));
            }
        }

        private void m_ok_Click(object sender, EventArgs e)
        {
            SaveHotKeySettings();
        }

        private void m_enableHotKey_CheckedChanged(object sender, EventArgs e)
        {
            // The panel holding both combo boxes is usable only while the hotkey is enabled.
            m_hotKeyPanel.Enabled = EnableHotkey;
        }

        const int TAB_HOTKEY = 0;

        /// <summary>
        /// Help is shown only on the default desktop and only for the hotkey tab. The event is
        /// marked handled in every case, so no further help processing runs.
        /// </summary>
        protected override void OnHelpRequested(HelpEventArgs hevent)
        {
            if (Desktop.IsDefaultDesktop(Desktop.GetCurrentDesktopName()))
            {
                switch (m_optionTabs.SelectedIndex)
                {
                    case TAB_HOTKEY:
                        HelpUtils.ShowHelp(this, "DZ_WinAgent_T_Options_Hotkey.html");
                        break;
                    default:
                        break;
                }
            }

            hevent.Handled = true;
        }
    }
}
