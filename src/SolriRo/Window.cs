/*
 * Hosts a Windows Forms status window that runs branch sales reads and invoice-book checks in the
 * background, logging progress to a text box and keeping a tray icon. Program.Main picks a mutex
 * so only one instance runs: a per-user name for the installed copy, or a per-version setup name
 * for any other copy. It then builds the Window from the --automatic and --tray flags.
 * Installation copies the running executable into a versioned folder, checks it by SHA-256 and
 * writes Startup and Desktop shortcuts to it. On the installed copy in automatic mode, the Shown
 * event and a five-minute timer drive Work, and a shared busy flag stops runs from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolriRo {
    public sealed class Window : Form {
        readonly TextBox log;
        readonly Button run;
        readonly Button install;
        readonly Button diagnostic;
        readonly NotifyIcon tray;
        /// <summary>
        /// Set on the UI thread before the first await in Work and CheckInvoice, so a second click
        /// or a timer tick during a run returns at once; it also blocks the tray Exit item.
        /// </summary>
        bool busy;
        /// <summary>
        /// Set only by the tray Exit item or a finished install, so FormClosing lets the close go
        /// ahead instead of hiding the window.
        /// </summary>
        bool exit;
        /// <summary>
        /// True only when --automatic was passed and this executable is the installed copy; a copy
        /// launched from elsewhere with the flag just shows the setup message.
        /// </summary>
        readonly bool automatic;

        public Window(bool auto, bool hidden) {
            log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
            run = new Button { Text = "Check all configured branches", Dock = DockStyle.Top, Height = 44 };
            install = new Button { Text = "Install and start on this AutoCount PC", Dock = DockStyle.Top, Height = 44 };
            diagnostic = new Button { Name = "ReadOnlyInvoiceCheckButton", Text = "Verify queued invoice books", Dock = DockStyle.Top, Height = 44 };
            tray = new NotifyIcon { Icon = SystemIcons.Application, Text = "SolriRo reader", Visible = true };
            automatic = auto && Installation.Installed();
            Text = "ElraLix " + Local.Version;
            Width = 850;
            Height = 490;
            Font = new Font("Segoe UI", 10f);
            Controls.Add(log);
            Controls.Add(run);
            Controls.Add(install);
            Controls.Add(diagnostic);
            diagnostic.Click += async (sender, e) => await CheckInvoice();
            install.Visible = !Installation.Installed();
            run.Enabled = Installation.Installed();
            install.Click += (sender, e) => {
                try {
                    // Local.Load runs first, so an exception from it is reported here before
                    // anything is copied.
                    Local.Load();
                    Installation.Install();
                    Report("Installed. Automatic checks will start in the separate status window.");
                    // Install releases the per-user mutex in its finally block before this line,
                    // so the started copy can take that mutex in Main. This setup instance holds a
                    // different, setup-named mutex. It then closes with exit set, so FormClosing
                    // does not cancel.
                    Process.Start(new ProcessStartInfo(Installation.Target()) { Arguments = "--automatic", WorkingDirectory = Path.GetDirectoryName(Installation.Target()), WindowStyle = ProcessWindowStyle.Hidden });
                    exit = true;
                    Close();
                } catch (Exception error) {
                    Report(Local.SafeError(error));
                }
            };
            run.Click += async (sender, e) => await Work();
            var menu = new ContextMenuStrip();
            menu.Items.Add("Open sales status", null, (sender, e) => {
                Show();
                WindowState = FormWindowState.Normal;
                Activate();
            });
            menu.Items.Add("Exit", null, (sender, e) => {
                if (!busy) {
                    exit = true;
                    Close();
                }
            });
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += (sender, e) => {
                Show();
                WindowState = FormWindowState.Normal;
            };
            // 300000 ms is five minutes. The timer ticks in every mode but only starts a run when
            // automatic is set.
            var timer = new Timer { Interval = 300000 };
            timer.Tick += async (sender, e) => {
                if (automatic) await Work();
            };
            timer.Start();
            Shown += async (sender, e) => {
                // With --tray on the installed copy, the window hides on first show and only the
                // tray icon remains.
                if (hidden && Installation.Installed()) Hide();
                if (automatic) await Work();
                else Report(Installation.Installed() ? "Ready. Reads sales only. Use the existing branch connector for server enrollment." : "Run on the enrolled AutoCount server using its existing connector Windows account. Install once; configured branches then sync every five minutes while signed in. Existing gift, collection and loyalty programs are preserved.");
            };
            FormClosing += (sender, e) => {
                // A user's close hides rather than closes while a run is in progress or in
                // automatic mode, keeping the tray icon and timer alive. Only the tray Exit or a
                // finished install sets exit; sign-out and shutdown always close.
                if (!exit && (busy || automatic) && e.CloseReason == CloseReason.UserClosing) {
                    e.Cancel = true;
                    Hide();
                    return;
                }
                // The tray icon is disposed only when the close actually proceeds, so a hidden
                // window keeps its icon.
                tray.Dispose();
            };
        }

        /// <summary>
        /// Called from the Task.Run threads as well as the UI thread. BeginInvoke queues the call
        /// to the UI thread without blocking the worker. The log is wiped once it passes 300 lines,
        /// so it never grows without bound.
        /// </summary>
        void Report(string message) {
            if (InvokeRequired) {
                BeginInvoke(new Action<string>(Report), message);
                return;
            }
            if (log.Lines.Length > 300) log.Clear();
            log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + message + Environment.NewLine);
        }

        /// <summary>
        /// Disables all three buttons and runs the check off the UI thread, reporting any exception
        /// with a prefix. The finally block re-enables run only on the installed copy.
        /// </summary>
        async Task CheckInvoice() {
            if (busy) return;
            busy = true;
            run.Enabled = false;
            install.Enabled = false;
            diagnostic.Enabled = false;
            try {
                try {
                    await Task.Run(CheckQueuedInvoices);
                } catch (Exception error) {
                    Report("Invoice source verification: " + Local.SafeError(error));
                }
            } finally {
                busy = false;
                run.Enabled = Installation.Installed();
                install.Enabled = true;
                diagnostic.Enabled = true;
            }
        }

        /// <summary>
        /// Builds an onboarding cycle whose per-profile callback reads through InvoiceNativeProbe
        /// with the server config and the shared attestation. It returns the text from Run, which
        /// callers pass to Report.
        /// </summary>
        static string RunOnboarding(Server server, Profile[] profiles, SourceRevisionAttestation attestation) {
            return new InvoiceOnboardingCycle(server, profiles, attestation, (check, profile) => InvoiceNativeProbe.Read(server.Config, profile, check, attestation), null).Run();
        }

        /// <summary>
        /// Follows the same busy pattern as CheckInvoice but leaves the install button untouched.
        /// </summary>
        async Task Work() {
            if (busy) return;
            busy = true;
            run.Enabled = false;
            diagnostic.Enabled = false;
            try {
                try {
                    await Task.Run(CheckBranches);
                } catch (Exception error) {
                    Report(Local.SafeError(error));
                }
            } finally {
                busy = false;
                run.Enabled = true;
                diagnostic.Enabled = true;
            }
        }

        /// <summary>
        /// Loads the configuration, fetches profiles and builds the attestation, then runs only the
        /// onboarding pass with no branch sync.
        /// </summary>
        void CheckQueuedInvoices() {
            var server = new Server(Local.Load());
            Profile[] profiles = server.Profiles();
            var attestation = new SourceRevisionAttestation(server.Config, server.ApprovedSourceSupport);
            Report("Checking server-queued invoice books read only. No AutoCount data or settings are changed.");
            Report(RunOnboarding(server, profiles, attestation));
        }

        /// <summary>
        /// Each profile has its own try block, so one failing branch does not stop the others.
        /// checkedCount counts only profiles whose Sync returned without throwing; a clearance
        /// failure does not lower it. With three profiles where the second throws in Sync, the
        /// summary reads "2 / 3".
        /// </summary>
        void CheckBranches() {
            var server = new Server(Local.Load());
            Profile[] profiles = server.Profiles();
            var attestation = new SourceRevisionAttestation(server.Config, server.ApprovedSourceSupport);
            int checkedCount = 0;
            foreach (Profile profile in profiles) {
                try {
                    Report("Reading " + profile.branchName + "...");
                    var reader = new Reader(server, profile, Report, null, attestation);
                    Report(reader.Sync());
                    checkedCount++;
                    try {
                        Report(reader.SyncInvoiceClearance());
                    } catch (Exception clearanceError) {
                        Report(profile.branchName + ": invoice clearance: " + Local.SafeError(clearanceError));
                    }
                } catch (Exception error) {
                    Report(profile.branchName + ": " + Local.SafeError(error));
                    try {
                        // The status sent for a failed profile is the ReadFailure's own Status,
                        // "read_failed" for a SqlException, or "upload_failed" for anything else.
                        // Errors from Seen are swallowed so the loop goes on.
                        server.Seen(profile, error is ReadFailure ? ((ReadFailure)error).Status : error is SqlException ? "read_failed" : "upload_failed");
                    } catch { }
                }
            }
            try {
                // Profiles are fetched again so onboarding works from the server's current list
                // after the sync pass.
                Profile[] current = server.Profiles();
                Report(RunOnboarding(server, current, attestation));
            } catch (Exception error) {
                Report("Invoice source verification: " + Local.SafeError(error));
            }
            Report(checkedCount + " / " + profiles.Length + " configured branches checked. New branches are read on the next cycle after Admin connects their sales books.");
        }
    }

    public static class Installation {
        /// <summary>
        /// Each version gets its own folder under LocalApplicationData\Programs\ElraLix, so
        /// installed versions sit side by side.
        /// </summary>
        public static string Target() {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ElraLix", Local.Version, "ElraLix.exe");
        }

        /// <summary>
        /// Compares full paths case-insensitively, so only the copy running from Target() counts as
        /// installed.
        /// </summary>
        public static bool Installed() {
            return string.Equals(Path.GetFullPath(Application.ExecutablePath), Path.GetFullPath(Target()), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the Global prefix plus the user's SID, giving one name per Windows user across all
        /// sessions.
        /// </summary>
        public static string MutexName() {
            return "Global\\SolriRoReader-" + WindowsIdentity.GetCurrent().User.Value;
        }

        /// <summary>
        /// BitConverter gives uppercase hex pairs joined by dashes, such as "0A-1B-…". Callers
        /// compare these strings for equality.
        /// </summary>
        public static string FileHash(string path) {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create()) {
                return BitConverter.ToString(sha.ComputeHash(stream));
            }
        }

        /// <summary>
        /// Drives the WScript.Shell COM object by late binding: CreateShortcut opens the .lnk, then
        /// TargetPath, Arguments and WorkingDirectory (the target's folder) are set before Save.
        /// Both COM objects are released in the finally block even if a call throws.
        /// </summary>
        public static void Shortcut(string path, string target, string arguments) {
            object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            object shortcut = null;
            try {
                shortcut = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
                var properties = new Dictionary<string, object> {
                    { "TargetPath", target },
                    { "Arguments", arguments },
                    { "WorkingDirectory", Path.GetDirectoryName(target) }
                };
                foreach (KeyValuePair<string, object> property in properties)
                    shortcut.GetType().InvokeMember(property.Key, BindingFlags.SetProperty, null, shortcut, new object[] { property.Value });
                shortcut.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
            } finally {
                if (shortcut != null) Marshal.FinalReleaseComObject(shortcut);
                Marshal.FinalReleaseComObject(shell);
            }
        }

        /// <summary>
        /// Uses the same per-user mutex as a running installed reader, so ownership can be taken
        /// only when no reader holds it.
        /// </summary>
        public static void Install() {
            bool owned;
            using (var mutex = new System.Threading.Mutex(true, MutexName(), out owned)) {
                if (!owned) {
                    try {
                        // WaitOne(0) tries once without blocking. An AbandonedMutexException means
                        // the previous owner exited without releasing, and the wait still grants
                        // ownership, so it counts as owned.
                        owned = mutex.WaitOne(0);
                    } catch (System.Threading.AbandonedMutexException) {
                        owned = true;
                    }
                }
                Local.Require(owned, "A sales reader is already running. Exit it from its notification icon before installing this version.");
                try {
                    string target = Target();
                    string source = Application.ExecutablePath;
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // An existing installed file is never overwritten; it is only compared with
                    // the running copy's hash.
                    if (File.Exists(target)) {
                        Local.Require(FileHash(target) == FileHash(source), "This installed version differs. Keep it for review; do not overwrite it.");
                    } else {
                        File.Copy(source, target);
                    }
                    Local.Require(FileHash(target) == FileHash(source), "Installed file hash differs.");
                    // The backup folder is named by UTC time and is created only when a shortcut
                    // already exists. The copy passes overwrite false.
                    string backups = Path.Combine(Local.Root, "installation-backups", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", Local.CI));
                    // The Startup shortcut adds --tray, so a sign-in starts hidden in the tray;
                    // the Desktop shortcut opens the status window.
                    string[][] shortcuts = new string[][] {
                        new string[] { Environment.GetFolderPath(Environment.SpecialFolder.Startup), "TalraZo Chairman Sales.lnk", "--automatic --tray" },
                        new string[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "TalraZo Sales Status.lnk", "--automatic" }
                    };
                    foreach (string[] shortcut in shortcuts) {
                        string path = Path.Combine(shortcut[0], shortcut[1]);
                        if (File.Exists(path)) {
                            Directory.CreateDirectory(backups);
                            File.Copy(path, Path.Combine(backups, shortcut[1]), false);
                        }
                        Shortcut(path, target, shortcut[2]);
                    }
                } finally {
                    // Released in finally, so a failed install does not leave the mutex held.
                    mutex.ReleaseMutex();
                }
            }
        }
    }

    public static class Program {
        [STAThread]
        public static void Main(string[] args) {
            // The mutex name depends on whether this is the installed copy. If it already exists,
            // another instance holds it and this one exits silently. Flags must match exactly,
            // such as "--automatic".
            bool installed = Installation.Installed();
            bool created;
            using (var mutex = new System.Threading.Mutex(true, installed ? Installation.MutexName() : "Local\\SolriRoSetup-" + Local.Version, out created)) {
                if (!created) return;
                try {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new Window(Array.IndexOf(args, "--automatic") >= 0, Array.IndexOf(args, "--tray") >= 0));
                } finally {
                    mutex.ReleaseMutex();
                }
            }
        }
    }
}
