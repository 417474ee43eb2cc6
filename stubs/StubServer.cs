// Stand-in for the servers the library talks to: one HttpListener on 127.0.0.1 serving folders. It
// answers the optimizer (GET /sdk/?app=NAME: sdk/NAME.json), any other GET with the file at that path
// (the ad and consent pages), and keeps every request with its body for the host; analytics POSTs to
// /collect/{route} are checked against their events' signatures, and POST /gelf is Graylog's collector.
// In a served file, {server} stands for this server's address. The port answers both http and https
// (the library turns ad pages' http addresses into https): a connection that opens with a TLS
// handshake is taken with the server's own self-signed certificate, which the WebView stand-in trusts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Stubs
{
    public sealed class StubServer : IDisposable
    {
        public sealed record Request(string Method, string Path, string Body);

        static readonly HashSet<string> Certificates = new HashSet<string>();

        readonly HttpListener _Listener = new HttpListener();
        readonly TcpListener _Port;
        readonly int _ListenerPort = FreePort();
        readonly X509Certificate2 _Certificate;
        readonly string[] _Folders;
        readonly List<Request> _Requests = new List<Request>();

        /// <summary>A GET is answered from the first folder that has the file.</summary>
        public StubServer(int port, params string[] folders)
        {
            _Folders = folders;
            Url = "http://127.0.0.1:" + port;
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            _Certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            lock (Certificates) Certificates.Add(_Certificate.Thumbprint);
            _Listener.Prefixes.Add("http://127.0.0.1:" + _ListenerPort + "/");
            _Listener.Start();
            _Port = new TcpListener(IPAddress.Loopback, port);
            _Port.Start();
            _ = serve();
            _ = relay();
        }

        public string Url { get; }

        public IReadOnlyList<Request> Requests
        {
            get { lock (_Requests) return _Requests.ToList(); }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            _Port.Stop();
            _Listener.Close();
        }

        /// <summary>Whether a certificate is one that a StubServer made for itself.</summary>
        internal static bool IsOwnCertificate(X509Certificate certificate)
        {
            lock (Certificates) return certificate != null && Certificates.Contains(certificate.GetCertHashString());
        }

        /// <summary>Hands each connection to the HttpListener, through TLS when it opens with a handshake.</summary>
        async Task relay()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _Port.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(async () =>
                {
                    using (client)
                    using (var listener = new TcpClient())
                    {
                        try
                        {
                            await listener.ConnectAsync(IPAddress.Loopback, _ListenerPort);
                            Stream stream = client.GetStream();
                            var first = new byte[1];
                            if (await client.Client.ReceiveAsync(first, SocketFlags.Peek) == 1 && first[0] == 0x16)
                            {
                                var tls = new SslStream(stream);
                                await tls.AuthenticateAsServerAsync(_Certificate);
                                stream = tls;
                            }
                            var inner = listener.GetStream();
                            await Task.WhenAny(stream.CopyToAsync(inner), inner.CopyToAsync(stream));
                        }
                        catch (Exception) { }
                    }
                });
            }
        }

        async Task serve()
        {
            while (_Listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _Listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => answer(context));
            }
        }

        void answer(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            var body = new StreamReader(request.InputStream).ReadToEnd();
            lock (_Requests) _Requests.Add(new Request(request.HttpMethod, request.Url.PathAndQuery, body));

            string content = "";
            int status = 404;
            if (request.HttpMethod == "POST")
            {
                if (path == "/gelf") status = 200;
                else if (path.StartsWith("/collect/")) status = signed(body) ? 200 : 400;
            }
            else
            {
                var name = path == "/sdk/" ? "sdk/" + request.QueryString["app"] + ".json" : path.TrimStart('/');
                var file = _Folders.Select(folder => Path.Combine(folder, name)).FirstOrDefault(File.Exists);
                if (file != null)
                {
                    status = 200;
                    content = File.ReadAllText(file).Replace("{server}", Url);
                }
            }
            var bytes = Encoding.UTF8.GetBytes(content);
            context.Response.StatusCode = status;
            context.Response.ContentType = path.EndsWith(".json") || path == "/sdk/" ? "application/json" : "text/html";
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }

        /// <summary>Each event's signature is the MD5 of its session_id, event_id, event_type and event_time joined.</summary>
        static bool signed(string body)
        {
            try
            {
                using var json = JsonDocument.Parse(body);
                return json.RootElement.GetProperty("events").EnumerateArray().All(e =>
                    e.GetProperty("signature").GetString() == Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(
                        e.GetProperty("session_id").GetString() + e.GetProperty("event_id").GetString()
                        + e.GetProperty("event_type").GetString() + e.GetProperty("event_time").GetInt32()))));
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
