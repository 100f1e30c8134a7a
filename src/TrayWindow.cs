/*
 * Runs the notification-area icon inside the tray process. A hidden native window receives the
 * shell's icon callbacks. A one-second UI timer refreshes the inventory, redraws the icon, writes
 * the tray heartbeat the keeper judges, and restarts the keeper when its heartbeat is stale. The
 * icon shows the app art when the backend runs and a greyed copy otherwise. A right click builds a
 * fresh menu and a left click opens the app. Start and quit run on a worker thread while the busy
 * flag disables the menu and keeps the tray alive.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections.Generic;

namespace RalneTec {
    // The notification-area icon and its menu.
    internal class TrayWindow : NativeWindow, IDisposable {
        /// <summary>
        /// The fields follow the order Shell_NotifyIcon reads. Size must be this struct's
        /// marshalled size, since the shell uses it to tell which layout it was given.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct IconData {
            public int Size;
            public IntPtr Window;
            public int Id;
            public int Flags;
            public int CallbackMessage;
            public IntPtr Icon;
            /// <summary>
            /// A fixed 128-character buffer; Data cuts the tip to 127 so a terminator always fits.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string Tip;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern bool Shell_NotifyIcon(int message, ref IconData data);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegisterWindowMessage(string name);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr window);

        /// <summary>
        /// Message codes passed to Shell_NotifyIcon, and flags marking which IconData fields the
        /// shell should read.
        /// </summary>
        private const int Add = 0, Modify = 1, Delete = 2;
        private const int FlagMessage = 1, FlagIcon = 2, FlagTip = 4;
        /// <summary>
        /// The shell posts this message to the window for mouse activity on the icon, and WndProc
        /// matches it.
        /// </summary>
        private const int Callback = 0x8001;
        private const int LeftUp = 0x0202, RightUp = 0x0205;

        private readonly Config config;
        private readonly Icon on, off;
        /// <summary>
        /// The shell broadcasts TaskbarCreated when it starts again, and WndProc then adds the icon
        /// again.
        /// </summary>
        private readonly int taskbarCreated = RegisterWindowMessage("TaskbarCreated");
        /// <summary>
        /// A Forms timer ticks on the UI thread, so Tick, WndProc and the menu never run at the
        /// same time.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1000 };
        private ContextMenuStrip menu;
        private List<Running> running = new List<Running>();
        /// <summary>
        /// added records whether the shell holds the icon and is reported as iconShown. busy is
        /// true while Background work runs.
        /// </summary>
        private bool added, busy;
        /// <summary>
        /// ticks counts every tick, for inventory reads on even ticks and keeper restarts on every
        /// tenth. idle counts consecutive unwanted ticks.
        /// </summary>
        private int ticks, idle;

        public TrayWindow(Config c) {
            config = c;
            // A hidden message-only window is all the icon needs to receive callbacks.
            // The empty caption is for Mono, whose WinForms cannot create a window with none.
            CreateHandle(new CreateParams { Caption = "" });
            // The app's own taltelio.ico, else the stock application icon.
            string asset = Path.Combine(Path.GetDirectoryName(
                System.Windows.Forms.Application.ExecutablePath), "taltelio.ico");
            // Picture may return null, in which case the stock application icon is used.
            Bitmap art = Art.Picture(asset, SystemInformation.SmallIconSize.Width);
            on = art != null ? Icon.FromHandle(art.GetHicon()) : SystemIcons.Application;

            // The off state is the same icon greyed out rather than a stock warning.
            using (Bitmap source = art ?? on.ToBitmap())
            using (Bitmap disabled = new Bitmap(source.Width, source.Height))
            using (Graphics g = Graphics.FromImage(disabled)) {
                // The greyed copy is drawn from the art, or from the stock icon's bitmap when
                // there is no art.
                ControlPaint.DrawImageDisabled(g, source, 0, 0, Color.Transparent);
                off = Icon.FromHandle(disabled.GetHicon());
            }
            timer.Tick += (_, __) => Tick();
            timer.Start();
            // The first tick runs at once, so the icon and heartbeat appear without a one-second
            // wait.
            Tick();
        }

        private bool Backend() {
            // A non-host copy always counts as backed, so the icon greys only on a host with no
            // gateway row.
            return !config.IsHost || running.Exists(r => r.Id == "gateway");
        }

        /// <summary>
        /// The checks run in priority order. On a host with a stop record and one part still
        /// running, the tip reads "stopping (some parts still running)".
        /// </summary>
        private string Status() {
            bool stopped = StopRecord.Reason(config) != null;
            if (busy) return "Taltelio: working...";
            if (Inventory.Updating(running)) return "Taltelio: updating";
            if (!config.IsHost) return "Taltelio";
            if (stopped) return running.Count > 0
                ? "Taltelio: stopping (some parts still running)" : "Taltelio: stopped";
            if (Backend()) return "Taltelio: running";
            return Supervise.StartPending(config) ? "Taltelio: starting" : "Taltelio: gateway not responding";
        }

        private IconData Data() {
            string tip = "Taltelio";
            return new IconData {
                Size = Marshal.SizeOf(typeof(IconData)),
                Window = Handle, Id = 1,
                Flags = FlagIcon | FlagMessage | FlagTip,
                CallbackMessage = Callback,
                Icon = (Backend() ? on : off).Handle,
                Tip = tip.Length > 127 ? tip.Substring(0, 127) : tip
            };
        }

        private void Show() {
            IconData data = Data();
            // Modify is tried first. If the shell refuses, for instance after losing the icon, the
            // old entry is deleted and added again, and added keeps the result of Add.
            if (added && Shell_NotifyIcon(Modify, ref data)) return;
            if (added) Shell_NotifyIcon(Delete, ref data);
            added = Shell_NotifyIcon(Add, ref data);
        }

        private void Tick() {
            // This copy was asked to exit.
            if (File.Exists(config.State("tray-exit"))) {
                System.Windows.Forms.Application.ExitThread();
                return;
            }
            // The inventory is read on every other tick.
            if (ticks++ % 2 == 0) running = Inventory.All(config);
            // busy keeps the tray up during a quit; three unwanted ticks in a row end the message
            // loop on the third.
            if (!Supervise.IconWanted(config, running) && !busy) {
                // Exit once nothing has wanted the icon for three ticks.
                if (++idle >= 3) { System.Windows.Forms.Application.ExitThread(); return; }
            } else {
                idle = 0;
            }
            Show();
            // The heartbeat is written after Show, so iconShown matches the latest attempt. A
            // failed Add tells the keeper no icon shows.
            Beat.Write(config, "tray", added);
            bool alive, shown;
            // Only the freshness flag is used, as "alive".
            Beat.Read(config, "keeper", out alive, out shown);
            // While the keeper heartbeat is stale, a start is tried about every ten seconds,
            // unless the keeper was asked to exit.
            if (!alive && ticks % 10 == 0 && Supervise.IconWanted(config, running)
                && !File.Exists(config.State("keeper-exit"))) {
                Supervise.StartKeeper(config);
            }
        }

        protected override void WndProc(ref Message m) {
            if (m.Msg == taskbarCreated) {
                added = false;
                Show();
            } else if (m.Msg == Callback) {
                // The low word of LParam carries the mouse message for the icon.
                int kind = (int)m.LParam & 0xFFFF;
                if (kind == RightUp) ShowMenu();
                else if (kind == LeftUp) OpenApp();
            }
            base.WndProc(ref m);
        }

        private void ShowMenu() {
            // A fresh status line and rows.
            running = Inventory.All(config);
            // The previous menu is disposed before a new one is built with current rows.
            if (menu != null) menu.Dispose();
            menu = new ContextMenuStrip();
            // The status line and part rows are disabled, so they show text but do nothing when
            // clicked.
            menu.Items.Add(new ToolStripMenuItem(Status()) { Enabled = false });
            foreach (Running row in running) {
                menu.Items.Add(new ToolStripMenuItem("    " + row.Label) { Enabled = false });
            }
            menu.Items.Add(new ToolStripSeparator());
            bool updating = Inventory.Updating(running);
            if (!string.IsNullOrEmpty(config.AppExe)) {
                ToolStripMenuItem open = new ToolStripMenuItem("Open Taltelio", null, (_, __) => OpenApp());
                open.Enabled = !updating && !busy;
                menu.Items.Add(open);
            }
            // Start is offered only on a host that has a stop record.
            if (config.IsHost && StopRecord.Reason(config) != null) {
                ToolStripMenuItem start = new ToolStripMenuItem("Start Taltelio", null,
                    (_, __) => Background(() => Control.Start(config)));
                start.Enabled = !updating && !busy;
                menu.Items.Add(start);
            }
            ToolStripMenuItem quit = new ToolStripMenuItem("Quit Taltelio", null, (_, __) => AskQuit());
            quit.Enabled = !updating && !busy;
            menu.Items.Add(quit);
            // Bringing the window to the foreground first lets the menu close when the user clicks
            // elsewhere.
            SetForegroundWindow(Handle);
            menu.Show(Cursor.Position);
        }

        private void OpenApp() {
            // Nothing happens when no app path is set, the file is missing, or an update is
            // running.
            if (string.IsNullOrEmpty(config.AppExe) || !File.Exists(config.AppExe)
                || Inventory.Updating(running)) return;
            try {
                Process.Start(config.AppExe);
            } catch (System.ComponentModel.Win32Exception error) {
                Log.Write("cannot open the app: " + error.Message);
            }
        }

        // Ask through the same check the status report uses.
        private void AskQuit() {
            // The inventory is read fresh here rather than taken from the cached running list.
            string blocked = Control.QuitBlocked(config, Inventory.All(config));
            if (blocked != null) {
                TaltelioDialog.Notice("Taltelio can't quit yet", blocked);
                return;
            }
            if (TaltelioDialog.Confirm("Quit Taltelio?", Control.Confirmation(config),
                "Quit Taltelio", "Cancel")) {
                Background(() => Control.Quit(config, "quit"));
            }
        }

        // Slow work runs off the UI thread, so the icon keeps ticking.
        private void Background(Func<Outcome> work) {
            // busy is set on the UI thread before the worker starts and cleared by the worker when
            // the work returns. Any failure message is shown from the worker.
            busy = true;
            Thread thread = new Thread(() => {
                Outcome result = work();
                busy = false;
                if (!result.Ok) TaltelioDialog.Notice("Taltelio", result.Message);
            });
            // STA, because the worker may show a dialog.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public void Dispose() {
            // The timer goes first, so no tick can show the icon again during teardown.
            timer.Dispose();
            IconData data = Data();
            if (added) Shell_NotifyIcon(Delete, ref data);
            // With the heartbeat file gone, the keeper reads no tray process and launches a new
            // one if the icon is still wanted.
            File.Delete(config.State("tray-heartbeat.json"));
            // Mono's WinForms takes every window for a control's and throws here; the window
            // then goes with the process.
            try { DestroyHandle(); } catch (InvalidCastException) { }
        }
    }
}
