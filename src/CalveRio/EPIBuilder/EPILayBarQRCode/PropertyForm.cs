/*
 * Defines the error-correction levels and a modal dialog for choosing one of them together with a
 * QR margin from 0 to 10. The constructor fills both drop-down lists and preselects the values
 * passed in. Clicking OK copies the selected indexes into the public ErrorCorrection and
 * QRCodeMargin fields, which the caller reads after ShowDialog returns OK.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CalveRio.EPIBuilder.EPILayBarQRCode
{
    /// <summary>
    /// Values 0 to 3 equal the combo-box indexes and the integers saved in the host's property set,
    /// so member order must not change.
    /// </summary>
    public enum ErrorCorrection { L, M, Q, H }
    public class PropertyForm : Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox cbErrorCorrection;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox cbMargin;
        /// <summary>
        /// Assigned only in the OK handler; otherwise they keep their defaults, L and 0.
        /// </summary>
        public ErrorCorrection ErrorCorrection;
        public int QRCodeMargin;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PropertyForm));
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.cbErrorCorrection = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.cbMargin = new System.Windows.Forms.ComboBox();
            this.SuspendLayout();
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            resources.ApplyResources(this.btnOK, "btnOK");
            this.btnOK.Name = "btnOK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // cbErrorCorrection
            // 
            this.cbErrorCorrection.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbErrorCorrection.FormattingEnabled = true;
            resources.ApplyResources(this.cbErrorCorrection, "cbErrorCorrection");
            this.cbErrorCorrection.Name = "cbErrorCorrection";
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // cbMargin
            // 
            this.cbMargin.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbMargin.FormattingEnabled = true;
            resources.ApplyResources(this.cbMargin, "cbMargin");
            this.cbMargin.Name = "cbMargin";
            // 
            // PropertyForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.cbMargin);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.cbErrorCorrection);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PropertyForm";
            this.ShowIcon = false;
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        public PropertyForm(ErrorCorrection defaultErrorCorrection, int margin)
        {
            InitializeComponent();

            // Items are added in enum order so that SelectedIndex and the enum value coincide.
            cbErrorCorrection.Items.Add(Properties.Resource.IDS_ERRORCORRECTION_L);
            cbErrorCorrection.Items.Add(Properties.Resource.IDS_ERRORCORRECTION_M);
            cbErrorCorrection.Items.Add(Properties.Resource.IDS_ERRORCORRECTION_Q);
            cbErrorCorrection.Items.Add(Properties.Resource.IDS_ERRORCORRECTION_H);
            cbErrorCorrection.SelectedIndex = (int)defaultErrorCorrection;

            // Item i holds margin i, so the selected index is itself the margin.
            for (int i = 0; i <= 10; i++)
            {
                cbMargin.Items.Add(i.ToString());
            }
            cbMargin.SelectedIndex = margin;
        }

        /// <summary>
        /// ShowDialog returns only after this handler has run, so the fields are set by the time
        /// the caller sees OK.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            ErrorCorrection = (ErrorCorrection)cbErrorCorrection.SelectedIndex;
            QRCodeMargin = cbMargin.SelectedIndex;
        }
    }
}
