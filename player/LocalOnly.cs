// The machine's network as the player gives it to the game: only this machine is reachable. Every web request
// to another host goes to a proxy address on which nothing listens, so it fails at once and nothing leaves.
using System;
using System.Net;
using System.Net.Http;

public sealed class LocalOnly : IWebProxy
{
	static readonly Uri s_Nowhere = new Uri("http://127.0.0.1:9");

	public ICredentials Credentials { get; set; }
	public Uri GetProxy(Uri destination) { return s_Nowhere; }
	public bool IsBypassed(Uri host) { return host.IsLoopback; }

	public static void Install()
	{
		LocalOnly proxy = new LocalOnly();
#pragma warning disable SYSLIB0014
		WebRequest.DefaultWebProxy = proxy;
#pragma warning restore SYSLIB0014
		HttpClient.DefaultProxy = proxy;
	}
}
