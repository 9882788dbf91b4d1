/*
 * Tests FlashMagicARMCortex against the product process that Product starts on a pseudo-terminal.
 * xUnit builds a new instance for each Fact, so every test gets its own wrapper, product process
 * and folder, and Dispose tears them down even after a failed assert. Connect fills the few
 * COMOptions fields the tests rely on, Continue is a progress callback that never cancels, and
 * Error turns an expected FMException into its integer code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ALRILIX.FlashMagic.ARMCortex;
using ALRILIX.FlashMagic.Common;
using Xunit;

// The wrapper against the stand-in for FlashMagicARMCortex.dll, one test a purpose.
public class FlashMagicARMCortexTests : IDisposable {
    private readonly Product product = new Product();
    private readonly FlashMagicARMCortex fm = new FlashMagicARMCortex();

    /// <summary>
    /// Unset fields stay zero or null. The returned value is the baud rate reached; the tests
    /// expect 115200.
    /// </summary>
    private int Connect(string port, uint bank = 0) {
        COMOptions options = new COMOptions();
        options.baudrate = 115200;
        options.port = port;
        options.selecteddevice = Devices.LPC4370_470FET256;
        options.flashbank = (int)bank;
        return fm.Connect(options);
    }

    private static int Continue(OperationStatus status, uint value, uint value2, object param) {
        return 1;
    }

    /// <summary>
    /// Asserts that the call throws FMException and returns its Error as an int, for comparison
    /// with FMErrors codes or -1.
    /// </summary>
    private int Error(Action call) {
        return (int)Assert.Throws<FMException>(call).Error;
    }

    /// <summary>
    /// This runs after tests that never called Connect, such as TalksRawToTheProduct, so Disconnect
    /// must tolerate there being no connection.
    /// </summary>
    public void Dispose() {
        fm.SelectDebugMode((DebugModes)0, "");
        fm.Disconnect();
        product.Dispose();
    }

    [Fact]
    public void ConnectsAndIdentifiesTheDevice() {
        string log = Path.Combine(product.Folder, "debug.txt");
        // Debug mode 1 logs each engine call by name to this file, and the log is checked below.
        fm.SelectDebugMode((DebugModes)1, log);

        Assert.Equal(115200, Connect(product.Port));
        Assert.Equal("LPC4370FET256, flash bank A, boots from bank A", fm.ReadSignature());
        // Selecting bank 1 and activating it changes both the bank and the boot bank that the
        // signature reports.
        fm.SelectDevice(Devices.LPC4370_470FET256, 1);
        fm.ActivateFlashBank(1);
        Assert.Equal("LPC4370FET256, flash bank B, boots from bank B", fm.ReadSignature());
        Assert.Contains("LPC4370FET256", fm.BootloaderVersion());
        Assert.Matches("^[0-9A-F]{8}$", fm.SerialNumber());
        Assert.Contains("stand-in", fm.Version() + fm.LongVersion());
        fm.Disconnect();

        // Once disconnected, device calls fail with code -1.
        Assert.Equal(-1, Error(() => fm.ReadSignature()));
        // Only the first five lines are checked; they name the calls in the order they were made.
        Assert.Equal(new[] { "connect", "read_signature", "select_device", "activate_flash_bank", "read_signature" },
            File.ReadAllLines(log).Take(5));

        // each call's result is the engine's own: the wrapper keeps no memory of it
        long before = Process.GetCurrentProcess().WorkingSet64;
        for (int i = 0; i < 200000; i++)
            fm.Version();
        // Only growth is bounded: 200000 calls may add at most 50 MB to the working set.
        Assert.InRange(Process.GetCurrentProcess().WorkingSet64 - before, long.MinValue, 50000000);
    }

    [Fact]
    public void ErasesProgramsVerifiesAndReadsBackFlash() {
        byte[] data = Product.Data(6000, 1);
        string hex = product.Hex("fw.hex", data);
        Connect(product.Port);
        // EraseChip ignores the zeroed sector array. The blank check range is inclusive and covers
        // 0 to 0x7FFFF.
        fm.Erase(EraseTypes.EraseChip, new int[128], 1, Continue, null, "");
        Assert.Equal(BlankCheckStatus.IsBlank, fm.BlankCheck(0, 0x7FFFF).Status);

        List<uint> left = new List<uint>();
        // Value reports the bytes still to program. It starts at 6000, ends at 0 and never rises;
        // every status is PROGRAMMING.
        fm.Program2(hex, 0, 0, 0, 1, new ProductionTask[0], ProgrammingFinishingOptions.ResetTarget, ProgrammingOptions.Default,
            (status, value, value2, param) => { Assert.Equal(OperationStatus.PROGRAMMING, status); left.Add(value); return 1; }, "Program");
        Assert.Equal(6000u, left.First());
        Assert.Equal(0u, left.Last());
        Assert.Equal(left.OrderByDescending(v => v), left);

        uint verified = 0;
        // Verify's last report is the full 6000 bytes checked.
        fm.Verify(hex, 0, (status, value, value2, param) => { verified = value; return 1; }, "Verify");
        Assert.Equal(6000u, verified);
        byte[] buffer = new byte[6000];
        // Addresses are offsets into flash and inclusive: 0 to 5999 is exactly 6000 bytes,
        // although Hex placed the data at 0x1A000000.
        fm.ReadDataToBuffer(0, 5999, buffer, Continue, null);
        Assert.Equal(data, buffer);
        string read = Path.Combine(product.Folder, "read.bin");
        fm.ReadData(0, 5999, read, Continue, null);
        Assert.Equal(data, File.ReadAllBytes(read));

        // The data fills 0 to 0x176F, so a check that starts at 0x1000 finds data at 0x1000
        // itself.
        BlankCheckResult notBlank = fm.BlankCheck(0x1000, 0x7FFFF);
        Assert.Equal(BlankCheckStatus.NotBlank, notBlank.Status);
        Assert.Equal(0x1000u, notBlank.FirstNonBlankAddress);
        uint all = fm.ReadCRC();
        // The argument is a sector number. Sector 1 starts at 0x1000 and holds data, while sectors
        // 2 and 3 are blank, so blank sectors give equal sums.
        Assert.NotEqual(fm.ReadCRC(1), fm.ReadCRC(2));
        Assert.Equal(fm.ReadMISR(2), fm.ReadMISR(3));

        int[] sectors = new int[128];
        sectors[1] = 1;
        // Erase type 0 erases only the sectors marked 1 in the array, here sector 1, which leaves
        // it as blank as sector 2.
        fm.Erase((EraseTypes)0, sectors, 1, Continue, null, "");
        Assert.Equal(BlankCheckStatus.IsBlank, fm.BlankCheck(0x1000, 0x7FFFF).Status);
        Assert.Equal(fm.ReadCRC(2), fm.ReadCRC(1));
        Assert.NotEqual(all, fm.ReadCRC());
        // The page list ends at -1. Erasing page 0 moves the first data to 0x200, which makes a
        // page 512 bytes.
        fm.ErasePages(new[] { 0, -1 }, 1, Continue, null);
        Assert.Equal(0x200u, fm.BlankCheck(0, 0x7FFFF).FirstNonBlankAddress);
        // A null progress callback is accepted.
        fm.Erase(EraseTypes.EraseChip, new int[128], 1, null, null, "");
        Assert.Equal(BlankCheckStatus.IsBlank, fm.BlankCheck(0, 0x7FFFF).Status);
    }

    [Fact]
    public void KeepsEepromAndProtectionBits() {
        Connect(product.Port);
        byte[] data = Product.Data(300, 2);
        fm.ProgramEEPROM(product.Hex("ee.hex", data), 0, 0, 0, "", "", 0, Continue, null);
        byte[] buffer = new byte[300];
        fm.ReadEEPROMToBuffer(buffer, 0, 300);
        Assert.Equal(data, buffer);
        // Copies EEPROM bytes 0 to 127 to offset 128, so pages 0 and 1, 128 bytes each, now have
        // equal CRCs.
        fm.ProgramEEPROMFromBuffer(data.Take(128).ToArray(), 128, 128);
        Assert.Equal(fm.ReadEEPROMCRC(0), fm.ReadEEPROMCRC(1));
        fm.EraseEEPROMPages(new[] { 1, -1 }, Continue, null);
        Assert.NotEqual(fm.ReadEEPROMCRC(0), fm.ReadEEPROMCRC(1));
        // A 300-byte read from 16300 is refused with -1.
        Assert.Equal(-1, Error(() => fm.ReadEEPROMToBuffer(buffer, 16300, 300)));

        // 96 bits with every third one set: 1, 0, 0, 1, 0, 0 and so on.
        int[] bits = Enumerable.Range(0, 96).Select(i => i % 3 == 0 ? 1 : 0).ToArray();
        fm.ProgramSecurityBits(bits);
        Assert.Equal(bits, fm.ReadSecurityBits());
        fm.ProgramEEPROMSecurityBits(bits.Reverse().ToArray());
        Assert.Equal(bits.Reverse(), fm.ReadEEPROMSecurityBits());
        fm.ProgramAdditionalSecurityBits(new[] { 1, 0, 1 });
        Assert.Equal(new[] { 1, 0, 1 }, fm.ReadAdditionalSecurityBits());
        fm.EraseAdditionalSecurityBits();
        Assert.Equal(new[] { 0, 0, 0 }, fm.ReadAdditionalSecurityBits());

        fm.ProgramBootVector(0x1234);
        fm.ProgramStatusByte(0x56);
        BootVectorStatusByte bsb = fm.ReadBootVectorStatusByte();
        Assert.Equal(0x1234u, bsb.BootVector);
        Assert.Equal(0x56, bsb.StatusByte);
        fm.ProgramClocksBit();
        Assert.Equal(1, fm.ReadClocksBit());

        fm.ProgramConfiguration(0xCAFEF00D);
        Assert.Equal(0xCAFEF00Du, fm.ReadConfiguration());
        // A programmed configuration is protected. A second write fails with -1 until
        // ClearConfigurationProtection is called.
        Assert.Equal(-1, Error(() => fm.ProgramConfiguration(1)));
        fm.ClearConfigurationProtection();
        fm.ProgramConfiguration(1);
        Assert.Equal(1u, fm.ReadConfiguration());

        fm.ProgramFAIMFromBuffer(data, 32);
        byte[] faim = new byte[32];
        fm.ReadFAIMToBuffer(faim, 32);
        Assert.Equal(data.Take(32), faim);

        fm.SetPassword(data, 16);
        fm.VerifyPassword(data, 16);
        // A password set with 16 bytes does not verify with 15. After ResetPassword, a zero-length
        // password verifies.
        Assert.Equal(-1, Error(() => fm.VerifyPassword(data, 15)));
        fm.ResetPassword();
        fm.VerifyPassword(data, 0);
    }

    [Fact]
    public void TalksRawToTheProduct() {
        // Raw mode needs no Connect or device selection.
        fm.RawConnect(product.Port, 115200, RawHardwareConfigurations.None, Interfaces.RS232_BasedInterface, "");
        fm.RawTransmit(new byte[] { (byte)'?' }, 1);
        byte[] buffer = new byte[4];
        uint read;
        // It asks for 4 bytes but returns what arrived: one 'V' in answer to '?'.
        fm.RawReceive(buffer, 4, out read);
        Assert.Equal(1u, read);
        Assert.Equal((byte)'V', buffer[0]);
        fm.RawDisconnect();

        using (Product off = new Product(false)) {
            // With these timeouts, a receive from a product that does not answer returns 0 bytes
            // after 90 to 900 ms.
            fm.SetTimeouts(10, 100);
            fm.RawConnect(off.Port, 115200, RawHardwareConfigurations.None, Interfaces.RS232_BasedInterface, "");
            fm.RawTransmit(new byte[] { (byte)'?' }, 1);
            DateTime start = DateTime.Now;
            fm.RawReceive(buffer, 1, out read);
            Assert.Equal(0u, read);
            Assert.InRange((DateTime.Now - start).TotalMilliseconds, 90, 900);
            fm.SetDefaultTimeouts();
            fm.RawDisconnect();
        }
    }

    [Fact]
    public void ReportsErrors() {
        // A port path with nothing behind it gives FMERR_DEVICE_NOT_FOUND in both connect modes.
        Assert.Equal(FMErrors.FMERR_DEVICE_NOT_FOUND, Error(() => Connect(Path.Combine(product.Folder, "none"))));
        Assert.Equal(FMErrors.FMERR_DEVICE_NOT_FOUND,
            Error(() => fm.RawConnect(Path.Combine(product.Folder, "none"), 115200, RawHardwareConfigurations.None, Interfaces.RS232_BasedInterface, "")));
        Connect(product.Port);

        // The record's bytes sum to 0x0E, so its checksum should be 0xF2; the F0 makes Program
        // fail with a checksum message.
        string bad = product.File("bad.hex", System.Text.Encoding.ASCII.GetBytes(":0400000001020304F0\n"));
        Assert.Contains("Checksum error", Assert.Throws<FMException>(() => fm.Program(bad, 0, 0, 0, 1, "", "", 0,
            ProgrammingFinishingOptions.ResetTarget, ProgrammingOptions.Default, Continue, null)).Message);
        Assert.Contains("Cannot open file", Assert.Throws<FMException>(() => fm.UpdateBootloader(Path.Combine(product.Folder, "none.hex"), Continue, null)).Message);

        fm.Erase(EraseTypes.EraseChip, new int[128], 1, Continue, null, "");
        string hex = product.Hex("fw.hex", Product.Data(4096, 3));
        fm.Program3(hex, 0, 0, 0, 1, null, "", "", 0, ProgrammingFinishingOptions.ResetTarget, ProgrammingOptions.Default, Continue, null);
        // Rewrites the same path with seed-4 data, so Verify compares flash holding the seed-3
        // data against a different file.
        product.Hex("fw.hex", Product.Data(4096, 4));
        Assert.Equal(FMErrors.FMERR_NOT_VALID_USER_CODE, Error(() => fm.Verify(hex, 0, Continue, null)));
        // Value counts down from 4096, and the callback returns 0 once it is at most 2048, so
        // programming stops part-way with FMERR_OP_CANCELLED.
        Assert.Equal(FMErrors.FMERR_OP_CANCELLED, Error(() => fm.Program2(hex, 0, 0, 0, 1, null,
            ProgrammingFinishingOptions.ResetTarget, ProgrammingOptions.Default, (s, v, v2, p) => v > 2048 ? 1 : 0, null)));
    }
}
