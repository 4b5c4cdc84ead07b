/*
 * A Windows Forms browser for pak archives. Opening a pak lists its entry names. The unpack
 * buttons write selected or all entries into a chosen folder. A double-click extracts one entry to
 * a temp folder and launches it, and Create packs a folder into a new pak through Pak.Create.
 * Every handler shares the pak field, and list box positions are used directly as indexes into
 * pak.fileInfo. The temp folder is deleted when the form closes.
 */
using System;
using System.IO;

namespace PakBrowser
{
	public class Form1 : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button bUnpack;
		private System.Windows.Forms.Button bUnpackAll;
		private System.Windows.Forms.Button bOpen;
		private System.Windows.Forms.ListBox lbFiles;
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1;
		private System.Windows.Forms.Button bCreate;
		private System.Windows.Forms.SaveFileDialog saveFileDialog1;

		private Pak pak = null; // The currently opened pak file

		protected override void Dispose( bool disposing )
		{
			if( disposing && (components != null) )
				components.Dispose();
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.bUnpack = new System.Windows.Forms.Button();
			this.bUnpackAll = new System.Windows.Forms.Button();
			this.bOpen = new System.Windows.Forms.Button();
			this.lbFiles = new System.Windows.Forms.ListBox();
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
			this.bCreate = new System.Windows.Forms.Button();
			this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
			this.SuspendLayout();
			// 
			// bUnpack
			// 
			this.bUnpack.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
			this.bUnpack.Enabled = false;
			this.bUnpack.Location = new System.Drawing.Point( 12, 327 );
			this.bUnpack.Name = "bUnpack";
			this.bUnpack.Size = new System.Drawing.Size( 96, 23 );
			this.bUnpack.TabIndex = 1;
			this.bUnpack.Text = "Unpack selected";
			this.bUnpack.UseVisualStyleBackColor = true;
			this.bUnpack.Click += new System.EventHandler(this.bUnpack_Click);
			// 
			// bUnpackAll
			// 
			this.bUnpackAll.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
			this.bUnpackAll.Enabled = false;
			this.bUnpackAll.Location = new System.Drawing.Point( 114, 327 );
			this.bUnpackAll.Name = "bUnpackAll";
			this.bUnpackAll.Size = new System.Drawing.Size( 96, 23 );
			this.bUnpackAll.TabIndex = 2;
			this.bUnpackAll.Text = "Unpack all";
			this.bUnpackAll.UseVisualStyleBackColor = true;
			this.bUnpackAll.Click += new System.EventHandler(this.bUnpackAll_Click);
			// 
			// bOpen
			// 
			this.bOpen.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			this.bOpen.Location = new System.Drawing.Point( 415, 327 );
			this.bOpen.Name = "bOpen";
			this.bOpen.Size = new System.Drawing.Size( 60, 23 );
			this.bOpen.TabIndex = 5;
			this.bOpen.Text = "Open";
			this.bOpen.UseVisualStyleBackColor = true;
			this.bOpen.Click += new System.EventHandler(this.bOpen_Click);
			// 
			// lbFiles
			// 
			this.lbFiles.Anchor = ( (System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
						| System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right) );
			this.lbFiles.FormattingEnabled = true;
			this.lbFiles.IntegralHeight = false;
			this.lbFiles.Location = new System.Drawing.Point( 12, 12 );
			this.lbFiles.Name = "lbFiles";
			this.lbFiles.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
			this.lbFiles.Size = new System.Drawing.Size( 463, 309 );
			this.lbFiles.TabIndex = 0;
			this.lbFiles.DoubleClick += new System.EventHandler(this.lbFiles_DoubleClick);
			// 
			// openFileDialog1
			// 
			this.openFileDialog1.Filter = "Spellforce 2 PAK files|*.pak|All files|*.*";
			this.openFileDialog1.Title = "Choose pak file to open";
			// 
			// bCreate
			// 
			this.bCreate.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
			this.bCreate.Location = new System.Drawing.Point( 216, 327 );
			this.bCreate.Name = "bCreate";
			this.bCreate.Size = new System.Drawing.Size( 96, 23 );
			this.bCreate.TabIndex = 3;
			this.bCreate.Text = "Create pak";
			this.bCreate.UseVisualStyleBackColor = true;
			this.bCreate.Click += new System.EventHandler(this.bCreate_Click);
			// 
			// saveFileDialog1
			// 
			this.saveFileDialog1.DefaultExt = "*.pak";
			this.saveFileDialog1.Filter = "spellforce 2 pak files|*.pak|All files|*.*";
			this.saveFileDialog1.Title = "Save PAK as";
			// 
			// Form1
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size( 487, 362 );
			this.Controls.Add( this.bCreate );
			this.Controls.Add( this.lbFiles );
			this.Controls.Add( this.bOpen );
			this.Controls.Add( this.bUnpackAll );
			this.Controls.Add( this.bUnpack );
			this.Name = "Form1";
			this.Text = "Pak browser";
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Form1_FormClosed);
			this.ResumeLayout( false );

		}

		// The directory to store files in to open them from the explorer
		private readonly string temppath = Path.Combine( Path.GetTempPath(), "pakbrowser" );

		public Form1()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Windows Forms dialogs and the shell need a single-threaded apartment on the UI thread.
		/// </summary>
		[STAThread]
		static void Main()
		{
			System.Windows.Forms.Application.EnableVisualStyles();
			System.Windows.Forms.Application.SetCompatibleTextRenderingDefault( false );
			System.Windows.Forms.Application.Run( new Form1() );
		}

		private void bOpen_Click(object sender, EventArgs e)
		{
			if( openFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK )
			{
				// The old pak is released and the UI reset before the new open is tried, so a
				// failed open leaves no pak loaded and the unpack buttons stay disabled.
				if( pak != null )
				{
					pak.Dispose();
					pak = null;
					bUnpack.Enabled = false;
					bUnpackAll.Enabled = false;
					lbFiles.Items.Clear();
				}

				try
				{
					pak = new Pak( openFileDialog1.FileName );
				}
				catch( Exception ex )
				{
					System.Windows.Forms.MessageBox.Show( "An error occured trying to open the pak file\n" + ex.Message, "Error" );
					return;
				}

				// The list is filled in fileInfo order, so list item i is entry i; the unpack and
				// double-click handlers depend on this.
				for( int i = 0; i < pak.fileInfo.Length; i++ )
				{
					lbFiles.Items.Add( pak.fileInfo[i].name );
				}

				bUnpack.Enabled = true;
				bUnpackAll.Enabled = true;
			}
		}

		private void bUnpack_Click(object sender, EventArgs e)
		{
			folderBrowserDialog1.Description = "Choose folder to unpack to";
			if( folderBrowserDialog1.ShowDialog() != System.Windows.Forms.DialogResult.OK )
				return;
			foreach( int i in lbFiles.SelectedIndices )
			{
				string target = GetExtractPath( folderBrowserDialog1.SelectedPath, pak.fileInfo[i].name );
				// Entries whose names resolve outside the chosen folder are skipped without
				// notice.
				if( target == null )
					continue;
				// Entry names can contain subfolders, which must exist before the write.
				Directory.CreateDirectory( Path.GetDirectoryName( target ) );
				File.WriteAllBytes( target, pak.GetFileData( i ) );
			}
		}

		private void bUnpackAll_Click(object sender, EventArgs e)
		{
			folderBrowserDialog1.Description = "Choose folder to unpack to";
			if( folderBrowserDialog1.ShowDialog() != System.Windows.Forms.DialogResult.OK )
				return;
			for( int i = 0 ; i < pak.fileInfo.Length ; i++ )
			{
				string target = GetExtractPath( folderBrowserDialog1.SelectedPath, pak.fileInfo[i].name );
				if( target == null )
					continue;
				Directory.CreateDirectory( Path.GetDirectoryName( target ) );
				File.WriteAllBytes( target, pak.GetFileData( i ) );
			}
		}

		// Resolves an entry name below the given folder; returns null if it would end up outside of it
		private static string GetExtractPath( string baseFolder, string entryName )
		{
			// GetFullPath resolves ".." segments, and the trailing separator keeps "C:\out" from
			// matching "C:\output\a". For example, entry "..\x.txt" under "C:\out" becomes
			// "C:\x.txt", fails the prefix check and returns null.
			string basePath = Path.GetFullPath( baseFolder ).TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar ) + Path.DirectorySeparatorChar;
			string target = Path.GetFullPath( Path.Combine( basePath, entryName ) );
			if( !target.StartsWith( basePath, StringComparison.OrdinalIgnoreCase ) )
				return null;
			return target;
		}
		private void bCreate_Click(object sender, EventArgs e)
		{
			folderBrowserDialog1.Description = "Choose folder to pack";
			if( folderBrowserDialog1.ShowDialog() != System.Windows.Forms.DialogResult.OK )
				return;
			if( saveFileDialog1.ShowDialog() != System.Windows.Forms.DialogResult.OK )
				return;
			// Both paths are lowercased so the prefix test ignores case, and the folder gets a
			// trailing separator so that a sibling folder with a longer name is not rejected.
			string savePath = Path.GetFullPath( saveFileDialog1.FileName ).ToLower();
			string folderPath = Path.GetFullPath( folderBrowserDialog1.SelectedPath ).ToLower().TrimEnd( Path.DirectorySeparatorChar ) + Path.DirectorySeparatorChar;
			if( savePath.StartsWith( folderPath ) )
			{
				System.Windows.Forms.MessageBox.Show( "Can't create the pak file inside the folder you're packing!", "Error" );
				return;
			}
			Pak.Create( folderBrowserDialog1.SelectedPath, saveFileDialog1.FileName );
		}

		// Double-click an item in the list to quickly extract it to the temp folder and open it
		private void lbFiles_DoubleClick(object sender, EventArgs e)
		{
			// With several items selected, a double-click acts like "Unpack selected".
			if( lbFiles.SelectedItems.Count > 1 )
			{
				bUnpack_Click( null, null );
				return;
			}
			if( lbFiles.SelectedItems.Count == 0 )
				return;
			Directory.CreateDirectory( temppath );
			string filename = Path.GetFileNameWithoutExtension( pak.fileInfo[lbFiles.SelectedIndex].name );
			string ext = Path.GetExtension( pak.fileInfo[lbFiles.SelectedIndex].name );
			// Name collisions get a numeric tag. If "a.txt" exists, "a0.txt", "a1.txt" and so on
			// are tried, and the first free name is used.
			if( File.Exists( Path.Combine( temppath, filename + ext ) ) )
			{
				int tag = 0;
				for( ; File.Exists( Path.Combine( temppath, filename + tag + ext ) ) ; tag++ );
				filename += tag;
			}
			string tempFile = Path.Combine( temppath, filename + ext );
			File.WriteAllBytes( tempFile, pak.GetFileData( lbFiles.SelectedIndex ) );
			try
			{
				// Opens the file with its associated program. A Win32Exception means the shell
				// could not start a handler for it.
				System.Diagnostics.Process.Start( tempFile );
			}
			catch( System.ComponentModel.Win32Exception )
			{
				// As a fallback, entries of at most 256 KiB (262144 bytes) are opened in Notepad.
				// Larger ones, or a Notepad failure, only show a message.
				if( pak.fileInfo[lbFiles.SelectedIndex].size > 256 * 1024 )
					System.Windows.Forms.MessageBox.Show( "Unable to open file: No default handler available." );
				else
				{
					try
					{
						System.Diagnostics.Process.Start( "notepad.exe", "\"" + tempFile + "\"" );
					}
					catch
					{
						System.Windows.Forms.MessageBox.Show( "Unable to open file: No default handler available." );
					}
				}
			}
		}

		private void Form1_FormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
		{
			if( Directory.Exists( temppath ) )
			{
				try
				{
					// Recursive delete; any error is swallowed so that closing the form never
					// fails because of leftover temp files.
					Directory.Delete( temppath, true );
				}
				catch
				{}
			}
		}
	}
}
