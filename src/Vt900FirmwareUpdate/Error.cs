/*
 * Holds the process-wide cancel, error and form-closing flags that every update step checks.
 * FlagError sets the error flag after calling ChangeProgressBar(true) on the open form named
 * "MainForm".
 */
using System;
using System.Windows.Forms;

namespace Vt900FirmwareUpdate {
    class Error {
        private static readonly Error instance = new Error();
        public Boolean cancelOperation { get; set; } = false;
        public Boolean errorOccurred { get; set; } = false;
        public Boolean formClosing { get; set; } = false;

        private Error() {
        }

        public static Error Instance { get { return instance; } }

        public void FlagError() {
            MainForm mf = (MainForm)Application.OpenForms["MainForm"];
            mf.ChangeProgressBar(true);
            errorOccurred = true;
        }
    }
}
