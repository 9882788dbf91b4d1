/*
 * End-to-end tests for the update window. The Window fixture runs MainForm on its own STA thread
 * and is shared by every test in UpdateTests, while each test gets a new Product. A test points
 * FTDI_DEVICES at a product's port and calls Update, which fills the file boxes, clicks Go, and
 * closes each message box until the controls return to idle. The test then checks the progress
 * bar's value and colour and what reached the product.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ALRILIX.FlashMagic.ARMCortex;
using ALRILIX.FlashMagic.Common;
using Vt900FirmwareUpdate;
using Xunit;

// The main window on a thread of its own, as Program.Main runs it, with BgWork doing the update.
public class Window : IDisposable {
    public MainForm Form;
    private readonly Thread thread;

    /// <summary>
    /// Blocks until the form is shown, so Form is assigned and ready for Invoke before the
    /// constructor returns.
    /// </summary>
    public Window() {
        ManualResetEvent shown = new ManualResetEvent(false);
        thread = new Thread(() => {
            Form = new MainForm();
            Form.Shown += (s, e) => shown.Set();
            Application.Run(Form);
        });
        // The WinForms message loop needs a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        shown.WaitOne();
    }

    /// <summary>
    /// Runs call on the window thread and blocks for its result. The cast works because Invoke
    /// returns the delegate's return value.
    /// </summary>
    public T On<T>(Func<T> call) {
        return (T)Form.Invoke(call);
    }

    // clicks Go with these files, answers every message box, and gives back their texts once the window is usable again
    public List<string> Update(string firmware, string ui, Func<bool> cancelWhen = null) {
        BgWork work = BgWork.Instance;
        // return 0 only gives the lambda a result type that On can use.
        On(() => { work.txtFirmware.Text = firmware; work.txtUi.Text = ui; work.btnGo.PerformClick(); return 0; });
        List<string> messages = new List<string>();
        // Two minutes bounds the whole run. On expiry, the texts gathered so far go into the
        // exception message.
        DateTime deadline = DateTime.Now.AddMinutes(2);
        bool usable = false;
        // usable is set at the end of each pass. The method returns only on a pass that finds no
        // box after an earlier pass saw idle controls, so a box raised at the end is still
        // collected.
        while (DateTime.Now < deadline) {
            Form box;
            try {
                // ToArray copies OpenForms before searching. A box is matched by its type name and
                // must be visible.
                box = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible);
            }
            catch (InvalidOperationException) {
                continue; // a form opened or closed on another thread while the list was read
            }
            if (box != null) {
                // The text comes from the box's non-public msgbox_text field, read by reflection.
                messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                // Close runs on the box's own thread. The wait below keeps the same box from being
                // read again on the next pass.
                box.Invoke(new MethodInvoker(box.Close));
                while (box.Visible) Thread.Sleep(20);
            }
            else if (usable) {
                return messages;
            }
            // cancelWhen is cleared after it first returns true, so Cancel is clicked at most
            // once.
            if (cancelWhen != null && cancelWhen()) {
                On(() => { work.btnCancel.PerformClick(); return 0; });
                cancelWhen = null;
            }
            // Idle means the worker has stopped, Go and the firmware box are enabled, and Cancel
            // is disabled. While IsBusy is true, the Invoke is skipped.
            usable = !work.backgroundWorker.IsBusy && On(() => work.btnGo.Enabled && work.txtFirmware.Enabled && !work.btnCancel.Enabled);
            Thread.Sleep(100);
        }
        throw new TimeoutException(string.Join(" | ", messages));
    }

    /// <summary>
    /// Bar and Red read the progress bar on the window thread. The failing tests expect Red to be
    /// true.
    /// </summary>
    public int Bar { get { return On(() => BgWork.Instance.progressBar.Value); } }
    public bool Red { get { return On(() => BgWork.Instance.progressBar.ForeColor == Color.Red); } }

    /// <summary>
    /// Closing the form ends Application.Run, and Join waits for the thread to exit.
    /// </summary>
    public void Dispose() {
        Form.Invoke(new MethodInvoker(Form.Close));
        thread.Join();
    }
}

/// <summary>
/// xUnit builds Window once for the class. The constructor and Dispose run around each test.
/// </summary>
public class UpdateTests : IClassFixture<Window>, IDisposable {
    private readonly Window window;
    private readonly Product product;

    public UpdateTests(Window window) {
        this.window = window;
        product = new Product();
    }

    public void Dispose() {
        Environment.SetEnvironmentVariable("FTDI_DEVICES", null);
        product.Dispose();
    }

    /// <summary>
    /// Lists p's port as the only device and returns p, so a new product can be plugged inside a
    /// using.
    /// </summary>
    private Product Plugged(Product p) {
        Environment.SetEnvironmentVariable("FTDI_DEVICES", "FB000011=" + p.Port);
        return p;
    }

    /// <summary>
    /// Reads back length bytes from address 0 over the product's port at 115200 baud. The end
    /// address is inclusive, hence length - 1.
    /// </summary>
    private byte[] Flash(int length) {
        FlashMagicARMCortex fm = new FlashMagicARMCortex();
        COMOptions options = new COMOptions();
        options.baudrate = 115200;
        options.port = product.Port;
        fm.Connect(options);
        byte[] buffer = new byte[length];
        fm.ReadDataToBuffer(0, (uint)length - 1, buffer, (s, v, v2, p) => 1, null);
        fm.Disconnect();
        return buffer;
    }

    [Fact]
    public void ProgramsFirmware() {
        Plugged(product);
        byte[] firmware = Product.Data(8000, 5);
        Assert.Equal(new[] { "Programming complete." }, window.Update(product.Hex("fw.hex", firmware), ""));
        Assert.Equal(100, window.Bar);
        Assert.False(window.Red);
        Assert.Equal(firmware, Flash(8000));
    }

    [Fact]
    public void ProgramsUi() {
        Plugged(product);
        byte[] ui = Product.Data(3000, 6);
        Assert.Equal(new[] { "Programming complete." }, window.Update("", product.File("ui.bin", ui)));
        Assert.Equal(100, window.Bar);
        Assert.Equal(ui, System.IO.File.ReadAllBytes(product.Received));
    }

    [Fact]
    public void ReportsAMissingHexFileThenProgramsBothOnTheNextGo() {
        Plugged(product);
        List<string> messages = window.Update(product.Folder + "/none.hex", "");
        Assert.Contains("Cannot open file", Assert.Single(messages));
        Assert.True(window.Red);

        byte[] firmware = Product.Data(5000, 7), ui = Product.Data(1000, 8);
        Assert.Equal(new[] { "Programming complete." }, window.Update(product.Hex("fw.hex", firmware), product.File("ui.bin", ui)));
        Assert.Equal(100, window.Bar);
        Assert.False(window.Red);
        Assert.Equal(firmware, Flash(5000));
        Assert.Equal(ui, System.IO.File.ReadAllBytes(product.Received));
    }

    [Fact]
    public void CancelsProgramming() {
        Plugged(product);
        // The 65536-byte image leaves time to cancel once the bar passes 5. The bar must end
        // between 1 and 49.
        List<string> messages = window.Update(product.Hex("fw.hex", Product.Data(65536, 9)), "", () => window.Bar > 5);
        Assert.StartsWith("Operation canceled.", Assert.Single(messages));
        Assert.True(window.Red);
        Assert.InRange(window.Bar, 1, 49);
    }

    [Fact]
    public void FindsExactlyOneDevice() {
        // No device is listed here, so the search finds none.
        Assert.Contains("No compatible devices detected.", window.Update("", "ui.bin")[0]);
        Assert.True(window.Red);

        // Two entries share the same serial with different ports.
        Environment.SetEnvironmentVariable("FTDI_DEVICES", "FB000011=" + product.Port + ";FB000011=" + product.Port + "2");
        Assert.StartsWith("Too many compatible devices detected.", Assert.Single(window.Update("", "ui.bin")));
        Assert.True(window.Red);
    }

    [Fact]
    public void ReportsAProductThatIsOff() {
        // The product made with false replaces the shared one for this test and is disposed by the
        // using.
        using (Product off = Plugged(new Product(false))) {
            Assert.Contains("Was it on?", Assert.Single(window.Update("", off.File("ui.bin", Product.Data(600, 10)))));
            Assert.True(window.Red);
        }
    }
}
