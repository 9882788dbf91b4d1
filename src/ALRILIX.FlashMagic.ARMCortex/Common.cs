/*
 * Declares the types shared by the flash-programming wrapper and its callers: a progress callback
 * and the stages it reports, negative error codes, an exception carrying an error value, device
 * and option enums, and COMOptions, which is laid out for marshalling to unmanaged code. Callers
 * fill COMOptions to connect, pass a PROGRESSFUNC to long operations, and read failures from
 * FMException.Error.
 */
using System;
using System.Runtime.InteropServices;

namespace ALRILIX.FlashMagic.Common
{
    public interface IFlashMagic
    {
    }

    /// <summary>
    /// In the tests, a callback returning 1 lets the operation go on, and one returning 0 ends it
    /// with FMERR_OP_CANCELLED.
    /// </summary>
    public delegate int PROGRESSFUNC(OperationStatus Status, UInt32 Value, UInt32 Value2, object CallbackParam);

    public enum OperationStatus
    {
        ERASING_BLOCK = 1,
        ERASING_DEVICE = 2,
        PROGRAMMING = 3,
        CHECKSUMS = 4,
        FILLING_MEMORY = 5,
        VERIFYING = 6,
        READING = 7,
        ERASING_PAGE = 8,
        JIT_COMPLETE = 9
    }

    public enum Errors
    {
        OK = 1,
        ISBLANK = 2,
        NOTBLANK = 3
    }

    public static class FMErrors
    {
        public const int FMERR_OP_CANCELLED = -20;
        public const int FMERR_READ_FAILED = -8;
        public const int FMERR_DEVICE_NOT_FOUND = -2;
        public const int FMERR_NOT_VALID_USER_CODE = -17;
    }

    public class FMException : Exception
    {
        /// <summary>
        /// The tests cast this to int and compare it with FMErrors codes and with -1, so it holds
        /// values that are not named members of Errors.
        /// </summary>
        public Errors Error { get; private set; }

        public FMException(Errors Error, string Details) : base(Details)
        {
            this.Error = Error;
        }
    }

    public enum Devices
    {
        LPC4370_470FET256 = 4370
    }

    public enum EraseTypes
    {
        /// <summary>
        /// The tests pass EraseChip with an all-zero sector array to erase everything, and
        /// (EraseTypes)0 with marked entries to erase only those sectors.
        /// </summary>
        EraseChip = -3,
        AllFlashSector = 0xFFFF
    }

    public enum ProgrammingFinishingOptions
    {
        ResetTarget = 1
    }

    public enum ProgrammingOptions
    {
        Default = 0
    }

    public enum HardwareConfigurations
    {
        None = 0
    }

    public enum RawHardwareConfigurations
    {
        None = 0
    }

    public enum Interfaces
    {
        RS232_BasedInterface = 0
    }

    /// <summary>
    /// Each value is a separate bit, so options can be combined with |.
    /// </summary>
    [Flags]
    public enum ProtocolOptions
    {
        UseHardwareReset = 1,
        EnableSerialBootloader = 2
    }

    public enum ResetTypes
    {
    }

    public enum ResetOptions
    {
    }

    public enum DebugModes
    {
    }

    /// <summary>
    /// With Pack = 1 the field order is the binary layout, so fields must not be reordered.
    /// ByValTStr makes each string an inline buffer of 256 ANSI characters, and a longer string is
    /// cut short when it is marshalled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct COMOptions
    {
        public int baudrate;
        public int halfduplex;
        public int highspeed;
        public HardwareConfigurations hwconfig;
        public Interfaces interfacetype;
        public int hwt1;
        public int hwt2;
        public int maxbaudrate;
        public int osc;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string port;
        public Devices selecteddevice;
        public int usinginterface;
        public int flashbank;
        public ProtocolOptions protocoloptions;
        public int postopendelay;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string bootloaderpath;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ProductionTask
    {
    }

    public enum BlankCheckStatus
    {
        IsBlank,
        NotBlank
    }

    public struct BlankCheckResult
    {
        public BlankCheckStatus Status;
        /// <summary>
        /// This is only meaningful when Status is NotBlank. A check from 0x1000 over data that runs
        /// past it reports 0x1000 itself.
        /// </summary>
        public UInt32 FirstNonBlankAddress;
    }

    public struct BootVectorStatusByte
    {
        public UInt32 BootVector;
        public byte StatusByte;
    }
}
