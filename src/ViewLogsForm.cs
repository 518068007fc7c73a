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
        /// The handler is attached in Load, which first replays the lines that were already in the
        /// sink.
        /// </summary>
        public ViewLogsForm(Form1 mainForm, LogMemorySink memorySink,
            CancellationToken cancellationToken) : this(mainForm)
        {
            _memorySink = memorySink;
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
                // The sink stores each event as a rendered string, so this cast holds for its
                // items.
                foreach (string line in e.NewItems)
                {
                    // Emit runs on whichever thread logged, inside the sink's lock, so the append
                    // is posted to the form's thread instead of waiting for it there.
                    textBox1.BeginInvoke(new Action(() => textBox1.AppendText(line)));
                }
            }
        }

        private void ViewLogsForm_Load(object sender, EventArgs e)
        {
            JotFormTracker.Tracker.Track(this);

            // This shows the lines logged before the form opened. Newer lines arrive through
            // Events_CollectionChanged, attached under the sink's lock so that no line is missed
            // or shown twice.
            lock (_memorySink.Events)
            {
                foreach (var line in _memorySink.Events)
                {
                    textBox1.AppendText(line);
                }

                _memorySink.Events.CollectionChanged += Events_CollectionChanged;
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
