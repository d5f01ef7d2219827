/*
 * Hosts a sequence of WizardPage controls in one form and moves between them with Back, Next,
 * Finish and Cancel buttons. Pages register themselves when added as child controls, kept in the
 * order they were added, and the index of the shown page is the navigation state. Each move asks
 * the current page first: the string returned by OnWizardNext or OnWizardBack picks the adjacent
 * page, no change, or a page by Name. ActivatePage then lets the old page refuse to leave and the
 * new page refuse to open. Built with the bool constructor set to false, it becomes a borderless
 * host with no buttons that tells the current page when it closes.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// Generic wizard framework
	/// </summary>
	public class WizardForm : Form
	{	
		// for Next returns from OnWizardNext
		public const string NextPage = "";
		// for no change to the page
		public const string NoPageChange = null;

		// Wizard buttons
		protected System.Windows.Forms.Button m_backButton;
		protected System.Windows.Forms.Button m_nextButton;
		protected System.Windows.Forms.Button m_cancelButton;
		protected System.Windows.Forms.Button m_finishButton;
		
		protected System.Windows.Forms.GroupBox m_separator;
	
		// The wizard pages
		private ArrayList m_pages		= new ArrayList();
		/// <summary>
		/// -1 means no page is registered. OnControlAdded sets this to 0 for the first page, so the
		/// first ActivatePage(0) sees page 0 as both the old and the new page.
		/// </summary>
		private int       m_selectedIndex	= -1;

		// Is this a navigable wizard
		private bool   isWizard = true;

		public WizardForm()
		{
			InitializeComponent();
			isWizard = true;
			// Finish sits where Next is, so SetWizardButtons can show one or the other in the same
			// spot.
			m_finishButton.Location= m_nextButton.Location;
		}
		
		#region PROPERTIES
		//==========PROPERTIES====================
		/// <summary>Is this form a navigable wizard?</summary>
		public bool IsNavigableWizard
		{
			get { return this.isWizard;		 	}	
		}
		#endregion //PROPERTIES
		

		
		//==========PUBLIC METHODS================
		// Constructor for the mini-browser
		public WizardForm(bool isWiz)
		{
			InitializeComponent();
			if (!isWiz)
			{
				isWizard = false;
				m_backButton.Visible = false;
				m_nextButton.Visible = false;
				m_cancelButton.Visible = false;
				m_finishButton.Visible = false;
				m_separator.Visible = false;
				this.FormBorderStyle = FormBorderStyle.None;
			}
			else
			{
				isWizard = true;
			}

			// Only the button-less host mode listens for Closing; WizardForm_Closing checks the
			// mode again.
			if (!isWiz)
			{
				this.Closing +=new CancelEventHandler(WizardForm_Closing);
			}

		}
		// STARTUP
		private void InitializeComponent()
		{
			this.m_backButton = new System.Windows.Forms.Button();
			this.m_nextButton = new System.Windows.Forms.Button();
			this.m_cancelButton = new System.Windows.Forms.Button();
			this.m_finishButton = new System.Windows.Forms.Button();
			this.m_separator = new System.Windows.Forms.GroupBox();
			this.SuspendLayout();
			// 
			// m_backButton
			// 
			this.m_backButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.m_backButton.Location = new System.Drawing.Point(252, 344);
			this.m_backButton.Name = "m_backButton";
			this.m_backButton.TabIndex = 8;
			this.m_backButton.Text = "< &Back";
			this.m_backButton.Click += new System.EventHandler(this.OnClickBack);
			// 
			// m_nextButton
			// 
			this.m_nextButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.m_nextButton.Location = new System.Drawing.Point(327, 344);
			this.m_nextButton.Name = "m_nextButton";
			this.m_nextButton.TabIndex = 9;
			this.m_nextButton.Text = "&Next >";
			this.m_nextButton.Click += new System.EventHandler(this.OnClickNext);
			// 
			// m_cancelButton
			// 
			this.m_cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.m_cancelButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.m_cancelButton.Location = new System.Drawing.Point(412, 344);
			this.m_cancelButton.Name = "m_cancelButton";
			this.m_cancelButton.TabIndex = 11;
			this.m_cancelButton.Text = "Cancel";
			this.m_cancelButton.Click += new System.EventHandler(this.OnClickCancel);
			// 
			// m_finishButton
			// 
			this.m_finishButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.m_finishButton.Location = new System.Drawing.Point(10, 344);
			this.m_finishButton.Name = "m_finishButton";
			this.m_finishButton.TabIndex = 10;
			this.m_finishButton.Text = "&Finish";
			this.m_finishButton.Visible = false;
			this.m_finishButton.Click += new System.EventHandler(this.OnClickFinish);
			// 
			// m_separator
			// 
			this.m_separator.Location = new System.Drawing.Point(0, 328);
			this.m_separator.Name = "m_separator";
			this.m_separator.Size = new System.Drawing.Size(552, 8);
			this.m_separator.TabIndex = 7;
			this.m_separator.TabStop = false;
			// 
			// WizardForm
			// 
			this.AcceptButton = this.m_nextButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.m_cancelButton;
			this.ClientSize = new System.Drawing.Size(554, 376);
			this.Controls.Add(this.m_backButton);
			this.Controls.Add(this.m_nextButton);
			this.Controls.Add(this.m_cancelButton);
			this.Controls.Add(this.m_finishButton);
			this.Controls.Add(this.m_separator);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "WizardForm";
			this.ShowInTaskbar = false;
			this.DockChanged += new System.EventHandler(this.WizardForm_DockChanged);
			this.ResumeLayout(false);
		}


		public void ActivateCurrentPage()
		{
			// Always opens page 0, whatever m_selectedIndex holds.
			if (m_pages.Count > 0)
				ActivatePage(0);
		}


		//==========INTERNAL METHODS==============
		private void ActivatePage(int newIndex)
		{
			if (newIndex < 0 || newIndex >= m_pages.Count)
				throw new ArgumentOutOfRangeException();

			WizardPage oldSelection = null;

			if (m_selectedIndex != -1)
			{
				oldSelection = (WizardPage) m_pages[m_selectedIndex];
				// The old page vetoed leaving, so nothing changes.
				if (!oldSelection.OnKillActive())
					return;
			}
			
			WizardPage wizPage = (WizardPage) m_pages[newIndex];
			
			// The new page refused; the old page has already had OnKillActive but stays selected
			// and visible.
			if (!wizPage.OnSetActive())
				return;
			
			// The index is updated only after both pages agreed.
			m_selectedIndex = newIndex;
				
			if (oldSelection != null)
				oldSelection.Visible = false;
				
			wizPage.Visible = true;
			wizPage.Dock  = DockStyle.Fill;
			wizPage.Focus();
			wizPage.ReceiveFocus();
		}

		/// <summary>wizard is given focus externally</summary>
		public void ReceiveFocus() 
		{
			if (m_selectedIndex != -1)
			{
				WizardPage current= (WizardPage)m_pages[m_selectedIndex];
				current.ReceiveFocus();
			}
		}

		private void OnClickBack(object sender, System.EventArgs e)
		{
			if (m_selectedIndex != -1)
			{
				WizardPage wizPage = (WizardPage) m_pages[m_selectedIndex];
				string newPage = wizPage.OnWizardBack();
				switch (newPage)
				{
					// An empty string steps back one page; on the first page it does nothing.
					case NextPage:
						if (m_selectedIndex - 1 >= 0)
							ActivatePage(m_selectedIndex - 1);
						break;
					case WizardForm.NoPageChange:
						break;
					default:
					{
						// go to page with specific tab
						foreach (WizardPage temp  in m_pages)
						{
							// The loop goes on after a match, so with duplicate names each match
							// is activated in turn. A name with no match leaves the page
							// unchanged.
							if (temp.Name == newPage)
								ActivatePage(m_pages.IndexOf(temp));
						}
						break;
					}
				}
			}
		}

		private void OnClickCancel(object sender, System.EventArgs e)
		{
			if (MessageBox.Show("If you cancel this wizard, all configuration information saved so far will be deleted and you will have to run the wizard again. This will not affect settings that may have already been made on the device. Are you sure that you want to cancel the wizard?",
				"", MessageBoxButtons.YesNo, 
				MessageBoxIcon.Question) == DialogResult.Yes)
			{
				// Each page, not only the visited ones, gets OnWizardCancel.
				this.DialogResult = DialogResult.Cancel;

				//notify all wizpages that are affected by cancel to cancel what they have done.
				foreach (WizardPage wp in m_pages)
				{
					wp.OnWizardCancel();
				}
			}
			else
			{
				// The Cancel button's own DialogResult has already set Cancel on the form, so
				// resetting to None keeps the form open.
				this.DialogResult = DialogResult.None;
			}
		}

		private void OnClickFinish(object sender, System.EventArgs e)
		{
			if (m_selectedIndex != -1)
			{
				WizardPage wizPage = (WizardPage) m_pages[m_selectedIndex];
			
				// The dialog closes with OK only when the page accepts Finish and then agrees to
				// be left.
				if (wizPage.OnWizardFinish())
					if (wizPage.OnKillActive())
						this.DialogResult = DialogResult.OK;
			}
		}

		private void OnClickNext(object sender, System.EventArgs e)
		{
			if (m_selectedIndex != -1)
			{
				WizardPage wizPage = (WizardPage) m_pages[m_selectedIndex];
				string newPage = wizPage.OnWizardNext();
				switch (newPage)
				{
					case NextPage:
						// On the last page, Next with an empty string does nothing.
						if (m_selectedIndex + 1 < m_pages.Count)
							ActivatePage(m_selectedIndex + 1);
						break;
					case WizardForm.NoPageChange:
						break;
					default:
					{
						// go to page with specific tab
						foreach (WizardPage temp in m_pages)
						{
							if (temp.Name == newPage)
								ActivatePage(m_pages.IndexOf(temp));
						}
						break;
					}
				}
			}
		}

		protected override void OnControlAdded(ControlEventArgs e)
		{
			base.OnControlAdded (e);

			// Buttons and the separator are not pages and pass through unchanged.
			WizardPage wizPage = e.Control as WizardPage;

			if (wizPage != null)
			{
				// Make sure the page is right-sized and not visible by default
				wizPage.Visible = false;
				wizPage.Location = new Point(0, 0);
				// Page height stops at the separator's top (328), so the buttons below stay
				// uncovered.
				wizPage.Size = new Size(this.Width, m_separator.Location.Y);

				// The order in which pages are added is their navigation order.
				m_pages.Add(wizPage);

				if (m_selectedIndex == -1)
					m_selectedIndex = 0;
			}
		}
		
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad (e);
			
			ActivateCurrentPage();
		}

		/// <summary>
		/// Set the text of the finish button
		/// </summary>
		public void SetFinishText(string text)
		{
			m_finishButton.Text = text;
		}

		
		public void SetWizardButtons(WizardButton flags)
		{
			// Example: Back|Finish enables Back, disables and hides Next, and shows an enabled
			// Finish that Enter then triggers. Cancel is not affected.
			m_backButton.Enabled = ((flags & WizardButton.Back) == WizardButton.Back) ?
				true : false;
			m_nextButton.Enabled = ((flags & WizardButton.Next) == WizardButton.Next) ?
				true : false;
			// Next is shown only when neither Finish nor DisabledFinish is set. Finish is shown if
			// either is set and is disabled by DisabledFinish.
			m_nextButton.Visible = ((flags & WizardButton.Finish) == WizardButton.None) &&
				((flags & WizardButton.DisabledFinish) == WizardButton.None) ?
				true : false;
			m_finishButton.Enabled = ((flags & WizardButton.DisabledFinish) == WizardButton.None) ?
				true : false;
			m_finishButton.Visible = ((flags & WizardButton.Finish) == WizardButton.Finish) ||
				((flags & WizardButton.DisabledFinish) == WizardButton.DisabledFinish) ?
				true : false;
			AcceptButton = m_finishButton.Visible ? m_finishButton : m_nextButton;
		}

		/// <summary>
		/// These do nothing here; a derived form may override them.
		/// </summary>
		public virtual void AddControls( System.Windows.Forms.Control[] ctrls)
		{
		}

		public virtual void AddControl( System.Windows.Forms.Control ctrl)
		{
		}

		public virtual void RemoveControl(string pageName)
		{
			WizardPage tempItem = null;
			foreach (WizardPage ctrl in m_pages)
			{
				// The page on screen is never removed, and only the first match is removed.
				if (ctrl.Name == pageName && m_selectedIndex != m_pages.IndexOf(ctrl))
				{
					tempItem = ctrl;
					break;
				}
			}

			if (tempItem != null)
			{
				m_pages.Remove(tempItem);
				this.Controls.Remove(tempItem);
			}
		}

		// set the SAN config to the pages
		public virtual void SetSANConfig(SANDescriptor sanDesc)
		{
		}

		public virtual void SetDeviceConfig(Device device)
		{
		}

		// get the SAN config from the pages
		public virtual SANDescriptor GetSANConfig()
		{
			// The base form returns null; a derived form may supply a configuration.
			return null;
		}

		public virtual Device GetDeviceConfig()
		{
			return null;
		}

		//========EVENT METHODS=================
		private void WizardForm_Closing(object sender, CancelEventArgs e)
		{
			// Don't do any pages if this is a wizard dialog
			if (isWizard)
				return;

			// Otherwise call kill active on the current panel as we are closing
			WizardPage wizPage = null; 
			if (m_selectedIndex != -1)
			{
				wizPage = (WizardPage) m_pages[m_selectedIndex];
				// The result is ignored, so the page cannot stop the close.
				wizPage.OnKillActive();
			}
		}

		private void WizardForm_DockChanged(object sender, EventArgs e)
		{
			// The form's dock style is copied to every page, replacing the Fill set by
			// ActivatePage.
			foreach (WizardPage wizPage in m_pages)
				wizPage.Dock = this.Dock;
		}

		public void SetWizardButtonStatus(WizardButton flags, bool enabled)
		{
			// Only the first flag found, in the order Back, Next, Cancel, Finish, is applied.
			// Back|Next changes only Back.
			if ((flags & WizardButton.Back) == WizardButton.Back)
				m_backButton.Enabled = enabled;
			else if ((flags & WizardButton.Next) == WizardButton.Next)
				m_nextButton.Enabled = enabled;
			else if ((flags & WizardButton.Cancel) == WizardButton.Cancel)
				m_cancelButton.Enabled = enabled;
			else if ((flags & WizardButton.Finish) == WizardButton.Finish)
				m_finishButton.Enabled = enabled;
		}
	}
}
