// Stand-in for a network ESC/POS receipt printer (the kind the POS reaches on TCP 9100), for tries
// on this machine. It listens on 127.0.0.1, keeps the raw bytes of each connection in a file of the
// output folder and answers nothing; a connection that sends no bytes is the POS's keep-alive probe.
//   dotnet run --project stubs/NetPrinter -- [port=9100] [folder=printed]
// Point a printer place of the POS at it: in Printer Settings the IP band 127.0.0 and the place's IP
// 1 (and TcpPrinterTransport.Port when the port is not 9100).
using System.Net;
using System.Net.Sockets;

var port = args.Length > 0 ? int.Parse(args[0]) : 9100;
var folder = Path.GetFullPath(args.Length > 1 ? args[1] : "printed");
Directory.CreateDirectory(folder);

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Network printer on 127.0.0.1:{port}, jobs go to {folder}");
var jobs = 0;

while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(async () =>
    {
        using (client)
        {
            // The POS half-closes its side after writing, so reading to the end gives the whole job.
            using var bytes = new MemoryStream();
            await client.GetStream().CopyToAsync(bytes);
            if (bytes.Length == 0)
            {
                Console.WriteLine($"{DateTime.Now:HH:mm:ss} probe");
                return;
            }

            var file = Path.Combine(folder, $"job-{DateTime.Now:yyyyMMdd-HHmmss}-{Interlocked.Increment(ref jobs):D4}.bin");
            await File.WriteAllBytesAsync(file, bytes.ToArray());
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} job {bytes.Length} bytes -> {file}");
        }
    });
}
