/*
 * Exposes a native device-programming DLL as a managed IFlashMagic object, covering connection,
 * device selection, erase, program, verify, flash and EEPROM reads, security and configuration
 * values, and raw serial transfers. Most public methods make one P/Invoke call and copy the native
 * result block into the RESULTS struct. On the expected status they then decode its data bytes or
 * details text; otherwise they store an FMException in LastError and throw it. Long-running
 * operations first store the caller's progress delegate and parameter on the instance, and the DLL
 * reports progress through InternalProgressCallbackHandler, which forwards to them. GetLastError
 * reads the stored exception afterwards.
 */
using System;
using System.Runtime.InteropServices;
using ALRILIX.FlashMagic.Common;

namespace ALRILIX.FlashMagic.ARMCortex
{
    /// <summary>
    /// Holds per-instance state shared by all wrappers: the current progress delegate, its
    /// parameter, and the last exception thrown. Each progress-reporting call overwrites the first
    /// two, so progress raised by the DLL always goes to whichever handler and parameter were
    /// stored most recently on this instance.
    /// </summary>
    public class FlashMagicARMCortex : IFlashMagic
    {


        #region Native Functions
        /// <summary>
        /// Every import binds to a leading-underscore entry point with the Cdecl convention and
        /// ANSI strings. All of them except fm_set_timeouts, fm_set_default_timeouts and
        /// fm_set_autobaud_configuration return a pointer to a native result block that the
        /// wrappers below unpack as RESULTS.
        /// </summary>
        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_version", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_version();

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_longversion", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_longversion();

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_connect", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_connect(IntPtr options, int optionssize);

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_disconnect", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_disconnect();

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_select_device", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_select_device(Devices Device, uint flashbank);

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_read_signature", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_read_signature();

        /// <summary>
        /// Blocks is marshalled as a pointer to the int array's elements, with no length argument,
        /// and the progress delegate is marshalled as a native function pointer using the
        /// INTERNALPROGRESSFUNC signature.
        /// </summary>
        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_erase", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_erase(EraseTypes mode, int[] blocks, int protectisp, INTERNALPROGRESSFUNC progress, IntPtr callbackparam,
            [MarshalAs(UnmanagedType.LPStr)] string path);

