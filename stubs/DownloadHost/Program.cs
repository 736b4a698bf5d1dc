// Stands in for the download host DownloadSQLForm names: serves a zip of the given package
// folder as /SQLServer/SQLServer2019.zip over HTTPS on this machine.
// Usage: DownloadHost.exe <certificate.pfx> <package folder> <port>
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

static class DownloadHost
{
    static void Main(string[] args)
    {
        var cert = new X509Certificate2(args[0], "");
        string zip = Path.Combine(Path.GetTempPath(), "download_host_" + Guid.NewGuid() + ".zip");
        ZipFile.CreateFromDirectory(args[1], zip);
        byte[] body = File.ReadAllBytes(zip);
        File.Delete(zip);

        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[2]));
        listener.Start();
        Console.WriteLine("ready");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => Serve(client, cert, body)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client, X509Certificate2 cert, byte[] body)
    {
        try
        {
            using (client)
            using (var ssl = new SslStream(client.GetStream()))
            {
                ssl.AuthenticateAsServer(cert, false, SslProtocols.Tls12, false);
                var reader = new StreamReader(ssl, Encoding.ASCII);
                string request = reader.ReadLine() ?? "";
                while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                bool found = request.StartsWith("GET /SQLServer/SQLServer2019.zip ");
                Console.WriteLine(request);
                byte[] head = Encoding.ASCII.GetBytes(found
                    ? "HTTP/1.1 200 OK\r\nContent-Type: application/zip\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n"
                    : "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                ssl.Write(head, 0, head.Length);
                // In pieces, so the client sees progress.
                for (int i = 0; found && i < body.Length; i += 4096)
                {
                    ssl.Write(body, i, Math.Min(4096, body.Length - i));
                    Thread.Sleep(5);
                }
                ssl.Flush();
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("Error: " + e.Message);
        }
    }
}
