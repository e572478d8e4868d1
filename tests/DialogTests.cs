/*
 * Drives the real folder dialog of winDialog.selectFolder from inside the test. A WinForms timer
 * started before the blocking call ticks on the dialog's message loop, finds the dialog, records
 * its control texts and clicks OK or Cancel, so the call returns without user input. The test then
 * checks the return value, the path passed by ref and that the description appears among the
 * texts.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MainProxy;
using Xunit;

public class DialogTests
{
    [Fact]
    public void SelectFolderReturnsTheChosenPathOrLeavesIt()
    {
        // The temp file's folder serves only as a starting path, to see whether the ref argument
        // changes.
        var dir = Path.GetDirectoryName(FileTests.Temp("x", null));
        string path = dir;
        Assert.True(Show("Válasszon mappát", ref path, "OK", out var texts));
        // Choosing the first child of the first root node and pressing OK gives the Personal
        // folder.
        Assert.Equal(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), path);
        Assert.Contains("Válasszon mappát", texts);
        path = dir;
        Assert.False(Show("Mégse", ref path, "Cancel", out texts));
        // Cancel returns false and leaves the ref path as it was.
        Assert.Equal(dir, path);
    }

    // Opens the real dialog and, once it shows, notes its texts, on OK chooses the home folder (Desktop, then Personal) in its tree and presses the button.
    private static bool Show(string description, ref string path, string button, out string[] texts)
    {
        string[] seen = null;
        // Ticks every 300 ms until a visible form is found, since the dialog only opens once
        // selectFolder is running.
        var timer = new Timer { Interval = 300 };
        timer.Tick += (s, e) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
            if (dialog == null) return;
            // Stopped at once so that later ticks cannot click again.
            timer.Stop();
            var controls = dialog.Controls.Cast<Control>().ToList();
            seen = controls.Select(c => c.Text).ToArray();
            // Single fails the test unless the dialog has exactly one TreeView.
            var tree = controls.OfType<TreeView>().Single();
            if (button == "OK") { tree.Nodes[0].Expand(); tree.SelectedNode = tree.Nodes[0].Nodes[0]; }
            controls.OfType<Button>().First(b => b.Text == button).PerformClick();
        };
        timer.Start();
        var result = new winDialog().selectFolder(description, ref path);
        // seen stays null if no dialog showed before selectFolder returned.
        texts = seen;
        return result;
    }
}
