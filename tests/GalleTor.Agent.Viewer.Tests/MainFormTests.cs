/*
 * Drives MainForm through show, close and show again against the call module, pumping messages
 * until the expected log lines appear. Then it checks that a second show works after the first
 * module has reported it closed.
 */
using System.Windows.Forms;
using Xunit;

namespace GalleTor.Agent.Viewer.Tests;

public sealed class MainFormTests
{
    [Fact]
    public void ShowCloseAndShowAgainStartsANewModule()
    {
        // Without this context, the async click handler would resume off this thread and could not
        // update the form.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        using var form = new MainForm();
        form.Show();
        // The indexes follow the order of MainForm's AddRange: list, close, show, title, URL.
        var closeButton = (Button)form.Controls[1];
        var showButton = (Button)form.Controls[2];
        var log = ((ListBox)form.Controls[0]).Items;
        form.Controls[3].Text = "Pencere";
        form.Controls[4].Text = "https://example.test/pencere";

        showButton.PerformClick();
        WaitForLines(log, 1);
        closeButton.PerformClick();
        WaitForLines(log, 3);
        showButton.PerformClick();
        WaitForLines(log, 4);
        form.Close();

        Assert.Equal("shown: Pencere", log[0]);
        Assert.Equal("closed: viewer_close_request", log[1]);
        Assert.StartsWith("call_module_closed: ", (string)log[2]);
        Assert.Equal("shown: Pencere", log[3]);
    }

    private static void WaitForLines(ListBox.ObjectCollection log, int count)
    {
        // Waits up to about ten seconds (500 × 20 ms). On timeout it returns without error, so
        // only the assertions fail.
        for (var i = 0; i < 500 && log.Count < count; i++)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }
}
