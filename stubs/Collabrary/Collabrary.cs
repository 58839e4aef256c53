// Stand-in for the Collabrary library (pictures, JPEG, camera, speaker), which cannot be had: only
// the members this program calls, written from its callers. Pictures and JPEG do the real work with
// System.Drawing; Camera and Speaker are plain stand-ins for the devices.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;

namespace Collabrary
{
	public interface IMemory
	{
		byte[] Bytes { get; }
	}

	/// <summary>
	/// JPEG bytes; serialisable, so it can cross the shared dictionary.
	/// </summary>
	[Serializable]
	public class Buffer : IMemory
	{
		private byte[] bytes;
		public Buffer(byte[] bytes) { this.bytes = bytes; }
		public byte[] Bytes { get { return bytes; } }
	}

	public enum PhotoCopyStyle { PhotoCopyStyleCopy }

	public interface IPhoto
	{
		int Width { get; }
		int Height { get; }
		void Resize(int width, int height, bool smooth);
	}

	public interface IPhotoEx2
	{
		IntPtr Hbitmap { get; }
	}

	public class Photo : IPhoto, IPhotoEx2
	{
		protected Bitmap bitmap;

		public int Width { get { return bitmap.Width; } }
		public int Height { get { return bitmap.Height; } }

		public void Load(string fileName)
		{
			using (Image image = Image.FromFile(fileName))
				bitmap = new Bitmap(image);
		}

		/// <summary>
		/// With no size given, the copy is of the whole picture.
		/// </summary>
		public IPhoto Copy(int x, int y, int width, int height, PhotoCopyStyle style)
		{
			Rectangle area = width == 0 || height == 0 ? new Rectangle(0, 0, Width, Height) : new Rectangle(x, y, width, height);
			return new PhotoClass(bitmap.Clone(area, bitmap.PixelFormat));
		}

		public void Resize(int width, int height, bool smooth)
		{
			Bitmap old = bitmap;
			bitmap = new Bitmap(old, Math.Max(1, width), Math.Max(1, height));
			old.Dispose();
		}

		public IntPtr Hbitmap { get { return bitmap.GetHbitmap(); } }

		internal Bitmap Bitmap { get { return bitmap; } }
	}

	public class PhotoClass : Photo
	{
		public PhotoClass() { }
		public PhotoClass(Bitmap bitmap) { this.bitmap = bitmap; }
	}

	public interface IJPEG
	{
		Buffer Compress(IPhoto photo);
		IPhoto Decompress(IMemory memory);
	}

	public class JPEG : IJPEG
	{
		public Buffer Compress(IPhoto photo)
		{
			MemoryStream m = new MemoryStream();
			((Photo)photo).Bitmap.Save(m, ImageFormat.Jpeg);
			return new Buffer(m.ToArray());
		}

		public IPhoto Decompress(IMemory memory)
		{
			using (Image image = Image.FromStream(new MemoryStream(memory.Bytes)))
				return new PhotoClass(new Bitmap(image));
		}
	}

	public class JPEGClass : JPEG { }

	public delegate void CapturedEventHandler(IPhoto frame);

	/// <summary>
	/// Stand-in for the camera: while FrameRate is above 0 it raises Captured that many times a
	/// second with a made-up picture that changes from frame to frame; 0 stops it.
	/// </summary>
	public class Camera
	{
		private float frameRate;
		private int count;
		private Photo frame;
		private Timer timer;

		public event CapturedEventHandler Captured;

		public Camera()
		{
			timer = new Timer(Tick, null, Timeout.Infinite, Timeout.Infinite);
		}

		public float FrameRate
		{
			get { return frameRate; }
			set
			{
				frameRate = value;
				int period = value > 0 ? (int)(1000 / value) : Timeout.Infinite;
				timer.Change(period, period);
			}
		}

		public IPhoto Frame
		{
			get { lock (this) return frame ?? (frame = NextFrame()); }
		}

		private Photo NextFrame()
		{
			count++;
			Bitmap b = new Bitmap(320, 240);
			using (Graphics g = Graphics.FromImage(b))
			{
				g.Clear(Color.FromArgb((count * 40) % 256, 90, 160));
				g.FillRectangle(Brushes.White, (count * 16) % 320, 100, 32, 32);
			}
			return new PhotoClass(b);
		}

		private void Tick(object state)
		{
			IPhoto current;
			lock (this) current = frame = NextFrame();
			CapturedEventHandler handler = Captured;
			if (handler != null && frameRate > 0)
				handler(current);
		}
	}

	public interface IWaveform { }

	/// <summary>
	/// Stand-in for the speaker: it reports what it is given to play on the trace.
	/// </summary>
	public class Speaker
	{
		public int Buffering { get; set; }
		public int ResyncTimeout { get; set; }

		public void Play(IWaveform waveform)
		{
			Trace.WriteLine("Speaker plays " + waveform);
		}
	}

	public class SpeakerClass : Speaker { }
}
