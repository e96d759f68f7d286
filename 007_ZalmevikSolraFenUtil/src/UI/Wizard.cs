using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace Zalmevik.SolraFen.Util.UI
{
	/// <summary>
	/// Wizard user control contains a button panel with navigation
	/// buttons and a content area for placing a WizardPage. The class
	/// contains methods and events which control the wizard.
	/// </summary>
	public class Wizard : Form
	{
		/// <summary>
		/// This delegate is the function callback
		/// </summary>
		public delegate void WizardEventHandler (object sender, 
												 WizardEventArgs args);
        #region layouts
        private Container components;
		private Panel m_buttonPanel;
		private Panel m_pagePanel;
		private System.Windows.Forms.GroupBox m_separtor;
		private Button m_cancelButton;
		private Button m_backButton;
		private Button m_nextButton;
		protected Label m_headerDescription;
		protected Label m_headerTitle;
		protected PictureBox m_headerIcon;
		protected HelpProvider m_helpProvider;
        #endregion

        private bool existError = false;

        /// <summary>
		/// Wizard creates a new empty tab page with the default
		/// navigation buttons.
		/// </summary>
		public Wizard ()
		{
			InitializeComponent ();
			//
			// Configure the help system
			//
			m_helpProvider.HelpNamespace = Help.HelpPath;
			m_helpProvider.SetHelpNavigator (this, 
											 HelpNavigator.Topic);
		}
		
		/// <summary>
		/// Wizard creates a new empty tab page with the default
		/// navigation buttons and a title.
		/// </summary>
		/// <param name="title">Wizard title</param>
		public Wizard (string title) : this ()
		{
			// The chained constructor builds the controls first, so setting the title here is safe
			// to do.
			Title = title;
		}
		
		/// <summary>
		/// Ensures that resources are freed when the wizard is disposed.
		/// </summary>
		/// <param name="disposing">Is disposeing occurring?</param>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
				if (components != null)
					components.Dispose();
			base.Dispose( disposing );
		}
		
		/// <summary>
		/// The wizard's title.
		/// </summary>
		public string Title
		{
			get
			{
				return Text;
			}
			set
			{
				Text = value;
			}
		}

		/// <summary>
		/// The header title.
		/// </summary>
		public string Header
		{
			get
			{
				return m_headerTitle.Text;
			}
			set
			{
				m_headerTitle.Text = value;
			}
		}

		/// <summary>
		/// The header description.
		/// </summary>
		public string HeaderDescription
		{
			get
			{
				return m_headerDescription.Text;
			}
			set
			{
				m_headerDescription.Text = value;
			}
		}

		/// <summary>
		/// The header icon.
		/// </summary>
		public Image HeaderIcon
		{
			get
			{
				return m_headerIcon.Image;
			}
		}
		
		/// <summary>
		/// Refresh the page and the buttons.
		/// </summary>
		public override void Refresh ()
		{
			// The page and buttons are updated before the base repaint so the repaint shows them.
			UpdateCurrentPage ();
			base.Refresh ();
		}
		
		/// <summary>
		/// Show the wizard modally.
		/// </summary>
		public virtual void ShowWizard ()
		{
			ShowWizard (true);
		}

		/// <summary>
		/// Show the wizard modally or non modally.
		/// </summary>
		/// <param name="isModal">is the new wizard modal?</param>
		public virtual void ShowWizard (bool isModal)
		{
			ShowWizard (FirstWizardPage, isModal);
		}
		
		/// <summary>
		/// Show the wizard modally or non modally on the specified
		/// wizard page.
		/// </summary>
		/// <param name="wizardPage">default wizard page</param>
		/// <param name="isModal">is the wizard modal?</param>
		public virtual void ShowWizard (WizardPage wizardPage,
										bool isModal)
		{
			// The page is only stored here; it is added to the panel when Load runs Refresh.
			CurrentWizardPage = wizardPage;
			if (isModal) {
				ShowDialog ();
			} else {
				Show ();
			}
		}
		
		/// <summary>
		/// Show the wizard modally and return the exit code.
		/// </summary>
		/// <returns>dialog result</returns>
		public virtual DialogResult ShowWizardDialog ()
		{
			return ShowWizardDialog (FirstWizardPage);
		}

		/// <summary>
		/// Show the wizard modally and return the exit code.
		/// </summary>
		/// <returns>dialog result</returns>
		public virtual DialogResult ShowWizardDialog (WizardPage wizardPage)
		{
			CurrentWizardPage = wizardPage;
			return ShowDialog ();
		}
		
		#region WizardEventArgs
		
		/// <summary>
		/// This class is necessary in order to define the Cancel
		/// member for events that may be cancelled.
		/// </summary>
		public class WizardEventArgs : EventArgs
		{
			/// <summary>
			/// Create a new wizard event arguments.
			/// </summary>
			public WizardEventArgs (WizardPage wizardPage)
			{
				WizardPage = wizardPage;
			}
			
			/// <summary>
			/// Create a new wizard event arguments.
			/// </summary>
			public WizardEventArgs ()
			{
			}

			/// <summary>
			/// Page that the event applies to.
			/// </summary>
			public WizardPage WizardPage;
			
			/// <summary>
			/// Cancel will stop the event from occuring either
			/// preventing a transition or terminating the wizard.
			/// </summary>
			public bool Cancel = false;
		}
		#endregion

		#region Events
		/// <summary>
		/// This event is raised when the finish (or end) button is clicked.
		/// </summary>
		public event WizardEventHandler Finish;
		
		/// <summary>
		/// This event is raised when the cancel button is clicked.
		/// </summary>
		public event WizardEventHandler Cancel;
		
		/// <summary>
		/// This event is raised when the next button is clicked.
		/// </summary>
		public event WizardEventHandler Next;
		
		/// <summary>
		/// This event is raised when the back button is clicked.
		/// </summary>
		public event WizardEventHandler Back;
		
		/// <summary>
		/// This event is raised when the wizard opens.
		/// </summary>
		public event WizardEventHandler WizardOpened;
		
		/// <summary>
		/// This event is raised when the wizard closed.
		/// </summary>
		public event WizardEventHandler WizardClosed;
		
		/// <summary>
		/// This event is raised when the wizard is closing.
		/// </summary>
		public event WizardEventHandler WizardClosing;
		#endregion
		
		#region Methods
		private void InitializeComponent()
		{
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Wizard));
			m_buttonPanel = new System.Windows.Forms.Panel();
			m_backButton = new System.Windows.Forms.Button();
			m_cancelButton = new System.Windows.Forms.Button();
			m_nextButton = new System.Windows.Forms.Button();
			m_pagePanel = new System.Windows.Forms.Panel();
			m_headerIcon = new System.Windows.Forms.PictureBox();
			m_headerTitle = new System.Windows.Forms.Label();
			m_headerDescription = new System.Windows.Forms.Label();
			m_separtor = new System.Windows.Forms.GroupBox();
			m_helpProvider = new HelpProvider();
			m_buttonPanel.SuspendLayout();
			m_pagePanel.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.m_headerIcon)).BeginInit();
			this.SuspendLayout();
			// 
			// m_buttonPanel
			// 
			this.m_buttonPanel.Controls.Add(this.m_backButton);
			this.m_buttonPanel.Controls.Add(this.m_cancelButton);
			this.m_buttonPanel.Controls.Add(this.m_nextButton);
            resources.ApplyResources(this.m_buttonPanel, "m_buttonPanel");
			this.m_buttonPanel.Name = "m_buttonPanel";
			this.m_helpProvider.SetShowHelp(this.m_buttonPanel, ((bool)(resources.GetObject("m_buttonPanel.ShowHelp"))));
			// 
			// m_backButton
			// 
            resources.ApplyResources(this.m_backButton, "m_backButton");
			this.m_backButton.Name = "m_backButton";
			this.m_helpProvider.SetShowHelp(this.m_backButton, ((bool)(resources.GetObject("m_backButton.ShowHelp"))));
			this.m_backButton.Click += new System.EventHandler(this.BackButtonHandler);
			// 
			// m_cancelButton
			// 
            resources.ApplyResources(this.m_cancelButton, "m_cancelButton");
			this.m_cancelButton.Name = "m_cancelButton";
			this.m_helpProvider.SetShowHelp(this.m_cancelButton, ((bool)(resources.GetObject("m_cancelButton.ShowHelp"))));
			this.m_cancelButton.Click += new System.EventHandler(this.CancelButtonHandler);
			// 
			// m_nextButton
			// 
            resources.ApplyResources(this.m_nextButton, "m_nextButton");
			this.m_nextButton.Name = "m_nextButton";
			this.m_helpProvider.SetShowHelp(this.m_nextButton, ((bool)(resources.GetObject("m_nextButton.ShowHelp"))));
			this.m_nextButton.Click += new System.EventHandler(this.NextButtonHandler);
			// 
			// m_pagePanel
			// 
            resources.ApplyResources(this.m_pagePanel, "m_pagePanel");
			this.m_pagePanel.Controls.Add(this.m_headerIcon);
			this.m_pagePanel.Controls.Add(this.m_headerTitle);
			this.m_pagePanel.Controls.Add(this.m_headerDescription);
			this.m_pagePanel.Name = "m_pagePanel";
			this.m_helpProvider.SetShowHelp(this.m_pagePanel, ((bool)(resources.GetObject("m_pagePanel.ShowHelp"))));
			// 
			// m_headerIcon
			// 
            resources.ApplyResources(this.m_headerIcon, "m_headerIcon");
			this.m_headerIcon.BackColor = System.Drawing.Color.White;
			this.m_headerIcon.Name = "m_headerIcon";
			this.m_helpProvider.SetShowHelp(this.m_headerIcon, ((bool)(resources.GetObject("m_headerIcon.ShowHelp"))));
			this.m_headerIcon.TabStop = false;
			// 
			// m_headerTitle
			// 
            resources.ApplyResources(this.m_headerTitle, "m_headerTitle");
			this.m_headerTitle.FlatStyle = FlatStyle.System;
			this.m_headerTitle.Name = "m_headerTitle";
			this.m_helpProvider.SetShowHelp(this.m_headerTitle, ((bool)(resources.GetObject("m_headerTitle.ShowHelp"))));
			// 
			// m_headerDescription
			// 
            resources.ApplyResources(this.m_headerDescription, "m_headerDescription");
			this.m_headerDescription.FlatStyle = FlatStyle.System;
			this.m_headerDescription.Name = "m_headerDescription";
			this.m_helpProvider.SetShowHelp(this.m_headerDescription, ((bool)(resources.GetObject("m_headerDescription.ShowHelp"))));
			// 
			// m_separtor
			// 
            resources.ApplyResources(this.m_separtor, "m_separtor");
			this.m_separtor.Name = "m_separtor";
			this.m_helpProvider.SetShowHelp(this.m_separtor, ((bool)(resources.GetObject("m_separtor.ShowHelp"))));
			this.m_separtor.TabStop = false;
			// 
			// Wizard
			// 
			this.AcceptButton = this.m_nextButton;
            resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.m_cancelButton;
			this.Controls.Add(this.m_separtor);
			this.Controls.Add(this.m_pagePanel);
			this.Controls.Add(this.m_buttonPanel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Wizard";
			this.m_helpProvider.SetShowHelp(this, ((bool)(resources.GetObject("$this.ShowHelp"))));
			this.Closed += new System.EventHandler(this.WizardClosedHandler);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.WizardClosingHandler);
			this.Load += new System.EventHandler(this.WizardLoadHandler);
			m_buttonPanel.ResumeLayout(false);
			m_pagePanel.ResumeLayout(false);
			m_pagePanel.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.m_headerIcon)).EndInit();
			this.ResumeLayout(false);			
		}
		
		/// <summary>
		/// Step to the next page in the wizard if not on the last page and it
		/// passes the events.
		/// </summary>
		protected void StepNext ()
		{
			// Move to the current page
			//
			if (CurrentWizardPage != null) {
				//
				// Does the page's OnNext event cancel the event?
				//
				WizardEventArgs e = new WizardEventArgs (CurrentWizardPage);
				// The page handler runs first and shares one args object with Next subscribers, so
				// they see its Cancel and either side can block the move.
				CurrentWizardPage.OnNext (this, e);
				
				//
				//	Does the OnNext event cancel the event?
				//
				if (Next != null) {
					Next (this, e);
				}
				//
				// If both events did not cancel, then carry out the transition.
				//
				if (e.Cancel == false) {
					///
					///	Move forward until on the last page or on a page with Visible set to true.
					///
					do {
						// Pages with Visible false are skipped; if none is visible further on, the
						// walk ends with CurrentWizardPage set to null.
						CurrentWizardPage = CurrentWizardPage.NextPage;
					} while (CurrentWizardPage != null && !(CurrentWizardPage.Visible));
					UpdateCurrentPage ();
				}
			}
		}
		
		/// <summary>
		/// Step to the previous page in the wizard if not on the first page and
		/// the events allow it.
		/// </summary>
		protected void StepBack ()
		{
			// Move to the current page
			//
			if (CurrentWizardPage != null) {
				//
				// Does the page's OnBack event cancel the event?
				//
				WizardEventArgs e = new WizardEventArgs (CurrentWizardPage);
				CurrentWizardPage.OnBack (this, e);
				//
				//	Does the OnBack event cancel the event?
				//
	            if (Back != null) {
					Back (this, e);
				}
				//
				// If both events did not cancel, then carry out the transition.
				//
				if (e.Cancel ==  false) {
				///
				///	Move back until on the first page or on a page with Visible set to true.
				///
				do {
					CurrentWizardPage = CurrentWizardPage.PreviousPage;
				} while (CurrentWizardPage != null && !(CurrentWizardPage.Visible));
					UpdateCurrentPage ();
				}
			}
		}

		private void SetButtons (bool isLastPage)
		{
			m_backButton.Text = "< &Back";
			if (isLastPage) {
				// The ampersand marks the Alt access key.
				m_nextButton.Text = "&Finish";
			} else {
				m_nextButton.Text = "&Next >";
			}
		}
		
		private void UpdateButtonStates ()
		{
			if (CurrentWizardPage == null)
			{
				SetButtons (true);
				m_backButton.Enabled = false;
			}
			else
			{
				// Back is enabled from the PreviousPage link alone, even if every earlier page is
				// hidden.
				m_backButton.Enabled = (CurrentWizardPage.PreviousPage != null);
				SetButtons (CurrentWizardPage.NextPage == null);
				// Next stays disabled until the page reports itself valid.
				m_nextButton.Enabled = CurrentWizardPage.IsValid;
			}
			// A null page counts as the last page. There, with no error, Cancel is disabled once
			// HasWizardActionDone is set; with ExistError set, Finish is disabled and Cancel stays
			// enabled so the user can still leave.
			if (CurrentWizardPage == null || CurrentWizardPage.NextPage == null)
			{
				if (!ExistError)
				{
					m_cancelButton.Enabled = !HasWizardActionDone;
				}
				else
				{
					m_nextButton.Enabled = false;
					m_cancelButton.Enabled = true;
				}
			}
		}
		
		private void UpdateCurrentPage ()
		{
			//
			//	Is the page already visible?
			//
			WizardPage pageVisible = null;
			if (m_pagePanel.Controls.Count > 0) {
				pageVisible = m_pagePanel.Controls[0] as WizardPage;
			}
			// The panel holds at most one page, at index 0; comparing it with CurrentWizardPage
			// means a plain Refresh re-runs only the button update and does not fire OnPageActive
			// again.
			if (pageVisible != CurrentWizardPage && CurrentWizardPage != null) {
				CurrentWizardPage.Wizard = this;
				m_pagePanel.SuspendLayout ();
				CurrentWizardPage.Dock = DockStyle.Fill;
				// Clearing before adding keeps that one-page rule, and Clear removes the old page
				// without disposing it, so it can be shown again on Back.
				m_pagePanel.Controls.Clear ();
				m_pagePanel.Controls.Add (CurrentWizardPage);
				CurrentWizardPage.Focus ();
				m_pagePanel.ResumeLayout ();
			
				//
				//	Fire the page event.
				//
				WizardEventArgs e = new WizardEventArgs (CurrentWizardPage);
				CurrentWizardPage.OnPageActive (this, e);
			}
			//
			//	Update the buttons
			//
			UpdateButtonStates ();
		}
		#endregion

        /// <summary>
        /// When set, the last page keeps Cancel enabled and Finish disabled; this takes effect on
        /// the next button update.
        /// </summary>
        protected bool ExistError
        {
            get { return this.existError; }
            set { this.existError = value; }
        }

        #region Handlers
        private void WizardLoadHandler (object sender, EventArgs args)
		{
			// The page is placed and its OnPageActive fired before WizardOpened subscribers run,
			// so they see a page already in place.
			Refresh ();
			if (WizardOpened != null) {
				WizardOpened (this, 
							  new WizardEventArgs (CurrentWizardPage));
			}
		}
		
		private void WizardClosedHandler (object sender, 
										  EventArgs args)
		{
			if (WizardClosed != null) {
				WizardClosed (this, 
							  new WizardEventArgs (CurrentWizardPage));
			}
			
			// The pages leave this form once it has closed, after WizardClosed subscribers have
			// seen the last page.
			m_pagePanel.Controls.Clear ();
		}

		private void WizardClosingHandler (object sender, 
										   FormClosingEventArgs e)
		{
			WizardEventArgs args = new WizardEventArgs (CurrentWizardPage);
			if (WizardClosing != null) {
				WizardClosing (this, args);
			}
			// A WizardClosing subscriber that cancels keeps the form open, whatever started the
			// close.
			if (args.Cancel == true) {
				e.Cancel = true;
			}
		}

		private void BackButtonHandler (object sender, EventArgs args)
		{
			StepBack ();
		}

		private void NextButtonHandler (object sender, EventArgs args)
		{
			// The Next button doubles as Finish on a page without a NextPage, and as the
			// AcceptButton it also receives Enter.
			if (CurrentWizardPage != null && CurrentWizardPage.NextPage != null) {
				StepNext ();
			} else {
				FinishButtonHandler (sender, args);
			}
		}
		
		private void CancelButtonHandler (object sender, EventArgs args)
		{
			WizardEventArgs e = new WizardEventArgs (CurrentWizardPage);
			if (Cancel != null) {
				Cancel (this, e);
			}
			if (e.Cancel == false) {
				// Setting DialogResult on a modal form closes it; None keeps the wizard open after
				// a subscriber cancels.
				DialogResult = DialogResult.Cancel;
				if (!Modal) {
					Close ();
				}
			} else {
				DialogResult = DialogResult.None;
			}
		}

		protected virtual void FinishButtonHandler (object sender, EventArgs args)
		{
			// The wait cursor covers the whole time the Finish subscribers run.
			using (CursorSwitch cs = new CursorSwitch (this, Cursors.WaitCursor)) {
				WizardEventArgs e = new WizardEventArgs (CurrentWizardPage);
				if (Finish != null) {
					Finish (this, e);
				}
				if (e.Cancel == false) {
					DialogResult = DialogResult.OK;
				} else {
					DialogResult = DialogResult.None;
				}
			}
			if (!Modal && DialogResult == DialogResult.OK) {
				Close ();
			}
		}
		
        private void Refresh (object sender, EventArgs args)
		{
			Refresh ();
		}
        #endregion
        
        public WizardPage CurrentWizardPage;
        public WizardPage FirstWizardPage;
        /// <summary>
        /// Disables Cancel on the last page unless ExistError is set.
        /// </summary>
        protected bool HasWizardActionDone = false;
    }
}
