/*
 * Talks to the product's USB bridge through the FTD2XX_NET library. FindFtdiDevices scans the
 * attached devices, keeps those with one fixed serial number, stores the match's location and adds
 * its COM port to vt900ComPorts for FMagic. The other methods reopen the device at that stored
 * location, write timed bit-mode sequences, and close it; BgWork uses these sequences for
 * power-on, forced off and bootloader entry. One FTDI object and the stored location are shared by
 * every method, so the scan must run before the others.
 */
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using FTD2XX_NET;

namespace Vt900FirmwareUpdate {
    class Ftdi {
        private static readonly Ftdi instance = new Ftdi();
        /// <summary>
        /// Holds the most recent library status; each call overwrites it.
        /// </summary>
        private FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
        private FTDI myFtdiDevice = new FTDI();
        private uint ftdiDeviceCount = 0;
        /// <summary>
        /// Location ID of the last match found by the scan, 0 until one is found. Every power
        /// method opens the device by this value.
        /// </summary>
        private uint ftdiLocation = 0;
        private FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList;

        /// <summary>
        /// Only FindFtdiDevices fills this list, and it never clears it; BgWork clears it before
        /// each scan.
        /// </summary>
        public List<string> vt900ComPorts = new List<string>();

        private Ftdi() {
        }

        public static Ftdi Instance { get { return instance; } }

