// Stand-in for BestHTTP's HTTPManager: the shared .NET HttpClient (with a per-request connect timeout) that the
// BestHTTP and HTTP stand-ins send through, and the queue that runs their callbacks on the main thread (drained by HTTPUpdateDelegator.Update).
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace BestHTTP
{
    public static class HTTPManager
    {
        internal static readonly HttpRequestOptionsKey<TimeSpan> ConnectTimeoutKey = new HttpRequestOptionsKey<TimeSpan>("ConnectTimeout");
        static readonly ConcurrentQueue<Action> s_mainThread = new ConcurrentQueue<Action>();

        internal static readonly HttpClient Client = new HttpClient(new HostMap(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            ConnectCallback = async (ctx, ct) =>
            {
                TimeSpan limit;
                ctx.InitialRequestMessage.Options.TryGetValue(ConnectTimeoutKey, out limit);
                Socket s = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    if (limit > TimeSpan.Zero) cts.CancelAfter(limit);
                    try
                    {
                        await s.ConnectAsync(ctx.DnsEndPoint, cts.Token);
                        return new NetworkStream(s, true);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        s.Dispose();
                        throw new TimeoutException("Connect timed out: " + ctx.DnsEndPoint);
                    }
                    catch
                    {
                        s.Dispose();
                        throw;
                    }
                }
            }
        })) { Timeout = Timeout.InfiniteTimeSpan };

        static HTTPUpdateDelegator s_delegator;

        // Where a callback goes: the queue that OnUpdate drains each frame, from the delegator made here on first use.
        internal static Action<Action> MainThread()
        {
            if (s_delegator == null)
            {
                GameObject go = new GameObject("HTTPUpdateDelegator");
                UnityEngine.Object.DontDestroyOnLoad(go);
                s_delegator = go.AddComponent<HTTPUpdateDelegator>();
            }
            return s_mainThread.Enqueue;
        }

        public static void OnUpdate()
        {
            Action a;
            while (s_mainThread.TryDequeue(out a))
                a();
        }
    }

    public class HTTPUpdateDelegator : MonoBehaviour
    {
        void Update()
        {
            HTTPManager.OnUpdate();
        }
    }
}
