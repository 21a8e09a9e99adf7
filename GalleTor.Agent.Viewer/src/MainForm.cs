/*
 * Starts an external call module for the typed URL and title, asks it to show or close a call, and
 * logs each message it reports or each error thrown. The host is created on the first show and
 * reused; when the module reports it has closed, or the form closes, the host is disposed and
 * cleared so the next show starts a new one.
 */
using System.Windows.Forms;

namespace GalleTor.Agent.Viewer;

internal sealed class MainForm : Form
{
    private readonly TextBox _urlTextBox = new() { Dock = DockStyle.Top };
    private readonly TextBox _titleTextBox = new() { Dock = DockStyle.Top };
    private readonly Button _showButton = new() { Dock = DockStyle.Top, Text = "Goster" };
    private readonly Button _closeButton = new() { Dock = DockStyle.Top, Text = "Kapat" };
    private readonly ListBox _logListBox = new() { Dock = DockStyle.Fill };

    private CallModuleHost? _callModuleHost;

    public MainForm()
    {
        Text = "GalleTor Agent Viewer";
        _showButton.Click += async (_, _) => await ShowCallAsync();
        _closeButton.Click += (_, _) => _callModuleHost?.Close();
        // The Fill list box goes in first so it takes the space the Top-docked controls leave, and
        // the tests find controls by these indexes.
        Controls.AddRange(new Control[] { _logListBox, _closeButton, _showButton, _titleTextBox, _urlTextBox });
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _callModuleHost?.Dispose();
        _callModuleHost = null;
        base.OnFormClosed(e);
    }

    private async Task ShowCallAsync()
    {
        try
        {
            _callModuleHost ??= new CallModuleHost(Path.Combine(AppContext.BaseDirectory, "CallModule.exe"), OnCallModuleMessage);
            await _callModuleHost.ShowAsync(_urlTextBox.Text, _titleTextBox.Text, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logListBox.Items.Add(ex.Message);
        }
    }

    private void OnCallModuleMessage(string type, string? reason)
    {
        // BeginInvoke runs the update on the form's thread, where the list box and host field
        // belong.
        BeginInvoke(new Action(() =>
        {
            _logListBox.Items.Add($"{type}: {reason}");
            if (type != "call_module_closed")
                return;

            _callModuleHost?.Dispose();
            _callModuleHost = null;
        }));
    }
}
