using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MimeKit;

namespace Pelrilia.Tests;

/// <summary>
/// A minimal SMTP server on a loopback port that keeps every message it is given, but those it refuses.
/// </summary>
public sealed class MailSink : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly ConcurrentQueue<MimeMessage> _messages = new();

    public MailSink()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    /// <summary>A message whose subject holds this is refused, as by a server that is down.</summary>
    public const string Refused = "Refused";

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>The first message to the address whose subject contains the text, within a minute.</summary>
    public async Task<MimeMessage> WaitForAsync(string to, string subject)
    {
        for (int i = 0; i < 600; i++)
        {
            var message = _messages.FirstOrDefault(m => m.To.Mailboxes.Any(a => a.Address == to) && m.Subject.Contains(subject));
            if (message is not null)
            {
                return message;
            }

            await Task.Delay(100);
        }

        throw new TimeoutException($"No mail '{subject}' to {to}.");
    }

    public void Dispose() => _listener.Stop();

    private async Task AcceptAsync()
    {
        while (true)
        {
            _ = ServeAsync(await _listener.AcceptTcpClientAsync());
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var reader = new StreamReader(client.GetStream());
        var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
        await writer.WriteLineAsync("220 localhost");
        while (await reader.ReadLineAsync() is { } line)
        {
            string verb = line.Split(' ')[0].ToUpperInvariant();
            if (verb == "DATA")
            {
                await writer.WriteLineAsync("354 go on");
                var data = new StringBuilder();
                while (await reader.ReadLineAsync() is { } text && text != ".")
                {
                    data.Append(text.StartsWith('.') ? text[1..] : text).Append("\r\n");
                }

                var message = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(data.ToString())));
                if (message.Subject.Contains(Refused))
                {
                    await writer.WriteLineAsync("554 refused");
                    continue;
                }

                _messages.Enqueue(message);
            }

            await writer.WriteLineAsync(verb == "QUIT" ? "221 bye" : "250 ok");
        }
    }
}
