/*
 * Drives the tray Window without a user: Shown constructs it with both flags false, shows it and
 * pumps the message loop so startup output reaches the log, and the helpers find controls by exact
 * text. The tests check the initial setup buttons and guidance, that install does nothing without
 * an enrollment, the tray menu actions, closing while busy, and the per-branch and summary lines
 * of a multi-branch check. The private tray and busy fields and the CheckBranches method are
 * reached by reflection, so renaming them breaks these tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SolriRo;
using Xunit;

public class StartTests {
    static Window Shown() {
        var window = new Window(false, false);
        window.Show();
        // Fifty DoEvents passes give queued startup work a fixed number of turns before the log is
        // read.
        for (int i = 0; i < 50; i++) Application.DoEvents();
        return window;
    }

    /// <summary>
    /// Single throws when no button or more than one button carries the text, so a duplicated label
    /// fails the test.
    /// </summary>
    static Button Button(Window window, string text) { return window.Controls.OfType<Button>().Single(b => b.Text == text); }
    /// <summary>
    /// Assumes the log is the window's only TextBox.
    /// </summary>
    static string Log(Window window) { return window.Controls.OfType<TextBox>().Single().Text; }

    [Fact]
    public void SetupWindowOffersInstallAndReportsGuidanceOnce() {
        using (var window = Shown()) {
            Assert.True(Button(window, "Install and start on this AutoCount PC").Visible);
            Assert.False(Button(window, "Check all configured branches").Enabled);
            Assert.True(Button(window, "Verify queued invoice books").Enabled);
            // Counting matching lines checks the guidance is written once, not repeated by later
            // startup steps.
            Assert.Equal(1, Log(window).Split('\n').Count(l => l.Contains("Run on the enrolled AutoCount server")));
            window.Close();
        }
    }

    [Fact]
    public void InstallWithoutEnrollmentCopiesNothing() {
        // Without an enrollment, install must only log the guidance and must not create the
        // installed copy.
        new Stand(enroll: false);
        using (var window = Shown()) {
            Button(window, "Install and start on this AutoCount PC").PerformClick();
            Assert.Contains("Run on the enrolled AutoCount server under the same Windows user as its branch connector.", Log(window));
            Assert.False(File.Exists(Installation.Target()));
            window.Close();
        }
    }

    [Fact]
    public void TrayOpensTheStatusAndExits() {
        var window = Shown();
        var menu = ((NotifyIcon)typeof(Window).GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window)).ContextMenuStrip;
        window.Hide();
        menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "Open sales status").PerformClick();
        Assert.True(window.Visible);
        menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "Exit").PerformClick();
        // Exit disposes the window, which is why this test uses no using block.
        Assert.True(window.IsDisposed);
    }

    [Fact]
    public void ClosingWhileBusyHidesButSignOutCloses() {
        using (var window = new Window(false, false)) {
            // Setting busy directly and invoking Form's protected OnFormClosing reaches Window's
            // override: a user close while busy is cancelled, but a Windows shutdown is let
            // through.
            typeof(Window).GetField("busy", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(window, true);
            var closing = typeof(Form).GetMethod("OnFormClosing", BindingFlags.NonPublic | BindingFlags.Instance);
            var user = new FormClosingEventArgs(CloseReason.UserClosing, false);
            var signOut = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
            closing.Invoke(window, new object[] { user });
            closing.Invoke(window, new object[] { signOut });
            Assert.True(user.Cancel);
            Assert.False(signOut.Cancel);
        }
    }

    [Fact]
    public void CheckAllBranchesReportsEachBranchAndTheSummary() {
        // The second branch reads the empty book and fails as empty_unverified, so only one of the
        // two configured branches counts as checked.
        var stand = new Stand(state => { Stand.Branch(state, 1)["book"] = "AED_EMPTY"; });
        using (var window = Shown()) {
            // Invoked synchronously, so all branch messages are in the log when it is read next.
            typeof(Window).GetMethod("CheckBranches", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, null);
            string log = Log(window);
            Assert.Contains("North Bay: sales read delivered; complete.", log);
            Assert.Contains("North Bay: invoice clearance evidence acknowledged.", log);
            Assert.Contains("South Gate: The empty book has no verified history. Zero sales were not asserted.", log);
            Assert.Contains("Invoice onboarding: no queued source checks.", log);
            Assert.Contains("1 / 2 configured branches checked.", log);
            Assert.Equal("empty_unverified", Stand.Branch(stand.Crm(), 1)["status"]);
            window.Close();
        }
    }
}
