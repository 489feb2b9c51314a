// Stand-in for the licence server at license.example, which can't be had. It serves HTTP on 127.0.0.1
// only, at the port given as its argument, and always refuses: it answers "0" to /camera/valid,
// /camera/checkValid and /camera/unregister, and prints each request line it refused. The program
// reaches it as its proxy (http_proxy), so each request line holds the full URL.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

class LicenseServer
{
    static void Main(string[] args)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        while (true)
        {
            using (TcpClient client = listener.AcceptTcpClient())
            using (NetworkStream stream = client.GetStream())
            {
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                string requestLine = reader.ReadLine() ?? "";
                while (!string.IsNullOrEmpty(reader.ReadLine())) { }

                string[] parts = requestLine.Split(' ');
                string path = parts.Length > 1 ? new Uri(new Uri("http://license.example"), parts[1]).AbsolutePath : "";
                bool refused = path == "/camera/valid" || path == "/camera/checkValid" || path == "/camera/unregister";
                if (refused)
                {
                    Console.WriteLine("refused: " + requestLine);
                }

                byte[] body = Encoding.ASCII.GetBytes(refused ? "0" : "not found");
                byte[] head = Encoding.ASCII.GetBytes(string.Format(
                    "HTTP/1.1 {0}\r\nContent-Type: text/plain\r\nContent-Length: {1}\r\nConnection: close\r\n\r\n",
                    refused ? "200 OK" : "404 Not Found", body.Length));
                stream.Write(head, 0, head.Length);
                stream.Write(body, 0, body.Length);
            }
        }
    }
}
