// Stand-in for BestHTTP's HTTPRequest, HTTPMethods and HTTPRequestStates: the request goes out through .NET's
// HttpClient (HTTPManager); the callback runs with the response, or the failure callback on error or timeout, on the main thread.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BestHTTP.Authentication;

namespace BestHTTP
{
    public enum HTTPMethods
    {
        Get,
        Post
    }

    public enum HTTPRequestStates
    {
        Processing = 1,
        Finished,
        Error,
        ConnectionTimedOut,
        TimedOut
    }

    public class HTTPRequest
    {
        readonly Uri m_uri;
        readonly HTTPMethods m_method;
        readonly Action<HTTPRequest, HTTPResponse> m_onFinished;
        readonly Action<HTTPRequest> m_onFailed;
        readonly List<KeyValuePair<string, string>> m_headers = new List<KeyValuePair<string, string>>();

        public byte[] RawData { get; set; }
        public TimeSpan Timeout { get; set; }
        public TimeSpan ConnectTimeout { get; set; }
        // The stand-in keeps no cache, so there is nothing to disable.
        public bool DisableCache { get; set; }
        public Credentials Credentials { get; set; }
        public HTTPRequestStates State { get; private set; }

        public HTTPRequest(Uri uri, HTTPMethods methodType, Action<HTTPRequest, HTTPResponse> callback, Action<HTTPRequest> onFailed)
        {
            m_uri = uri;
            m_method = methodType;
            m_onFinished = callback;
            m_onFailed = onFailed;
            Timeout = TimeSpan.FromSeconds(60);
            ConnectTimeout = TimeSpan.FromSeconds(20);
        }

        public void SetHeader(string name, string value)
        {
            m_headers.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            AddHeader(name, value);
        }

        public void AddHeader(string name, string value)
        {
            m_headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public HTTPRequest Send()
        {
            State = HTTPRequestStates.Processing;
            Action<Action> mainThread = HTTPManager.MainThread();
            Task.Run(async () =>
            {
                HTTPResponse response = await Run();
                mainThread(() =>
                {
                    if (response != null) { if (m_onFinished != null) m_onFinished(this, response); }
                    else if (m_onFailed != null) m_onFailed(this);
                });
            });
            return this;
        }

        async Task<HTTPResponse> Run()
        {
            using (HttpRequestMessage msg = new HttpRequestMessage(m_method == HTTPMethods.Post ? HttpMethod.Post : HttpMethod.Get, m_uri))
            using (CancellationTokenSource cts = new CancellationTokenSource(Timeout))
            {
                msg.Options.Set(HTTPManager.ConnectTimeoutKey, ConnectTimeout);
                if (RawData != null)
                    msg.Content = new ByteArrayContent(RawData);
                foreach (KeyValuePair<string, string> h in m_headers)
                    if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value) && msg.Content != null)
                        msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                // Only Basic authorization is built here, and only when no Authorization header
                // was set; BestHTTP also handles Digest challenges.
                if (Credentials != null && msg.Headers.Authorization == null)
                    msg.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(Credentials.UserName + ":" + Credentials.Password)));
                try
                {
                    using (HttpResponseMessage res = await HTTPManager.Client.SendAsync(msg, cts.Token))
                    {
                        HTTPResponse response = new HTTPResponse(res, await res.Content.ReadAsByteArrayAsync(cts.Token));
                        State = HTTPRequestStates.Finished;
                        return response;
                    }
                }
                catch (Exception e)
                {
                    State = cts.IsCancellationRequested ? HTTPRequestStates.TimedOut
                        : e.InnerException is TimeoutException ? HTTPRequestStates.ConnectionTimedOut : HTTPRequestStates.Error;
                    return null;
                }
            }
        }
    }
}
