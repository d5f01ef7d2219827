/*
 * Lets the user browse folders on a server through the IStorageMgr passed in and pick one file,
 * returning its full path. On load it asks for the entries of the microcode folder. If that call
 * fails or the folder is empty, it shows an error and closes. Double-clicking a folder lists that
 * subfolder, the up icon lists the parent, and double-clicking a file puts its name in the text
 * box and enables OK. OK joins the folder shown in the label with that name to form the path
 * GetFileName returns, and the path stays empty after Cancel or a failed load.
 */
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;
using IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces;

namespace IxmeZo.Utility.StorageUtility.StorageUtility
{
	/// <summary>
	/// Summary description for COpenFileForm.
	/// </summary>
	public class COpenFileForm : Form
	{
		private PictureBox upBox;
		private Label folderLbl;
		private Button okBtn;
		private Button cancelBtn;
		private TextBox selFileBox;
		private ListView filesList;

		private ImageList filefolderlist;
		private IContainer components;
		private ImageList largefilefolderlist;

		IStorageMgr m_su;		// reference to Storage Controller
		/// <summary>
		/// Set only by okBtn_Click, as the label's folder joined with the chosen name.
		/// </summary>
		string m_fileName;		// save the selected filename here

		public COpenFileForm( IStorageMgr su )
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			m_su = su;
			m_fileName = "";		// no filename selected initially
		}

		#region Dispose(bool disposing)

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
		#endregion

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{

			this.components = new System.ComponentModel.Container();

			// .NET: System.Resources.ResourceManager to replace 2002 App.ResourceManager
			ResourceManager resources = new System.Resources.ResourceManager(typeof(COpenFileForm));
			this.folderLbl = new System.Windows.Forms.Label();
			this.selFileBox = new System.Windows.Forms.TextBox();
			this.okBtn = new System.Windows.Forms.Button();
			this.cancelBtn = new System.Windows.Forms.Button();
			this.filesList = new System.Windows.Forms.ListView();

			this.largefilefolderlist = new System.Windows.Forms.ImageList(this.components);
			this.filefolderlist = new System.Windows.Forms.ImageList(this.components);
			this.upBox = new System.Windows.Forms.PictureBox();
			this.SuspendLayout();

			folderLbl.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Regular,
				System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			folderLbl.Location = new System.Drawing.Point(32, 24);
			folderLbl.Name = "folderLbl";
			folderLbl.Size = new System.Drawing.Size(352, 32);
			folderLbl.TabIndex = 1;
			folderLbl.Text = @"C:\profile\microcode";
			selFileBox.Location = new System.Drawing.Point(32, 296);
			selFileBox.Name = "selFileBox";
			selFileBox.Size = new System.Drawing.Size(416, 20);
			selFileBox.TabIndex = 3;
			selFileBox.Text = "";
			selFileBox.TextChanged += new System.EventHandler(this.selFileBox_TextChanged);
			okBtn.Enabled = false;
			okBtn.Location = new System.Drawing.Point(88, 336);
			okBtn.Name = "okBtn";
			okBtn.TabIndex = 4;
			okBtn.Text = "OK";
			okBtn.Click += new System.EventHandler(this.okBtn_Click);
			cancelBtn.Location = new System.Drawing.Point(288, 336);
			cancelBtn.Name = "cancelBtn";
			cancelBtn.TabIndex = 5;
			cancelBtn.Text = "Cancel";
			cancelBtn.Click += new System.EventHandler(this.cancelBtn_Click);
			filesList.FullRowSelect = true;
			filesList.LargeImageList = this.largefilefolderlist;
			filesList.Location = new System.Drawing.Point(32, 64);
			filesList.MultiSelect = false;
			filesList.Name = "filesList";
			filesList.Size = new System.Drawing.Size(416, 208);
			filesList.SmallImageList = this.filefolderlist;
			filesList.TabIndex = 8;
			filesList.DoubleClick += new System.EventHandler(this.filesList_DoubleClick);
			this.largefilefolderlist.ImageSize = new System.Drawing.Size(32, 32);

			// .NET: System.Resources.ResourceManager to replace 2002 App.ResourceManager
			this.largefilefolderlist.ImageStream =
				((System.Windows.Forms.ImageListStreamer)(resources.GetObject("largefilefolderlist.ImageStream")));

			this.largefilefolderlist.TransparentColor = System.Drawing.Color.Black;
			this.filefolderlist.ImageSize = new System.Drawing.Size(16, 16);

			// .NET: System.Resources.ResourceManager to replace 2002 App.ResourceManager
			this.filefolderlist.ImageStream =
				((System.Windows.Forms.ImageListStreamer)(resources.GetObject("filefolderlist.ImageStream")));

			this.filefolderlist.TransparentColor = System.Drawing.Color.Black;
			// .NET: System.Resources.ResourceManager to replace 2002 App.ResourceManager
			this.upBox.Image = ((System.Drawing.Image)(resources.GetObject("upBox.Image")));
			this.upBox.Location = new System.Drawing.Point(416, 24);
			this.upBox.Name = "upBox";
			this.upBox.Size = new System.Drawing.Size(24, 24);
			this.upBox.TabIndex = 9;
			this.upBox.TabStop = false;
			this.upBox.Click += new System.EventHandler(this.upBox_Click);

			AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			ClientSize = new System.Drawing.Size(480, 376);
			Controls.Add(this.upBox);
			Controls.Add(this.filesList);
			Controls.Add(this.cancelBtn);
			Controls.Add(this.okBtn);
			Controls.Add(this.selFileBox);
			Controls.Add(this.folderLbl);
			FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;

			Icon = (System.Drawing.Icon)(resources.GetObject("$this.Icon"));

			Name = "COpenFileForm";
			StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			Text = "Open File";
			Load += new System.EventHandler(this.COpenFileForm_Load);
			this.ResumeLayout(false);
		}
		#endregion

