// Stand-in for Topaz's SigPlusNET, the signature pad's control. The pad is a device that cannot be attached here: it counts
// as connected when the environment variable SIGPLUS_TABLET is 1, and the pen on the pad is the mouse on this control.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Topaz
{
    public class SigPlusNET : Control
    {
        private readonly List<List<Point>> strokes = new List<List<Point>>();
        private bool capturing;
        private int encryptionMode, compressionMode, imageXSize, imageYSize, penWidth = 1, justifyX, justifyY;
        private bool antiAlias;

        public event EventHandler PenDown;

        public bool TabletConnectQuery()
        {
            return Environment.GetEnvironmentVariable("SIGPLUS_TABLET") == "1";
        }

        public void SetTabletState(int state)
        {
            capturing = state == 1;
        }

        public int NumberOfTabletPoints()
        {
            return strokes.Sum(stroke => stroke.Count);
        }

        public void ClearTablet()
        {
            strokes.Clear();
            Invalidate();
        }

        public void ClearSigWindow(int location)
        {
            Invalidate();
        }

        public void SetEncryptionMode(int mode) { encryptionMode = mode; }
        public void SetSigCompressionMode(int mode) { compressionMode = mode; }
        public void SetImageXSize(int size) { imageXSize = size; }
        public void SetImageYSize(int size) { imageYSize = size; }
        public void SetImagePenWidth(int width) { penWidth = width; }
        public void SetAntiAliasEnable(bool enable) { antiAlias = enable; }
        public void SetJustifyX(int pixels) { justifyX = pixels; }
        public void SetJustifyY(int pixels) { justifyY = pixels; }

        // The strokes in black on white, scaled from this control's size into the image less the justify margins.
        public Bitmap GetSigImage()
        {
            Bitmap image = new Bitmap(imageXSize, imageYSize);
            using (Graphics g = Graphics.FromImage(image))
            using (Pen pen = new Pen(Color.Black, penWidth))
            {
                g.Clear(Color.White);
                g.SmoothingMode = antiAlias ? SmoothingMode.AntiAlias : SmoothingMode.None;
                g.TranslateTransform(justifyX, justifyY);
                g.ScaleTransform((imageXSize - 2f * justifyX) / Width, (imageYSize - 2f * justifyY) / Height);
                DrawStrokes(g, pen);
            }
            return image;
        }

        /// <summary>
        /// Writes both modes and the points as plain text and applies neither mode; SigPlusNET
        /// writes its own compressed, encrypted signature format.
        /// </summary>
        public void ExportSigFile(string filename)
        {
            using (StreamWriter writer = new StreamWriter(filename))
            {
                writer.WriteLine("EncryptionMode=" + encryptionMode);
                writer.WriteLine("CompressionMode=" + compressionMode);
                foreach (List<Point> stroke in strokes)
                {
                    writer.WriteLine(string.Join(" ", stroke.Select(p => p.X + "," + p.Y)));
                }
            }
        }

        private void DrawStrokes(Graphics g, Pen pen)
        {
            foreach (List<Point> stroke in strokes)
            {
                if (stroke.Count == 1)
                {
                    g.DrawLine(pen, stroke[0], stroke[0] + new Size(1, 0));
                }
                else
                {
                    g.DrawLines(pen, stroke.ToArray());
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (capturing && e.Button == MouseButtons.Left)
            {
                strokes.Add(new List<Point> { e.Location });
                PenDown?.Invoke(this, EventArgs.Empty);
                Invalidate();
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (capturing && e.Button == MouseButtons.Left && strokes.Count > 0)
            {
                strokes[strokes.Count - 1].Add(e.Location);
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen pen = new Pen(ForeColor))
            {
                DrawStrokes(e.Graphics, pen);
            }
        }
    }
}
