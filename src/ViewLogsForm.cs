using System;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;
using Jot;
using QuickImage.Utilities;

namespace QuickImage
{
    public class ViewLogsForm : Form
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Form1 _mainForm;
        private readonly LogMemorySink _memorySink;
        private IContainer components;
        private TextBox textBox1;

        public ViewLogsForm()
        {
            InitializeComponent();
        }

        public ViewLogsForm(Form1 mainForm) : this()
        {
            _mainForm = mainForm;
        }

        /// <summary>
        /// The handler is attached here, before Load runs. Load then replays the lines that were
        /// already in the sink.
        /// </summary>
        public ViewLogsForm(Form1 mainForm, LogMemorySink memorySink,
            CancellationToken cancellationToken) : this(mainForm)
        {
            _memorySink = memorySink;
            _memorySink.Events.CollectionChanged += Events_CollectionChanged;
            _cancellationToken = cancellationToken;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            _memorySink.Events.CollectionChanged -= Events_CollectionChanged;

            base.Dispose(disposing);
        }

        private void Events_CollectionChanged(object sender,
            System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Only additions are shown. A Clear on the sink leaves the text box as it is.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                foreach (var event_ in e.NewItems)
                {
                    // The sink stores each event as a rendered string, so this cast holds for its
                    // items.
                    var line = (string) event_;
                    // Emit runs on whichever thread logged, so the append goes through
                    // InvokeIfRequired instead of touching the TextBox directly.
                    textBox1.InvokeIfRequired(textbox => { textbox.AppendText(line); });
                }
            }
        }

        private void ViewLogsForm_Load(object sender, EventArgs e)
        {
            JotFormTracker.Tracker.Track(this);

            // This shows the lines logged before the form opened. Newer lines arrive through
            // Events_CollectionChanged.
            foreach (var event_ in _memorySink.Events)
            {
                textBox1.AppendText(event_);
            }
        }

        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(ViewLogsForm));
            textBox1 = new TextBox();
            SuspendLayout();
            // 
            // textBox1
            // 
            textBox1.Dock = DockStyle.Fill;
            textBox1.Location = new System.Drawing.Point(0, 0);
            textBox1.Multiline = true;
            textBox1.Name = "textBox1";
            textBox1.ReadOnly = true;
            textBox1.Size = new System.Drawing.Size(800, 450);
            textBox1.TabIndex = 0;
            // 
            // ViewLogsForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(800, 450);
            Controls.Add(textBox1);
            Icon = (System.Drawing.Icon) resources.GetObject("$this.Icon");
            Name = "ViewLogsForm";
            Text = "QuickImage: View Logs";
            Load += ViewLogsForm_Load;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
