using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace QuickImage
{
    public class AboutForm : Form
    {
        private TableLayoutPanel tableLayoutPanel1;
        private Label productLabel;
        private Label versionLabel;
        private Label copyrightLabel;
        private Button okButton;

        public AboutForm()
        {
            // Must run first, as the labels written below are only created here.
            InitializeComponent();

            var assembly = Assembly.GetExecutingAssembly();
            productLabel.Text = AssemblyProduct(assembly);
            versionLabel.Text = $"Version {assembly.GetName().Version}";
            copyrightLabel.Text = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? string.Empty;
        }

        /// <summary>
        /// The title is preferred, then the product, then the plain assembly name.
        /// </summary>
        private static string AssemblyProduct(Assembly assembly)
        {
            var title = assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title;
            if (!string.IsNullOrWhiteSpace(title))
            {
                return title;
            }

            var product = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
            // A title of only spaces counts as missing, so with no product either the plain
            // assembly name is shown.
            return string.IsNullOrWhiteSpace(product) ? assembly.GetName().Name : product;
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void InitializeComponent()
        {
            tableLayoutPanel1 = new TableLayoutPanel();
            productLabel = new Label();
            versionLabel = new Label();
            copyrightLabel = new Label();
            okButton = new Button();
            tableLayoutPanel1.SuspendLayout();
            SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            tableLayoutPanel1.ColumnCount = 1;
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.Controls.Add(productLabel, 0, 0);
            tableLayoutPanel1.Controls.Add(versionLabel, 0, 1);
            tableLayoutPanel1.Controls.Add(copyrightLabel, 0, 2);
            tableLayoutPanel1.Controls.Add(okButton, 0, 3);
            tableLayoutPanel1.Dock = DockStyle.Fill;
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.Padding = new Padding(9);
            tableLayoutPanel1.RowCount = 4;
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 33F));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 33F));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 34F));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 35F));
            tableLayoutPanel1.TabIndex = 0;
            // 
            // productLabel
            // 
            productLabel.Dock = DockStyle.Fill;
            productLabel.Font = new Font(Font.FontFamily, 12F, FontStyle.Bold);
            productLabel.Name = "productLabel";
            productLabel.TabIndex = 0;
            productLabel.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // versionLabel
            // 
            versionLabel.Dock = DockStyle.Fill;
            versionLabel.Name = "versionLabel";
            versionLabel.TabIndex = 1;
            versionLabel.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // copyrightLabel
            // 
            copyrightLabel.Dock = DockStyle.Fill;
            copyrightLabel.Name = "copyrightLabel";
            copyrightLabel.TabIndex = 2;
            copyrightLabel.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // okButton
            // 
            okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            okButton.Name = "okButton";
            okButton.Size = new Size(75, 23);
            okButton.TabIndex = 3;
            okButton.Text = "OK";
            okButton.UseVisualStyleBackColor = true;
            okButton.Click += okButton_Click;
            // 
            // AboutForm
            // 
            AcceptButton = okButton;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = okButton;
            ClientSize = new Size(360, 180);
            Controls.Add(tableLayoutPanel1);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "AboutForm";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "QuickImage: About";
            tableLayoutPanel1.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
