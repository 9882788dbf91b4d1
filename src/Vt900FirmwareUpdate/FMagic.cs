/*
 * Wraps the flash programming library for one serial link to the target: connect, read signature,
 * chip erase, program and verify a firmware file, and disconnect. Each operation returns true on
 * success. On an FMException it shows a message chosen by error code (none for a user cancel),
 * calls FlagError and returns false, which lets BgWork chain the steps. The progress callbacks
 * turn library values into a 0–100 figure for BgWork's worker, and return 0 to stop the library
 * once the cancel flag is set.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ALRILIX.FlashMagic.Common;

namespace Vt900FirmwareUpdate {
    class FMagic {
        /// <summary>
        /// Used for the erase sector array (512 / 4 = 128 entries) and, multiplied by 1024
        /// (524288), as the verification progress denominator.
        /// </summary>
        private const int FLASH_SIZE_TOTAL_PER_BANK = 512;

        /// <summary>
        /// ProgressHandler casts the library's OperationStatus straight to this enum, so the two
        /// are linked only by numeric value. CalculateProgress acts on PROGRAMMING, VERIFYING and
        /// UI_PROGRAMMING only.
        /// </summary>
        public enum Operation {
            ERASING_BLOCK = 1,
            ERASING_DEVICE = 2,
            PROGRAMMING = 3,
            CHECKSUMS = 4,
            FILLING_MEMORY = 5,
            VERIFYING = 6,
            READING = 7,
            ERASING_PAGE = 8,
            JIT_COMPLETE = 9,
            UI_PROGRAMMING = 10,
            UI_VERIFYING = 11
        }

        private static readonly FMagic instance = new FMagic();
        /// <summary>
        /// One library object serves all operations. BgWork also calls it directly to change
        /// timeouts and activate the flash bank.
        /// </summary>
        public ALRILIX.FlashMagic.ARMCortex.FlashMagicARMCortex FlashMagicCortex = new ALRILIX.FlashMagic.ARMCortex.FlashMagicARMCortex();

        /// <summary>
        /// Set by the caller. FMProgram and FMVerify take the file path from txtFirmware, and
        /// CalculateProgress reads both boxes only to count steps.
        /// </summary>
        public TextBox txtFirmware { get; set; } = null;
        public TextBox txtUi { get; set; } = null;

        /// <summary>
        /// Together with programSize, this holds the total taken from the first non-zero
        /// programming callback. Later callbacks are measured by how far their value has fallen
        /// below it; both fields are reset by ResetVariableToStartup.
        /// </summary>
        private Boolean firstProgrammingCallback = true;
        private uint programSize = 0;

        private FMagic() {
        }

        public static FMagic Instance { get { return instance; } }

        public void ResetVariableToStartup() {
            firstProgrammingCallback = true;
            programSize = 0;
        }

        /// <summary>
        /// Always opens the first port found by the scan, so Ftdi.FindFtdiDevices must have added
        /// one, or the index throws. Start and maximum baud rate are both 115200.
        /// </summary>
        public bool FMConnect() {
            COMOptions comOptions = new COMOptions();
            comOptions.baudrate = 115200;
            comOptions.halfduplex = 0;
            comOptions.highspeed = 0;
            comOptions.hwconfig = HardwareConfigurations.None;
            comOptions.interfacetype = Interfaces.RS232_BasedInterface;
            comOptions.hwt1 = 240;
            comOptions.hwt2 = 120;
            comOptions.maxbaudrate = 115200;
            comOptions.osc = 12;
            comOptions.port = Ftdi.Instance.vt900ComPorts[0];
            comOptions.selecteddevice = Devices.LPC4370_470FET256;
            comOptions.usinginterface = 0;
            comOptions.flashbank = 0;
            comOptions.protocoloptions = ProtocolOptions.UseHardwareReset | ProtocolOptions.EnableSerialBootloader;
            comOptions.postopendelay = 0;
            comOptions.bootloaderpath = @"";

            try {
                FlashMagicCortex.Connect(comOptions);
                return true;
            }
            catch (FMException ex) {
                // A user-requested cancel shows no message, but it still reaches FlagError and
                // returns false, so BgWork skips the remaining steps.
                if ((int)ex.Error == FMErrors.FMERR_OP_CANCELLED && Error.Instance.cancelOperation == true) {
                    //cancel was clicked
                }
                else if ((int)ex.Error == FMErrors.FMERR_READ_FAILED) {
                    _ = MessageBox.Show("Problem communicating with the product.\n\nWas it on?\n\nTurn the product off and run programming again.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else if ((int)ex.Error == FMErrors.FMERR_DEVICE_NOT_FOUND) {
                    _ = MessageBox.Show("Problem communicating with the product.\n\nWas the cable unplugged?\n\nRun programming again.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else {
                    // Any other library error is shown with its full exception text.
                    _ = MessageBox.Show(ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                Error.Instance.FlagError();
                return false;
            }
        }

        public void FMDisconnect() {
            // Exceptions are not caught here; BgWork wraps this call in its own try/catch.
            FlashMagicCortex.Disconnect();
        }

        public bool FMReadSignature() {
            try {
                // The signature is only written to debug output and is not compared with anything;
                // success means the target answered the request.
                string signature = FlashMagicCortex.ReadSignature();
                System.Diagnostics.Debug.WriteLine(signature);
                return true;
            }
            catch (FMException ex) {
                if ((int)ex.Error == FMErrors.FMERR_OP_CANCELLED && Error.Instance.cancelOperation == true) {
                    //cancel was clicked
                }
                else if ((int)ex.Error == FMErrors.FMERR_DEVICE_NOT_FOUND) {
                    _ = MessageBox.Show("Problem communicating with the product.\n\nWas the cable unplugged?\n\nRun programming again.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else {
                    _ = MessageBox.Show(ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                Error.Instance.FlagError();
                return false;
            }
        }

        public bool FMErase() {
            try {
                // All 128 entries stay zero.
                int[] bank1Sectors = new int[FLASH_SIZE_TOTAL_PER_BANK / 4];
                //Erase with enum EraseTypes -3 looks like it just erases everything regardless if passed in values are smaller than necessary
                FlashMagicCortex.Erase(EraseTypes.EraseChip, bank1Sectors, 1, DummyProgressHandler, "Erase", "");
                System.Diagnostics.Debug.WriteLine("Erase completed");
                return true;
            }
            catch (FMException ex) {
                if ((int)ex.Error == FMErrors.FMERR_OP_CANCELLED && Error.Instance.cancelOperation == true) {
                    //cancel was clicked
                }
                else if ((int)ex.Error == FMErrors.FMERR_DEVICE_NOT_FOUND) {
                    _ = MessageBox.Show("Problem communicating with the product.\n\nWas the cable unplugged?\n\nRun programming again.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else {
                    _ = MessageBox.Show(ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                Error.Instance.FlagError();
                return false;
            }
        }

        public bool FMProgram() {
            // The list stays empty, so the library receives a zero-length task array.
            List<ProductionTask> productionTaskList = new List<ProductionTask>();

            try {
                // Progress and cancel for programming both go through ProgressHandler. BgWork
                // calls this only when the path text is non-empty.
                FlashMagicCortex.Program2(txtFirmware.Text, 0, 0, 0, 1, productionTaskList.ToArray(), ProgrammingFinishingOptions.ResetTarget, ProgrammingOptions.Default, ProgressHandler, "Program");
                System.Diagnostics.Debug.WriteLine("Programming completed");
                return true;
            }
            catch (FMException ex) {
                if ((int)ex.Error == FMErrors.FMERR_OP_CANCELLED && Error.Instance.cancelOperation == true) {
                    //cancel was clicked
                }
                else if ((int)ex.Error == FMErrors.FMERR_DEVICE_NOT_FOUND) {
                    _ = MessageBox.Show("Problem communicating with the product.\n\nWas the cable unplugged?\n\nRun programming again.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else {
                    _ = MessageBox.Show(ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                Error.Instance.FlagError();
                return false;
            }
        }

        public bool FMVerify() {
            try {
                // Checks the device against the same file. Progress again goes through
                // ProgressHandler, and CalculateProgress places it in the second share of the bar.
                FlashMagicCortex.Verify(txtFirmware.Text, 0, ProgressHandler, "Verify");
                System.Diagnostics.Debug.WriteLine("Verifying completed");
                return true;
            }
            catch (FMException ex) {
                if ((int)ex.Error == FMErrors.FMERR_OP_CANCELLED && Error.Instance.cancelOperation == true) {
                    //cancel was clicked
                }
                else if ((int)ex.Error == FMErrors.FMERR_NOT_VALID_USER_CODE) {
                    _ = MessageBox.Show("Problem detected while verifying firmware.\n\nRun programming step again to resolve it.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else if ((int)ex.Error == FMErrors.FMERR_DEVICE_NOT_FOUND) {
                    _ = MessageBox.Show("Problem communicating with the product.\n\nWas the cable unplugged?\n\nRun programming again.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else {
                    _ = MessageBox.Show(ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                Error.Instance.FlagError();
                return false;
            }
        }

        /// <summary>
        /// Used only for the erase. It logs each callback and returns 1 whatever the cancel flag
        /// says, so a cancel during the erase takes effect at BgWork's next flag check after the
        /// erase ends.
        /// </summary>
        private int DummyProgressHandler(OperationStatus Status, uint Value, uint Value2, object CallbackParam) {
            System.Diagnostics.Debug.WriteLine(Status.ToString() + " Value = " + Value.ToString() + " Value 2 = " + Value2.ToString() + " Callback = " + CallbackParam.ToString());
            return 1; //must return non-zero to continue erasing
        }

        /// <summary>
        /// Shared by programming and verification. It logs the callback, captures the total size
        /// once, maps the value to the bar, and decides whether the library should go on.
        /// </summary>
        private int ProgressHandler(OperationStatus Status, uint Value, uint Value2, object CallbackParam) {
            System.Diagnostics.Debug.WriteLine(Status.ToString() + " Value = " + Value.ToString() + " Value 2 = " + Value2.ToString() + " Callback = " + CallbackParam.ToString());

            //get size because passed in Value and Value2 are off by one
            if (firstProgrammingCallback && Value != 0) {
                // Only the first non-zero value is kept. The flag stays false until the next
                // ResetVariableToStartup, so later programming or verify callbacks in the same run
                // cannot replace it.
                programSize = Value;
                firstProgrammingCallback = false;
            }

            CalculateProgress((Operation)Status, Value);
            if (!Error.Instance.cancelOperation) {
                return 1; //must return non-zero to continue programming
            }
            else {
                // The FM methods treat an FMERR_OP_CANCELLED error while cancelOperation is set as
                // this cancel and show no message for it.
                return 0; //cancel was clicked
            }
        }

        /// <summary>
        /// Splits the bar into equal shares, one per step: programming fills the first, verifying
        /// the second, and UI programming the last. Both paths filled gives 3 steps, a firmware
        /// path only gives 2, and anything else gives 1.
        /// </summary>
        public void CalculateProgress(Operation currentOp, uint Value) {
            int steps = 0;
            if (txtFirmware.Text.Length > 0 && txtUi.Text.Length > 0) {
                steps = 3;
            }
            else if (txtFirmware.Text.Length > 0) {
                steps = 2;
            }
            else {
                steps = 1;
            }
            float times = 0.0f;
            switch (currentOp) {
                case Operation.PROGRAMMING:
                    // Example: with programSize 200000 and Value 100000, (200000 - 100000) /
                    // 200000 = 0.5. Divided by 2 steps that is 0.25, reported as 25.
                    times = (float)(programSize - Value) / programSize;
                    times /= steps;
                    // A non-zero share below 1% is raised to 1%, so the bar moves as soon as
                    // programming starts.
                    if (times > 0 && times < 0.01) {
                        times = 0.01f;
                    }
                    BgWork.Instance.backgroundWorker.ReportProgress(Convert.ToInt32(times * 100));
                    System.Diagnostics.Debug.WriteLine("Programming " + (times * 100).ToString() + "%");
                    break;
                case Operation.VERIFYING:
                    // The value is measured against the full bank of 524288, not the file size.
                    // Example with 2 steps: Value 262144 gives 0.5, divided by 2 gives 0.25, and
                    // 25 plus the 50 offset reports 75.
                    times = (float)Value / (FLASH_SIZE_TOTAL_PER_BANK * 1024);
                    times /= steps;
                    BgWork.Instance.backgroundWorker.ReportProgress(Convert.ToInt32(times * 100) + 100 / steps);
                    System.Diagnostics.Debug.WriteLine("Verifying " + (times * 100).ToString() + "%");
                    break;
                case Operation.UI_PROGRAMMING:
                    // Value is used directly as a percentage. With 1 step it fills the whole bar.
                    // With 3 steps, Value 60 gives 20 plus the integer offset 200 / 3 = 66, so 86
                    // is reported.
                    times = (float)Value;
                    if (steps == 1) {
                        BgWork.Instance.backgroundWorker.ReportProgress(Convert.ToInt32(times));
                    }
                    else {
                        times /= steps;
                        BgWork.Instance.backgroundWorker.ReportProgress(Convert.ToInt32(times) + (2 * 100) / steps);
                    }
                    break;
            }
        }
    }
}
