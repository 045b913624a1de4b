/*
 * Stores animation frames as JPEG-encoded memory streams, each redrawn to a fixed width and height
 * when inserted, and loads or saves them as a binary file. A background thread prefetches the
 * frame after the last one read: the indexer records the index it returned in _lastFrame and
 * signals _getnext, and the thread then decodes the next stream into _nextFrame under the mutex.
 * Insert and RemoveAt change the list, reset _lastFrame to -1, then raise OnInsert or OnRemove
 * with the changed index. Close stops the prefetch thread.
 */
using System;
using System.IO;
using System.Drawing;
using System.Threading;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace pixflip
{
	public class FrameManager
	{
		public delegate void ListEvent(int index);
		public event ListEvent OnInsert;
		public event ListEvent OnRemove;

		List<MemoryStream> _imageStreams;
		/// <summary>
		/// Index last returned by the indexer, or -1 when there is none or the list has changed
		/// since; the prefetch thread decodes the frame at _lastFrame + 1.
		/// </summary>
		int _lastFrame;
		/// <summary>
		/// Decoded image for _lastFrame + 1, or null; held here until the indexer hands it out or
		/// it is replaced.
		/// </summary>
		Image _nextFrame;
		Mutex _lock;
		/// <summary>
		/// Auto-reset, so each indexer read wakes the prefetch thread for one pass.
		/// </summary>
		AutoResetEvent _getnext;
		Thread _nextImageThread;
		
		int _imageHeight;
		int _imageWidth;
	
		void GetNextImageThread()
		{
			while(true)
			{
				_getnext.WaitOne();
				_lock.WaitOne();
				// When the last frame read is the final one, nothing is decoded and the loop waits
				// for the next signal.
				if(_lastFrame + 1 < _imageStreams.Count)
				{
					if(_nextFrame != null)
						_nextFrame.Dispose();
					_nextFrame = Image.FromStream(_imageStreams[_lastFrame + 1]);
				}
				_lock.ReleaseMutex();
			}
		}
		
		public FrameManager(int width, int height)
		{
			if(width > 0)
				_imageWidth = width;
			else
				throw new InvalidDataException("Value must be a positive integer.");
			
			if(height > 0)
				_imageHeight = height;
			else
				throw new InvalidDataException("Value must be a positive integer.");
			
			_imageStreams = new List<MemoryStream>();
			_lock = new Mutex();
			_getnext = new AutoResetEvent(false);
			_lastFrame = -1;

			_nextImageThread = new Thread(new ThreadStart(GetNextImageThread));
			// A background thread, so an instance that is never closed, such as one that FromFile
			// was building when the file was refused, does not keep the process alive.
			_nextImageThread.IsBackground = true;
			_nextImageThread.Start();
		}

		public static FrameManager FromFile(string fileName)
		{
			FrameManager instance = null;
			using(var stream = File.OpenRead(fileName))
			{
				// File layout is a 4-byte width, a 4-byte height, then for each frame a 4-byte
				// length followed by that many bytes of image data, up to end of file.
				byte[] bytes = new byte[4];
				stream.Read(bytes, 0, bytes.Length);
				int width = BitConverter.ToInt32(bytes, 0);
				stream.Read(bytes, 0, bytes.Length);
				int height = BitConverter.ToInt32(bytes, 0);
				// The constructor throws InvalidDataException on a zero or negative width or
				// height.
				instance = new FrameManager(width, height);
				int index = 0;
				while(stream.Read(bytes, 0, bytes.Length) > 0)
				{
					int byteCount = BitConverter.ToInt32(bytes, 0);
					// Rejects negative lengths and lengths past the remaining bytes, such as 5000
					// with 3000 bytes left.
					if(byteCount < 0 || byteCount > stream.Length - stream.Position)
						throw new Exception("Invalid project file.");
					byte[] data = new byte[byteCount];
					if(stream.Read(data, 0, byteCount) != byteCount)
						throw new Exception("Invalid project file.");
					// Each stored frame passes through Insert, so it is redrawn, re-encoded as
					// JPEG and announced through OnInsert.
					instance.Insert(index++, new MemoryStream(data));
				}
			}
			return instance;
		}
		
		public int Height {
			get { return _imageHeight; }
		}
		
		public int Width {
			get { return _imageWidth; }
		}
		
		public void Save(string fileName)
		{
			using(var stream = File.Create(fileName))
			{
				byte[] bytes = BitConverter.GetBytes(_imageWidth);
				stream.Write(bytes, 0, bytes.Length);
				bytes = BitConverter.GetBytes(_imageHeight);
				stream.Write(bytes, 0, bytes.Length);
				foreach (var ms in _imageStreams)
				{
					// Written as an int to match the 4-byte prefix FromFile reads.
					bytes = BitConverter.GetBytes((int)ms.Length);
					stream.Write(bytes, 0, bytes.Length);
					byte[] data = ms.ToArray();
					stream.Write(data, 0, data.Length);
				}
			}
		}
		
		public void Close()
		{
			_nextImageThread.Abort();
		}

		/// <summary>
		/// Returns a new image that the caller must dispose, or null when index is not below Count.
		/// </summary>
		public Image this[int index] {
			get {
				Image frame = null;
				_lock.WaitOne();
				if(index < _imageStreams.Count)
				{
					// Uses the prefetched image only when this read directly follows a read of the
					// previous index and the prefetch thread has decoded it since that read.
					if(_lastFrame >= 0 && _lastFrame == index - 1 && _nextFrame != null)
						frame = _nextFrame;
					else
						frame =  Image.FromStream(_imageStreams[index]);
					
					// An unused prefetched image is disposed; a used one is only detached, since
					// it now belongs to the caller.
					if(_nextFrame != null && _nextFrame != frame)
						_nextFrame.Dispose();
					_nextFrame = null;
					_lastFrame = index;
				}
				_lock.ReleaseMutex();
				// Asks the prefetch thread for index + 1, even when index was out of range.
				_getnext.Set();
				return frame;
			}
		}
		
		public int Count {
			get {
				_lock.WaitOne();
				int count = _imageStreams.Count;
				_lock.ReleaseMutex();
				return count;
			}
		}
		
		public void Insert(int index, Stream image)
		{
			// Index may equal Count, which appends.
			if(index < 0 || index > _imageStreams.Count)
				throw new IndexOutOfRangeException();
			
			var oldImage = Image.FromStream(image);
			// The picture is stretched to the fixed size without keeping its aspect, so 640x480
			// into 320x320 squeezes it horizontally.
			var newImage = new Bitmap(_imageWidth, _imageHeight);
			var graphics = Graphics.FromImage(newImage);
			graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
			graphics.DrawImage(oldImage, new Rectangle(0, 0, _imageWidth, _imageHeight), 0, 0, oldImage.Width, oldImage.Height, GraphicsUnit.Pixel);
			graphics.Dispose();
			oldImage.Dispose();
			
			var stream = new MemoryStream();
			newImage.Save(stream, ImageFormat.Jpeg);
			stream.Position = 0;
			newImage.Dispose();
			_lock.WaitOne();
			if(index == _imageStreams.Count)
				_imageStreams.Add(stream);
			else
				_imageStreams.Insert(index, stream);
			_lock.ReleaseMutex();
			// Prevents the next read from taking a prefetched image whose index has shifted.
			_lastFrame = -1;
			if(OnInsert != null)
				OnInsert(index);
		}
		
		public void RemoveAt(int index)
		{
			if(index < 0 || index >= _imageStreams.Count)
				throw new IndexOutOfRangeException();
			_lock.WaitOne();
			_imageStreams.RemoveAt(index);
			_lock.ReleaseMutex();
			_lastFrame = -1;
			if(OnRemove != null)
				OnRemove(index);
		}
	}
}