        public void FindFtdiDevices() {
            //get number of FTDI USB type devices currently connected
            ftStatus = myFtdiDevice.GetNumberOfDevices(ref ftdiDeviceCount);
            // On failure, vt900ComPorts stays empty, so BgWork then shows its own no-device
            // message as well.
            if (ftStatus != FTDI.FT_STATUS.FT_OK) {
                _ = MessageBox.Show("Can't get number of devices (error " + ftStatus.ToString() + ")", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Error.Instance.FlagError();
            }
            else if (ftdiDeviceCount == 0) {
                _ = MessageBox.Show("No compatible devices detected.\n\nTry unplugging and plugging back in.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Error.Instance.FlagError();
            }
            else {
                // The array is sized from the count read above and reused on every retry.
                ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount];

                // Up to three passes. A pass whose list read fails, or that finds no match, is
                // tried again after the 2 s pause.
                for (int loop = 0; loop < 3; loop++) {
                    //get list of FTDI USB type devices currently connected
                    //since this step fails more than we like, go through it multiple times
                    ftStatus = myFtdiDevice.GetDeviceList(ftdiDeviceList);

                    if (ftStatus == FTDI.FT_STATUS.FT_OK) {
                        for (uint i = 0; i < ftdiDeviceCount; i++) {
                            System.Diagnostics.Debug.Write("\nLocID: " + string.Format("{0:x}", ftdiDeviceList[i].LocId));
                            System.Diagnostics.Debug.Write(", Serial Number: " + ftdiDeviceList[i].SerialNumber.ToString());

                            // Matches on one fixed serial number only; any other device is logged
                            // and ignored.
                            if (ftdiDeviceList[i].SerialNumber == "FB000011") {
                                System.Diagnostics.Debug.WriteLine(", Model: VT900/650");

                                // Ends the outer loop after this pass. The inner loop still checks
                                // the remaining devices, so several matches in one pass are all
                                // added.
                                loop = 3;  //if we find a device, no point in trying list of FTDI devices again

                                //open an indivual device to obtain more information
                                try {
                                    // The location is stored before the open is attempted, so it
                                    // is kept for the power methods even if opening fails.
                                    ftdiLocation = ftdiDeviceList[i].LocId;
                                    //Open a device by LOCID - short for location ID
                                    ftStatus = myFtdiDevice.OpenByLocation(ftdiLocation);
                                    if (ftStatus != FTDI.FT_STATUS.FT_OK) {
                                        _ = MessageBox.Show("Failed to open device (error " + ftStatus.ToString() + ")", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        try {
                                            myFtdiDevice.Close();
                                        }
                                        catch {
                                        }
                                        // Moves on to the next device index; the finally block
                                        // below still runs on this path.
                                        continue; //continue loop
                                    }

                                    //get COM port
                                    string comPort;
                                    ftStatus = myFtdiDevice.GetCOMPort(out comPort);
                                    if (ftStatus != FTDI.FT_STATUS.FT_OK) {
                                        _ = MessageBox.Show("Failed to get device COM port (error " + ftStatus.ToString() + ")", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        myFtdiDevice.Close();
                                        continue; //continue loop
                                    }
                                    vt900ComPorts.Add(comPort);
                                }
                                finally {
                                    // Closes the handle on every path out of the try, so the power
                                    // methods can open the device again later.
                                    myFtdiDevice.Close();
                                }
                            }
                        }
                    }

                    // This 2 s pause follows every pass, including the last, so a scan that
                    // reaches the list always takes at least 2 s.
                    System.Threading.Thread.Sleep(2000);
                }
            }
        }

        public void FtdiTurnOn() {
            // The middle pattern of the sequence is held for 50 ms.
            FtdiTogglePower(50);
        }

        public void FtdiForceOff() {
            // The middle pattern of the sequence is held for 5000 ms.
            FtdiTogglePower(5000);
        }

        /// <summary>
        /// Opens the device at the stored location and writes 0x50, then 0x54 held for the given
        /// time, then 0x50 again, then closes it. One call takes about 500 ms plus that time.
        /// </summary>
        private void FtdiTogglePower(int time) {
            ftStatus = myFtdiDevice.OpenByLocation(ftdiLocation);
            if (ftStatus != FTDI.FT_STATUS.FT_OK) {
                // When an error is already flagged, a failed open stays silent. This keeps a
                // power-off after a failure from adding a second message.
                if (!Error.Instance.errorOccurred) {
                    if (ftStatus == FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND) {
                        _ = MessageBox.Show("Device was not found.\n\nWas the cable unplugged?\n\nRun programming again.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else {
                        _ = MessageBox.Show("Failed to open device (error " + ftStatus.ToString() + ")", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    Error.Instance.FlagError();
                }
            }
            else {
                myFtdiDevice.SetBitMode(0x50, 0x20);
                Thread.Sleep(500);
                myFtdiDevice.SetBitMode(0x54, 0x20);
                Thread.Sleep(time);
                myFtdiDevice.SetBitMode(0x50, 0x20);

                myFtdiDevice.Close();
            }
        }

        /// <summary>
        /// Same open and error handling as FtdiTogglePower, but with five writes separated by
        /// pauses of 50, 500, 50 and 500 ms (about 1.1 s). The sequence ends on the same 0x50
        /// pattern that the other sequences start and end with.
        /// </summary>
        public void FtdiTurnOnInBootloader() {
            ftStatus = myFtdiDevice.OpenByLocation(ftdiLocation);
            if (ftStatus != FTDI.FT_STATUS.FT_OK) {
                if (!Error.Instance.errorOccurred) {
                    if (ftStatus == FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND) {
                        _ = MessageBox.Show("Device was not found.\n\nWas the cable unplugged?\n\nRun programming again.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else {
                        _ = MessageBox.Show("Failed to open device (error " + ftStatus.ToString() + ")", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    Error.Instance.FlagError();
                }
            }
            else {
                myFtdiDevice.SetBitMode(0x50, 0x20);
                Thread.Sleep(50);
                myFtdiDevice.SetBitMode(0x51, 0x20);
                Thread.Sleep(500);
                myFtdiDevice.SetBitMode(0x55, 0x20);
                Thread.Sleep(50);
                myFtdiDevice.SetBitMode(0x51, 0x20);
                Thread.Sleep(500);
                myFtdiDevice.SetBitMode(0x50, 0x20);

                myFtdiDevice.Close();
            }
        }
    }
}
