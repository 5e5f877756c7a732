/*
 * Loopback HTTP server for tests. The constructor finds a free port, starts listening and launches
 * a background thread that stores each request body in Corpos and replies with the responder's
 * text for that path and body. Dispose stops the listener, which ends the thread's loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Minedor.WelreTec.ErgoPC13.Testes
{
    /// <summary>Ouvinte HTTP em loopback que responde cada requisicao com a funcao dada.</summary>
    internal sealed class ServidorTeste : IDisposable
    {
        private readonly HttpListener _http = new HttpListener();
        private readonly Thread _thread;
        public readonly string Url;
        public readonly List<string> Corpos = new List<string>();

        public ServidorTeste(Func<string, string, string> responder)
        {
            // Binding port 0 lets the OS choose a free port, which is read and then released so
            // HttpListener can claim it.
            var tl = new TcpListener(IPAddress.Loopback, 0);
            tl.Start();
            int porta = ((IPEndPoint)tl.LocalEndpoint).Port;
            tl.Stop();
            Url = "http://127.0.0.1:" + porta;
            _http.Prefixes.Add(Url + "/");
            _http.Start();
            _thread = new Thread(() =>
            {
                while (_http.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContext throws once the listener is stopped, and returning ends the
                    // thread.
                    try { ctx = _http.GetContext(); } catch { return; }
                    string corpo = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    // Locks Corpos against concurrent readers on other threads.
                    lock (Corpos) Corpos.Add(corpo);
                    byte[] resp = Encoding.UTF8.GetBytes(responder(ctx.Request.Url.AbsolutePath, corpo));
                    ctx.Response.ContentLength64 = resp.Length;
                    ctx.Response.OutputStream.Write(resp, 0, resp.Length);
                    ctx.Response.Close();
                }
            });
            _thread.IsBackground = true;
            _thread.Start();
        }

        public void Dispose()
        {
            try { _http.Stop(); _http.Close(); } catch { }
        }
    }
}
