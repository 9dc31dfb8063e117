using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PellaVex.Tests;

/// <summary>
/// A network printer on one loopback address: reads each connection to its end and keeps the
/// bytes, counts a connection without bytes as a probe, and answers nothing.
/// </summary>
internal sealed class LoopbackPrinter : IDisposable
{
    private readonly TcpListener _listener;
    private readonly List<byte[]> _jobs = [];
    private int _probes;

    public LoopbackPrinter(string host, int port = 0)
    {
        _listener = new TcpListener(IPAddress.Parse(host), port);
        _listener.Start();
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public int Probes => Volatile.Read(ref _probes);

    public List<byte[]> Jobs
    {
        get { lock (_jobs) return _jobs.ToList(); }
    }

    /// <summary>The jobs as text; ESC/POS commands stay in as control bytes.</summary>
    public List<string> Texts => Jobs.Select(Encoding.Latin1.GetString).ToList();

    /// <summary>The sender half-closes a little before it returns; this covers the read after it.</summary>
    public async Task<List<string>> WaitForJobsAsync(int count)
    {
        for (var i = 0; i < 50 && Jobs.Count < count; i++) await Task.Delay(100);
        return Texts;
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { return; }
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    using var bytes = new MemoryStream();
                    try { await client.GetStream().CopyToAsync(bytes); } catch (IOException) { }
                    if (bytes.Length == 0) Interlocked.Increment(ref _probes);
                    else lock (_jobs) _jobs.Add(bytes.ToArray());
                }
            });
        }
    }

    public void Dispose() => _listener.Stop();
}
