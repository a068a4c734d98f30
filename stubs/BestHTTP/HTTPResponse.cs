// Stand-in for BestHTTP's HTTPResponse: status, body text and headers of a reply received through .NET's HttpClient.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace BestHTTP
{
    public class HTTPResponse
    {
        readonly Dictionary<string, List<string>> m_headers = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        public int StatusCode { get; private set; }
        readonly byte[] m_data;

        public string DataAsText { get { return m_data == null ? null : Encoding.UTF8.GetString(m_data); } }

        internal HTTPResponse(HttpResponseMessage msg, byte[] data)
        {
            StatusCode = (int)msg.StatusCode;
            m_data = data;
            foreach (KeyValuePair<string, IEnumerable<string>> h in msg.Headers.Concat(msg.Content.Headers))
                m_headers[h.Key] = h.Value.ToList();
        }

        public string GetFirstHeaderValue(string name)
        {
            List<string> v;
            return m_headers.TryGetValue(name, out v) && v.Count > 0 ? v[0] : null;
        }
    }
}
