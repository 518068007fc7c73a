/*
 * Shows a PropertyGrid that fills the window and is bound to a Configuration instance, so every
 * edit is written straight into that object; the first changed value sets SaveOnClose for the
 * owner to act on.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;

namespace QuickImage
{
    public class SettingsForm : Form
    {
        private readonly Configuration.Configuration _configuration;
        private readonly CancellationToken _cancellationToken;
        private IContainer components;
        private PropertyGrid propertyGrid1;

        /// <summary>
        /// Becomes true after the first edited value, so the owner knows to persist the
        /// configuration when this window closes.
        /// </summary>
        public bool SaveOnClose { get; private set; }

        /// <summary>
        /// Builds the controls; the public constructor chains here so propertyGrid1 exists before
        /// it is bound to the configuration.
        /// </summary>
        private SettingsForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The grid edits the given configuration in place.
        /// </summary>
        public SettingsForm(Configuration.Configuration configuration, CancellationToken cancellationToken) : this()
        {
            _configuration = configuration;
            _cancellationToken = cancellationToken;
            propertyGrid1.SelectedObject = _configuration;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void SettingsForm_Load(object sender, EventArgs e)
        {
            // Hands the form to JotFormTracker.Tracker once the form loads.
            JotFormTracker.Tracker.Track(this);
        }

        private void propertyGrid1_PropertyValueChanged(object s, PropertyValueChangedEventArgs e)
        {
            // The flag is never reset here, so changing a value back still leaves it true.
            SaveOnClose = true;
        }

        private void InitializeComponent()
        {
            components = new Container();
            propertyGrid1 = new PropertyGrid();
            SuspendLayout();
            // 
            // propertyGrid1
            // 
            propertyGrid1.Dock = DockStyle.Fill;
            propertyGrid1.Location = new System.Drawing.Point(0, 0);
            propertyGrid1.Name = "propertyGrid1";
            propertyGrid1.Size = new System.Drawing.Size(500, 450);
            propertyGrid1.TabIndex = 0;
            propertyGrid1.PropertyValueChanged += propertyGrid1_PropertyValueChanged;
            // 
            // SettingsForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(500, 450);
            Controls.Add(propertyGrid1);
            Name = "SettingsForm";
            Text = "QuickImage: Settings";
            Load += SettingsForm_Load;
            ResumeLayout(false);
        }
    }
}
