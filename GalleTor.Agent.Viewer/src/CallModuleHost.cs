/*
 * Launches an external executable and talks to it over a private named pipe, exchanging one JSON
 * object per line. The constructor starts a background loop that creates the pipe server and waits
 * for the child to connect. Once connected, the loop publishes a writer and forwards each incoming
 * message's type and reason to the supplied handler. ShowAsync starts the process if needed, polls
 * until that writer exists, then sends a show command. When a connection ends, the loop reports
 * closure once and restarts until disposal cancels the lifetime token.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace GalleTor.Agent.Viewer;

internal sealed class CallModuleHost : IDisposable
{
    private readonly string _exePath;
    private readonly Action<string, string?> _messageHandler;
    /// <summary>
    /// The GUID in N format gives each host instance its own pipe name, which is handed to the
    /// child on its command line.
    /// </summary>
    private readonly string _pipeName = $"telterel-viewer-call-{Guid.NewGuid():N}";
    private Task _listenTask;
    private readonly CancellationTokenSource _lifetimeCts = new();
    private readonly object _sync = new();

    private NamedPipeServerStream? _pipe;
    private StreamWriter? _writer;
    private Process? _process;
    /// <summary>
    /// A 0/1 flag so that only one closed notification fires per connection; it is reset to 0 after
    /// each new connection.
    /// </summary>
    private int _closedNotified;

    public CallModuleHost(string exePath, Action<string, string?> messageHandler)
    {
        _exePath = exePath;
        _messageHandler = messageHandler;
        // Starting the loop here means the pipe server is already waiting before any child process
        // is launched.
        _listenTask = Task.Run(ListenLoopAsync);
    }

    public bool IsAvailable => File.Exists(_exePath);

    public async Task ShowAsync(string url, string title, CancellationToken ct)
    {
        if (!IsAvailable)
            throw new FileNotFoundException("Call module bulunamadi.", _exePath);

        EnsureProcessStarted(url, title);
        // Linking lets either the caller's token or disposal abort both the wait and the send.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, _lifetimeCts.Token);
        await WaitForPipeConnectionAsync(linkedCts.Token).ConfigureAwait(false);
        await SendCommandAsync(new CallModuleMessage
        {
            Type = "show",
            Url = url,
            Title = title,
        }, linkedCts.Token).ConfigureAwait(false);
    }

    public void Close()
    {
        // Best effort: the close request is written only while a connection is up, and any write
        // failure is swallowed.
        try
        {
            if (_writer != null)
            {
                var message = JsonSerializer.Serialize(new CallModuleMessage
                {
                    Type = "close",
                    Reason = "viewer_close_request",
                });
                _writer.WriteLine(message);
                _writer.Flush();
            }
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        try { Close(); } catch { }
        try { _lifetimeCts.Cancel(); } catch { }

        // The process is taken out under the lock so EnsureProcessStarted will not reuse it
        // afterwards.
        Process? process = null;
        lock (_sync)
        {
            process = _process;
            _process = null;
        }

        try
        {
            if (process != null && !process.HasExited)
            {
                process.CloseMainWindow();
                // The child gets 1500 ms to exit after the window close request before it is
                // killed.
                if (!process.WaitForExit(1500))
                    process.Kill();
            }
        }
        catch
        {
        }

        try { _pipe?.Dispose(); } catch { }
        try { _writer?.Dispose(); } catch { }
        try { _lifetimeCts.Dispose(); } catch { }
    }

    private void EnsureProcessStarted(string url, string title)
    {
        lock (_sync)
        {
            // A running child is reused; a new one starts only when none exists or the previous
            // one has exited.
            if (_process != null && !_process.HasExited)
                return;

            var startInfo = new ProcessStartInfo
            {
                FileName = _exePath,
                Arguments = BuildArguments(url, title),
                UseShellExecute = false,
                CreateNoWindow = false,
                WorkingDirectory = Path.GetDirectoryName(_exePath) ?? AppContext.BaseDirectory,
            };

            var process = new Process
            {
                StartInfo = startInfo,
                EnableRaisingEvents = true,
            };
            // Exited only fires because EnableRaisingEvents is set above.
            process.Exited += (_, _) => NotifyClosed("process_exit");

            if (!process.Start())
                throw new InvalidOperationException("Call module baslatilamadi.");

            _process = process;
        }
    }

    private string BuildArguments(string url, string title)
    {
        // URL and title travel as Base64 of their UTF-8 bytes, so quotes or spaces cannot break
        // the argument string. For example, "a b" becomes "YSBi".
        var encodedUrl = Convert.ToBase64String(Encoding.UTF8.GetBytes(url));
        var encodedTitle = Convert.ToBase64String(Encoding.UTF8.GetBytes(title));
        return $"--pipe \"{_pipeName}\" --url64 \"{encodedUrl}\" --title64 \"{encodedTitle}\"";
    }

    private async Task WaitForPipeConnectionAsync(CancellationToken ct)
    {
        // Polls every 100 ms up to 120 times, about 12 seconds, and returns as soon as
        // ListenLoopAsync has set _writer. It fails early if the child has already exited.
        for (var i = 0; i < 120; i++)
        {
            ct.ThrowIfCancellationRequested();
            if (_writer != null)
                return;

            Process? process;
            lock (_sync)
                process = _process;

            if (process != null && process.HasExited)
                throw new InvalidOperationException("Call module erken kapandi.");

            await Task.Delay(100, ct).ConfigureAwait(false);
        }

        throw new TimeoutException("Call module pipe baglantisi zaman asimina ugradi.");
    }

    private async Task SendCommandAsync(CallModuleMessage message, CancellationToken ct)
    {
        // Throws if the connection dropped between the wait and this send.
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
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);

            await _pipe.WaitForConnectionAsync(_lifetimeCts.Token).ConfigureAwait(false);
            // Re-arms the one-shot closed notification for this new connection.
            _closedNotified = 0;

            // leaveOpen stops the reader from closing the pipe when it is disposed; the finally
            // block disposes the pipe itself.
            using var reader = new StreamReader(_pipe, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 4096, leaveOpen: true);
            _writer = new StreamWriter(_pipe, new UTF8Encoding(false), bufferSize: 4096, leaveOpen: true)
            {
                AutoFlush = true,
            };

            string? line;
            while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
            {
                if (_lifetimeCts.IsCancellationRequested)
                    break;

                CallModuleMessage? message = null;
                try
                {
                    // Lines that fail to parse, or that lack a Type, are skipped rather than
                    // ending the loop.
                    message = JsonSerializer.Deserialize<CallModuleMessage>(line);
                }
                catch
                {
                }

                if (message == null || string.IsNullOrWhiteSpace(message.Type))
                    continue;

                _messageHandler(message.Type, message.Reason);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            NotifyClosed("pipe_error");
        }
        finally
        {
            // Clearing the writer first makes later sends throw instead of writing to a dead pipe.
            _writer = null;
            _pipe?.Dispose();
            NotifyClosed("pipe_closed");
            // Restarts with a fresh server on the same pipe name so a later child can connect,
            // unless disposal is under way.
            if (!_lifetimeCts.IsCancellationRequested)
                _listenTask = Task.Run(ListenLoopAsync);
        }
    }

    private void NotifyClosed(string reason)
    {
        // Interlocked.Exchange lets only the first caller through. The pipe_error path, the
        // finally block and the process Exited handler can race here.
        if (Interlocked.Exchange(ref _closedNotified, 1) != 0)
            return;

        try
        {
            _messageHandler("call_module_closed", reason);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Serialized with default JsonSerializer options, so the JSON property names match these names
    /// exactly, for example "Type".
    /// </summary>
    private sealed class CallModuleMessage
    {
        public string? Type { get; set; }
        public string? Url { get; set; }
        public string? Title { get; set; }
        public string? Reason { get; set; }
    }
}
