namespace Vt900FirmwareUpdate {
    partial class MainForm {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent() {
            this.lblInstruction1 = new System.Windows.Forms.Label();
            this.lblInstruction2 = new System.Windows.Forms.Label();
            this.lblWorking = new System.Windows.Forms.Label();
            this.lblFirmware = new System.Windows.Forms.Label();
            this.txtFirmware = new System.Windows.Forms.TextBox();
            this.btnFirmware = new System.Windows.Forms.Button();
            this.lblUi = new System.Windows.Forms.Label();
            this.txtUi = new System.Windows.Forms.TextBox();
            this.btnUi = new System.Windows.Forms.Button();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.btnGo = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblInstruction1
            // 
            this.lblInstruction1.AutoSize = true;
            this.lblInstruction1.Location = new System.Drawing.Point(12, 9);
            this.lblInstruction1.Name = "lblInstruction1";
            this.lblInstruction1.Text = "Choose the firmware file, the UI file, or both.";
            // 
            // lblInstruction2
            // 
            this.lblInstruction2.AutoSize = true;
            this.lblInstruction2.Location = new System.Drawing.Point(12, 29);
            this.lblInstruction2.Name = "lblInstruction2";
            this.lblInstruction2.Text = "Connect the product's USB cable, then click Go.";
            // 
            // lblWorking
            // 
            this.lblWorking.AutoSize = true;
            this.lblWorking.Location = new System.Drawing.Point(12, 19);
            this.lblWorking.Name = "lblWorking";
            this.lblWorking.Text = "Working... Do not unplug the product.";
            this.lblWorking.Visible = false;
            // 
            // lblFirmware
            // 
            this.lblFirmware.AutoSize = true;
            this.lblFirmware.Location = new System.Drawing.Point(12, 55);
            this.lblFirmware.Name = "lblFirmware";
            this.lblFirmware.Text = "Firmware (.hex):";
            // 
            // txtFirmware
            // 
            this.txtFirmware.Location = new System.Drawing.Point(12, 73);
            this.txtFirmware.Name = "txtFirmware";
            this.txtFirmware.Size = new System.Drawing.Size(380, 20);
            // 
            // btnFirmware
            // 
            this.btnFirmware.Location = new System.Drawing.Point(398, 71);
            this.btnFirmware.Name = "btnFirmware";
            this.btnFirmware.Size = new System.Drawing.Size(34, 23);
            this.btnFirmware.Text = "...";
            this.btnFirmware.Click += new System.EventHandler(this.btnFirmware_Click);
            // 
            // lblUi
            // 
            this.lblUi.AutoSize = true;
            this.lblUi.Location = new System.Drawing.Point(12, 103);
            this.lblUi.Name = "lblUi";
            this.lblUi.Text = "UI file:";
            // 
            // txtUi
            // 
            this.txtUi.Location = new System.Drawing.Point(12, 121);
            this.txtUi.Name = "txtUi";
            this.txtUi.Size = new System.Drawing.Size(380, 20);
            // 
            // btnUi
            // 
            this.btnUi.Location = new System.Drawing.Point(398, 119);
            this.btnUi.Name = "btnUi";
            this.btnUi.Size = new System.Drawing.Size(34, 23);
            this.btnUi.Text = "...";
            this.btnUi.Click += new System.EventHandler(this.btnUi_Click);
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(12, 157);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(420, 23);
            // 
            // btnGo
            // 
            this.btnGo.Location = new System.Drawing.Point(276, 192);
            this.btnGo.Name = "btnGo";
            this.btnGo.Size = new System.Drawing.Size(75, 23);
            this.btnGo.Text = "Go";
            this.btnGo.Click += new System.EventHandler(this.btnGo_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Enabled = false;
            this.btnCancel.Location = new System.Drawing.Point(357, 192);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.Text = "Cancel";
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(444, 227);
            this.Controls.Add(this.lblInstruction1);
            this.Controls.Add(this.lblInstruction2);
            this.Controls.Add(this.lblWorking);
            this.Controls.Add(this.lblFirmware);
            this.Controls.Add(this.txtFirmware);
            this.Controls.Add(this.btnFirmware);
            this.Controls.Add(this.lblUi);
            this.Controls.Add(this.txtUi);
            this.Controls.Add(this.btnUi);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.btnGo);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.Text = "VT900/650 Firmware Update";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label lblInstruction1;
        private System.Windows.Forms.Label lblInstruction2;
        private System.Windows.Forms.Label lblWorking;
        private System.Windows.Forms.Label lblFirmware;
        private System.Windows.Forms.TextBox txtFirmware;
        private System.Windows.Forms.Button btnFirmware;
        private System.Windows.Forms.Label lblUi;
        private System.Windows.Forms.TextBox txtUi;
        private System.Windows.Forms.Button btnUi;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.Button btnGo;
        private System.Windows.Forms.Button btnCancel;
    }
}
