using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SWSPDWN.Tests
{
    /// <summary>
    /// A small HTTP server on this machine for the tests: a request for one of its files gets that
    /// file's bytes, a request for "hang" never gets an answer, and any other request gets 404.
    /// </summary>
    class TestServer : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly Dictionary<string, byte[]> files;

        /// <summary>
        /// The request line of every request received, such as "GET /a.bin HTTP/1.1".
        /// </summary>
        public readonly List<string> Requests = new List<string>();

        public TestServer(Dictionary<string, byte[]> files)
        {
            this.files = files;
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public string Url(string name)
        {
            return string.Format("http://127.0.0.1:{0}/{1}", Port, name);
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                string requestLine = reader.ReadLine();
                while (!string.IsNullOrEmpty(reader.ReadLine()))
                {
                }

                lock (Requests)
                {
                    Requests.Add(requestLine);
                }

                string path = requestLine.Split(' ')[1];
                string name = path.Substring(path.LastIndexOf('/') + 1);

                if (name == "hang")
                {
                    Thread.Sleep(Timeout.Infinite);
                }

                byte[] body;
                string status = files.TryGetValue(name, out body) ? "200 OK" : "404 Not Found";
                body = body ?? new byte[0];
                byte[] head = Encoding.ASCII.GetBytes(string.Format("HTTP/1.1 {0}\r\nContent-Length: {1}\r\nConnection: close\r\n\r\n", status, body.Length));
                client.GetStream().Write(head, 0, head.Length);
                client.GetStream().Write(body, 0, body.Length);
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