        /// <summary>
        /// Takes the JIT command, JIT options and JIT timeout alongside the fill, checksum and
        /// ProtectISP settings. fm_program2 replaces those three JIT arguments with a production
        /// task list, and fm_program3 takes both.
        /// </summary>
        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_program", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_program([MarshalAs(UnmanagedType.LPStr)] string path,
        int checksums, int fill, byte fillbyte, int protectisp, 
        [MarshalAs(UnmanagedType.LPStr)] string jitcmd,
        [MarshalAs(UnmanagedType.LPStr)] string jitoptions,
        int jittimeout,
        ProgrammingFinishingOptions finishopt, ProgrammingOptions options,
        INTERNALPROGRESSFUNC progress, IntPtr callbackparam);

        /// <summary>
        /// The task array is marshalled as a C array and its element count travels separately in
        /// productiontasknum; Program2 and Program3 derive that count from the array length so the
        /// two match.
        /// </summary>
        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_program2", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_program2([MarshalAs(UnmanagedType.LPStr)] string path,
        int checksums, int fill, byte fillbyte, int protectisp,
        int productiontasknum, [MarshalAs(UnmanagedType.LPArray)] ProductionTask[] productiontasks,
        ProgrammingFinishingOptions finishopt, ProgrammingOptions options,
        INTERNALPROGRESSFUNC progress, IntPtr callbackparam);

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_program3", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_program3([MarshalAs(UnmanagedType.LPStr)] string path,
        int checksums, int fill, byte fillbyte, int protectisp,
        int productiontasknum, [MarshalAs(UnmanagedType.LPArray)] ProductionTask[] productiontasks,
        [MarshalAs(UnmanagedType.LPStr)] string jitcmd,
        [MarshalAs(UnmanagedType.LPStr)] string jitoptions,
        int jittimeout,
        ProgrammingFinishingOptions finishopt, ProgrammingOptions options,
        INTERNALPROGRESSFUNC progress, IntPtr callbackparam);

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_verify", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_verify([MarshalAs(UnmanagedType.LPStr)] string path, int ignorechecksumlocs, INTERNALPROGRESSFUNC progress, IntPtr callbackparam);

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_read_security_bits", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_read_security_bits();

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_program_security_bits", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_program_security_bits(int[] bits);

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_blank_check", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_blank_check(uint start, uint end);

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_read_data", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_read_data(uint start, uint end, [MarshalAs(UnmanagedType.LPStr)] string path, INTERNALPROGRESSFUNC progress, IntPtr callbackparam);

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_read_boot_vector_status_byte", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_read_boot_vector_status_byte();

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_erase_boot_vector_status_byte", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_erase_boot_vector_status_byte();

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_program_boot_vector", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_program_boot_vector(int value);

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_program_status_byte", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_program_status_byte(byte value);

        /// <summary>
        /// [In][Out] makes the marshaller copy the byte array back after the call, so data written
        /// by the DLL is visible in the caller's array.
        /// </summary>
        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_read_data_to_buffer", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_read_data_to_buffer(uint start, uint end, [In][Out] byte[] buffer, INTERNALPROGRESSFUNC progress, IntPtr callbackparam);

        /// <summary>
        /// options carries two values packed into one word by Reset: the ResetOptions value in the
        /// low part and the close delay in the upper 16 bits.
        /// </summary>
        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_reset", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_reset(ResetTypes type, uint address, uint options);

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_select_debug_mode", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_select_debug_mode(DebugModes mode, 
            [MarshalAs(UnmanagedType.LPStr)] string path);

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_start_bootloader", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_start_bootloader([MarshalAs(UnmanagedType.LPStr)] string comportname,
            int baudrate, [MarshalAs(UnmanagedType.LPStr)] string command, int halfduplex, int brk,
            int interfacetype, [MarshalAs(UnmanagedType.LPStr)] string interfaceserialnumber);

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_read_clocks_bit", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_read_clocks_bit();

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_program_clocks_bit", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_program_clocks_bit();

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_read_configuration", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_read_configuration();

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_program_configuration", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_program_configuration(uint value);

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_clear_configuration_protection", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_clear_configuration_protection();

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_erase_pages", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_erase_pages(int[] pages, int protectisp, INTERNALPROGRESSFUNC progress, IntPtr callbackparam);

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_read_crc", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_read_crc(uint block);

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_read_misr", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_read_misr(uint block);

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_cancelautobaud", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_cancelautobaud();

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_set_password", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_set_password(byte[] password, int passwordlength);

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_reset_password", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_reset_password();

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_verify_password", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_verify_password(byte[] password, int passwordlength);

        /// <summary>
        /// This setter, fm_set_default_timeouts and fm_set_autobaud_configuration return nothing,
        /// so their wrappers have no status to check and cannot raise FMException.
        /// </summary>
        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_set_timeouts", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern void fm_set_timeouts(uint shorttimeout, uint longtimeout);

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_set_default_timeouts", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern void fm_set_default_timeouts();

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_enable_softice", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_enable_softice();

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_program_addl_security_bits", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_program_addl_security_bits(int[] bits);

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_erase_addl_security_bits", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_erase_addl_security_bits();

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_read_addl_security_bits", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_read_addl_security_bits();

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_update_bootloader", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_update_bootloader([MarshalAs(UnmanagedType.LPStr)] string path, INTERNALPROGRESSFUNC progress, IntPtr callbackparam);


        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_raw_connect", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_raw_connect([MarshalAs(UnmanagedType.LPStr)] string comportname, int baudrate,
            RawHardwareConfigurations hwconfig, int interfacetype, 
            [MarshalAs(UnmanagedType.LPStr)] string interfaceserialnumber);

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_raw_disconnect", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_raw_disconnect();

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_raw_transmit", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_raw_transmit([MarshalAs(UnmanagedType.LPArray)] byte[] buffer, uint bytestowrite);

        /// <summary>
        /// bytesread is an out parameter filled by the DLL in addition to the returned result
        /// block.
        /// </summary>
        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_raw_receive", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_raw_receive([In][Out] byte[] buffer, uint bytestoread, out uint bytesread);

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_raw_cancelreceive", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_raw_cancelreceive();

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_bootloader_version", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_bootloader_version();

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_serial_number", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_serial_number();

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_read_eeprom_security_bits", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_read_eeprom_security_bits();

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_program_eeprom_security_bits", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_program_eeprom_security_bits(int[] bits);

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_erase_eeprom_pages", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_erase_eeprom_pages(int[] pages, INTERNALPROGRESSFUNC progress, IntPtr callbackparam);

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_read_eeprom_crc", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_read_eeprom_crc(uint page);

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_program_eeprom", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_program_eeprom([MarshalAs(UnmanagedType.LPStr)] string path,
        int checksums, int fill, byte fillbyte, 
        [MarshalAs(UnmanagedType.LPStr)] string jitcmd,
        [MarshalAs(UnmanagedType.LPStr)] string jitoptions,
        int jittimeout,
        INTERNALPROGRESSFUNC progress, IntPtr callbackparam);

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_set_autobaud_configuration", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern void fm_set_autobaud_configuration(uint readtimeout, uint writetimeout, int retries);

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_activate_flash_bank", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_activate_flash_bank(int flashbank);

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_program_eeprom_from_buffer", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_program_eeprom_from_buffer([In][Out] byte[] buffer, uint eepromaddress, uint length);

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_read_eeprom_to_buffer", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_read_eeprom_to_buffer([In][Out] byte[] buffer, uint eepromaddress, uint length);

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_program_faim_from_buffer", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_program_faim_from_buffer([In][Out] byte[] buffer, uint length);

        [DllImport("FlashMagicARMCortex.dll", EntryPoint = "_fm_read_faim_to_buffer", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fm_read_faim_to_buffer([In][Out] byte[] buffer, uint length);

        /// <summary>
        /// Mirrors the native result block byte for byte (Pack = 1): a status code, a fixed
        /// 128-byte data area and a fixed 400-character ANSI text field. Every wrapper reads any
        /// native result with the same single PtrToStructure call into this layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct RESULTS
        {
            /// <summary>
            /// Status code; wrappers compare it with Errors.OK, except BlankCheck, which accepts
            /// ISBLANK and NOTBLANK instead.
            /// </summary>
            public Errors result;
            /// <summary>
            /// Raw payload whose meaning depends on the call. Wrappers either read big-endian
            /// integers from its first bytes or copy a fixed prefix of 3, 16 or 96 bytes; the rest
            /// is ignored.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] data;
            /// <summary>
            /// Text payload. It returns the version, long version, bootloader version, signature
            /// and serial number strings on success, and supplies the message for FMException on
            /// failure.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 400)]
            public string details;
        };
        #endregion


        private const string DLLName = "FlashMagicARMCortex.dll";

        /// <summary>
        /// Native-facing progress signature. The int it returns goes back to the DLL, and
        /// InternalProgressCallbackHandler returns either the user handler's value or Errors.OK.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int INTERNALPROGRESSFUNC(OperationStatus Status, UInt32 Value, UInt32 Value2, IntPtr CallbackParam);

        /// <summary>
        /// Set by every progress-reporting wrapper just before its native call and never cleared,
        /// so it keeps the delegate from the most recent such call.
        /// </summary>
        PROGRESSFUNC ProgressCallbackHandler = null;
        /// <summary>
        /// User value forwarded to the progress delegate. The DLL only ever receives IntPtr.Zero as
        /// its callback parameter, so this field is how the value reaches the handler.
        /// </summary>
        object CallbackParam = null;
        /// <summary>
        /// Most recent exception created by a wrapper. Successful calls do not clear it, so
        /// GetLastError keeps reporting the latest failure.
        /// </summary>
        private Exception LastError;

        // These are just wrappers for all the above Native functions, to simplify the development of an application
        public FlashMagicARMCortex()
        {
            // Starts with no recorded error, so GetLastError returns an empty string until some
            // wrapper fails.
            LastError = null; 
        }

        /// <summary>
        /// Bridge passed to every progress-reporting native call. It ignores the native
        /// CallbackParam, which is IntPtr.Zero in every call made here, and substitutes the managed
        /// object stored on the instance before calling the user's PROGRESSFUNC.
        /// </summary>
        private int InternalProgressCallbackHandler(OperationStatus Status, UInt32 Value, UInt32 Value2, IntPtr CallbackParam)
        {
            // Call back into the higher level layer
            if (ProgressCallbackHandler != null)
                return ProgressCallbackHandler(Status, Value, Value2, this.CallbackParam);

            // With no handler registered, Errors.OK is returned to the DLL as the progress answer.
            return (int)Errors.OK;
        }

        // Define the FM Interface
        public string Version()
        {
            IntPtr ptr;
            ptr = fm_version();

            // Copies the native block into a managed RESULTS value; this wrapper never frees the
            // native pointer. The same unpack, check and throw sequence recurs in almost every
            // method below.
            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            // LastError is assigned before throwing so GetLastError can still return the message
            // after the exception has been caught.
            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            // On success the version comes back as text in details, not in the data bytes.
            return results.details;
        }

        /// <summary>
        /// Same steps as Version but calls fm_longversion; the text is likewise read from details.
        /// </summary>
        public string LongVersion()
        {
            IntPtr ptr;
            ptr = fm_longversion();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
            return results.details;
        }

        /// <summary>
        /// Passes a COMOptions value to fm_connect as a raw unmanaged block plus its size, and
        /// returns a 32-bit value packed into the first four data bytes. On a non-OK status it
        /// calls Disconnect before throwing.
        /// </summary>
        public int Connect(object Optns)
        {
            
            // Rejects anything but COMOptions, null included, before any unmanaged memory is
            // allocated. This exception is not stored in LastError.
            if (!(Optns is COMOptions))
            {
                throw new FMException((Errors)(-1), "Connect function requires a COMOptions object to be passed to it");
            }
            
            COMOptions options = (COMOptions)Optns;

            // The unmanaged buffer is sized from the marshalled layout of COMOptions, and the same
            // size is handed to fm_connect as optionssize.
            IntPtr opts = Marshal.AllocHGlobal(Marshal.SizeOf(options));
            IntPtr ptr;

            
            Marshal.StructureToPtr(options, opts, true);

            ptr = fm_connect(opts, Marshal.SizeOf(options));

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            // Freed before the status check, so the buffer is released on both the success path
            // and the failure path.
            Marshal.FreeHGlobal(opts);
            
            if (results.result != Errors.OK)
            {
                // This will disconnect and clear global handles so we can try again
                Disconnect();

                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            // Big-endian decode of data[0..3] into an int: bytes 0x00 0x01 0x02 0x03 give
            // 0x00010203. The bytes are widened to int before shifting, so a first byte of 0x80 or
            // more yields a negative result.
            return (results.data[0] << 24 | results.data[1] << 16 | results.data[2] << 8 | results.data[3]);
        }


        /// <summary>
        /// Calls fm_disconnect and discards its result block, so this method neither throws on a
        /// native failure nor updates LastError.
        /// </summary>
        public void Disconnect()
        {
            fm_disconnect();
        }

        /// <summary>
        /// Maps a device name to a Devices value. A null Name throws NullReferenceException from
        /// ToUpper, which runs outside the try block.
        /// </summary>
        public Devices GetDeviceFromName(string Name)
        {
            Name = Name.ToUpper();
            try
            {
                // Parsing ignores case. Enum.Parse also accepts a numeric string, so "3" yields
                // (Devices)3 whether or not that value has a name.
                return (Devices)(Enum.Parse(typeof(Devices), Name, true));
            }
            catch (Exception)
            {
                // Any parse failure, such as an empty or unknown name, is replaced by a plain
                // Exception naming the upper-cased input and is recorded in LastError.
                LastError = new Exception("Device name " + Name + " is not recognized");
                throw LastError;
            }  
        }

        /// <summary>
        /// Passes the device and flash bank straight through; nothing is returned on success.
        /// </summary>
        public void SelectDevice(Devices Device, UInt32 FlashBank)
        {
            IntPtr ptr;
            ptr = fm_select_device(Device, FlashBank);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// The signature comes back as text in details rather than as data bytes.
        /// </summary>
        public string ReadSignature()
        {

            IntPtr ptr;
            ptr = fm_read_signature();
            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            return results.details;
        }

        /// <summary>
        /// Stores Progress and CallbackParam on the instance before calling fm_erase, so
        /// InternalProgressCallbackHandler can forward progress while the call runs. Mode, Blocks,
        /// ProtectISP and Path go through unchanged.
        /// </summary>
        public void Erase(EraseTypes Mode, int[] Blocks, int ProtectISP, PROGRESSFUNC Progress, object CallbackParam, string Path)
        {

            IntPtr ptr;

            ProgressCallbackHandler = Progress;
            this.CallbackParam = CallbackParam;

            // IntPtr.Zero is passed as the native callback parameter because the handler reads
            // this.CallbackParam instead.
            ptr = fm_erase(Mode, Blocks, ProtectISP, InternalProgressCallbackHandler, IntPtr.Zero, Path);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Hands Path, the fill, checksum and ProtectISP settings, the JIT command, options and
        /// timeout, and the finishing and programming options to fm_program unchanged. Progress is
        /// routed through the stored handler as in Erase.
        /// </summary>
        public void Program(string Path, int Checksums, int Fill, byte FillByte, int ProtectISP, 
            string JITCmd, string JITOptions, int JITTimeout,
            ProgrammingFinishingOptions FinishOpt, ProgrammingOptions Options, PROGRESSFUNC Progress, object CallbackParam)
        {

            IntPtr ptr;

            ProgressCallbackHandler = Progress;
            this.CallbackParam = CallbackParam;
            ptr = fm_program(Path, Checksums, Fill, FillByte, ProtectISP, JITCmd, JITOptions, JITTimeout, FinishOpt, Options, InternalProgressCallbackHandler, IntPtr.Zero);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

        }

        public void Program2(string Path, int Checksums, int Fill, byte FillByte, int ProtectISP, ProductionTask[] Tasks,
            ProgrammingFinishingOptions FinishOpt, ProgrammingOptions Options, PROGRESSFUNC Progress, object CallbackParam)
        {

            IntPtr ptr;

            // A null task list is passed as a null array with a count of zero; otherwise the count
            // is the array length, so three tasks give TaskNum 3.
            int TaskNum = 0;
            if (Tasks != null)
                TaskNum = Tasks.Length;

            ProgressCallbackHandler = Progress;
            this.CallbackParam = CallbackParam;
            ptr = fm_program2(Path, Checksums, Fill, FillByte, ProtectISP, TaskNum, Tasks, FinishOpt, Options,
                InternalProgressCallbackHandler, IntPtr.Zero);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

        }

        /// <summary>
        /// Combines Program2's task list with Program's JIT command, JIT options and JIT timeout in
        /// one fm_program3 call. The task count is derived the same way as in Program2.
        /// </summary>
        public void Program3(string Path, int Checksums, int Fill, byte FillByte, int ProtectISP, ProductionTask[] Tasks,
            string JITCmd, string JITOptions, int JITTimeout,
            ProgrammingFinishingOptions FinishOpt, ProgrammingOptions Options, PROGRESSFUNC Progress, object CallbackParam)
        {

            IntPtr ptr;

            int TaskNum = 0;
            if (Tasks != null)
                TaskNum = Tasks.Length;

            ProgressCallbackHandler = Progress;
            this.CallbackParam = CallbackParam;
            ptr = fm_program3(Path, Checksums, Fill, FillByte, ProtectISP, TaskNum, Tasks, JITCmd, JITOptions, JITTimeout, FinishOpt, Options,
                InternalProgressCallbackHandler, IntPtr.Zero);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

        }

        /// <summary>
        /// Passes Path and IgnoreChecksumLocs to fm_verify with progress routed through the stored
        /// handler. Any non-OK status, whatever its cause, surfaces as an FMException.
        /// </summary>
        public void Verify(string Path, int IgnoreChecksumLocs, PROGRESSFUNC Progress, object CallbackParam)
        {

            IntPtr ptr;

            ProgressCallbackHandler = Progress;
            this.CallbackParam = CallbackParam;

            ptr = fm_verify(Path, IgnoreChecksumLocs, InternalProgressCallbackHandler, IntPtr.Zero);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Returns 96 entries, one per data byte. data[0] through data[95] are each widened to int,
        /// and the remaining 32 of the 128 data bytes are ignored.
        /// </summary>
        public int[] ReadSecurityBits()
        {
            IntPtr ptr;
            int[] Bits = new int[96];
            ptr = fm_read_security_bits();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            // Each byte is copied as its numeric value: a data byte of 0x01 at index 5 becomes
            // Bits[5] = 1.
            for (int i = 0; i < 96; i++)
            {
                Bits[i] = results.data[i];
            }
            return Bits;
        }

        /// <summary>
        /// Sends the caller's array as-is; its length is not checked here, and nothing is returned
        /// on success.
        /// </summary>
        public void ProgramSecurityBits(int[] Bits)
        {
            IntPtr ptr;
            ptr = fm_program_security_bits(Bits);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Passes the Start and End range to fm_blank_check. The two blank-check status codes
        /// become a BlankCheckResult instead of being treated as errors.
        /// </summary>
        public BlankCheckResult BlankCheck(UInt32 Start, UInt32 End)
        {
            IntPtr ptr;
            ptr = fm_blank_check(Start, End);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            // Only ISBLANK and NOTBLANK count as answers; every other status, Errors.OK included,
            // throws.
            if ((results.result != Errors.ISBLANK) && (results.result != Errors.NOTBLANK))
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            BlankCheckResult result = new BlankCheckResult();
            if (results.result == Errors.ISBLANK)
            {
                result.Status = BlankCheckStatus.IsBlank;
            }
            else if (results.result == Errors.NOTBLANK)
            {
                result.Status = BlankCheckStatus.NotBlank;
                // The first non-blank address is a 24-bit big-endian value in data[0..2]: bytes
                // 0x01 0x23 0x45 give 0x012345. For the blank case this method leaves
                // FirstNonBlankAddress unset.
                result.FirstNonBlankAddress = (UInt32)results.data[0] << 16 | (UInt32)results.data[1] << 8 | results.data[2];
            }

            return result;
        }

        /// <summary>
        /// Hands the Start and End range and Path to fm_read_data, with progress routed through the
        /// stored handler; nothing is returned on success.
        /// </summary>
        public void ReadData(UInt32 Start, UInt32 End, string Path, PROGRESSFUNC Progress, object CallbackParam)
        {

            IntPtr ptr;

            ProgressCallbackHandler = Progress;
            this.CallbackParam = CallbackParam;

            ptr = fm_read_data(Start, End, Path, InternalProgressCallbackHandler, IntPtr.Zero);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Splits the result into a 16-bit boot vector and a separate status byte.
        /// </summary>
        public BootVectorStatusByte ReadBootVectorStatusByte()
        {
            IntPtr ptr;

            ptr = fm_read_boot_vector_status_byte();

            RESULTS Results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (Results.result != Errors.OK)
            {
                LastError = new FMException(Results.result, Results.details);
                throw LastError;
            }

            BootVectorStatusByte bsb = new BootVectorStatusByte();
            // data[0] is the high byte and data[1] the low byte, so 0x1F 0xFF give BootVector
            // 0x1FFF; data[2] is copied unchanged as StatusByte.
            bsb.BootVector = (UInt32)Results.data[0] << 8 | Results.data[1];
            bsb.StatusByte = Results.data[2];

            return bsb;

        }

        /// <summary>
        /// No data is returned; only the status is checked.
        /// </summary>
        public void EraseBootVectorStatusByte()
        {

            IntPtr ptr;

            ptr = fm_erase_boot_vector_status_byte();

            RESULTS Results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (Results.result != Errors.OK)
            {
                LastError = new FMException(Results.result, Results.details);
                throw LastError;
            }
        }

        public void ProgramBootVector(UInt32 Value)
        {
            IntPtr ptr;

            // The UInt32 is cast to int, which keeps the bit pattern in an unchecked context:
            // 0xFFFFFFFF arrives as -1.
            ptr = fm_program_boot_vector((int)Value);

            RESULTS Results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (Results.result != Errors.OK)
            {
                LastError = new FMException(Results.result, Results.details);
                throw LastError;
            }

        }

        /// <summary>
        /// Writes a single byte value; a non-OK status throws.
        /// </summary>
        public void ProgramStatusByte(byte Value)
        {
            IntPtr ptr;

            ptr = fm_program_status_byte(Value);

            RESULTS Results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (Results.result != Errors.OK)
            {
                LastError = new FMException(Results.result, Results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Fills the caller's Buffer through fm_read_data_to_buffer for the Start and End range,
        /// with progress routed through the stored handler. This wrapper does not allocate, size or
        /// check Buffer against the range.
        /// </summary>
        public void ReadDataToBuffer(UInt32 Start, UInt32 End, byte[] Buffer, PROGRESSFUNC Progress, object CallbackParam)
        {

            IntPtr ptr;

            ProgressCallbackHandler = Progress;
            this.CallbackParam = CallbackParam;

            ptr = fm_read_data_to_buffer(Start, End, Buffer, InternalProgressCallbackHandler, IntPtr.Zero);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

        }

        public void Reset(ResetTypes Type, UInt32 Address, ResetOptions Options, UInt16 CloseDelay)
        {
            IntPtr ptr;

            // Packs two values into one 32-bit word, with CloseDelay in the upper 16 bits and
            // Options added into the lower bits. Options 0x0001 with CloseDelay 100 (0x64) gives
            // 0x00640001.
            UInt32 OptIntf = (UInt32)Options + ((UInt32)CloseDelay << 16);
            ptr = fm_reset(Type, Address, OptIntf);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Passes the debug mode and Path through unchanged; nothing is returned.
        /// </summary>
        public void SelectDebugMode(DebugModes Mode, string Path)
        {
            IntPtr ptr;
            ptr = fm_select_debug_mode(Mode, Path);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        public void StartBootloader(string ComPortName, int Baudrate, string Command, int HalfDuplex, int Brk, 
            Interfaces InterfaceType, string InterfaceSerialNumber)
        {
            IntPtr ptr;

            // InterfaceType is sent as its int value, and the port name, command and interface
            // serial number go as ANSI strings.
            ptr = fm_start_bootloader(ComPortName, Baudrate, Command, HalfDuplex, Brk, (int)InterfaceType, InterfaceSerialNumber);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        public byte ReadClocksBit()
        {
            IntPtr ptr;

            ptr = fm_read_clocks_bit();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            // Only data[0] is returned; the rest of the data area is ignored.
            return results.data[0];


        }

        /// <summary>
        /// Takes no arguments; only the status is checked.
        /// </summary>
        public void ProgramClocksBit()
        {
            IntPtr ptr;

            ptr = fm_program_clocks_bit();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

        }

        public uint ReadConfiguration()
        {
            IntPtr ptr;

            ptr = fm_read_configuration();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            // Big-endian four-byte decode built in UInt32, so a first byte of 0x80 or more stays
            // positive: 0x80 0x00 0x00 0x01 give 0x80000001.
            return ((UInt32)results.data[0] << 24 | (UInt32)results.data[1] << 16 | (UInt32)results.data[2] << 8 | results.data[3]);
        }

        /// <summary>
        /// Sends the 32-bit configuration value as-is.
        /// </summary>
        public void ProgramConfiguration(UInt32 Configuration)
        {
            IntPtr ptr;

            ptr = fm_program_configuration(Configuration);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

        }

        /// <summary>
        /// Status-only call with no data returned.
        /// </summary>
        public void ClearConfigurationProtection()
        {
            IntPtr ptr;

            ptr = fm_clear_configuration_protection();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Same routing as Erase, but with a page list instead of a mode and block list, and no
        /// Path.
        /// </summary>
        public void ErasePages(int[] Pages, int ProtectISP, PROGRESSFUNC Progress, object CallbackParam)
        {
            IntPtr ptr;

            ProgressCallbackHandler = Progress;
            this.CallbackParam = CallbackParam;

            ptr = fm_erase_pages(Pages, ProtectISP, InternalProgressCallbackHandler, IntPtr.Zero);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        public UInt32 ReadCRC(UInt32 Block)
        {
            IntPtr ptr;

            ptr = fm_read_crc(Block);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            // data[0] is the most significant byte: 0x12 0x34 0x56 0x78 give 0x12345678.
            return ((UInt32)results.data[0] << 24 | (UInt32)results.data[1] << 16 | (UInt32)results.data[2] << 8 | results.data[3]);
        }

        public UInt32 ReadCRC()
        {
            IntPtr ptr;

            // Uses the numeric value of EraseTypes.AllFlashSector as the block argument, so this
            // overload asks fm_read_crc for that fixed block number instead of taking one from the
            // caller.
            ptr = fm_read_crc(Convert.ToUInt32(EraseTypes.AllFlashSector));

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            return ((UInt32)results.data[0] << 24 | (UInt32)results.data[1] << 16 | (UInt32)results.data[2] << 8 | results.data[3]);
        }

        public byte[] ReadMISR(UInt32 Block)
        {
            IntPtr ptr;
            byte[] Buffer = new byte[16];

            ptr = fm_read_misr(Block);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            // Copies the first 16 data bytes unchanged into a new array; the other 112 bytes are
            // ignored.
            for (int i = 0; i < 16; i++)
            {
                Buffer[i] = results.data[i];
            }

            return Buffer;
        }

        public byte[] ReadMISR()
        {
            IntPtr ptr;
            byte[] Buffer = new byte[16];

            // Selects the block the same way as the parameterless ReadCRC, from the numeric value
            // of EraseTypes.AllFlashSector.
            ptr = fm_read_misr(Convert.ToUInt32(EraseTypes.AllFlashSector));

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            for (int i = 0; i < 16; i++)
            {
                Buffer[i] = results.data[i];
            }

            return Buffer;
        }

        /// <summary>
        /// Status-only call; a non-OK status throws like the others.
        /// </summary>
        public void CancelAutobaud()
        {
            IntPtr ptr;

            ptr = fm_cancelautobaud();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// The byte array and its length go to the DLL separately; PasswordLength is not compared
        /// with Password.Length here.
        /// </summary>
        public void SetPassword(byte[] Password, int PasswordLength)
        {
            IntPtr ptr;

            ptr = fm_set_password(Password, PasswordLength);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }


        /// <summary>
        /// The native function returns nothing, so no status is checked and this method never
        /// throws FMException.
        /// </summary>
        public void SetAutobaudConfiguration(UInt32 ReadTimeout, UInt32 WriteTimeout, int Retries)
        {
            fm_set_autobaud_configuration(ReadTimeout, WriteTimeout, Retries);
        }

        /// <summary>
        /// Takes no arguments; only the status is checked.
        /// </summary>
        public void ResetPassword()
        {
            IntPtr ptr;

            ptr = fm_reset_password();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Same argument shape as SetPassword. Returning normally means the status was OK; any
        /// other status throws.
        /// </summary>
        public void VerifyPassword(byte[] Password, int PasswordLength)
        {
            IntPtr ptr;

            ptr = fm_verify_password(Password, PasswordLength);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

        }

        /// <summary>
        /// Like SetAutobaudConfiguration, this has no result block to check.
        /// </summary>
        public void SetTimeouts(UInt32 ShortTimeout, UInt32 LongTimeout)
        {
            fm_set_timeouts(ShortTimeout, LongTimeout);
        }

        /// <summary>
        /// No arguments and no result block, so nothing here can throw FMException.
        /// </summary>
        public void SetDefaultTimeouts()
        {
            fm_set_default_timeouts();
        }

        /// <summary>
        /// Status-only call with no data returned.
        /// </summary>
        public void EnableSoftICE()
        {
            IntPtr ptr;

            ptr = fm_enable_softice();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

        }

        /// <summary>
        /// Sends the caller's array unchanged; it is the write counterpart of
        /// ReadAdditionalSecurityBits.
        /// </summary>
        public void ProgramAdditionalSecurityBits(int[] Bits)
        {
            IntPtr ptr;
            ptr = fm_program_addl_security_bits(Bits);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Status-only call with no data returned.
        /// </summary>
        public void EraseAdditionalSecurityBits()
        {
            IntPtr ptr;
            ptr = fm_erase_addl_security_bits();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        public int[] ReadAdditionalSecurityBits()
        {
            IntPtr ptr;
            int[] Bits = new int[3];
            ptr = fm_read_addl_security_bits();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            // Returns only data[0..2], each widened to int, so bytes 0x00 0x01 0x00 give {0, 1,
            // 0}.
            for (int i = 0; i < 3; i++)
            {
                Bits[i] = results.data[i];
            }
            return Bits;
        }

        /// <summary>
        /// Passes Path to fm_update_bootloader with progress routed through the stored handler.
        /// </summary>
        public void UpdateBootloader(string Path, PROGRESSFUNC Progress, object CallbackParam)
        {

            IntPtr ptr;

            ProgressCallbackHandler = Progress;
            this.CallbackParam = CallbackParam;

            ptr = fm_update_bootloader(Path, InternalProgressCallbackHandler, IntPtr.Zero);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

        }

        /// <summary>
        /// Passes the port, baud rate and hardware configuration through, with InterfaceType sent
        /// as its int value.
        /// </summary>
        public void RawConnect(string ComPortName, int Baudrate, RawHardwareConfigurations Configuration,
            Interfaces InterfaceType, string InterfaceSerialNumber)
        {

            IntPtr ptr;

            ptr = fm_raw_connect(ComPortName, Baudrate, Configuration,
                (int)InterfaceType, InterfaceSerialNumber);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

        }

        /// <summary>
        /// Unlike Disconnect, this checks the native status and throws on failure.
        /// </summary>
        public void RawDisconnect()
        {

            IntPtr ptr;
            ptr = fm_raw_disconnect();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

        }

        /// <summary>
        /// BytesToWrite travels separately from Buffer and is not compared with Buffer.Length here.
        /// </summary>
        public void RawTransmit(byte[] Buffer, UInt32 BytesToWrite)
        {

            IntPtr ptr;

            ptr = fm_raw_transmit(Buffer, BytesToWrite);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

        }

        public void RawReceive(byte[] Buffer, UInt32 BytesToRead, out UInt32 BytesRead)
        {

            IntPtr ptr;

            // Buffer is marshalled [In][Out], so received bytes are copied back into the caller's
            // array, and BytesRead is filled by the DLL.
            ptr = fm_raw_receive(Buffer, BytesToRead, out BytesRead);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

        }

        /// <summary>
        /// Status-only call with no data returned.
        /// </summary>
        public void RawCancelReceive()
        {

            IntPtr ptr;

            ptr = fm_raw_cancelreceive();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

        }

        /// <summary>
        /// Version text comes from details, as in Version.
        /// </summary>
        public string BootloaderVersion()
        {
            IntPtr ptr;

            ptr = fm_bootloader_version();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            return results.details;
        }

        /// <summary>
        /// The serial number is returned as details text.
        /// </summary>
        public string SerialNumber()
        {
            IntPtr ptr;

            ptr = fm_serial_number();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            return results.details;
        }

        /// <summary>
        /// Uses the same 96-entry, one-byte-per-entry unpack as ReadSecurityBits, reading from
        /// fm_read_eeprom_security_bits.
        /// </summary>
        public int[] ReadEEPROMSecurityBits()
        {
            IntPtr ptr;
            int[] Bits = new int[96];
            ptr = fm_read_eeprom_security_bits();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            for (int i = 0; i < 96; i++)
            {
                Bits[i] = results.data[i];
            }
            return Bits;
        }

        /// <summary>
        /// Sends the caller's array unchanged; nothing is returned on success.
        /// </summary>
        public void ProgramEEPROMSecurityBits(int[] Bits)
        {
            IntPtr ptr;
            ptr = fm_program_eeprom_security_bits(Bits);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

        }

        /// <summary>
        /// Same progress routing as ErasePages, but without the ProtectISP argument.
        /// </summary>
        public void EraseEEPROMPages(int[] Pages, PROGRESSFUNC Progress, object CallbackParam)
        {
            IntPtr ptr;

            ProgressCallbackHandler = Progress;
            this.CallbackParam = CallbackParam;

            ptr = fm_erase_eeprom_pages(Pages, InternalProgressCallbackHandler, IntPtr.Zero);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }


        }

        public UInt32 ReadEEPROMCRC(UInt32 Page)
        {
            IntPtr ptr;

            ptr = fm_read_eeprom_crc(Page);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            // Big-endian decode of data[0..3] into UInt32, the same as ReadCRC.
            return ((UInt32)results.data[0] << 24 | (UInt32)results.data[1] << 16 | (UInt32)results.data[2] << 8 | results.data[3]);
        }

        /// <summary>
        /// Same as Program without ProtectISP or the finishing and programming options; progress is
        /// routed through the stored handler.
        /// </summary>
        public void ProgramEEPROM(string Path, int Checksums, int Fill, byte FillByte, 
            string JITCmd, string JITOptions, int JITTimeout, PROGRESSFUNC Progress, object CallbackParam)
        {
            IntPtr ptr;
            ProgressCallbackHandler = Progress;
            this.CallbackParam = CallbackParam;
            ptr = fm_program_eeprom(Path, Checksums, Fill, FillByte, JITCmd, JITOptions, JITTimeout, InternalProgressCallbackHandler, IntPtr.Zero);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

        }

        public void ActivateFlashBank(UInt32 FlashBank)
        {
            IntPtr ptr;
            // FlashBank is cast to int, so values above int.MaxValue keep their bit pattern and
            // arrive negative.
            ptr = fm_activate_flash_bank((int)FlashBank);

            RESULTS Results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (Results.result != Errors.OK)
            {
                LastError = new FMException(Results.result, Results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Buffer, EEPROM address and Length go straight through; Length is not checked against
        /// Buffer.Length here.
        /// </summary>
        public void ProgramEEPROMFromBuffer(byte[] Buffer, UInt32 EEPROMAddress, UInt32 Length)
        {
            IntPtr ptr;
            ptr = fm_program_eeprom_from_buffer(Buffer, EEPROMAddress, Length);

            RESULTS Results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (Results.result != Errors.OK)
            {
                LastError = new FMException(Results.result, Results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Buffer is marshalled [In][Out], so bytes written by the DLL are visible in the caller's
        /// array after the call.
        /// </summary>
        public void ReadEEPROMToBuffer(byte[] Buffer, UInt32 EEPROMAddress, UInt32 Length)
        {
            IntPtr ptr;
            ptr = fm_read_eeprom_to_buffer(Buffer, EEPROMAddress, Length);

            RESULTS Results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (Results.result != Errors.OK)
            {
                LastError = new FMException(Results.result, Results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Sends Buffer and Length unchanged; Length is not compared with Buffer.Length here.
        /// </summary>
        public void ProgramFAIMFromBuffer(byte[] Buffer, UInt32 Length)
        {
            IntPtr ptr;
            ptr = fm_program_faim_from_buffer(Buffer, Length);

            RESULTS Results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (Results.result != Errors.OK)
            {
                LastError = new FMException(Results.result, Results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// As with ReadEEPROMToBuffer, the caller's array receives the bytes written by the DLL.
        /// </summary>
        public void ReadFAIMToBuffer(byte[] Buffer, UInt32 Length)
        {
            IntPtr ptr;
            ptr = fm_read_faim_to_buffer(Buffer, Length);

            RESULTS Results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (Results.result != Errors.OK)
            {
                LastError = new FMException(Results.result, Results.details);
                throw LastError;
            }
        }

    
        /// <summary>
        /// Returns the message of the most recently stored exception, or an empty string when none
        /// has been recorded since construction.
        /// </summary>
        public string GetLastError()
        {
            if (LastError == null)
                return "";

            return LastError.Message;
        }

    }

}
