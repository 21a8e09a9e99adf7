using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using Xunit;

namespace GalleTor.Agent.Viewer.Tests;

/// <summary>
/// Runs CallModule.exe from the test output folder. The module answers show with "shown" and the
/// title, and answers close with "closed" and the close reason.
/// </summary>
public sealed class CallModuleHostTests
{
    private static readonly string ModulePath = Path.Combine(AppContext.BaseDirectory, "CallModule.exe");

    /// <summary>
    /// The handler is called from the listener thread, so messages are queued thread-safely.
    /// </summary>
    private readonly BlockingCollection<string> _messages = new();

    [Fact]
    public async Task ShowsTwiceInOneModuleThenClosesItAndStartsAnother()
    {
        using var host = new CallModuleHost(ModulePath, Record);

        await host.ShowAsync("https://example.test/1", "Birinci", CancellationToken.None);
        Assert.Equal("shown: Birinci", NextMessage());
        await host.ShowAsync("https://example.test/2", "Ikinci", CancellationToken.None);
        Assert.Equal("shown: Ikinci", NextMessage());

        host.Close();
        Assert.Equal("closed: viewer_close_request", NextMessage());
        // The reason may come from the pipe or from process exit, so only the prefix is checked.
        Assert.StartsWith("call_module_closed: ", NextMessage());
        // Waiting for the private process to exit makes the next show start a new module rather
        // than reuse the old one.
        var module = (Process)typeof(CallModuleHost).GetField("_process", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(host)!;
        Assert.True(module.WaitForExit(10000));

        await host.ShowAsync("https://example.test/3", "Yeniden", CancellationToken.None);
        Assert.Equal("shown: Yeniden", NextMessage());
        host.Close();
        Assert.Equal("closed: viewer_close_request", NextMessage());
        Assert.StartsWith("call_module_closed: ", NextMessage());
    }

    [Fact]
    public async Task ShowFailsWhenModuleIsMissingOrExitsBeforeConnecting()
    {
        using var missing = new CallModuleHost(Path.Combine(AppContext.BaseDirectory, "Yok.exe"), Record);
        var notFound = await Assert.ThrowsAsync<FileNotFoundException>(() => missing.ShowAsync("u", "t", CancellationToken.None));
        Assert.Equal("Call module bulunamadi.", notFound.Message);

        // /bin/false exists but exits without connecting.
        using var early = new CallModuleHost("/bin/false", Record);
        var exited = await Assert.ThrowsAsync<InvalidOperationException>(() => early.ShowAsync("u", "t", CancellationToken.None));
        Assert.Equal("Call module erken kapandi.", exited.Message);
    }

    [Fact]
    public async Task TelteRelHostStartsModuleThroughLauncher()
    {
        using (var refused = new TelteRel.CallModuleHost(ModulePath, (_, _) => { }, (_, _) => false))
        {
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => refused.ShowAsync("u", "t", CancellationToken.None));
            Assert.Equal("Call module aktif kullanici oturumunda baslatilamadi.", error.Message);
        }

        var modules = new List<Process>();
        using (var host = new TelteRel.CallModuleHost(ModulePath, Record, (exePath, arguments) =>
        {
            // Output is redirected so the test can read what the second module printed.
            modules.Add(Process.Start(new ProcessStartInfo(exePath, arguments) { UseShellExecute = false, RedirectStandardOutput = true }));
            return true;
        }))
        {
            await host.ShowAsync("https://example.test/telterel", "Baslik", CancellationToken.None);
            Assert.Equal("shown: Baslik", NextMessage());
            await host.ShowAsync("https://example.test/telterel", "Ikinci", CancellationToken.None);
            Assert.Equal("shown: Ikinci", NextMessage());

            // Killing the first module ends its connection, which clears the launched flag. The
            // next show therefore launches a second module.
            modules[0].Kill();
            Assert.StartsWith("call_module_closed: ", NextMessage());
            await host.ShowAsync("https://example.test/telterel", "Yeniden", CancellationToken.None);
            Assert.Equal("shown: Yeniden", NextMessage());
        }

        Assert.Equal(2, modules.Count);
        var module = modules[1];
        Assert.True(module.WaitForExit(10000));
        var output = module.StandardOutput.ReadToEnd();
        Assert.Contains("url: https://example.test/telterel", output);
        // The module prints this after Dispose's close message.
        Assert.Contains("close: host_dispose", output);
    }

    private void Record(string type, string? reason) => _messages.Add($"{type}: {reason}");

    private string NextMessage()
    {
        // Each message gets up to 10 s.
        Assert.True(_messages.TryTake(out var message, 10000), "Call module mesaji gelmedi.");
        return message;
    }
}
