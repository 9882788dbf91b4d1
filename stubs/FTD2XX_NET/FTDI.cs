// Stand-in for FTDI's managed driver FTD2XX_NET and the FTDI cable: only the members Ftdi calls.
// Its devices come from the environment variable FTDI_DEVICES, a list of SERIAL=COMPORT separated
// by ';' (for example FB000011=/tmp/vt900); unset, no device is connected. The devices' locations
// are 0x100, 0x101, ... in the order listed.
using System;

namespace FTD2XX_NET {
    public class FTDI {
        public enum FT_STATUS {
            FT_OK,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED
        }

        public class FT_DEVICE_INFO_NODE {
            public uint LocId;
            public string SerialNumber;
        }

        private const uint FIRST_LOCATION = 0x100;

        private string openComPort = null;

        private static string[][] Devices() {
            string list = Environment.GetEnvironmentVariable("FTDI_DEVICES") ?? "";
            return Array.ConvertAll(list.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries), d => d.Split(new[] { '=' }, 2));
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount) {
            devcount = (uint)Devices().Length;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist) {
            string[][] devices = Devices();
            for (int i = 0; i < devices.Length && i < devicelist.Length; i++) {
                devicelist[i] = new FT_DEVICE_INFO_NODE { LocId = FIRST_LOCATION + (uint)i, SerialNumber = devices[i][0] };
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenByLocation(uint location) {
            string[][] devices = Devices();
            if (location < FIRST_LOCATION || location - FIRST_LOCATION >= devices.Length) {
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            }
            string[] device = devices[location - FIRST_LOCATION];
            openComPort = device.Length > 1 ? device[1] : "";
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetCOMPort(out string ComPortName) {
            ComPortName = openComPort;
            return openComPort == null ? FT_STATUS.FT_DEVICE_NOT_OPENED : FT_STATUS.FT_OK;
        }

        public FT_STATUS SetBitMode(byte Mask, byte BitMode) {
            return openComPort == null ? FT_STATUS.FT_DEVICE_NOT_OPENED : FT_STATUS.FT_OK;
        }

        public FT_STATUS Close() {
            FT_STATUS status = openComPort == null ? FT_STATUS.FT_DEVICE_NOT_OPENED : FT_STATUS.FT_OK;
            openComPort = null;
            return status;
        }
    }
}
