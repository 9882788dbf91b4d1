/*
 * Runs the whole update on a BackgroundWorker thread. It requires exactly one matching USB device,
 * powers the target through the bootloader sequence, then erases, programs and verifies the
 * firmware file, power-cycles the product, and finally programs the UI file if one is given. Each
 * step runs only while the previous one succeeded and neither the shared cancel flag nor the
 * shared error flag is set, so the first failure makes every later step skip. Progress goes from
 * the flash library callbacks through ReportProgress to the bar, and the completion handler
 * restores the form.
 */
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using ALRILIX.FlashMagic.ARMCortex;
using ALRILIX.FlashMagic.Common;
using static Vt900FirmwareUpdate.FMagic;

namespace Vt900FirmwareUpdate {
    class BgWork {
        /// <summary>
        /// Pause in milliseconds (10 s) between powering the product on and starting UI
        /// programming.
        /// </summary>
        private const int PRODUCT_STARTUP_TIME = 10000;

        /// <summary>
        /// Single shared instance; FMagic.CalculateProgress reaches the worker through Instance to
        /// report progress.
        /// </summary>
        private static readonly BgWork instance = new BgWork();

        /// <summary>
        /// The caller must assign these controls before the worker starts, because the handlers
        /// below use them without null checks.
        /// </summary>
        public Button btnGo { get; set; } = null;
        public TextBox txtFirmware { get; set; } = null;
        public Button btnFirmware { get; set; } = null;
        public Button btnUi { get; set; } = null;
        public TextBox txtUi { get; set; } = null;
        public ProgressBar progressBar { get; set; } = null;
        public Button btnCancel { get; set; } = null;
        public Label lblInstruction1 { get; set; } = null;
        public Label lblInstruction2 { get; set; } = null;
        public Label lblWorking { get; set; } = null;
        /// <summary>
        /// Public so FMagic can call ReportProgress on it from inside the flash library callbacks.
        /// </summary>
        public BackgroundWorker backgroundWorker;

        /// <summary>
        /// WorkerReportsProgress must be true, or every ReportProgress call here and in FMagic
        /// throws InvalidOperationException. Cancellation is not enabled on the worker; cancel is
        /// signalled through Error.Instance instead.
        /// </summary>
        private BgWork() {
            backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.DoWork += new DoWorkEventHandler(backgroundWorker_DoWork);
            backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(backgroundWorker_ProgressChanged);
            backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker_RunWorkerCompleted);
        }

        public static BgWork Instance { get { return instance; } }

