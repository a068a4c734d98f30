// The device's host table, as the player's `-hosts NAME=127.0.0.1:PORT[,NAME=…]` argument gives it: a request to a
// named host goes to that address on this machine instead, over plain HTTP (the stand-ins there speak no TLS).
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BestHTTP
{
    sealed class HostMap : DelegatingHandler
    {
        readonly Dictionary<string, string> m_hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public HostMap(HttpMessageHandler inner) : base(inner)
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] != "-hosts") continue;
                foreach (string pair in args[i + 1].Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] p = pair.Split('=');
                    if (p.Length == 2) m_hosts[p[0].Trim()] = p[1].Trim();
                }
            }
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            string to;
            if (request.RequestUri != null && m_hosts.TryGetValue(request.RequestUri.Host, out to))
                request.RequestUri = new Uri("http://" + to + request.RequestUri.PathAndQuery);
            return base.SendAsync(request, ct);
        }
    }
}
