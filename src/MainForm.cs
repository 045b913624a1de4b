/*
 * Runs a frame-by-frame picture editor: each menu click collects its input from a dialog or an
 * input box, then calls one of the public command methods through RunCommand, which turns any
 * exception into an error message box. The FrameSelector holds the only FrameManager.
 * SetFrameManager swaps in a new one and closes the old, and closing the window closes the current
 * one. Every command that changes the frames ends with ShowFrame, so the picture box always shows
 * the image at the selector's current slot.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.VisualBasic;

namespace pixflip
{
	/// <summary>
	/// Main window: the strip of frames at the bottom, and a view of the selected frame above it.
	/// Each menu command takes its file names or size from a dialog and hands them to a public
	/// method that carries it out; errors from a command are shown in a message box.
	/// </summary>
	public class MainForm : Form
	{
		public MainForm()
		{
			InitializeComponent();
			// A FrameManager must exist before any handler runs, because the New dialog reads its
			// Width and Height as defaults.
			this.NewAnimation(640, 480);
		}
		
		#region Commands
		
		public void NewAnimation(int width, int height)
		{
			// A size the FrameManager constructor refuses, such as 320 by 0, throws before
			// SetFrameManager runs, so the current animation is kept.
			this.SetFrameManager(new FrameManager(width, height));
		}
		
		public void OpenAnimation(string fileName)
		{
			this.SetFrameManager(FrameManager.FromFile(fileName));
		}
		
		public void SaveAnimation(string fileName)
		{
			_frameSelector.FrameManager.Save(fileName);
		}
		
		/// <summary>
		/// Inserts at index, which may be the add slot. The selection stays where it is.
		/// </summary>
		public void InsertPicture(int index, string fileName)
		{
			// The file is closed once Insert returns or throws, and a file that is not a picture
			// leaves the frame count unchanged.
			using(var stream = File.OpenRead(fileName))
				_frameSelector.FrameManager.Insert(index, stream);
			// With the selection on 0, inserting at 0 moves the old frame to 1, so the view now
			// shows the new picture.
			this.ShowFrame();
		}
		
		public void RemoveFrame()
		{
			// On the add slot RemoveAt throws, and ShowFrame is skipped. Otherwise the frame after
			// the removed one moves into its index, and ShowFrame then shows it.
			_frameSelector.FrameManager.RemoveAt(_frameSelector.Frame);
			this.ShowFrame();
		}
		
		/// <summary>
		/// The old FrameManager is closed only once the new one exists, so a refused size or file
		/// leaves the current animation as it is.
		/// </summary>
		void SetFrameManager(FrameManager frameManager)
		{
			var oldFrameManager = _frameSelector.FrameManager;
			// The selector gets the new manager before the old one is closed, so it never holds a
			// closed manager.
			_frameSelector.FrameManager = frameManager;
			if(oldFrameManager != null)
				oldFrameManager.Close();
			this.ShowFrame();
		}
		
		/// <summary>
		/// The indexer returns null on the add slot, which empties the view.
		/// </summary>
		void ShowFrame()
		{
			_pictureBox.Image = _frameSelector.FrameManager[_frameSelector.Frame];
		}
		
		/// <summary>
		/// Returns true only when the command finished without throwing. The insert handler relies
		/// on this to decide whether to move its index on.
		/// </summary>
		bool RunCommand(MethodInvoker command)
		{
			try
			{
				command();
				return true;
			}
			catch(Exception ex)
			{
				MessageBox.Show(this, ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
		}
		
		#endregion
		
		#region Event handlers
		
		void _newMenuItem_Click(object sender, EventArgs e)
		{
			var width = Interaction.InputBox("Frame width:", "New", _frameSelector.FrameManager.Width.ToString());
			// InputBox returns an empty string both on Cancel and when the field is cleared, and
			// either one drops the command.
			if(width == "")
				return;
			var height = Interaction.InputBox("Frame height:", "New", _frameSelector.FrameManager.Height.ToString());
			if(height == "")
				return;
			// int.Parse runs inside RunCommand, so text such as "abc" shows its FormatException in
			// a message box instead of leaving the handler.
			this.RunCommand(delegate { this.NewAnimation(int.Parse(width), int.Parse(height)); });
		}
		
		void _openMenuItem_Click(object sender, EventArgs e)
		{
			if(_openProjectDialog.ShowDialog(this) == DialogResult.OK)
				this.RunCommand(delegate { this.OpenAnimation(_openProjectDialog.FileName); });
		}
		
		void _saveMenuItem_Click(object sender, EventArgs e)
		{
			if(_saveProjectDialog.ShowDialog(this) == DialogResult.OK)
				this.RunCommand(delegate { this.SaveAnimation(_saveProjectDialog.FileName); });
		}
		
		/// <summary>
		/// Each picture goes after the one before it, so they keep the order in which they were picked.
		/// </summary>
		void _insertMenuItem_Click(object sender, EventArgs e)
		{
			if(_openPictureDialog.ShowDialog(this) != DialogResult.OK)
				return;
			// Starting at the selected slot 1 and picking A, B and C puts them at 1, 2 and 3. If B
			// fails, index stays at 2 and C takes that place.
			int index = _frameSelector.Frame;
			foreach(var fileName in _openPictureDialog.FileNames)
			{
				if(this.RunCommand(delegate { this.InsertPicture(index, fileName); }))
					index++;
			}
		}
		
		void _removeMenuItem_Click(object sender, EventArgs e)
		{
			this.RunCommand(this.RemoveFrame);
		}
		
		void _frameSelector_FrameChange(object sender, EventArgs e)
		{
			// Setting the selector's Frame raises this event, which keeps the view on the newly
			// selected slot.
			this.ShowFrame();
		}
		
		void MainForm_FormClosed(object sender, FormClosedEventArgs e)
		{
			// MainForm's Dispose only disposes components, so this handler is where the last
			// FrameManager gets closed.
			_frameSelector.FrameManager.Close();
		}
		
		#endregion
		
		#region Windows Form Designer generated code
		
		protected override void Dispose(bool disposing)
		{
			if(disposing)
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
		
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.MenuStrip _menuStrip;
		private System.Windows.Forms.ToolStripMenuItem _fileMenuItem;
		private System.Windows.Forms.ToolStripMenuItem _newMenuItem;
		private System.Windows.Forms.ToolStripMenuItem _openMenuItem;
		private System.Windows.Forms.ToolStripMenuItem _saveMenuItem;
		private System.Windows.Forms.ToolStripMenuItem _frameMenuItem;
		private System.Windows.Forms.ToolStripMenuItem _insertMenuItem;
		private System.Windows.Forms.ToolStripMenuItem _removeMenuItem;
		private System.Windows.Forms.PictureBox _pictureBox;
		private pixflip.FrameSelector _frameSelector;
		private System.Windows.Forms.OpenFileDialog _openPictureDialog;
		private System.Windows.Forms.OpenFileDialog _openProjectDialog;
		private System.Windows.Forms.SaveFileDialog _saveProjectDialog;
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this._menuStrip = new System.Windows.Forms.MenuStrip();
			this._fileMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this._newMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this._openMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this._saveMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this._frameMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this._insertMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this._removeMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this._pictureBox = new System.Windows.Forms.PictureBox();
			this._frameSelector = new pixflip.FrameSelector();
			this._openPictureDialog = new System.Windows.Forms.OpenFileDialog();
			this._openProjectDialog = new System.Windows.Forms.OpenFileDialog();
			this._saveProjectDialog = new System.Windows.Forms.SaveFileDialog();
			this._menuStrip.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this._pictureBox)).BeginInit();
			this.SuspendLayout();
			// 
			// _menuStrip
			// 
			this._menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this._fileMenuItem,
			this._frameMenuItem});
			this._menuStrip.Name = "_menuStrip";
			// 
			// _fileMenuItem
			// 
			this._fileMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this._newMenuItem,
			this._openMenuItem,
			this._saveMenuItem});
			this._fileMenuItem.Name = "_fileMenuItem";
			this._fileMenuItem.Text = "&File";
			// 
			// _newMenuItem
			// 
			this._newMenuItem.Name = "_newMenuItem";
			this._newMenuItem.Text = "&New...";
			this._newMenuItem.Click += new System.EventHandler(this._newMenuItem_Click);
			// 
			// _openMenuItem
			// 
			this._openMenuItem.Name = "_openMenuItem";
			this._openMenuItem.Text = "&Open...";
			this._openMenuItem.Click += new System.EventHandler(this._openMenuItem_Click);
			// 
			// _saveMenuItem
			// 
			this._saveMenuItem.Name = "_saveMenuItem";
			this._saveMenuItem.Text = "&Save...";
			this._saveMenuItem.Click += new System.EventHandler(this._saveMenuItem_Click);
			// 
			// _frameMenuItem
			// 
			this._frameMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this._insertMenuItem,
			this._removeMenuItem});
			this._frameMenuItem.Name = "_frameMenuItem";
			this._frameMenuItem.Text = "F&rame";
			// 
			// _insertMenuItem
			// 
			this._insertMenuItem.Name = "_insertMenuItem";
			this._insertMenuItem.Text = "&Insert picture...";
			this._insertMenuItem.Click += new System.EventHandler(this._insertMenuItem_Click);
			// 
			// _removeMenuItem
			// 
			this._removeMenuItem.Name = "_removeMenuItem";
			this._removeMenuItem.Text = "&Remove frame";
			this._removeMenuItem.Click += new System.EventHandler(this._removeMenuItem_Click);
			// 
			// _pictureBox
			// 
			this._pictureBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this._pictureBox.Name = "_pictureBox";
			this._pictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
			// 
			// _frameSelector
			// 
			this._frameSelector.Dock = System.Windows.Forms.DockStyle.Bottom;
			this._frameSelector.Name = "_frameSelector";
			this._frameSelector.FrameChange += new System.EventHandler(this._frameSelector_FrameChange);
			// 
			// _openPictureDialog
			// 
			this._openPictureDialog.Filter = "Pictures|*.bmp;*.gif;*.jpg;*.jpeg;*.png;*.tif;*.tiff|All files|*.*";
			this._openPictureDialog.Multiselect = true;
			// 
			// _openProjectDialog
			// 
			this._openProjectDialog.Filter = "Animations (*.pixflip)|*.pixflip|All files|*.*";
			// 
			// _saveProjectDialog
			// 
			this._saveProjectDialog.DefaultExt = "pixflip";
			this._saveProjectDialog.Filter = "Animations (*.pixflip)|*.pixflip";
			// 
			// MainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(800, 600);
			this.Controls.Add(this._pictureBox);
			this.Controls.Add(this._frameSelector);
			this.Controls.Add(this._menuStrip);
			this.MainMenuStrip = this._menuStrip;
			this.Name = "MainForm";
			this.Text = "pixflip";
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
			this._menuStrip.ResumeLayout(false);
			this._menuStrip.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this._pictureBox)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		
		#endregion
	}
}