        /// <summary>
        /// Clears per-run state: the program size captured by the progress callback, and the port
        /// list, which FindFtdiDevices only appends to.
        /// </summary>
        private void ResetVariableToStartup() {
            FMagic.Instance.ResetVariableToStartup();
            Ftdi.Instance.vt900ComPorts.Clear();
        }

        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e) {
            // This must come before the scan, or ports from an earlier run would stay in the list
            // and the count check below would see more than one device.
            ResetVariableToStartup();

            Ftdi.Instance.FindFtdiDevices();
            // FMConnect uses entry 0 of the list, and the power methods use the location stored by
            // the scan, so exactly one match is required.
            if (Ftdi.Instance.vt900ComPorts.Count == 1) {
                bool success = false;

                // Resets the bar to 0 for the new run.
                backgroundWorker.ReportProgress(0);

                // With an empty firmware path, the whole firmware block is skipped and only the
                // power-on and UI steps remain.
                if (txtFirmware.Text.Length > 0 && !Error.Instance.cancelOperation && !Error.Instance.errorOccurred) {
                    // A product that is already on is forced off first, so the bootloader sequence
                    // starts from a powered-off product.
                    if (UiProg.Instance.CheckIfPoweredOn()) {
                        Ftdi.Instance.FtdiForceOff();
                    }

                    Ftdi.Instance.FtdiTurnOnInBootloader();

                    // A failing FM method has already shown its message and set errorOccurred
                    // through FlagError, so the checks below see either signal.
                    success = FMagic.Instance.FMConnect();
                    if (success && !Error.Instance.cancelOperation && !Error.Instance.errorOccurred) {
                        success = FMagic.Instance.FMReadSignature();
                    }
                    if (success && !Error.Instance.cancelOperation && !Error.Instance.errorOccurred) {
                        //reduce periods for transmit timeout and receive timeout while device is erased
                        //because if they are too long, will take longer than they have to if connecting to device that is blank
                        FMagic.Instance.FlashMagicCortex.SetTimeouts(10, 15);
                    }
                    if (success && !Error.Instance.cancelOperation && !Error.Instance.errorOccurred) {
                        success = FMagic.Instance.FMErase();
                    }
                    if (success && !Error.Instance.cancelOperation && !Error.Instance.errorOccurred) {
                        // Restores the library's normal timeouts once the erase has passed, before
                        // programming and verification.
                        FMagic.Instance.FlashMagicCortex.SetDefaultTimeouts();
                    }
                    if (success && !Error.Instance.cancelOperation && !Error.Instance.errorOccurred) {
                        success = FMagic.Instance.FMProgram();
                    }
                    if (success && !Error.Instance.cancelOperation && !Error.Instance.errorOccurred) {
                        success = FMagic.Instance.FMVerify();
                    }
                    if (success && !Error.Instance.cancelOperation && !Error.Instance.errorOccurred) {
                        // Bank 0 is activated only after verification has succeeded.
                        FMagic.Instance.FlashMagicCortex.ActivateFlashBank(0);
                    }
                    // Disconnect runs whether or not the steps succeeded. Any exception from it,
                    // or from the power-off, is swallowed so the steps below still run.
                    try {
                        FMagic.Instance.FMDisconnect();

                        if (!Error.Instance.cancelOperation && !Error.Instance.errorOccurred) {
                            Ftdi.Instance.FtdiForceOff();
                        }                        
                    }
                    catch {
                    }
                }

                // Powers the product on with the short 50 ms pulse. This also runs when no
                // firmware path was given, ahead of UI programming.
                if (!Error.Instance.cancelOperation && !Error.Instance.errorOccurred) {
                    Ftdi.Instance.FtdiTurnOn();
                }

                if (txtUi.Text.Length > 0 && !Error.Instance.cancelOperation && !Error.Instance.errorOccurred) {
                    // The bar belongs to the UI thread, so the increment goes through Invoke. It
                    // moves the bar by one before the 10 s wait.
                    progressBar.Invoke(new MethodInvoker(() => {
                        progressBar.Increment(1);
                    }));
                    Thread.Sleep(PRODUCT_STARTUP_TIME);
                    UiProg.Instance.ProgramUi();
                }

                // Sets the bar to 100 and shows the completion message only when no step raised a
                // flag.
                if (!Error.Instance.cancelOperation && !Error.Instance.errorOccurred) {
                    backgroundWorker.ReportProgress(100);
                    _ = MessageBox.Show("Programming complete.", "Done", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                // After a failure or cancel, the product is forced off, except while the form is
                // closing.
                if ((Error.Instance.cancelOperation || Error.Instance.errorOccurred) && !Error.Instance.formClosing) {
                    Ftdi.Instance.FtdiForceOff();
                }
            }
            else if (Ftdi.Instance.vt900ComPorts.Count == 0) {
                // Reached when FTDI devices are attached but none has the expected serial number.
                // Only a message is shown here, with no error flag.
                _ = MessageBox.Show("No compatible devices detected.\n\nTry unplugging and plugging back in.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else {
                _ = MessageBox.Show("Too many compatible devices detected.\n\nDisconnect extra devices.\n\nOnly one compatible device may be connected during firmware update.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Unlike the zero-device case, this case also raises the error flag.
                Error.Instance.FlagError();
            }
        }

        /// <summary>
        /// BackgroundWorker raises this through the synchronization context captured when the
        /// worker started, so Value is set without Invoke. Each reported value must lie in the
        /// bar's Minimum–Maximum range, or the setter throws ArgumentOutOfRangeException.
        /// </summary>
        private void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e) {
            //update progress bar
            progressBar.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Restores the idle layout whatever the outcome. Only a cancel gets a message here,
        /// because each error was reported where it happened.
        /// </summary>
        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            txtFirmware.Enabled = true;
            txtUi.Enabled = true;
            btnFirmware.Enabled = true;
            btnUi.Enabled = true;
            btnGo.Enabled = true;
            btnCancel.Enabled = false;
            lblInstruction1.Visible = true;
            lblInstruction2.Visible = true;
            lblWorking.Visible = false;

            if (Error.Instance.cancelOperation) {
                _ = MessageBox.Show("Operation canceled. Ensure a successful operation is completed before resuming use of the product.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
