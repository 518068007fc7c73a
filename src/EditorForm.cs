/*
 * Shows one image file, applies rotations and flips to an in-memory ImageMagick copy, and hands
 * the encoded result to ImageSave or ImageSaveAs subscribers instead of writing any file itself.
 * CurrentImage decodes the file lazily, on load or on the first operation, and each change redraws
 * the picture box from a PNG encoding of the edited image. Toolbar handlers go through Run, which
 * logs failures instead of throwing them. The form owns both the MagickImage and the bitmap on
 * display and releases them on close and on dispose.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ImageMagick;
using QuickImage.Utilities;
using Serilog;

namespace QuickImage
{
    public class EditorForm : Form
    {
        private readonly string _fileName;
        private readonly Configuration.Configuration _configuration;
        private readonly MagicMime _magicMime;
        private readonly CancellationToken _cancellationToken;
        private MagickImage _image;

        private IContainer components;
        private ToolStrip toolStrip1;
        private ToolStripButton rotateLeftToolStripButton;
        private ToolStripButton rotateRightToolStripButton;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripButton flipHorizontalToolStripButton;
        private ToolStripButton flipVerticalToolStripButton;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripButton saveToolStripButton;
        private ToolStripButton saveAsToolStripButton;
        private PictureBox pictureBox1;

        public event EventHandler<ImageChangedEventArgs> ImageSave;
        public event EventHandler<ImageChangedEventArgs> ImageSaveAs;

        /// <summary>
        /// Builds the controls; the public constructor chains here, so InitializeComponent runs
        /// before its fields are set.
        /// </summary>
        private EditorForm()
        {
            InitializeComponent();
        }

        public EditorForm(string fileName, Configuration.Configuration configuration, MagicMime magicMime,
            CancellationToken cancellationToken) : this()
        {
            _fileName = fileName;
            _configuration = configuration;
            _magicMime = magicMime;
            _cancellationToken = cancellationToken;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components?.Dispose();
                _image?.Dispose();
                _image = null;
                var picture = pictureBox1.Image;
                // The box is cleared before its bitmap is disposed, so it is never left holding a
                // disposed image.
                pictureBox1.Image = null;
                picture?.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Loads the first frame of the file. Callers that skip Load (the operations below) get
        /// the image loaded on first use.
        /// </summary>
        private MagickImage CurrentImage
        {
            get
            {
                if (_image == null)
                {
                    // Reads only the first frame, so an animated or multi-page file becomes a
                    // single still image. A missing or unreadable file throws here. _image must be
                    // set before RefreshPicture, which reads it.
                    _image = new MagickImage(_fileName, new MagickReadSettings { FrameIndex = 0, FrameCount = 1 });
                    RefreshPicture();
                }

                return _image;
            }
        }

        /// <summary>
        /// Positive angles turn clockwise in ImageMagick, so -90 is a quarter turn
        /// counterclockwise.
        /// </summary>
        internal void RotateLeft() => Change(image => image.Rotate(-90));

        internal void RotateRight() => Change(image => image.Rotate(90));

        /// <summary>
        /// Flop mirrors left to right; Flip below mirrors top to bottom.
        /// </summary>
        internal void FlipHorizontal() => Change(image => image.Flop());

        internal void FlipVertical() => Change(image => image.Flip());

        /// <summary>
        /// Raises ImageSave with the original file name and the bytes in the image's own format.
        /// </summary>
        internal void Save()
        {
            // With no format given, the bytes keep the format the file was read in, so they still
            // match the original name.
            ImageSave?.Invoke(this, new ImageChangedEventArgs(_fileName, CurrentImage.ToByteArray()));
        }

        /// <summary>
        /// Raises ImageSaveAs with the bytes encoded in the format chosen by the extension.
        /// </summary>
        internal void SaveAs(string fileName)
        {
            // An unsupported extension throws before either event is raised.
            ImageSaveAs?.Invoke(this, new ImageChangedEventArgs(fileName, CurrentImage.ToByteArray(FormatFromExtension(fileName))));
        }

        internal static MagickFormat FormatFromExtension(string fileName)
        {
            // Lower-casing lets ".JPG" match. A name without an extension gives an empty string
            // and a null name gives null; both reach the default case and throw.
            switch (Path.GetExtension(fileName)?.ToLowerInvariant())
            {
                case ".jpg":
                case ".jpeg":
                    return MagickFormat.Jpeg;
                case ".png":
                    return MagickFormat.Png;
                case ".bmp":
                    return MagickFormat.Bmp;
                default:
                    throw new ArgumentException($"Unsupported image extension for file {fileName}", nameof(fileName));
            }
        }

        private void Change(Action<MagickImage> operation)
        {
            // Each operation changes the shared image in place, so changes add up: two RotateRight
            // calls give a 180 degree turn.
            operation(CurrentImage);
            RefreshPicture();
        }

        /// <summary>
        /// The picture box gets its own copy of the decoded bitmap, so no stream stays open. PNG,
        /// as libgdiplus misdraws the 8-bit BMP that ImageMagick writes for an image of few colours.
        /// </summary>
        private void RefreshPicture()
        {
            Bitmap bitmap;
            using (var memoryStream = new MemoryStream(_image.ToByteArray(MagickFormat.Png)))
            using (var decoded = new Bitmap(memoryStream))
            {
                // Copying leaves a bitmap that does not depend on the stream, so both usings can
                // release their objects.
                bitmap = new Bitmap(decoded);
            }

            // The new bitmap is shown before the old one is disposed, so the box never paints a
            // disposed image.
            var old = pictureBox1.Image;
            pictureBox1.Image = bitmap;
            old?.Dispose();
        }

        private void EditorForm_Load(object sender, EventArgs e)
        {
            JotFormTracker.Tracker.Track(this);
            try
            {
                // Forces the first load. A failure is logged and the form closes instead of
                // showing an empty editor.
                _ = CurrentImage;
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Could not load image {FileName} for editing.", _fileName);
                Close();
            }
        }

        private void EditorForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Frees the native image on close; nulling it stops Dispose from freeing it a second
            // time.
            _image?.Dispose();
            _image = null;
        }

        /// <summary>
        /// Catches every exception so a failed operation leaves the form open; the description
        /// fills the log template, as in "Could not rotate image …".
        /// </summary>
        private void Run(Action action, string description)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Could not {Description} image {FileName}.", description, _fileName);
            }
        }

        private void rotateLeftToolStripButton_Click(object sender, EventArgs e) => Run(RotateLeft, "rotate");

        private void rotateRightToolStripButton_Click(object sender, EventArgs e) => Run(RotateRight, "rotate");

        private void flipHorizontalToolStripButton_Click(object sender, EventArgs e) => Run(FlipHorizontal, "flip");

        private void flipVerticalToolStripButton_Click(object sender, EventArgs e) => Run(FlipVertical, "flip");

        private void saveToolStripButton_Click(object sender, EventArgs e) => Run(Save, "save");

        private void saveAsToolStripButton_Click(object sender, EventArgs e)
        {
            using (var saveFileDialog = new SaveFileDialog())
            {
                // The filter offers the same three extensions that FormatFromExtension accepts,
                // and a typed name with no extension gets one added.
                saveFileDialog.Filter = "JPEG (*.jpg;*.jpeg)|*.jpg;*.jpeg|PNG (*.png)|*.png|Bitmap (*.bmp)|*.bmp";
                saveFileDialog.AddExtension = true;
                saveFileDialog.DefaultExt = "jpg";
                saveFileDialog.OverwritePrompt = true;
                saveFileDialog.InitialDirectory = Path.GetDirectoryName(_fileName);
                // Starts at the source file, so accepting without changes targets that file after
                // an overwrite prompt.
                saveFileDialog.FileName = Path.GetFileName(_fileName);
                if (saveFileDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                Run(() => SaveAs(saveFileDialog.FileName), "save");
            }
        }

        private void InitializeComponent()
        {
            components = new Container();
            toolStrip1 = new ToolStrip();
            rotateLeftToolStripButton = new ToolStripButton();
            rotateRightToolStripButton = new ToolStripButton();
            toolStripSeparator1 = new ToolStripSeparator();
            flipHorizontalToolStripButton = new ToolStripButton();
            flipVerticalToolStripButton = new ToolStripButton();
            toolStripSeparator2 = new ToolStripSeparator();
            saveToolStripButton = new ToolStripButton();
            saveAsToolStripButton = new ToolStripButton();
            pictureBox1 = new PictureBox();
            toolStrip1.SuspendLayout();
            ((ISupportInitialize) pictureBox1).BeginInit();
            SuspendLayout();
            // 
            // toolStrip1
            // 
            toolStrip1.Items.AddRange(new ToolStripItem[]
            {
                rotateLeftToolStripButton, rotateRightToolStripButton, toolStripSeparator1,
                flipHorizontalToolStripButton, flipVerticalToolStripButton, toolStripSeparator2,
                saveToolStripButton, saveAsToolStripButton
            });
            toolStrip1.Location = new Point(0, 0);
            toolStrip1.Name = "toolStrip1";
            toolStrip1.Size = new Size(800, 25);
            toolStrip1.TabIndex = 0;
            // 
            // rotateLeftToolStripButton
            // 
            rotateLeftToolStripButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
            rotateLeftToolStripButton.Name = "rotateLeftToolStripButton";
            rotateLeftToolStripButton.Text = "Rotate left";
            rotateLeftToolStripButton.Click += rotateLeftToolStripButton_Click;
            // 
            // rotateRightToolStripButton
            // 
            rotateRightToolStripButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
            rotateRightToolStripButton.Name = "rotateRightToolStripButton";
            rotateRightToolStripButton.Text = "Rotate right";
            rotateRightToolStripButton.Click += rotateRightToolStripButton_Click;
            // 
            // toolStripSeparator1
            // 
            toolStripSeparator1.Name = "toolStripSeparator1";
            // 
            // flipHorizontalToolStripButton
            // 
            flipHorizontalToolStripButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
            flipHorizontalToolStripButton.Name = "flipHorizontalToolStripButton";
            flipHorizontalToolStripButton.Text = "Flip horizontal";
            flipHorizontalToolStripButton.Click += flipHorizontalToolStripButton_Click;
            // 
            // flipVerticalToolStripButton
            // 
            flipVerticalToolStripButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
            flipVerticalToolStripButton.Name = "flipVerticalToolStripButton";
            flipVerticalToolStripButton.Text = "Flip vertical";
            flipVerticalToolStripButton.Click += flipVerticalToolStripButton_Click;
            // 
            // toolStripSeparator2
            // 
            toolStripSeparator2.Name = "toolStripSeparator2";
            // 
            // saveToolStripButton
            // 
            saveToolStripButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
            saveToolStripButton.Name = "saveToolStripButton";
            saveToolStripButton.Text = "Save";
            saveToolStripButton.Click += saveToolStripButton_Click;
            // 
            // saveAsToolStripButton
            // 
            saveAsToolStripButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
            saveAsToolStripButton.Name = "saveAsToolStripButton";
            saveAsToolStripButton.Text = "Save As";
            saveAsToolStripButton.Click += saveAsToolStripButton_Click;
            // 
            // pictureBox1
            // 
            pictureBox1.Dock = DockStyle.Fill;
            pictureBox1.Location = new Point(0, 25);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new Size(800, 425);
            pictureBox1.SizeMode = PictureBoxSizeMode.Zoom;
            pictureBox1.TabIndex = 1;
            pictureBox1.TabStop = false;
            // 
            // EditorForm
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Controls.Add(pictureBox1);
            Controls.Add(toolStrip1);
            Name = "EditorForm";
            Text = "QuickImage: Editor";
            FormClosed += EditorForm_FormClosed;
            Load += EditorForm_Load;
            toolStrip1.ResumeLayout(false);
            toolStrip1.PerformLayout();
            ((ISupportInitialize) pictureBox1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Carries the target file name and the encoded bytes to ImageSave and ImageSaveAs
        /// subscribers.
        /// </summary>
        public class ImageChangedEventArgs : EventArgs
        {
            public string FileName { get; }
            public byte[] ImageBytes { get; }

            public ImageChangedEventArgs(string fileName, byte[] imageBytes)
            {
                FileName = fileName;
                ImageBytes = imageBytes;
            }
        }
    }
}
