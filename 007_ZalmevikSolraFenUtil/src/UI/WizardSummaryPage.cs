using System;
using System.Windows.Forms;
using System.ComponentModel;

namespace Zalmevik.SolraFen.Util.UI
{
	/// <summary>
	/// A summary page that displays the configuration summary.
	/// </summary>
	public class WizardSummaryPage: WizardPage
	{
		public WizardSummaryPage()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Prepare the display with the given summary.
		/// </summary>
		/// <param name="summary"></param>
		public WizardSummaryPage(string summary):
			this()
		{
			// Runs after this(), so the designer-created text box already exists. Text is set
			// directly here, without the '\n' splitting that Summary does.
			m_summaryField.Text = summary;
		}

		/// <summary>
		/// Prepare the display with the given summary and context help keyword.
		/// </summary>
		/// <param name="summary"></param>
		/// <param name="helpKeyword"></param>
		public WizardSummaryPage(string summary, string helpKeyword):
			this()
		{
			m_summaryField.Text = summary;
			m_helpProvider.SetHelpKeyword(this, helpKeyword);
		}
	
		/// <summary>
		/// Make the option panel visible with the given option text.
		/// </summary>
		/// <param name="optionText"></param>
		public void EnableOptionPanel(string optionText)
		{
			// Shows the panel and sets the checkbox caption. Nothing in this class hides the panel
			// again.
			m_optionPanel.Visible = true;
			m_option.Text = optionText;
		}

		#region Public Properties
		
		/// <summary>
		/// Gets or sets the summary text displayed in the page.
		/// </summary>
		public string Summary
		{
			// Reading rebuilds the text with a bare '\n' between lines, whatever separator the
			// text box uses inside. So setting "a\nb" reads back as "a\nb".
			get { return String.Join("\n", m_summaryField.Lines); }
			set
			{ 
				// Null clears the field. Otherwise each '\n' starts a new line, so "\r\n" input
				// keeps a trailing '\r' on each line.
				if (value == null)
					m_summaryField.Text = null;
				else
					m_summaryField.Lines = value.Split('\n'); 
			}
		}
		
		/// <summary>
		/// Gets or sets the option checkbox is checked or not.
		/// </summary>
		public bool OptionChecked
		{
			get { return m_option.Checked; }
			set { m_option.Checked = value; }
		}
		
		/// <summary>
		/// Gets or sets the option checkbox is enabled or not.
		/// </summary>
		public bool OptionEnabled
		{
			get { return m_option.Enabled; }
			set { m_option.Enabled = value; }
		}

		/// <summary>
		/// Gets a value that indicates if the page contains valid input.
		/// </summary>
		public override bool IsValid
		{
			// The '&' does not short-circuit, so base.IsValid is always evaluated. The page is
			// valid only when the local flag and the base both agree.
			get { return m_isValid & base.IsValid; }
		}

		/// <summary>
		/// Sets the validity of the data on this page if display valid error message
		/// </summary>
		public void SetValidity(bool isValid)
		{
			// Only sets the flag that IsValid reads. The flag starts true.
			m_isValid = isValid;
		}

		/// <summary>
		/// Set help key word
		/// </summary>
		/// <param name="keyword"></param>
		public void SetHelpProvider(string keyword)
		{
			m_helpProvider.SetHelpKeyword(this, keyword);
		}

		#endregion

		#region Private: Arumentation Vars

		TextBox		m_summaryField;
		Panel		m_optionPanel;
		CheckBox	m_option;
		private	bool m_isValid = true;

		#endregion

		#region Private: Windows Form Designer

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WizardSummaryPage));
			this.m_summaryField = new System.Windows.Forms.TextBox();
			this.m_optionPanel = new System.Windows.Forms.Panel();
			this.m_option = new System.Windows.Forms.CheckBox();
			this.panel3.SuspendLayout();
			this.panel2.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.m_headerIcon)).BeginInit();
			this.m_headerPanel.SuspendLayout();
			this.m_mainPanel.SuspendLayout();
			this.m_optionPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// panel3
			// 
			this.m_helpProvider.SetShowHelp(this.panel3, ((bool)(resources.GetObject("panel3.ShowHelp"))));
			resources.ApplyResources(this.panel3, "panel3");
			// 
			// panel2
			// 
			resources.ApplyResources(this.panel2, "panel2");
			this.m_helpProvider.SetShowHelp(this.panel2, ((bool)(resources.GetObject("panel2.ShowHelp"))));
			// 
			// m_headerDescription
			// 
			this.m_helpProvider.SetShowHelp(this.m_headerDescription, ((bool)(resources.GetObject("m_headerDescription.ShowHelp"))));
			// 
			// m_headerIcon
			// 
			this.m_helpProvider.SetShowHelp(this.m_headerIcon, ((bool)(resources.GetObject("m_headerIcon.ShowHelp"))));
			// 
			// m_headerTitle
			// 
			this.m_helpProvider.SetShowHelp(this.m_headerTitle, ((bool)(resources.GetObject("m_headerTitle.ShowHelp"))));
			// 
			// m_headerPanel
			// 
			this.m_helpProvider.SetShowHelp(this.m_headerPanel, ((bool)(resources.GetObject("m_headerPanel.ShowHelp"))));
			// 
			// m_mainPanel
			// 
			this.m_mainPanel.Controls.Add(this.m_summaryField);
			this.m_mainPanel.Controls.Add(this.m_optionPanel);
			this.m_helpProvider.SetShowHelp(this.m_mainPanel, ((bool)(resources.GetObject("m_mainPanel.ShowHelp"))));
			resources.ApplyResources(this.m_mainPanel, "m_mainPanel");
			// 
			// m_summaryField
			// 
			resources.ApplyResources(this.m_summaryField, "m_summaryField");
			this.m_summaryField.Name = "m_summaryField";
			this.m_summaryField.ReadOnly = true;
			this.m_helpProvider.SetShowHelp(this.m_summaryField, ((bool)(resources.GetObject("m_summaryField.ShowHelp"))));
			this.m_summaryField.TabStop = false;
			// 
			// m_optionPanel
			// 
			this.m_optionPanel.Controls.Add(this.m_option);
			resources.ApplyResources(this.m_optionPanel, "m_optionPanel");
			this.m_optionPanel.Name = "m_optionPanel";
			this.m_helpProvider.SetShowHelp(this.m_optionPanel, ((bool)(resources.GetObject("m_optionPanel.ShowHelp"))));
			// 
			// m_option
			// 
			resources.ApplyResources(this.m_option, "m_option");
			this.m_option.Name = "m_option";
			this.m_helpProvider.SetShowHelp(this.m_option, ((bool)(resources.GetObject("m_option.ShowHelp"))));
			// 
			// WizardSummaryPage
			// 
			resources.ApplyResources(this, "$this");
			this.m_helpProvider.SetHelpNavigator(this, ((System.Windows.Forms.HelpNavigator)(resources.GetObject("$this.HelpNavigator"))));
			this.Name = "WizardSummaryPage";
			this.m_helpProvider.SetShowHelp(this, ((bool)(resources.GetObject("$this.ShowHelp"))));
			this.panel3.ResumeLayout(false);
			this.panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.m_headerIcon)).EndInit();
			this.m_headerPanel.ResumeLayout(false);
			this.m_headerPanel.PerformLayout();
			this.m_mainPanel.ResumeLayout(false);
			this.m_mainPanel.PerformLayout();
			this.m_optionPanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
