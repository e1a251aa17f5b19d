/*
 * Drives Main through its public methods and, by reflection, through the protected mouse handlers
 * of the controls it sites. Those controls are the mouse picture box or, while SIGPLUS_TABLET is
 * 1, the pad control. Environment variables are set only for the run of a lambda, so each test
 * picks its own mode. Saved signatures are decoded from the "Base64Signature:" text or the written
 * file back to a JPEG, whose size, and at times pixels, are then checked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using EformActiveX;
using Xunit;

namespace Tests
{
    public class MainTests
    {
        /// <summary>
        /// Pixels are compared as ARGB numbers because Color equality also compares naming, and
        /// GetPixel returns an unnamed color.
        /// </summary>
        private static readonly int Black = Color.Black.ToArgb();

        // Input through the control's own protected handlers, as real mouse or pen input reaches them.
        private static void Raise(Control control, string handler, int x, int y)
        {
            // Control's protected virtual handlers are found with NonPublic; invoking them this
            // way still reaches the override.
            typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
        }

        private static void Drag(Control control, int fromX, int fromY, int toX, int toY)
        {
            // Down, move and up make a two-point stroke, so Signed's stroke runs from (20,30) to
            // (200,90).
            Raise(control, "OnMouseDown", fromX, fromY);
            Raise(control, "OnMouseMove", toX, toY);
            Raise(control, "OnMouseUp", toX, toY);
        }

        private static void With(string variable, Action action)
        {
            Environment.SetEnvironmentVariable(variable, "1");
            try
            {
                action();
            }
            finally
            {
                // Clearing in finally keeps the mode from leaking into later tests, even after a
                // failed assertion.
                Environment.SetEnvironmentVariable(variable, null);
            }
        }

        // A signature drawn on what Init sited: the pad's control with a pad, else the mouse picture box.
        private static Main Signed()
        {
            Main main = new Main();
            main.Init();
            main.EnableTablet();
            Drag(main.Controls[0], 20, 30, 200, 90);
            return main;
        }

        private static Image Jpeg(byte[] bytes)
        {
            Image image = Image.FromStream(new MemoryStream(bytes));
            Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
            return image;
        }

        private static Image DecodeSaved(string saved)
        {
            Assert.StartsWith("Base64Signature:", saved);
            return Jpeg(Convert.FromBase64String(saved.Substring("Base64Signature:".Length)));
        }

        [Fact]
        public void MouseDragDrawsOnlyWhileEnabled()
        {
            Main main = new Main();
            main.Init();
            PictureBox box = Assert.Single(main.Controls.OfType<PictureBox>());
            Assert.Same(main.GetPictureBox(), box);
            // Without a pad, Init sites one white picture box of 240 by 128.
            Assert.Equal(new Size(240, 128), box.Size);
            Assert.Equal(Color.White, box.BackColor);

            main.EnableTablet();
            Drag(box, 10, 20, 100, 20);
            Assert.Equal(Black, ((Bitmap)box.Image).GetPixel(50, 20).ToArgb());

            main.DisableTablet();
            Drag(box, 10, 60, 100, 60);
            Assert.NotEqual(Black, ((Bitmap)box.Image).GetPixel(50, 60).ToArgb());
        }

        [Fact]
        public void TabletModeStartsLightGrey()
        {
            With("SM_86", () =>
            {
                Main main = new Main();
                main.Init();
                Assert.True(main.IsTabletMode());
                // With SM_86 set, the box starts light grey instead of white.
                Assert.Equal(Color.LightGray, main.GetPictureBox().BackColor);
            });
        }

        [Fact]
        public void PenDownAndLeftClickRaiseOnMouseClick()
        {
            List<string> raised = new List<string>();
            With("SIGPLUS_TABLET", () =>
            {
                Main main = Signed();
                Assert.Null(main.GetPictureBox());
                Assert.Contains(main.GetTopazSigPlusControl(), main.Controls.Cast<Control>());
                // The handler is added after Signed, so the drag's own pen down is not recorded;
                // only the later one is.
                main.OnMouseClick += raised.Add;
                Raise(main.GetTopazSigPlusControl(), "OnMouseDown", 5, 5);
            });
            Main mouse = Signed();
            mouse.OnMouseClick += raised.Add;
            // Drag raised no OnMouseClick, so this click is the only mouse entry.
            Raise(mouse.GetPictureBox(), "OnMouseClick", 7, 9);
            Assert.Equal(new[] { "SigPlus Tablet Pen Down", "Mouse Clicked: {X=7,Y=9}" }, raised);
        }

        [Fact]
        public void SaveImageEncodesMouseSignature()
        {
            Main main = new Main();
            main.Init();
            Assert.Equal("", main.SaveImage());

            main = Signed();
            Assert.Equal(new Size(240, 128), DecodeSaved(main.SaveImage()).Size);
            // Sizes keep the 240 by 128 shape. Bounds of 120 by 100 are width-bound, and 120/240 =
            // 0.5 gives 120 by 64. Bounds of 100 by 32 are height-bound, and 32/128 = 0.25 gives
            // 60 by 32.
            Assert.Equal(new Size(120, 64), DecodeSaved(main.SaveImageWithSize(120, 100)).Size);
            Assert.Equal(new Size(60, 32), DecodeSaved(main.SaveImageWithSize(100, 32)).Size);
        }

        [Fact]
        public void SaveImageEncodesPadSignature()
        {
            With("SIGPLUS_TABLET", () =>
            {
                Main main = new Main();
                main.Init();
                main.EnableTablet();
                Assert.Equal("", main.SaveImage());

                main = Signed();
                Bitmap image = (Bitmap)DecodeSaved(main.SaveImage());
                Assert.Equal(new Size(240, 128), image.Size);
                // At x 110 the stroke from (20,30) to (200,90) is at y 30 + 90 * 60/180 = 60;
                // testing half brightness rather than exact black allows for lossy JPEG.
                Assert.True(image.GetPixel(110, 60).GetBrightness() < 0.5f);
                Assert.Equal(new Size(120, 64), DecodeSaved(main.SaveImageWithSize(120, 100)).Size);
            });
        }

        [Fact]
        public void SaveImageToFileAndExportWriteTheSignature()
        {
            // GetTempFileName creates each file empty, so a length of 0 means nothing was written.
            string mouseFile = Path.GetTempFileName(), padFile = Path.GetTempFileName(), sigFile = Path.GetTempFileName();
            // With the setting SignatureFolder, a file outside that folder is not written.
            string config = typeof(Main).Assembly.Location + ".config";
            File.WriteAllText(config, "<configuration><appSettings><add key=\"SignatureFolder\" value=\""
                + Path.Combine(Path.GetTempPath(), "signatures") + "\" /></appSettings></configuration>");
            Main confined = Signed();
            // The config is gone before SaveImageToFile, so the setting must be read by the time
            // Signed returns; the temp file lies outside the signatures folder and stays empty.
            File.Delete(config);
            confined.SaveImageToFile(mouseFile);
            Assert.Equal(0, new FileInfo(mouseFile).Length);

            Signed().SaveImageToFile(mouseFile);
            Assert.Equal(new Size(240, 128), Jpeg(File.ReadAllBytes(mouseFile)).Size);
            With("SIGPLUS_TABLET", () =>
            {
                Main main = Signed();
                main.SaveImageToFile(padFile);
                Assert.Equal(new Size(240, 128), Jpeg(File.ReadAllBytes(padFile)).Size);

                main.SetCompressionMode(2);
                main.SetEncryptionMode(1);
                main.ExportSigPlusSignatureToFile(sigFile);
            });
            // The export lists encryption before compression whatever order they were set in, then
            // the stroke's points in control coordinates, unscaled.
            Assert.Equal(new[] { "EncryptionMode=1", "CompressionMode=2", "20,30 200,90" }, File.ReadAllLines(sigFile));
            foreach (string file in new[] { mouseFile, padFile, sigFile })
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void LoadBase64ImageShowsStoredSignature()
        {
            Main main = new Main();
            main.SetImageXSize(120);
            main.SetImageYSize(100);
            main.SetImageXLocation(5);
            // Without Init, loading sites the picture box using the sizes set first, so 240 by 128
            // fitted in 120 by 100 gives 120 by 64, placed at X 5.
            main.LoadBase64Image(Signed().SaveImage());
            Assert.Contains(main.GetPictureBox(), main.Controls.Cast<Control>());
            Assert.Equal(new Size(120, 64), main.GetPictureBox().Image.Size);
            Assert.Equal(new Point(5, 0), main.GetPictureBox().Location);

            MemoryStream gif = new MemoryStream();
            new Bitmap(48, 24).Save(gif, ImageFormat.Gif);
            // A GIF of 48 by 24 under the prefix "base64:" is shown too; fitted in 120 by 100 it
            // grows by 120/48 = 2.5 to 120 by 60.
            main.LoadBase64Image("base64:" + Convert.ToBase64String(gif.ToArray()));
            Assert.Equal(new Size(120, 60), main.GetPictureBox().Image.Size);
        }

        /// <summary>
        /// Text without a known prefix, text that is not base64, and base64 that is no image each
        /// leave the box without an image and throw nothing.
        /// </summary>
        [Theory]
        [InlineData("no signature here")]
        [InlineData("Base64Signature:not base64!")]
        [InlineData("Base64Signature:AAECAw==")]
        [InlineData("base64:AAECAw==")]
        public void LoadBase64ImageOfBadDataLeavesBoxEmpty(string data)
        {
            Main main = new Main();
            main.LoadBase64Image(data);
            Assert.Null(main.GetPictureBox().Image);
        }

        [Fact]
        public void ResetClearsAndStrokeStringKeepsSignature()
        {
            Main main = Signed();
            main.CreateStrokeString();
            Assert.StartsWith("Base64Signature:", main.GetStrokeString());
            // The stroke string equals what SaveImage returns, here for the mouse and below for
            // the pad.
            Assert.Equal(main.SaveImage(), main.GetStrokeString());

            main.Reset();
            Assert.Equal("", main.SaveImage());

            With("SIGPLUS_TABLET", () =>
            {
                main = Signed();
                main.CreateStrokeString();
                Assert.Equal(main.SaveImage(), main.GetStrokeString());
            });
        }
    }
}
