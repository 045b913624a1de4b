/*
 * Tests FrameManager with xUnit: size checks in the constructor, range checks and stretching on
 * Insert, repeated reads by index, and a Save then FromFile round trip. Helpers build
 * single-colour PNG streams in memory and compare pixels within a per-channel tolerance. Tests
 * close their manager in a finally block so a failed assertion still closes it.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using Xunit;

namespace pixflip.Tests
{
	public class FrameManagerTests
	{
		/// <summary>
		/// Distinct colours, so frames inserted in order can be told apart by one pixel.
		/// </summary>
		static readonly Color[] Colors = { Color.Red, Color.Lime, Color.Blue, Color.Yellow, Color.White, Color.Black };
		
		#region Helpers
		
		internal static MemoryStream Picture(Color color, int width, int height)
		{
			var stream = new MemoryStream();
			using(var bitmap = new Bitmap(width, height))
			{
				using(var graphics = Graphics.FromImage(bitmap))
					graphics.Clear(color);
				bitmap.Save(stream, ImageFormat.Png);
			}
			// Saving leaves the position at the end; without the rewind a reader would find no
			// data.
			stream.Position = 0;
			return stream;
		}
		
		internal static string PictureFile(Color color)
		{
			var fileName = Path.GetTempFileName();
			File.WriteAllBytes(fileName, Picture(color, 40, 30).ToArray());
			return fileName;
		}
		
		/// <summary>
		/// JPEG moves colours a little, so each channel may be off by 40.
		/// </summary>
		internal static void AssertColor(Color expected, Image image, int x, int y)
		{
			var actual = ((Bitmap)image).GetPixel(x, y);
			Assert.True(Math.Abs(expected.R - actual.R) < 40 && Math.Abs(expected.G - actual.G) < 40 && Math.Abs(expected.B - actual.B) < 40,
				string.Format("expected {0} at {1},{2}, got {3}", expected, x, y, actual));
		}
		
		#endregion
		
		[Fact]
		public void SizeMustBePositive()
		{
			Assert.Equal("Value must be a positive integer.", Assert.Throws<InvalidDataException>(() => new FrameManager(0, 48)).Message);
			Assert.Throws<InvalidDataException>(() => new FrameManager(64, -1));
		}
		
		[Fact]
		public void InsertChecksItsRangeAndStretchesToTheFrameSize()
		{
			var frameManager = new FrameManager(64, 48);
			try
			{
				// On an empty manager both -1 and 1 are refused, so valid insert positions run
				// from 0 to Count.
				Assert.Throws<IndexOutOfRangeException>(() => frameManager.Insert(-1, Picture(Color.Red, 8, 8)));
				Assert.Throws<IndexOutOfRangeException>(() => frameManager.Insert(1, Picture(Color.Red, 8, 8)));
				Assert.Equal(0, frameManager.Count);
				
				// A tall picture, red on its left half and blue on its right, fills the whole frame.
				var picture = new Bitmap(10, 30);
				using(var graphics = Graphics.FromImage(picture))
				{
					graphics.Clear(Color.Blue);
					graphics.FillRectangle(Brushes.Red, 0, 0, 5, 30);
				}
				var stream = new MemoryStream();
				picture.Save(stream, ImageFormat.Png);
				stream.Position = 0;
				frameManager.Insert(0, stream);
				
				var frame = frameManager[0];
				Assert.Equal(new Size(64, 48), frame.Size);
				// If the aspect ratio were kept, the 10x30 picture scaled to height 48 would be 16
				// wide, centred over x 24 to 40, so x 10 and 54 would miss it; red at 10 and blue
				// at 54 show it is stretched to 64x48.
				AssertColor(Color.Red, frame, 10, 24);
				AssertColor(Color.Blue, frame, 54, 24);
			}
			finally
			{
				frameManager.Close();
			}
		}
		
		[Fact]
		public void ReadingInOrderReturnsEachFrame()
		{
			var frameManager = new FrameManager(64, 48);
			try
			{
				// Inserting at Count appends, so frame i holds Colors[i].
				foreach(var color in Colors)
					frameManager.Insert(frameManager.Count, Picture(color, 16, 12));
				// The second pass checks that earlier reads leave every frame readable again.
				for(int pass = 0; pass < 2; pass++)
				{
					for(int i = 0; i < Colors.Length; i++)
						AssertColor(Colors[i], frameManager[i], 32, 24);
				}
			}
			finally
			{
				frameManager.Close();
			}
		}
		
		[Fact]
		public void SaveAndFromFileKeepEveryFrameAndTheSize()
		{
			var fileName = Path.GetTempFileName();
			var frameManager = new FrameManager(64, 48);
			for(int i = 0; i < 3; i++)
				frameManager.Insert(i, Picture(Colors[i], 16, 12));
			frameManager.Save(fileName);
			// The manager is closed before FromFile opens the same file.
			frameManager.Close();
			
			frameManager = FrameManager.FromFile(fileName);
			try
			{
				Assert.Equal(64, frameManager.Width);
				Assert.Equal(48, frameManager.Height);
				Assert.Equal(3, frameManager.Count);
				for(int i = 0; i < 3; i++)
					AssertColor(Colors[i], frameManager[i], 32, 24);
			}
			finally
			{
				frameManager.Close();
			}
		}
	}
}
