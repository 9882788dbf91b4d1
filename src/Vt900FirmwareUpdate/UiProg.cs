/*
 * Opens a raw serial link through the FlashMagic wrapper to the first port Ftdi found, either to
 * check that the product answers or to stream the UI file to it. Each method connects, exchanges
 * bytes and disconnects in a finally, so no link stays open between calls. ProgramUi reads the
 * file path from the text box FMagic holds, and it reports its failures in a message box and
 * through Error.FlagError instead of throwing.
 */
using System;
using System.IO;
using System.Windows.Forms;
using ALRILIX.FlashMagic.ARMCortex;
using ALRILIX.FlashMagic.Common;
using static Vt900FirmwareUpdate.FMagic;

namespace Vt900FirmwareUpdate {
    //talks to the running product over its COM port: asks whether it is on, and uploads the UI file
    //protocol: POWER_QUERY is answered with any byte; UI_UPLOAD, the file's length (4 bytes, big-endian),
    //then the file in blocks of BLOCK_SIZE bytes, the product answering each block with ACK
    class UiProg {
        private const int BAUD_RATE = 115200;
        private const int BLOCK_SIZE = 256;
        private const byte POWER_QUERY = (byte)'?';
        private const byte UI_UPLOAD = (byte)'U';
        private const byte ACK = 0x06;

        /// <summary>
        /// Built once when the type is initialised. The private constructor leaves Instance as the
        /// only way to reach it.
        /// </summary>
        private static readonly UiProg instance = new UiProg();

        private UiProg() {
        }

        public static UiProg Instance { get { return instance; } }

        /// <summary>
        /// This is looked up through FMagic on every use, so it always uses the wrapper that FMagic
        /// currently holds.
        /// </summary>
        private FlashMagicARMCortex FlashMagicCortex { get { return FMagic.Instance.FlashMagicCortex; } }

        public bool CheckIfPoweredOn() {
            try {
                // Ftdi must already have found at least one port, because only the first is used.
                FlashMagicCortex.RawConnect(Ftdi.Instance.vt900ComPorts[0], BAUD_RATE, RawHardwareConfigurations.None, Interfaces.RS232_BasedInterface, "");
            }
            catch (FMException) {
                // A failed connect returns before the second try, so RawDisconnect is not called
                // for a link that never opened.
                return false;
            }
            try {
                FlashMagicCortex.RawTransmit(new byte[] { POWER_QUERY }, 1);
                uint bytesRead;
                // Only whether any byte arrives counts, not its value. A product that does not
                // answer leaves bytesRead at 0 once the receive times out.
                FlashMagicCortex.RawReceive(new byte[1], 1, out bytesRead);
                return bytesRead > 0;
            }
            catch (FMException) {
                return false;
            }
            finally {
                FlashMagicCortex.RawDisconnect();
            }
        }

        public void ProgramUi() {
            byte[] ui;
            try {
                ui = File.ReadAllBytes(FMagic.Instance.txtUi.Text);
            }
            catch (Exception ex) {
                _ = MessageBox.Show("Problem reading the UI file.\n\n" + ex.Message + "\n\nChoose the file and run programming again.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Error.Instance.FlagError();
                return;
            }

            try {
                FlashMagicCortex.RawConnect(Ftdi.Instance.vt900ComPorts[0], BAUD_RATE, RawHardwareConfigurations.None, Interfaces.RS232_BasedInterface, "");
            }
            catch (FMException) {
                _ = MessageBox.Show("Problem communicating with the product.\n\nWas the cable unplugged?\n\nRun programming again.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Error.Instance.FlagError();
                return;
            }

            try {
                // The length is split high byte first. For example, 70000 (0x00011170) is sent as
                // 0x00, 0x01, 0x11, 0x70 after the command byte.
                byte[] header = { UI_UPLOAD, (byte)(ui.Length >> 24), (byte)(ui.Length >> 16), (byte)(ui.Length >> 8), (byte)ui.Length };
                FlashMagicCortex.RawTransmit(header, (uint)header.Length);
                byte[] ack = new byte[1];
                // Cancel is checked only between blocks. A cancelled upload stops with part of the
                // file sent and flags no error.
                for (int sent = 0; sent < ui.Length && !Error.Instance.cancelOperation; ) {
                    // The last block carries whatever is left. A 600-byte file goes as 256, 256
                    // and 88 bytes.
                    int count = Math.Min(BLOCK_SIZE, ui.Length - sent);
                    byte[] block = new byte[count];
                    Array.Copy(ui, sent, block, 0, count);
                    FlashMagicCortex.RawTransmit(block, (uint)count);

                    uint bytesRead;
                    FlashMagicCortex.RawReceive(ack, 1, out bytesRead);
                    // A timeout (no byte) and a wrong byte both end the upload.
                    if (bytesRead != 1 || ack[0] != ACK) {
                        _ = MessageBox.Show("Problem communicating with the product.\n\nWas it on?\n\nTurn the product on and run programming again.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        Error.Instance.FlagError();
                        break;
                    }
                    sent += count;
                    // Progress is the percentage of bytes sent. For 600 bytes it reports 42, 85
                    // and then 100. The long keeps sent * 100 from overflowing int for files above
                    // about 21 MB.
                    FMagic.Instance.CalculateProgress(Operation.UI_PROGRAMMING, (uint)((long)sent * 100 / ui.Length));
                }
            }
            catch (FMException ex) {
                _ = MessageBox.Show(ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Error.Instance.FlagError();
            }
            finally {
                FlashMagicCortex.RawDisconnect();
            }
        }
    }
}
