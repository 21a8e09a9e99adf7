// Stand-in for the call module (CallModule.exe), which can't be had here: it takes the host's
// arguments, speaks its pipe protocol (show, close) and prints what it gets instead of showing a call.
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace CallModule;

internal static class Program
{
    private static void Main(string[] args)
    {
        Console.WriteLine($"url: {Decode(ArgumentAfter(args, "--url64"))}");
        Console.WriteLine($"title: {Decode(ArgumentAfter(args, "--title64"))}");

        using var pipe = new NamedPipeClientStream(".", ArgumentAfter(args, "--pipe"), PipeDirection.InOut);
        pipe.Connect(10000);
        var reader = new StreamReader(pipe, new UTF8Encoding(false));
        var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };

        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            var message = JsonSerializer.Deserialize<CallModuleMessage>(line);
            if (message?.Type == "show")
            {
                Console.WriteLine($"show: {message.Title} {message.Url}");
                writer.WriteLine(JsonSerializer.Serialize(new CallModuleMessage { Type = "shown", Reason = message.Title }));
            }
            else if (message?.Type == "close")
            {
                Console.WriteLine($"close: {message.Reason}");
                try
                {
                    writer.WriteLine(JsonSerializer.Serialize(new CallModuleMessage { Type = "closed", Reason = message.Reason }));
                }
                catch (IOException)
                {
                }

                return;
            }
        }
    }

    private static string ArgumentAfter(string[] args, string name) => args[Array.IndexOf(args, name) + 1];

    private static string Decode(string base64) => Encoding.UTF8.GetString(Convert.FromBase64String(base64));

    private sealed class CallModuleMessage
    {
        public string? Type { get; set; }
        public string? Url { get; set; }
        public string? Title { get; set; }
        public string? Reason { get; set; }
    }
}
