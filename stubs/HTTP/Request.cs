// Stand-in for the HTTP library's Request: the transfer is handed on to .NET's HttpClient (shared with the BestHTTP
// stand-in); Send(callback) calls back on the main thread, Send() is a yield instruction, SendThreadSafe() blocks.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace HTTP
{
    public class Request
    {
        public string method;
        public Uri uri;
        public Headers headers = new Headers();
        public Response response;
        public Exception exception;

        public Request(string method, string uri)
        {
            this.method = method;
            this.uri = new Uri(uri);
        }

        public UnityEngine.YieldInstruction Send()
        {
            return new Pending { m_Task = Run() };
        }

        public void Send(Action<Request> callback)
        {
            Action<Action> mainThread = BestHTTP.HTTPManager.MainThread();
            Run().ContinueWith(t => mainThread(() => callback(this)));
        }

        public void SendThreadSafe()
        {
            Task.Run(Run).GetAwaiter().GetResult();
        }

        // Keeps the yielding coroutine waiting until the transfer ends (the engine stand-in's keepWaiting contract).
        sealed class Pending : UnityEngine.YieldInstruction
        {
            internal Task m_Task;
            internal override bool keepWaiting { get { return !m_Task.IsCompleted; } }
        }

        async Task Run()
        {
            response = null;
            exception = null;
            try
            {
                using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(100)))
                using (HttpRequestMessage msg = new HttpRequestMessage(new HttpMethod(method), uri))
                {
                    foreach (KeyValuePair<string, List<string>> h in headers.m_values)
                        msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    using (HttpResponseMessage res = await BestHTTP.HTTPManager.Client.SendAsync(msg, cts.Token))
                    {
                        Response r = new Response { status = (int)res.StatusCode };
                        foreach (KeyValuePair<string, IEnumerable<string>> h in res.Headers)
                            r.headers.m_values[h.Key] = new List<string>(h.Value);
                        foreach (KeyValuePair<string, IEnumerable<string>> h in res.Content.Headers)
                            r.headers.m_values[h.Key] = new List<string>(h.Value);
                        r.Bytes = await res.Content.ReadAsByteArrayAsync(cts.Token);
                        response = r;
                    }
                }
            }
            catch (Exception e)
            {
                exception = e;
            }
        }
    }
}
