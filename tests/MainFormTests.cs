/*
 * Each test builds a fresh MainForm, which starts on an empty 640x480 animation, and finds its
 * FrameSelector among the form's controls. The tests then call the form's public commands and
 * check the selector's FrameManager and the picture box image. Pixels are checked at 320,240 with
 * FrameManagerTests helpers, on solid red and blue pictures. A manager counts as closed once its
 * private _nextImageThread has ended.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace pixflip.Tests
{
	/// <summary>
	/// Runs each command of the main window through the method that its menu item calls.
	/// </summary>
	public class MainFormTests : IDisposable
	{
		MainForm _form;
		FrameSelector _selector;
		
		public MainFormTests()
		{
			_form = new MainForm();
			// Single throws unless exactly one FrameSelector is among the form's direct controls.
			_selector = _form.Controls.OfType<FrameSelector>().Single();
		}
		
		public void Dispose()
		{
			// Disposing the form only disposes its components, so the test closes the current
			// manager itself.
			_selector.FrameManager.Close();
			_form.Dispose();
		}
		
		#region Helpers
		
		Image View {
			get { return _form.Controls.OfType<PictureBox>().Single().Image; }
		}
		
		static bool IsClosed(FrameManager frameManager)
		{
			// Join waits up to 5000 ms and returns false if the thread is still running, so a
			// manager that is not closed fails the assertion.
			var thread = (Thread)typeof(FrameManager).GetField("_nextImageThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(frameManager);
			return thread.Join(5000);
		}
		
		void InsertRedAndBlue()
		{
			// Both inserts leave the selection on 0, so the view shows red, with blue at index 1.
			_form.InsertPicture(0, FrameManagerTests.PictureFile(Color.Red));
			_form.InsertPicture(1, FrameManagerTests.PictureFile(Color.Blue));
		}
		
		#endregion
		
		[Fact]
		public void StartsOnAnEmpty640x480Animation()
		{
			Assert.Equal(640, _selector.FrameManager.Width);
			Assert.Equal(480, _selector.FrameManager.Height);
			Assert.Equal(0, _selector.FrameManager.Count);
			Assert.Equal(DockStyle.Bottom, _selector.Dock);
			// An empty animation has only the add slot, and that slot's image is null.
			Assert.Null(this.View);
			
			// A window narrower than the strip is tall still paints the strip.
			_form.ClientSize = new Size(100, 300);
			// The check passes if painting into a bitmap of the strip's size does not throw.
			using(var bitmap = new Bitmap(_selector.Width, _selector.Height))
				_selector.DrawToBitmap(bitmap, _selector.ClientRectangle);
		}
		
		[Fact]
		public void NewStartsAnEmptyAnimationAndRefusesASizeThatIsNotPositive()
		{
			this.InsertRedAndBlue();
			_form.NewAnimation(320, 240);
			var frameManager = _selector.FrameManager;
			Assert.Equal(new Size(320, 240), new Size(frameManager.Width, frameManager.Height));
			Assert.Equal(0, frameManager.Count);
			
			var ex = Assert.Throws<InvalidDataException>(() => _form.NewAnimation(320, 0));
			Assert.Equal("Value must be a positive integer.", ex.Message);
			// Same shows that the refused size never reached SetFrameManager.
			Assert.Same(frameManager, _selector.FrameManager);
		}
		
		[Fact]
		public void InsertPictureAddsAFrameAndRefusesAFileThatIsNotAPicture()
		{
			this.InsertRedAndBlue();
			Assert.Equal(2, _selector.FrameManager.Count);
			FrameManagerTests.AssertColor(Color.Red, this.View, 320, 240);
			
			var fileName = Path.GetTempFileName();
			File.WriteAllText(fileName, "not a picture");
			// Index 2 is the add slot after two frames, and text is not a picture.
			Assert.ThrowsAny<Exception>(() => _form.InsertPicture(2, fileName));
			Assert.Equal(2, _selector.FrameManager.Count);
		}
		
		[Fact]
		public void RemoveFrameRemovesTheSelectedFrameButNotTheAddSlot()
		{
			this.InsertRedAndBlue();
			// The selection is 0, so red is removed and blue moves into index 0.
			_form.RemoveFrame();
			Assert.Equal(1, _selector.FrameManager.Count);
			FrameManagerTests.AssertColor(Color.Blue, this.View, 320, 240);
			
			// With one frame left, slot 1 is the add slot, which RemoveFrame refuses.
			_selector.Frame = 1;
			Assert.Throws<IndexOutOfRangeException>(() => _form.RemoveFrame());
			Assert.Equal(1, _selector.FrameManager.Count);
		}
		
		[Fact]
		public void SelectingASlotShowsItsFrame()
		{
			this.InsertRedAndBlue();
			_selector.Frame = 1;
			FrameManagerTests.AssertColor(Color.Blue, this.View, 320, 240);
			_selector.Frame = 2;
			Assert.Null(this.View);
			
			// A strip with no FrameChange handler selects too.
			var selector = new FrameSelector();
			selector.FrameManager = _selector.FrameManager;
			selector.Frame = 1;
			Assert.Equal(1, selector.Frame);
		}
		
		[Fact]
		public void SaveAndOpenRestoreTheAnimation()
		{
			var fileName = Path.GetTempFileName();
			this.InsertRedAndBlue();
			_form.SaveAnimation(fileName);
			// Replacing the 640x480 animation closes it, and previous then holds the 32x32 one
			// that Open must close.
			_form.NewAnimation(32, 32);
			var previous = _selector.FrameManager;
			
			_form.OpenAnimation(fileName);
			Assert.True(IsClosed(previous));
			// The width comes from the saved file, not from the 32 by 32 animation it replaced.
			Assert.Equal(640, _selector.FrameManager.Width);
			Assert.Equal(2, _selector.FrameManager.Count);
			FrameManagerTests.AssertColor(Color.Red, this.View, 320, 240);
		}
		
		[Fact]
		public void OpenRefusesACutProjectFile()
		{
			var fileName = Path.GetTempFileName();
			this.InsertRedAndBlue();
			_form.SaveAnimation(fileName);
			var bytes = File.ReadAllBytes(fileName);
			// Dropping the last 50 bytes leaves a project file that ends early.
			File.WriteAllBytes(fileName, bytes.Take(bytes.Length - 50).ToArray());
			var current = _selector.FrameManager;
			
			Assert.Equal("Invalid project file.", Assert.ThrowsAny<Exception>(() => _form.OpenAnimation(fileName)).Message);
			Assert.Same(current, _selector.FrameManager);
		}
		
		[Fact]
		public void ClosingTheWindowClosesTheFrameManager()
		{
			var frameManager = _selector.FrameManager;
			_form.Show();
			// Close raises FormClosed, whose handler closes the manager.
			_form.Close();
			Assert.True(IsClosed(frameManager));
		}
	}
}
