// Stand-in for the camera: a capture device and, on Windows, its capture driver. Which cameras are
// attached comes from the environment variable CAPTURE_DEVICES, names separated by ';' (set but
// empty: none; not set: one, "Stand-in Camera"). An opened camera delivers frames it draws itself
// (camera name, frame number, time) at the rate asked for, until it is stopped.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;

namespace CaptureDriver
{
    public sealed class CaptureDevice
    {
        private const string AttachedSetting = "CAPTURE_DEVICES";

        private readonly object _LockObject = new object();
        private Timer _Timer;
        private int _FrameNumber;

        /// <summary>
        /// Names of the cameras attached now.
        /// </summary>
        public static List<string> AttachedNames()
        {
            string setting = Environment.GetEnvironmentVariable(AttachedSetting);
            if (setting == null)
                return new List<string> { "Stand-in Camera" };
            return setting.Split(';').Select(name => name.Trim()).Where(name => name.Length > 0).ToList();
        }

        /// <summary>
        /// Opens an attached camera.
        /// </summary>
        public CaptureDevice(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>
        /// Raised on a pool thread for each frame; the bitmap is disposed when the handlers return.
        /// </summary>
        public event Action<Bitmap> NewFrame;

        public void Start(int framesPerSecond)
        {
            lock (_LockObject)
            {
                if (_Timer == null)
                    _Timer = new Timer(DeliverFrame, null, 0, 1000 / Math.Max(1, framesPerSecond));
            }
        }

        /// <summary>
        /// No frame is delivered once this returns.
        /// </summary>
        public void Stop()
        {
            lock (_LockObject)
            {
                if (_Timer != null)
                {
                    _Timer.Dispose();
                    _Timer = null;
                }
            }
        }

        private void DeliverFrame(object state)
        {
            lock (_LockObject)
            {
                Action<Bitmap> handler = NewFrame;
                if (_Timer == null || handler == null)
                    return;

                using (Bitmap frame = new Bitmap(640, 480))
                using (Graphics graphics = Graphics.FromImage(frame))
                using (Font font = new Font(FontFamily.GenericSansSerif, 24))
                {
                    graphics.Clear(Color.DarkSlateGray);
                    graphics.DrawString(string.Format("{0}\nframe {1}\n{2:HH:mm:ss.fff}", Name, ++_FrameNumber, DateTime.Now), font, Brushes.White, 20, 20);
                    handler(frame);
                }
            }
        }
    }
}
