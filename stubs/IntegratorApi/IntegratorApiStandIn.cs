// Stand-in for the LordaFen Integrator API, the outside server that the service reports to and
// that can't be had here. It serves the three routes the service calls, answers 200, and prints
// each request as one line: the route, the query's values and the posted JSON. Any other path: 404.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace LordaFen.Integrator.Stubs
{
    public class IntegratorApiStandIn : IDisposable
    {
        private static readonly string[] Routes =
        {
            "GET /Integrator/ServiceHeartbeat", "POST /Integrator/VisiplexMessage", "POST /Integrator/ServiceError"
        };

        private readonly HttpListener _listener = new HttpListener();
        private readonly TextWriter _log;

        /// <param name="prefix">The address to listen on, e.g. http://127.0.0.1:8099/</param>
        /// <param name="log">Where each request's line is written.</param>
        public IntegratorApiStandIn(string prefix, TextWriter log)
        {
            _log = log;
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }

                var request = context.Request;
                var route = request.HttpMethod + " " + request.Url.AbsolutePath;
                if (Routes.Contains(route))
                {
                    string body;
                    using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                    {
                        body = reader.ReadToEnd();
                    }

                    var query = request.QueryString;
                    _log.WriteLine(route + string.Concat(query.AllKeys.Select(key => " " + key + "=" + query[key])) +
                                   (body.Length > 0 ? " " + body : ""));
                    context.Response.StatusCode = 200;
                }
                else
                {
                    context.Response.StatusCode = 404;
                }

                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8099/";
            using (new IntegratorApiStandIn(prefix, Console.Out))
            {
                Console.WriteLine("LordaFen Integrator API stand-in listening on " + prefix);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
