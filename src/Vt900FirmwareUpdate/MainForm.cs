/*
 * Lets the user pick a firmware file and a UI file, then hands the work to the background worker
 * held by BgWork. On load it gives the BgWork and FMagic singletons references to its controls,
 * and this must happen before Go is clicked. Go resets the shared Error flags, locks the inputs
 * and starts the worker. Cancel and closing the form only set flags in Error for the worker to
 * notice.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Vt900FirmwareUpdate {
    public partial class MainForm : Form {
        public MainForm() {
            InitializeComponent();
        }

        private void MainForm_Load(object sender, EventArgs e) {
            BgWork.Instance.btnGo = btnGo;
            BgWork.Instance.txtFirmware = txtFirmware;
            BgWork.Instance.btnFirmware = btnFirmware;
            BgWork.Instance.btnUi = btnUi;
            BgWork.Instance.txtUi = txtUi;
            BgWork.Instance.progressBar = progressBar;
            BgWork.Instance.btnCancel = btnCancel;
            BgWork.Instance.lblInstruction1 = lblInstruction1;
            BgWork.Instance.lblInstruction2 = lblInstruction2;
            BgWork.Instance.lblWorking = lblWorking;
            FMagic.Instance.txtFirmware = txtFirmware;
            FMagic.Instance.txtUi = txtUi;
        }

        private void btnFirmware_Click(object sender, EventArgs e) {
            ChooseFile(txtFirmware, "Firmware (*.hex)|*.hex|All files (*.*)|*.*");
        }

        private void btnUi_Click(object sender, EventArgs e) {
            ChooseFile(txtUi, "All files (*.*)|*.*");
        }

        private void ChooseFile(TextBox txt, string filter) {
            using (OpenFileDialog dialog = new OpenFileDialog()) {
                dialog.Filter = filter;
                if (dialog.ShowDialog(this) == DialogResult.OK) {
                    txt.Text = dialog.FileName;
                }
            }
        }

        private void btnGo_Click(object sender, EventArgs e) {
            // These are cleared at the start of each run so that a cancel or error left over from
            // the previous run does not stop this one.
            Error.Instance.cancelOperation = false;
            Error.Instance.errorOccurred = false;
            // Restores the normal bar colour after a run that ended in red.
            ChangeProgressBar(false);

            txtFirmware.Enabled = false;
            txtUi.Enabled = false;
            btnFirmware.Enabled = false;
            btnUi.Enabled = false;
            btnGo.Enabled = false;
            btnCancel.Enabled = true;
            lblInstruction1.Visible = false;
            lblInstruction2.Visible = false;
            lblWorking.Visible = true;

            // Go is disabled just above because RunWorkerAsync throws while the worker is still
            // busy.
            BgWork.Instance.backgroundWorker.RunWorkerAsync();
        }

        private void btnCancel_Click(object sender, EventArgs e) {
            // This only raises a flag. The upload loop in UiProg checks it between blocks, so a
            // block already in flight finishes first.
            Error.Instance.cancelOperation = true;
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e) {
            // The close is not held back; the worker learns of it only through these flags.
            Error.Instance.formClosing = true;
            if (BgWork.Instance.backgroundWorker.IsBusy) {
                Error.Instance.cancelOperation = true;
            }
        }

        public void ChangeProgressBar(bool error) {
            // The worker thread calls this too, so the call is re-run on the UI thread through
            // Invoke, which waits until it has run.
            if (progressBar.InvokeRequired) {
                progressBar.Invoke(new MethodInvoker(() => ChangeProgressBar(error)));
                return;
            }
            progressBar.ForeColor = error ? Color.Red : SystemColors.Highlight;
        }
    }
}
