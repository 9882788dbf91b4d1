/*
 * Runs the Python product script on a pseudo-terminal in a fresh temporary folder. The constructor
 * walks up from the test binaries to find stubs/product.py, starts it with python3, passing the
 * port path, the path of the received file and an optional --off, and then waits for the port to
 * appear. File and Hex write test input into the folder, and Dispose stops the process and deletes
 * the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

// The product stand-in (stubs/product.py) on a pseudo-terminal in a folder of its own.
sealed class Product : IDisposable {
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "vt900-" + Guid.NewGuid().ToString("N"));
    public string Port { get { return Path.Combine(Folder, "vt900"); } }
    public string Received { get { return Path.Combine(Folder, "received.bin"); } }
    private readonly Process process;

    public Product(bool on = true) {
        Directory.CreateDirectory(Folder);
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!System.IO.File.Exists(Path.Combine(dir, "stubs", "product.py"))) {
            dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        }
        process = Process.Start(new ProcessStartInfo("python3",
            string.Format("\"{0}\" \"{1}\" \"{2}\"{3}", Path.Combine(dir, "stubs", "product.py"), Port, Received, on ? "" : " --off")) { UseShellExecute = false });
        // It waits at most 100 × 50 ms = 5 s. If the port never appears, no error is raised here,
        // and the later connect fails instead.
        for (int i = 0; i < 100 && !System.IO.File.Exists(Port); i++) {
            Thread.Sleep(50);
        }
    }

    public string File(string name, byte[] data) {
        string path = Path.Combine(Folder, name);
        System.IO.File.WriteAllBytes(path, data);
        return path;
    }

    // an Intel HEX file of data at 0x1A000000, the LPC4370's flash bank A
    public string Hex(string name, byte[] data) {
        // A type 4 record sets the upper 16 address bits to 0x1A00, so every data record lands at
        // 0x1A000000 plus its offset.
        StringBuilder hex = new StringBuilder(Record(4, 0, new byte[] { 0x1A, 0x00 }));
        // There are 16 bytes per record, so 6000 bytes give 375 records. Offsets are written in 16
        // bits, so the data must fit in 64 KiB.
        for (int offset = 0; offset < data.Length; offset += 16) {
            hex.Append(Record(0, offset, data.Skip(offset).Take(16).ToArray()));
        }
        hex.Append(Record(1, 0, new byte[0]));
        return File(name, Encoding.ASCII.GetBytes(hex.ToString()));
    }

    private static string Record(int type, int address, byte[] data) {
        byte[] record = new byte[] { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type }.Concat(data).ToArray();
        // The checksum is the two's complement of the byte sum. The 02 00 00 04 1A 00 record sums
        // to 0x20 and gets E0.
        return ":" + string.Concat(record.Select(b => b.ToString("X2"))) + ((byte)-record.Sum(b => b)).ToString("X2") + "\n";
    }

    public static byte[] Data(int length, int seed) {
        byte[] data = new byte[length];
        // A seeded Random produces the same bytes on every run for the same seed.
        new Random(seed).NextBytes(data);
        return data;
    }

    public void Dispose() {
        // The wait comes before the delete so the process no longer holds files in the folder.
        if (!process.HasExited) {
            process.Kill();
        }
        process.WaitForExit();
        Directory.Delete(Folder, true);
    }
}
