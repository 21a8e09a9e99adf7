/*
 * Starts an external call-module executable and talks to it over a uniquely named, single-instance
 * named pipe, one JSON message per line. A background listen loop, started in the constructor,
 * owns the pipe. It waits for the module to connect, publishes a writer, forwards each incoming
 * message's type and reason to the handler, and recreates itself when the connection ends, until
 * the host is disposed. ShowAsync launches the module if needed, either directly or through an
 * injected launcher. It then polls until the listen loop has published the writer and sends a
 * "show" command. Disposal cancels the loop, sends a "close" command, and closes or kills the
 * process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TelteRel;

internal sealed class CallModuleHost : IDisposable
{
    private readonly string _exePath;
    private readonly Action<string, string?> _messageHandler;
    /// <summary>
    /// When set, launching is handed to this callback, which gets the executable path and argument
    /// string and reports success; the host then has no Process to watch.
    /// </summary>
    private readonly Func<string, string, bool>? _processLauncher;
    /// <summary>
    /// The Guid in "N" format (32 hex digits, no dashes) gives each host instance its own pipe
    /// name, so concurrent hosts don't collide.
    /// </summary>
    private readonly string _pipeName = $"telterel-call-{Guid.NewGuid():N}";
    private readonly CancellationTokenSource _lifetimeCts = new();
    private readonly object _sync = new();
    private Task _listenTask;
    private NamedPipeServerStream? _pipe;
    private StreamWriter? _writer;
    private Process? _process;
    /// <summary>
    /// A 0/1 flag swapped with Interlocked so the closed notification fires once per connection; it
    /// is reset when a new client connects.
    /// </summary>
    private int _closedNotified;
    private bool _launchedExternally;

    public CallModuleHost(string exePath, Action<string, string?> messageHandler, Func<string, string, bool>? processLauncher = null)
    {
        _exePath = exePath;
        _messageHandler = messageHandler;
        _processLauncher = processLauncher;
        // Listening starts at once, so the pipe server exists before any module is launched and
        // told its name.
        _listenTask = Task.Run(ListenLoopAsync);
    }

    public bool IsAvailable => File.Exists(_exePath);

    public async Task ShowAsync(string url, string title, CancellationToken ct)
    {
        if (!IsAvailable)
            throw new FileNotFoundException("Call module bulunamadi.", _exePath);

        EnsureProcessStarted(url, title);
        // Linking with the lifetime token makes the wait and the send abort when Dispose runs, not
        // only when the caller cancels.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, _lifetimeCts.Token);
        await WaitForPipeConnectionAsync(linkedCts.Token).ConfigureAwait(false);
        await SendCommandAsync(new CallModuleMessage
        {
            Type = "show",
            Url = url,
            Title = title
        }, linkedCts.Token).ConfigureAwait(false);
    }

    public void Dispose()
    {
        // Cancel first so the listen loop ends instead of restarting when the pipe is torn down
        // below.
        try { _lifetimeCts.Cancel(); } catch { }

        try
        {
            if (_writer is not null)
            {
                var closeJson = JsonSerializer.Serialize(new CallModuleMessage
                {
                    Type = "close",
                    Reason = "host_dispose"
                });
                _writer.WriteLine(closeJson);
                _writer.Flush();
            }
        }
        catch { }

        // The process is taken out under the lock so EnsureProcessStarted can neither see it as
        // running nor start another while it is being closed.
        Process? processToClose;
        lock (_sync)
        {
            processToClose = _process;
            _process = null;
        }

        try
        {
            if (processToClose is not null && !processToClose.HasExited)
            {
                processToClose.CloseMainWindow();
                // Gives the module 1.5 seconds to exit after the window-close request before it is
                // killed.
                if (!processToClose.WaitForExit(1500))
                    processToClose.Kill();
            }
        }
        catch { }

        try { _pipe?.Dispose(); } catch { }
        try { _writer?.Dispose(); } catch { }
        try { _lifetimeCts.Dispose(); } catch { }
    }

    private void EnsureProcessStarted(string url, string title)
    {
        lock (_sync)
        {
            // A live owned process, or an external launch whose connection hasn't ended, counts as
            // already started; the listen loop clears the external flag when a connection ends,
            // which allows a relaunch.
            if ((_process is not null && !_process.HasExited) || _launchedExternally)
                return;

            var argumentsString = BuildArguments(url, title);
            if (_processLauncher is not null)
            {
                if (!_processLauncher(_exePath, argumentsString))
                    throw new InvalidOperationException("Call module aktif kullanici oturumunda baslatilamadi.");

                _launchedExternally = true;
                return;
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = _exePath,
                Arguments = argumentsString,
                UseShellExecute = false,
                CreateNoWindow = false,
                WorkingDirectory = Path.GetDirectoryName(_exePath) ?? AppContext.BaseDirectory
            };

            var process = new Process
            {
                StartInfo = startInfo,
                EnableRaisingEvents = true
            };
            // EnableRaisingEvents is needed for Exited to fire; the exit is reported as
            // "process_exit" through the once-per-connection notifier.
            process.Exited += (_, _) => NotifyClosed("process_exit");

            if (!process.Start())
                throw new InvalidOperationException("Call module baslatilamadi.");

            _process = process;
        }
    }

    /// <summary>
    /// Base64 of the UTF-8 bytes keeps quotes, spaces and non-ASCII characters from breaking the
    /// quoted arguments; for example "Ab" becomes "QWI=".
    /// </summary>
    private string BuildArguments(string url, string title)
    {
        var url64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(url));
        var title64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(title));
        return $"--pipe \"{_pipeName}\" --url64 \"{url64}\" --title64 \"{title64}\"";
    }

    /// <summary>
    /// Polls every 100 ms up to 120 times, about 12 seconds, for the listen loop to publish
    /// _writer; an owned process that exits first fails fast, but an externally launched one can
    /// only time out.
    /// </summary>
    private async Task WaitForPipeConnectionAsync(CancellationToken ct)
    {
        for (var i = 0; i < 120; i++)
        {
            ct.ThrowIfCancellationRequested();
            if (_writer is not null)
                return;

            Process? proc;
            bool launchedExternally;
            lock (_sync)
            {
                proc = _process;
                launchedExternally = _launchedExternally;
            }
            if (!launchedExternally && proc is not null && proc.HasExited)
                throw new InvalidOperationException("Call module erken kapandi.");

            await Task.Delay(100, ct).ConfigureAwait(false);
        }

        throw new TimeoutException("Call module pipe baglantisi zaman asimina ugradi.");
    }

    private async Task SendCommandAsync(CallModuleMessage message, CancellationToken ct)
    {
        // The writer is read once into a local, so the check and the writes below use the same
        // object even if the listen loop clears the field.
        var writer = _writer ?? throw new InvalidOperationException("Call module pipe hazir degil.");
        var json = JsonSerializer.Serialize(message);
        await writer.WriteLineAsync(json).ConfigureAwait(false);
        await writer.FlushAsync().ConfigureAwait(false);
    }

    private async Task ListenLoopAsync()
    {
        try
        {
            _pipe = new NamedPipeServerStream(
                _pipeName,
                PipeDirection.InOut,
                maxNumberOfServerInstances: 1,
                transmissionMode: PipeTransmissionMode.Byte,
                options: PipeOptions.Asynchronous);

            await _pipe.WaitForConnectionAsync(_lifetimeCts.Token).ConfigureAwait(false);
            // Re-arms the closed notification for this new connection.
            _closedNotified = 0;
            // leaveOpen stops the reader and writer from closing the pipe, which the finally block
            // disposes itself.
            using var reader = new StreamReader(_pipe, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 4096, leaveOpen: true);
            _writer = new StreamWriter(_pipe, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), bufferSize: 4096, leaveOpen: true)
            {
                AutoFlush = true
            };

            string? line;
            // Reads lines until the client closes the pipe (null) or disposal begins; malformed
            // JSON and messages without a type are skipped.
            while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) is not null && !_lifetimeCts.IsCancellationRequested)
            {
                CallModuleMessage? message = null;
                try
                {
                    message = JsonSerializer.Deserialize<CallModuleMessage>(line);
                }
                catch { }

                if (message is not null && !string.IsNullOrWhiteSpace(message.Type))
                    _messageHandler(message.Type, message.Reason);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // An unexpected failure reports "pipe_error"; the "pipe_closed" in the finally block
            // is then dropped because the notifier has already fired.
            NotifyClosed("pipe_error");
        }
        finally
        {
            // Clearing the writer makes later sends fail until a new client connects; clearing the
            // external flag lets the next ShowAsync launch again.
            _writer = null;
            lock (_sync)
                _launchedExternally = false;
            _pipe?.Dispose();
            NotifyClosed("pipe_closed");
            // Unless the host is being disposed, a fresh server instance starts so a relaunched
            // module can reconnect under the same pipe name.
            if (!_lifetimeCts.IsCancellationRequested)
                _listenTask = Task.Run(ListenLoopAsync);
        }
    }

    private void NotifyClosed(string reason)
    {
        // Only the first caller after each reset sees 0, so a process exit, a pipe error and a
        // pipe close together produce one notification.
        if (Interlocked.Exchange(ref _closedNotified, 1) != 0)
            return;

        try { _messageHandler("call_module_closed", reason); } catch { }
    }

    /// <summary>
    /// Message shape for both directions: Url and Title are filled for "show", and Reason goes with
    /// Type to the handler for incoming lines.
    /// </summary>
    private sealed class CallModuleMessage
    {
        public string? Type { get; set; }
        public string? Url { get; set; }
        public string? Title { get; set; }
        public string? Reason { get; set; }
    }
}