		private void COpenFileForm_Load(object sender, System.EventArgs e)
		{
			ArrayList flist;
			ArrayList dlist;

			// get a list of the files in the folder 
			try
			{
				m_su.GetMicrocodeFiles( out flist, out dlist );
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show( this, "Failed to open the 'c:\\profile\\microcode' folder on the server.",
												 "Storage Utility", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error );
				Close();
				return;
			}
			// With both lists empty there is nothing to browse, so the dialog closes instead of
			// showing an empty list.
			if( flist.Count == 0 && dlist.Count == 0 )
			{
				System.Windows.Forms.MessageBox.Show( this, "There is no file in the 'c:\\profile\\microcode' folder on the server.",
												 "Storage Utility", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error );
				Close();
				return;
			}
			foreach( string dir in dlist )
			{
				string newName = dir;

				// Only the part after the last backslash is listed, so 'c:\profile\microcode\sub'
				// shows as 'sub'. A name with no backslash, or with its only backslash at index 0,
				// is kept whole.
				int i = dir.LastIndexOf( '\\' );
				if( i > 0 )
				{
					newName = dir.Remove( 0, i + 1 );
				}
				// Image index 1 marks a folder and 0 marks a file, and filesList_DoubleClick uses
				// this to tell them apart.
				filesList.Items.Add( newName, 1 ); // add each directory
			}
			foreach( string file in flist )
			{
				string newName = file;

				int i = file.LastIndexOf( '\\' );
				if( i > 0 )
				{
					newName = file.Remove( 0, i + 1 );
				}
				filesList.Items.Add( newName, 0 ); // add each file
			}
		}
		private void cancelBtn_Click(object sender, System.EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
			Close();
		}
		private void okBtn_Click(object sender, System.EventArgs e)
		{
			DialogResult = DialogResult.OK;
			// Adds a separator only when the label lacks one, so folder 'c:\profile\microcode' and
			// name 'a.bin' give 'c:\profile\microcode\a.bin'.
			if( folderLbl.Text.EndsWith( @"\" ) )
				m_fileName = folderLbl.Text + selFileBox.Text;
			else
				m_fileName = folderLbl.Text + @"\" + selFileBox.Text;
			Close();
		}

		public string GetFileName()
		{
			return m_fileName;
		}

		private void filesList_DoubleClick(object sender, System.EventArgs e)
		{
			ArrayList flist;
			ArrayList dlist;
			string folder;
			System.Collections.IEnumerator enumList = filesList.SelectedItems.GetEnumerator();

			// MultiSelect is off, so the first selected item is the only one and is the item acted
			// on.
			enumList.MoveNext();
			// ImageIndex = 1 is a folder
			if( ((ListViewItem)enumList.Current).ImageIndex == 1 )
			{
				if( folderLbl.Text.EndsWith( @"\" ) )
					folder = folderLbl.Text + ((ListViewItem)enumList.Current).Text;
				else
					folder = folderLbl.Text + @"\" + ((ListViewItem)enumList.Current).Text;

				try
				{
					m_su.OpenFolder( folder, out flist, out dlist );
				}
				catch( System.Exception error )
				{
					System.Windows.Forms.MessageBox.Show( this, "Failed to open the '" + folder + "' folder on the server. " + error.Message,
													 "Storage Utility", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error );
					return;
				}
				// The list and label change only after OpenFolder succeeds, so a failure keeps the
				// current folder on screen and the dialog open.
				filesList.Clear();
				folderLbl.Text = folder;
				foreach( string dir in dlist )
				{
					string newName = dir;

					int i = dir.LastIndexOf( '\\' );
					if( i > 0 )
					{
						newName = dir.Remove( 0, i + 1 );
					}
					filesList.Items.Add( newName, 1 ); // add each directory
				}
				foreach( string file in flist )
				{
					string newName = file;

					int i = file.LastIndexOf( '\\' );
					if( i > 0 )
					{
						newName = file.Remove( 0, i + 1 );
					}
					filesList.Items.Add( newName, 0 ); // add each file
				}
				// Clearing the name and disabling OK keeps a name picked in the previous folder
				// from being joined to the new folder.
				selFileBox.Text = "";
				okBtn.Enabled = false;
			}
			else
			{
				selFileBox.Text = ((ListViewItem)enumList.Current).Text;
				okBtn.Enabled = true;
			}
		}

		//
		// Disable the OK button when no filename is selected.
		// 
		private void selFileBox_TextChanged(object sender, System.EventArgs e)
		{
			// This handler only disables OK and typing never enables it, so the OK button is
			// enabled only by double-clicking a file.
			if( selFileBox.Text.Length <= 0 )
				okBtn.Enabled = false;
		}

		private void upBox_Click(object sender, System.EventArgs e)
		{
			ArrayList flist;
			ArrayList dlist;
			string folder;

			// The comparison is lower-cased, so any casing of the root folder stops the move up.
			if( folderLbl.Text.ToLower().Equals( @"c:\profile\microcode" ) )
				return;	// Storage Controller only allows saving/loading microcode in this folder

			// Trailing backslashes go first so LastIndexOf finds the separator before the last
			// name: 'c:\profile\microcode\sub\' trims to 'c:\profile\microcode\sub', and the
			// Remove then cuts it to 'c:\profile\microcode'.
			if( folderLbl.Text.EndsWith( @"\" ) )
				folder = folderLbl.Text.TrimEnd( '\\' );
			else
				folder = folderLbl.Text;

			int i = folder.LastIndexOf( @"\" );
			folder = folder.Remove( i, folder.Length - i );

			try
			{
				m_su.OpenFolder( folder, out flist, out dlist );
			}
			catch( System.Exception error )
			{
				System.Windows.Forms.MessageBox.Show( this, "Failed to open the '" + folder + "' folder on the server. " + error.Message,
												 "Storage Utility", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error );
				// Unlike a failed double-click, a failed move up closes the whole dialog.
				Close();
				return;
			}

			filesList.Clear();
			// The label becomes the parent folder, and okBtn_Click and later moves build their
			// paths from it.
			folderLbl.Text = folder;
			selFileBox.Text = "";
			foreach( string dir in dlist )
			{
				string newName = dir;

				int j = dir.LastIndexOf( '\\' );
				if( j > 0 )
				{
					newName = dir.Remove( 0, j + 1 );
				}
				filesList.Items.Add( newName, 1 ); // add each directory
			}
			foreach( string file in flist )
			{
				string newName = file;

				int j = file.LastIndexOf( '\\' );
				if( j > 0 )
				{
					newName = file.Remove( 0, j + 1 );
				}
				filesList.Items.Add( newName, 0 ); // add each file
			}
		}
	}
}
