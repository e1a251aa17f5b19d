/*
 * Hosts a COM-visible Windows Forms control that captures a signature and returns it to the
 * hosting script as a base64 JPEG string or as a file. The signature comes either from a Topaz
 * SigPlus tablet or from mouse or touch drawing on a PictureBox. Init picks the path by asking
 * SigPlusNET whether a tablet is connected, and the flags usingSigPlusTablet and usingMouse then
 * route EnableTablet, DisableTablet, hover colours, Clear and the save methods. The expected order
 * is Init, EnableTablet, capture, then SaveImage, CreateStrokeString or SaveImageToFile, with
 * Clear or Reset to start over. LoadBase64Image shows a stored signature, and clicks and pen-downs
 * reach COM clients through the OnMouseClick event.
 */
using Topaz;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Configuration;
using System.Reflection;
using System.Linq;
using MSINKAUTLib;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using Microsoft.Win32;

namespace EformActiveX
{
    /// <summary>
    /// COM event source interface for Main. ComSourceInterfaces on the class connects this DispId 1
    /// member to the OnMouseClick event by name, so a script host that sinks events receives each
    /// message string.
    /// </summary>
    [ComVisibleAttribute(true)]
    [GuidAttribute("5EF35248-9B3D-4440-9623-57EA9ACC24AB")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IActiveXEvents
    {
        [DispId(1)]
        void OnMouseClick(string data);
    }

    /// <summary>
    /// ComVisible(true) with an AutoDual class interface lets the script host call the control's
    /// public methods directly. The ProgId is the name scripts use to create it.
    /// </summary>
    [ComVisible(true)]
    [ProgId("EformActiveX.Main")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [GuidAttribute("73BF586A-441B-43EB-96D8-6997759499E9")]
    [ComSourceInterfaces(typeof(IActiveXEvents))]
    public class Main : UserControl
    {
        /// <summary>
        /// Win32 metric query. IsTabletPC, IsSlateMode and IsTouchEnabled each pass a metric index
        /// and read a positive or nonzero result as true.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int GetSystemMetrics(int nIndex);

        /// <summary>
        /// Signature of the COM event. Its only argument is a human-readable description such as a
        /// click position.
        /// </summary>
        public delegate void OnMouseClickHandler(string data);
        public event OnMouseClickHandler OnMouseClick;

        //Local Image and picturebox properties
        private PictureBox pictureBox;

        //SigPlusNET instance variable
        private SigPlusNET sigPlusNET;

        // Default x location: DEFAULTXLOCATION
        private int xLocation;

        // Default y location: DEFAULTYLOCATION
        private int yLocation;

        // Default x size: DEFAULTXSIZE 
        private int xSize = DEFAULTXSIZE;

        // Default y size: DEFAULTYSIZE
        private int ySize = DEFAULTYSIZE;

        // Default compression mode: DEFAULTCOMPRESSIONMODE)
        private int compressionMode;

        // Default pen width: DEFAULTPENWIDTH
        private int penWidth = DEFAULTPENWIDTH;

        /// <summary>
        /// Kept only for GetInkSize and SetInkSize. No drawing or saving code in this class reads
        /// it.
        /// </summary>
        private int inkSize;

        // Default encription mode: DEFAULTENCRYPTIONMODE
        private int encryptionMode;

        //Mouse getters
        private Point? _Previous = null;

        /// <summary>
        /// Set by Init when TabletConnectQuery succeeds. It sends EnableTablet, DisableTablet,
        /// Clear, SaveImage and SaveImageToFile down the SigPlus path.
        /// </summary>
        private bool usingSigPlusTablet = false;

        /// <summary>
        /// Set on the mouse path. The mouse enable, disable and hover-setup methods do nothing
        /// while it is false.
        /// </summary>
        private bool usingMouse = false;
        private string version = "2.0.5";
        /// <summary>
        /// Set whenever CreatePictureBox runs. Clear therefore also disposes a box made by
        /// LoadBase64Image while in tablet mode.
        /// </summary>
        private bool hasPictureBox = false;
        /// <summary>
        /// When true, logIt shows each message in a MessageBox. Otherwise logging is silent.
        /// </summary>
        private bool debug = false;
        /// <summary>
        /// Path of this assembly. The constructor uses it to open the assembly's own .config file
        /// rather than the host's.
        /// </summary>
        private string dllPath;
        /// <summary>
        /// Configuration read by InSignatureFolder for the SignatureFolder app setting.
        /// </summary>
        private Configuration dllConfig;

        const int DEFAULTXSIZE = 240;
        const int DEFAULTYSIZE = 128;
        const int DEFAULTCOMPRESSIONMODE = 1;
        const int DEFAULTENCRYPTIONMODE = 0;

        /// <summary>
        /// Prefix placed on every string from SaveImage. LoadBase64Image treats input containing it
        /// as base64 image bytes.
        /// </summary>
        const string constBase64Signature = "Base64Signature:";
        /// <summary>
        /// Prefix that LoadBase64Image treats as base64 ink data, which it converts to GIF through
        /// InkPicture.
        /// </summary>
        const string constBase64 = "base64:";
        readonly int SM_CONVERTIBLESLATEMODE = 0x2003;
        readonly int SM_TABLETPC = 0x56;
        const int ENABLETABLET = 1;
        const int DISABLETABLET = 0;
        const int DEFAULTXLOCATION = 0;
        const int DEFAULTYLOCATION = 0;
        const int DEFAULTPENWIDTH = 1;

        //Tablet remote getters
        [ComVisibleAttribute(true)]
        public string StrokeString = "";

        /// <summary>
        /// Captured from IsTabletMode when the picture box is created. It selects the light grey
        /// background, skips click and hover handlers, and lets drawing suspend scrolling.
        /// </summary>
        private bool isTouch = false;

        /// <summary>
        /// Sets default sizes and modes. Size setters must be called before Init to affect the
        /// created controls.
        /// </summary>
        public Main()
        {
            // Grab our DLL settings
            dllPath = Assembly.GetExecutingAssembly().Location;
            // Opens the configuration file that belongs to the DLL path. The host executable's own
            // file would not carry the SignatureFolder setting.
            dllConfig = ConfigurationManager.OpenExeConfiguration(dllPath);

            // Initially create object with defaults
            xSize = DEFAULTXSIZE;
            ySize = DEFAULTYSIZE;
            compressionMode = DEFAULTCOMPRESSIONMODE;
            encryptionMode = DEFAULTENCRYPTIONMODE;

            // Seeds the event with an empty handler, so PenDownHandler and MouseClickHandler can
            // invoke it without a null check when no COM client has subscribed.
            OnMouseClick = new OnMouseClickHandler(Main_OnMouseClick);
        }

        [ComVisibleAttribute(true)]
        public bool GetDebug()
        {
            return debug;
        }

        [ComVisibleAttribute(true)]
        public void SetDebug(bool debug)
        {
            this.debug = debug;
        }

        /// <summary>
        /// Shows the message only in debug mode. If MessageBox.Show throws, the exception text is
        /// shown in a second box instead of propagating.
        /// </summary>
        private void logIt(string message)
        {
            if (debug)
            {
                try
                {
                    MessageBox.Show(message);
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                }
            }
        }

        private void Main_OnMouseClick(string data)
        {

        }

        [ComVisibleAttribute(true)]
        public bool IsTabletMode()
        {
            return IsTabletPC();
        }

        private bool IsTabletPC()
        {
            return GetSystemMetrics(SM_TABLETPC) != 0;
        }

        private bool IsSlateMode()
        {
            return GetSystemMetrics(SM_CONVERTIBLESLATEMODE) != 0;
        }

        /// <summary>
        /// Uses the maximum-touches metric. Any count above zero means the machine reports touch
        /// input.
        /// </summary>
        public static bool IsTouchEnabled()
        {
            const int SM_MAXIMUMTOUCHES = 149;
            return GetSystemMetrics(SM_MAXIMUMTOUCHES) > 0;
        }

        /// <summary>
        /// Chooses the capture path. When no tablet is found, the picture box is added without
        /// drawing handlers, so nothing can be drawn until EnableTablet runs. Any exception is
        /// shown to the user, not thrown to the script.
        /// </summary>
        [ComVisibleAttribute(true)]
        public void Init()
        {
            try
            {
                if (IsTabletConnected()) //use the tablet if one is connected
                {
                    usingSigPlusTablet = true;
                    InitializeSigPlusControl();
                }
                else
                {
                    usingMouse = true;
                    InitializeMousePictureBoxDisabled(); //we start disabled!
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("ERROR: Unable to initialize: " + e.Message);
            }
        }

        public SigPlusNET GetTopazSigPlusControl()
        {
            return sigPlusNET;
        }

        public void SetTopazSigPlusControl(SigPlusNET control)
        {
            this.sigPlusNET = control;
        }

        //setup the tablet control
        private void InitializeSigPlusControl()
        {
            // Creates a fresh SigPlusNET, replacing the instance IsTabletConnected may have made
            // for the query. It is sized from the current image size and added to this control at
            // the origin.
            SetTopazSigPlusControl(new SigPlusNET());
            GetTopazSigPlusControl().PenDown += new System.EventHandler(PenDownHandler);

            GetTopazSigPlusControl().BackColor = Color.White;
            GetTopazSigPlusControl().ForeColor = System.Drawing.Color.Black;
            GetTopazSigPlusControl().Location = new System.Drawing.Point(0, 0);
            GetTopazSigPlusControl().Name = "sigPlusNET1";
            GetTopazSigPlusControl().Size = new System.Drawing.Size(this.GetImageXSize(), this.GetImageYSize());
            GetTopazSigPlusControl().TabIndex = 11;
            GetTopazSigPlusControl().MouseClick += new MouseEventHandler(MouseClickHandler);
            GetTopazSigPlusControl().MouseEnter += new EventHandler(MouseHoverHandler);
            GetTopazSigPlusControl().MouseLeave += new EventHandler(MouseUnhoverHandler);
            this.Controls.Add(GetTopazSigPlusControl());
        }

        /// <summary>
        /// Turns tablet capture on and attaches the hover colour handlers. Each call adds another
        /// subscription of the same handlers.
        /// </summary>
        private void EnableSigPlusControl()
        {

            if (GetTopazSigPlusControl() == null)
            {
                logIt("Topaz control is blank.");
            }
            GetTopazSigPlusControl().MouseEnter += new EventHandler(MouseHoverHandler);
            GetTopazSigPlusControl().MouseLeave += new EventHandler(MouseUnhoverHandler);
            GetTopazSigPlusControl().SetTabletState(ENABLETABLET);
        }

        private void DisableSigPlusControl()
        {
            GetTopazSigPlusControl().SetTabletState(DISABLETABLET);
        }

        /// <summary>
        /// Enables capture on whichever path Init chose. Errors are logged through logIt rather
        /// than thrown to the caller.
        /// </summary>
        [ComVisibleAttribute(true)]
        public void EnableTablet()
        {
            try
            {
                if (usingSigPlusTablet)
                {
                    EnableSigPlusControl();
                }
                else
                {
                    EnableMousePictureBox();
                }
            }
            catch (Exception e)
            {
                logIt(e.Message);
            }
        }

        [ComVisibleAttribute(true)]
        public void DisableTablet()
        {
            if (usingSigPlusTablet)
            {
                DisableSigPlusControl();
            }
            else
            {
                DisableMousePictureBox();
            }
        }

        public PictureBox GetPictureBox()
        {
            return this.pictureBox;
        }

        public void SetPictureBox(PictureBox pictureBox)
        {
            this.pictureBox = pictureBox;
        }

        /// <summary>
        /// Builds a new PictureBox of the configured image size and replaces any earlier reference.
        /// Touch machines get a grey background as a visible writing area; others get white until
        /// hovered.
        /// </summary>
        private void CreatePictureBox()
        {
            isTouch = IsTabletMode();
            Size size = new Size(GetImageXSize(), GetImageYSize());
            SetPictureBox(new System.Windows.Forms.PictureBox());
            if (isTouch)
            {
                GetPictureBox().BackColor = Color.LightGray;
            }
            else
            {
                GetPictureBox().BackColor = Color.White;
            }
            GetPictureBox().Size = size;
            hasPictureBox = true;
        }

        //initialize mouse picturebox
        private void InitializeMousePictureBox()
        {
            // Unlike the disabled variant below, this attaches the drawing handlers at creation
            // time. On touch machines it leaves out click and hover.
            CreatePictureBox();
            GetPictureBox().MouseDown += new MouseEventHandler(MouseDownHandler);
            GetPictureBox().MouseMove += new MouseEventHandler(MouseMoveHandler);
            GetPictureBox().MouseUp += new MouseEventHandler(MouseUpHandler);
            if (!isTouch)
            {
                GetPictureBox().MouseClick += new MouseEventHandler(MouseClickHandler);
                SetupMouseHoverEvents(); //add the hovers
            }
            this.Controls.Add(GetPictureBox());

        }

        //disable the mouse picturebox
        private void InitializeMousePictureBoxDisabled()
        {
            // Mouse-path setup used by Init. The box is created and shown, but it has no drawing
            // handlers until EnableMousePictureBox attaches them.
            if (!usingMouse)
            {
                usingMouse = true;
            }
            CreatePictureBox();
            this.Controls.Add(GetPictureBox());
        }

        /*
        * Primary functions
        */
        private void EnableMousePictureBox()
        {
            // Attaches the drawing handlers, and on non-touch machines also click and hover.
            // Calling it twice subscribes each handler twice.
            if (usingMouse)
            {
                GetPictureBox().MouseDown += new MouseEventHandler(MouseDownHandler);
                GetPictureBox().MouseMove += new MouseEventHandler(MouseMoveHandler);
                GetPictureBox().MouseUp += new MouseEventHandler(MouseUpHandler);
                if (!isTouch)
                {
                    GetPictureBox().MouseClick += new MouseEventHandler(MouseClickHandler);
                    SetupMouseHoverEvents();
                }
                //enable events to the PictureBox
                GetPictureBox().Refresh();
            }
        }

        private void SetupMouseHoverEvents()
        {
            if (usingMouse)
            {
                GetPictureBox().MouseEnter += new EventHandler(MouseHoverHandler);
                GetPictureBox().MouseLeave += new EventHandler(MouseUnhoverHandler);
            }
        }

        private void DisableMouseHoverEvents()
        {
            if (usingMouse)
            {
                GetPictureBox().MouseEnter -= new EventHandler(MouseHoverHandler);
                GetPictureBox().MouseLeave -= new EventHandler(MouseUnhoverHandler);
            }
        }

        /// <summary>
        /// Removing with new delegate instances works because C# delegate equality compares target
        /// and method. Hover handlers stay attached, so the box still changes colour while
        /// disabled.
        /// </summary>
        private void DisableMousePictureBox()
        {
            if (usingMouse)
            {
                GetPictureBox().MouseClick -= new MouseEventHandler(MouseClickHandler);
                GetPictureBox().MouseDown -= new MouseEventHandler(MouseDownHandler);
                GetPictureBox().MouseMove -= new MouseEventHandler(MouseMoveHandler);
                GetPictureBox().MouseUp -= new MouseEventHandler(MouseUpHandler);
                GetPictureBox().Refresh();
            }
        }

        /// <summary>
        /// Stops and clears the tablet, then disposes the SigPlus control and the picture box.
        /// Neither reference is set to null, so Init is needed before further use.
        /// </summary>
        [ComVisibleAttribute(true)]
        public void Clear()
        {
            if (usingSigPlusTablet)
            {
                GetTopazSigPlusControl().SetTabletState(DISABLETABLET);
                GetTopazSigPlusControl().ClearSigWindow(0);
                GetTopazSigPlusControl().ClearTablet();
                GetTopazSigPlusControl().Dispose();
            }
            if (usingMouse || hasPictureBox)
            {
                //we clear othwerwise we get a "naked panel" :)
                GetPictureBox().Dispose();
            }
        }

        /// <summary>
        /// Clear followed by Init. This re-queries the tablet and builds new controls in place of
        /// the disposed ones.
        /// </summary>
        [ComVisibleAttribute(true)]
        public void Reset()
        {
            Clear();
            Init();
        }

        [ComVisibleAttribute(true)]
        public string GetVersion()
        {
            return version;
        }

        [ComVisibleAttribute(true)]
        public int GetImageXSize()
        {
            return xSize;
        }

        [ComVisibleAttribute(true)]
        public void SetImageXSize(int size)
        {
            this.xSize = size;
        }

        [ComVisibleAttribute(true)]
        public int GetImageYSize()
        {
            return ySize;
        }

        [ComVisibleAttribute(true)]
        public void SetImageYSize(int size)
        {
            this.ySize = size;
        }

        [ComVisibleAttribute(true)]
        public int GetImageXLocation()
        {
            return this.xLocation;
        }

        [ComVisibleAttribute(true)]
        public void SetImageXLocation(int location)
        {
            this.xLocation = location;
        }

        [ComVisibleAttribute(true)]
        public int GetImageYLocation()
        {
            return this.yLocation;
        }

        /// <summary>
        /// Width of the primary screen in pixels, returned as a string by concatenating an empty
        /// string.
        /// </summary>
        [ComVisibleAttribute(true)]
        public string GetScreenWidth()
        {
            return Screen.PrimaryScreen.Bounds.Width + "";
        }

        [ComVisibleAttribute(true)]
        public string GetScreenHeight()
        {
            return Screen.PrimaryScreen.Bounds.Height + "";
        }

        [ComVisibleAttribute(true)]
        public void SetImageYLocation(int location)
        {
            this.yLocation = location;
        }

        // Compression mode: DEFAULTCOMPRESSIONMODE
        public int GetCompressionMode()
        {
            return this.compressionMode;
        }

        // Set compression mode
        public void SetCompressionMode(int compression)
        {
            this.compressionMode = compression;
        }

        // Encryption mode: DEFAULTENCRYPTIONMODE 
        public int GetEncryptionMode()
        {
            return this.encryptionMode;
        }

        // Set encryption mode
        public void SetEncryptionMode(int mode)
        {
            this.encryptionMode = mode;
        }

        // Return pen width
        [ComVisibleAttribute(true)]
        public int GetPenWidth()
        {
            return this.penWidth;
        }

        // Set pen width
        [ComVisibleAttribute(true)]
        public void SetPenWidth(int width)
        {
            this.penWidth = width;
        }

        [ComVisibleAttribute(true)]
        public int GetInkSize()
        {
            return this.inkSize;
        }

        [ComVisibleAttribute(true)]
        public void SetInkSize(int size)
        {
            this.inkSize = size;
        }

        /// <summary>
        /// Creates a SigPlusNET on first use so the query has an instance to run on. It returns the
        /// control's TabletConnectQuery result.
        /// </summary>
        [ComVisibleAttribute(true)]
        public bool IsTabletConnected()
        {
            if (GetTopazSigPlusControl() == null)
            {
                SetTopazSigPlusControl(new SigPlusNET());
            }
            return GetTopazSigPlusControl().TabletConnectQuery();
        }

        //SigPlusNET pen down detection
        private void PenDownHandler(System.Object sender, System.EventArgs e)
        {
            OnMouseClick("SigPlus Tablet Pen Down");
        }

        //picturebox hover
        private void MouseHoverHandler(object sender, EventArgs e)
        {
            if (usingMouse)
            {
                GetPictureBox().BackColor = Color.LightGray;
            }
            else
            {
                GetTopazSigPlusControl().BackColor = Color.LightGray;
            }
        }

        //picturebox no hover
        private void MouseUnhoverHandler(object sender, EventArgs e)
        {
            if (usingMouse)
            {
                GetPictureBox().BackColor = Color.White;
            }
            else
            {
                GetTopazSigPlusControl().BackColor = Color.White;
            }
        }

        /// <summary>
        /// Only the left button raises the event. A click at (10,20) sends "Mouse Clicked:
        /// {X=10,Y=20}", which is the Point.ToString format.
        /// </summary>
        private void MouseClickHandler(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                OnMouseClick("Mouse Clicked: " + e.Location.ToString());
            }
        }

        /// <summary>
        /// Starts a stroke by storing the start point. On touch machines it turns off this
        /// control's scrolling so the drag draws instead of scrolling, and MouseUpHandler turns it
        /// back on.
        /// </summary>
        private void MouseDownHandler(object sender, MouseEventArgs e)
        {
            _Previous = e.Location;
            if (usingMouse)
            {
                GetPictureBox().BackColor = Color.LightGray;
                if (isTouch)
                {
                    HorizontalScroll.Enabled = false;
                    VerticalScroll.Enabled = false;
                    AutoScroll = false;
                }
            }
            else
            {
                GetTopazSigPlusControl().BackColor = Color.LightGray;
            }
            // Runs the move handler once at the press point, so a tap without movement still goes
            // through the drawing step.
            MouseMoveHandler(sender, e); //draw the "dot"
        }

        /// <summary>
        /// Draws a segment from the previous point to the current one only while a stroke is active
        /// and the left button is held. The image is created lazily as a transparent bitmap the
        /// size of the box.
        /// </summary>
        private void MouseMoveHandler(object sender, MouseEventArgs e)
        {
            if (_Previous.HasValue)
            {
                if (GetPictureBox().Image == null)
                {
                    // Create a bitmap the same size as the control, and make it transparent
                    Bitmap bmp = new Bitmap(GetPictureBox().Width, GetPictureBox().Height);
                    using (Graphics g = Graphics.FromImage(bmp))
                        g.Clear(Color.Transparent);

                    GetPictureBox().Image = bmp;
                }

                using (Graphics g = Graphics.FromImage(GetPictureBox().Image))
                {

                    if (e.Button == MouseButtons.Left)
                    {
                        using (Pen p = new Pen(Color.Black, GetPenWidth()))
                            g.DrawLine(p, _Previous.Value, e.Location);
                    }
                }

                GetPictureBox().Refresh();

                // The start point advances even when no line was drawn, so the next segment always
                // begins at the last seen position.
                _Previous = e.Location;
            }
        }

        /// <summary>
        /// Ending the stroke with null stops MouseMoveHandler from joining the next press to this
        /// one.
        /// </summary>
        private void MouseUpHandler(object sender, MouseEventArgs e)
        {
            _Previous = null;
            if (isTouch)
            {
                HorizontalScroll.Enabled = true;
                VerticalScroll.Enabled = true;
                AutoScroll = true;
            }
        }

        /// <summary>
        /// Scales to the requested width keeping the aspect ratio, and falls back to fitting the
        /// height when the result is too tall. Example: 480x256 to width 240 gives height 128,
        /// which is kept. 300x300 to width 240 gives height 240, which is over 128, so the result
        /// is 128x128. Integer division truncates.
        /// </summary>
        [ComVisibleAttribute(true)]
        public static Image ResizeImage(Image image, int newWidth, int maxHeight)
        {
            var newHeight = image.Height * newWidth / image.Width;
            if (newHeight > maxHeight)
            {
                // Resize with height instead
                newWidth = image.Width * maxHeight / image.Height;
                newHeight = maxHeight;
            }

            var resizedImage = new Bitmap(newWidth, newHeight);
            using (Graphics gr = Graphics.FromImage(resizedImage))
            {
                gr.InterpolationMode = InterpolationMode.HighQualityBicubic;
                gr.SmoothingMode = SmoothingMode.HighQuality;
                gr.PixelOffsetMode = PixelOffsetMode.HighQuality;
                gr.CompositingQuality = CompositingQuality.HighQuality;
                gr.DrawImage(image, 0, 0, newWidth, newHeight);
            }

            return resizedImage;
        }

        /// <summary>
        /// Re-encodes the bitmap as GIF and walks the GIF byte stream to copy it. Along the way it
        /// records which palette entry equals the given colour and sets that index as transparent
        /// in each graphic control extension. It returns null when the header is not "GIF" or an
        /// extension sub-block is shorter than its length byte.
        /// </summary>
        public static Bitmap MakeTransparentGif(Bitmap bitmap, Color color)
        {
            Byte colorR = color.R;
            Byte colorG = color.G;
            Byte colorB = color.B;

            //Get a stream of the Gif Image
            MemoryStream ms = new MemoryStream();
            bitmap.Save(ms, ImageFormat.Gif);
            MemoryStream outStream = new MemoryStream((int)ms.Length);

            int ByteRead = 0;
            Byte[] buf = new byte[256]; //temperary buffer (GIF header is 13 Bytes)
            Byte transparentIndex = 0; // Transparency Index

            //Get the Header Block - GIF87a or GIF89a
            ms.Seek(0, SeekOrigin.Begin);
            // The GIF header and logical screen descriptor together are 13 bytes. Byte 10 is the
            // packed field holding the global colour table flag and size.
            ByteRead += ms.Read(buf, 0, 13);
            if ((buf[0] != 'G') || (buf[1] != 'I') || (buf[2] != 'F'))
                return null;
            outStream.Write(buf, 0, 13);//Write the header block to the outStream

            //Check for a Global Color table
            int colorEntries = 0;
            // Bit 0x80 of the packed field says a global colour table follows. The low three bits
            // n give its size as 2^(n+1) entries, each three bytes of RGB.
            if ((buf[10] & 0x80) > 0) //check M bit
            {
                colorEntries = 1 << ((buf[10] & 0x07) + 1) == 256 ? 256 : 0; //get the no. of color entries

                //Global Color Table any valid entries and attach to stream
                while (colorEntries > 0)
                {
                    ms.Read(buf, 0, 3);

                    //found the "transparent" color in the color table
                    if (buf[0] == colorR &&
                        buf[1] == colorG &&
                        buf[2] == colorB)
                    {
                        // The counter runs down from 256, so the current entry's index is 256
                        // minus the counter. The first entry gives 0 and the last gives 255. A
                        // later match overwrites an earlier one.
                        transparentIndex = (byte)(256 - colorEntries);
                    }
                    outStream.Write(buf, 0, 3); // write the GIF color entry
                    colorEntries--;
                }
            }

            //parse the Image Descriptors
            bool Transparent = false; //is true inside a Graphic Control extension
            // Walks the blocks after the colour table. Each 0x21 extension is copied sub-block by
            // sub-block, and the first other block byte ends the walk.
            while (true)
            {
                ms.Read(buf, 0, 1); // blockType or trailer
                outStream.Write(buf, 0, 1); // Write it to the outStream

                if (buf[0] == 0x21)  //0x21 - Extension Header
                {
                    ms.Read(buf, 0, 1); //Extension Type
                    outStream.Write(buf, 0, 1);

                    // Extension label 0xF9 is the graphic control extension, whose 4-byte data
                    // block holds the transparency flag and index.
                    Transparent = buf[0] == 0xF9; //F9 - Extension Block

                    while (true)
                    {
                        ms.Read(buf, 0, 1);
                        outStream.Write(buf, 0, 1);
                        if (buf[0] == 0x00)
                        {
                            break; //If the size of the extention is zero then it's a terminator
                        }

                        ByteRead = buf[0];
                        
                        if (ms.Read(buf, 0, ByteRead) != ByteRead)
                        {
                            return null;
                        }
                        //mark the Graphic Control extension as transparent
                        if (Transparent && ByteRead == 4)
                        {
                            // Bit 0x01 of the first data byte is the transparent-colour flag, and
                            // byte 3 is the transparent colour index.
                            buf[0] |= 0x01; //Graphic Control extension - transparency flag
                            buf[3] = transparentIndex; //point to the entry that indicates transparent
                        }
                        outStream.Write(buf, 0, ByteRead);
                    }
                    continue;
                }
                break; //fill the rest of the image and we're done!
            }
            // Copies the remaining image data and trailer one byte at a time until a read returns
            // nothing.
            while (ByteRead > 0)
            {
                ByteRead = ms.Read(buf, 0, 1);
                outStream.Write(buf, 0, 1); //Write it to the outStream
            }
            //close the stream
            ms.Close();
            outStream.Flush();

            //return the new image
            return new Bitmap(outStream);
        }

        /// <summary>
        /// Fills a new bitmap of the same size with the target colour, then draws the source on top
        /// at the origin. Transparent pixels end up as the target colour.
        /// </summary>
        private Bitmap Transparent2Color(Bitmap bmp1, Color target)
        {
            Bitmap newBitMap = new Bitmap(bmp1.Width, bmp1.Height);
            Rectangle r = new Rectangle(Point.Empty, bmp1.Size);

            using (Graphics G = Graphics.FromImage(newBitMap))
            {
                G.Clear(target);
                G.DrawImageUnscaledAndClipped(bmp1, r); //bmp1 on the newBitmap at 0,0
            }

            return newBitMap;
        }

        /// <summary>
        /// Returns the installed codec whose format GUID matches, or null if none does.
        /// </summary>
        private ImageCodecInfo GetEncoder(ImageFormat format)
        {
            foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageDecoders())
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }

            return null;
        }

        [ComVisibleAttribute(true)]
        public string GetStrokeString()
        {
            return StrokeString;
        }

        [ComVisibleAttribute(true)]
        public void SetStokeString(string str)
        {
            StrokeString = str;
        }

        /// <summary>
        /// Stores the current signature in StrokeString for scripts that read the field. With no
        /// tablet and no drawing yet, the previous value is left unchanged.
        /// </summary>
        [ComVisibleAttribute(true)]
        public void CreateStrokeString()
        {
            if (usingSigPlusTablet || GetPictureBox().Image != null)
            {
                StrokeString = this.SaveImage();
            }
        }

        /// <summary>
        /// Shows a stored signature in a new picture box. Input containing "Base64Signature:" is
        /// decoded as image bytes, and input containing "base64:" is loaded as ink and re-saved as
        /// GIF bytes. Contains is used, not StartsWith, and Replace strips every occurrence of the
        /// prefix.
        /// </summary>
        [ComVisibleAttribute(true)]
        public void LoadBase64Image(string sigData)
        {
            CreatePictureBox();
            GetPictureBox().BackColor = Color.White;
            GetPictureBox().MouseClick += new MouseEventHandler(MouseClickHandler); //temp for debugging
            byte[] sigBytes = null;
            string tmpSigString = sigData.Trim();
            if (tmpSigString.Contains(constBase64Signature))
            {
                try
                {
                    sigBytes = Convert.FromBase64String(tmpSigString.Replace(constBase64Signature, String.Empty));
                }
                catch (Exception e)
                {
                    logIt("Exception: " + e.Message);
                    logIt(e.StackTrace);
                }
            }

            else if (tmpSigString.Contains(constBase64))
            {
                try
                {
                    // Trailing NUL characters are removed before decoding because
                    // Convert.FromBase64String rejects them.
                    byte[] inkArrays = Convert.FromBase64String(tmpSigString.Replace(constBase64, String.Empty).Trim().TrimEnd(new char[] { '\0' })); //headache
                    InkPicture inkPic = new InkPicture();
                    inkPic.Ink.Load(inkArrays);
                    sigBytes = inkPic.Ink.Save(MSINKAUTLib.InkPersistenceFormat.IPF_GIF, InkPersistenceCompressionMode.IPCM_Default); //return it for use
                }
                catch (Exception e)
                {
                    logIt("Something went wrong");
                    logIt("Exception: " + e.Message);
                    logIt(e.StackTrace);
                }
            }

            //create the image
            try
            {
                // If neither prefix matched or decoding failed, sigBytes is null. The MemoryStream
                // constructor then throws, that is logged below, and the box is still added
                // without an image.
                Image img = Image.FromStream(new MemoryStream(sigBytes) { Position = 0 });
                //resize or else :)
                img = ResizeImage(img, this.GetImageXSize(), this.GetImageYSize());

                //only change the x/y location of the picture box when the imag is not native (0,0)
                if (GetImageXLocation() != DEFAULTXLOCATION || GetImageYLocation() != DEFAULTYLOCATION)
                {
                    GetPictureBox().Location = new Point(GetImageXLocation(), GetImageYLocation());
                }
                GetPictureBox().Image = img;
            }
            catch (Exception e)
            {
                logIt("Exception: " + e.Message);
                logIt(e.StackTrace);
            }
            this.Controls.Add(GetPictureBox());


        }

        /// <summary>
        /// Returns a "Base64Signature:" JPEG string from the active path, or an empty string when
        /// saving fails.
        /// </summary>
        [ComVisibleAttribute(true)]
        public string SaveImage()
        {
            string encodedImageString = "";
            if (usingSigPlusTablet)
            {
                encodedImageString = SaveSigPlusSignature();
            }
            else
            {
                encodedImageString = SaveMouseSignature();
            }
            return encodedImageString;
        }

        /// <summary>
        /// Same encoding as the mouse path of SaveImage, but scaled to fit the caller's width and
        /// height. It works on either path because SaveSignatureWithSize picks the image source
        /// itself.
        /// </summary>
        [ComVisibleAttribute(true)]
        public string SaveImageWithSize(int width, int height)
        {
            return SaveSignatureWithSize(width, height);
        }

        /// <summary>
        /// Writes a JPEG from the active path. The name is resolved by InSignatureFolder, and any
        /// error, including a rejected path, is only logged.
        /// </summary>
        [ComVisibleAttribute(true)]
        public void SaveImageToFile(string filename)
        {
            if (usingSigPlusTablet)
            {
                SaveSigPlusSignatureToFile(filename);
            }
            else
            {
                SaveMouseSignatureToFile(filename);
            }
        }

        private string SaveMouseSignature()
        {
            return SaveSignatureWithSize(GetPictureBox().Width, GetPictureBox().Height);
        }

        private string SaveSignatureWithSize(int width, int height)
        {

            string encodedImageString = "";
            try
            {
                // Resizes the tablet or drawn image, copies it into a Bitmap, and flattens
                // transparency onto white, since JPEG has no alpha channel. A null source makes
                // ResizeImage throw; that is caught below and the result is an empty string.
                MemoryStream ms = new MemoryStream();

                //set the background to white
                if (!usingSigPlusTablet)
                {
                    // The box background is set to white so the on-screen surface matches the
                    // white JPEG background.
                    GetPictureBox().BackColor = Color.White;
                }

                //the pad's signature when a pad is in use
                using (Image newImg = ResizeImage(usingSigPlusTablet ? GetSigPlusImage() : GetPictureBox().Image, width, height))
                // Need to bring up to a bitmap to manipulate
                using (Bitmap transparentBmp = new Bitmap(newImg))
                // Convert background to specified color
                using (Bitmap bmp1 = Transparent2Color(transparentBmp, Color.White))
                {
                    var encoder = GetEncoder(ImageFormat.Jpeg);

                    System.Drawing.Imaging.Encoder myEncoder = System.Drawing.Imaging.Encoder.Quality;
                    EncoderParameters myEncoderParameters = new EncoderParameters(1);
                    // JPEG quality 20 on the 0-100 scale keeps the base64 string short.
                    // SaveSigPlusSignature uses 50.
                    EncoderParameter myEncoderParameter = new EncoderParameter(myEncoder, 20L);
                    myEncoderParameters.Param[0] = myEncoderParameter;
                    bmp1.Save(ms, encoder, myEncoderParameters);
                }
                ms.Position = 0;
                string base64String = Convert.ToBase64String(ms.ToArray());
                encodedImageString = constBase64Signature + base64String;
            }
            catch (Exception e)
            {
                logIt(e.Message);
            }
            return encodedImageString;

        }

        //a file that script names stays inside the folder of the DLL's setting SignatureFolder, else the user's temp folder
        private string InSignatureFolder(string filename)
        {
            // Uses the SignatureFolder app setting if present, otherwise the user's temp path,
            // made absolute.
            string folder = Path.GetFullPath(dllConfig.AppSettings.Settings["SignatureFolder"]?.Value ?? Path.GetTempPath());
            // A trailing separator makes the prefix test match whole folder names. With folder
            // C:\sig\, the name "..\sig2\a.jpg" resolves to C:\sig2\a.jpg, which fails the check,
            // while "a.jpg" gives C:\sig\a.jpg and passes.
            folder = folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string path = Path.GetFullPath(Path.Combine(folder, filename));
            if (!path.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException(filename + " is not inside " + folder);
            }
            return path;
        }

        private void SaveMouseSignatureToFile(string filename)
        {
            try
            {
                GetPictureBox().Image.Save(InSignatureFolder(filename), System.Drawing.Imaging.ImageFormat.Jpeg);
            }
            catch (Exception e)
            {
                logIt(e.Message);
            }
        }


        /// <summary>
        /// Returns null when the tablet recorded no points, and also when a SigPlus call throws.
        /// Before rendering it applies the stored encryption and compression modes, the image size,
        /// a pen width of 8, anti-aliasing and 5-unit justification.
        /// </summary>
        private Image GetSigPlusImage()
        {
            Image img = null;
            try
            {
                GetTopazSigPlusControl().SetTabletState(DISABLETABLET); //turn off the signal on the tablet so that it does not effect the sigcapture hash
                GetTopazSigPlusControl().SetEncryptionMode(this.GetEncryptionMode());
                GetTopazSigPlusControl().SetSigCompressionMode(this.GetCompressionMode());
                if (GetTopazSigPlusControl().NumberOfTabletPoints() > 0)
                {
                    GetTopazSigPlusControl().SetImageXSize(this.GetImageXSize());
                    GetTopazSigPlusControl().SetImageYSize(this.GetImageYSize());
                    GetTopazSigPlusControl().SetImagePenWidth(8);
                    GetTopazSigPlusControl().SetAntiAliasEnable(true);
                    GetTopazSigPlusControl().SetJustifyX(5);
                    GetTopazSigPlusControl().SetJustifyY(5);

                    img = GetTopazSigPlusControl().GetSigImage();
                }
            }
            catch (Exception e)
            {
                logIt(e.Message);
            }
            return img;
        }

        /// <summary>
        /// Returns an empty string when there is no tablet image. Otherwise it JPEG-encodes the
        /// image at quality 50 with the "Base64Signature:" prefix, calling GetSigPlusImage again to
        /// get the bitmap.
        /// </summary>
        private string SaveSigPlusSignature()
        {

            string encodedImageString = "";
            try
            {
                if (GetSigPlusImage() != null)
                {
                    MemoryStream ms = new MemoryStream();
                    Bitmap bmp = new Bitmap(GetSigPlusImage());
                    var encoder = GetEncoder(ImageFormat.Jpeg);

                    System.Drawing.Imaging.Encoder myEncoder = System.Drawing.Imaging.Encoder.Quality;
                    EncoderParameters myEncoderParameters = new EncoderParameters(1);
                    EncoderParameter myEncoderParameter = new EncoderParameter(myEncoder, 50L);
                    myEncoderParameters.Param[0] = myEncoderParameter;
                    bmp.Save(ms, encoder, myEncoderParameters);

                    ms.Position = 0;
                    string base64String = Convert.ToBase64String(ms.ToArray());
                    encodedImageString = constBase64Signature + base64String;
                }
            }
            catch (Exception e)
            {
                logIt(e.Message);
            }
            return encodedImageString;
        }

        private void SaveSigPlusSignatureToFile(string filename)
        {
            try
            {
                GetSigPlusImage().Save(InSignatureFolder(filename), ImageFormat.Jpeg);
            }
            catch (Exception e)
            {
                logIt(e.Message);
            }
        }

        /// <summary>
        /// Writes the tablet's own signature file format rather than an image, after disabling the
        /// tablet and applying the stored modes as GetSigPlusImage does. The path goes through
        /// InSignatureFolder, and any error is only logged.
        /// </summary>
        [ComVisibleAttribute(true)]
        public void ExportSigPlusSignatureToFile(string filename)
        {
            try
            {
                GetTopazSigPlusControl().SetTabletState(DISABLETABLET); //turn off the signal on the tablet so that it does not effect the sigcapture hash
                GetTopazSigPlusControl().SetEncryptionMode(this.GetEncryptionMode());
                GetTopazSigPlusControl().SetSigCompressionMode(this.GetCompressionMode());
                GetTopazSigPlusControl().ExportSigFile(InSignatureFolder(filename));
            }
            catch (Exception e)
            {
                logIt(e.Message);
            }
        }
    }
}
