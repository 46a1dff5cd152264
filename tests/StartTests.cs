using System.Linq;
using System.Windows.Forms;
using SolriRo;
using Xunit;

public class StartTests {
    [Fact]
    public void SetupWindowOffersInstallAndReportsGuidanceOnce() {
        using (var window = new Window(false, false)) {
            window.Show();
            for (int i = 0; i < 50; i++) Application.DoEvents();
            var buttons = window.Controls.OfType<Button>().ToDictionary(b => b.Text);
            Assert.True(buttons["Install and start on this AutoCount PC"].Visible);
            Assert.False(buttons["Check all configured branches"].Enabled);
            Assert.True(buttons["Verify queued invoice books"].Enabled);
            string log = window.Controls.OfType<TextBox>().Single().Text;
            Assert.Equal(1, log.Split('\n').Count(l => l.Contains("Run on the enrolled AutoCount server")));
            window.Close();
        }
    }
}
