using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Security.Tests.Controller;

/// <summary>A plain HTTP server on 127.0.0.1 whose answer to each path the test sets.</summary>
public sealed class ScriptedHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, (int Status, string Body)> _answers = new();

    public ScriptedHttpServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();
        _listener.Prefixes.Add(Url.ToString());
        _listener.Start();
        _ = ServeAsync();
    }

    public Uri Url { get; }

    public void Answer(string path, int status, string body)
    {
        lock (_answers)
        {
            _answers[path] = (status, body);
        }
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }
            (int Status, string Body) answer;
            lock (_answers)
            {
                answer = _answers.GetValueOrDefault(context.Request.Url!.AbsolutePath, (404, ""));
            }
            context.Response.StatusCode = answer.Status;
            var body = Encoding.UTF8.GetBytes(answer.Body);
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Stop();
}
