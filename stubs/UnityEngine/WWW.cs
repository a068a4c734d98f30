// Stand-ins for the engine's WWW and WWWForm: a file:// read or an http(s):// request handed to .NET's HttpClient,
// with text, bytes, error, isDone and progress; a coroutine that yields a WWW waits until it is done.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
	public sealed class WWWForm
	{
		readonly StringBuilder m_Body = new StringBuilder();

		public void AddField(string fieldName, string value)
		{
			if (m_Body.Length > 0) m_Body.Append('&');
			m_Body.Append(WWW.EscapeURL(fieldName)).Append('=').Append(WWW.EscapeURL(value ?? ""));
		}
		public byte[] data { get { return Encoding.UTF8.GetBytes(m_Body.ToString()); } }
		public Dictionary<string, string> headers { get { return new Dictionary<string, string> { { "Content-Type", "application/x-www-form-urlencoded" } }; } }
	}

	public sealed class WWW : YieldInstruction
	{
		static readonly HttpClient s_Client = new HttpClient();
		readonly string m_Url;
		volatile bool m_Done;
		byte[] m_Bytes;
		string m_Error;

		public WWW(string url) : this(url, null, null) { }
		public WWW(string url, WWWForm form) : this(url, form.data, form.headers) { }
		public WWW(string url, byte[] postData, Dictionary<string, string> headers)
		{
			m_Url = url;
			Task.Run(() => Fetch(postData, headers));
		}

		async Task Fetch(byte[] postData, Dictionary<string, string> headers)
		{
			try
			{
				Uri uri = new Uri(m_Url);
				if (uri.IsFile) m_Bytes = File.ReadAllBytes(uri.LocalPath);
				else
				{
					using (HttpRequestMessage req = new HttpRequestMessage(postData != null ? HttpMethod.Post : HttpMethod.Get, uri))
					{
						string type = null;
						if (headers != null)
							foreach (KeyValuePair<string, string> h in headers)
								if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) type = h.Value;
								else req.Headers.TryAddWithoutValidation(h.Key, h.Value);
						if (postData != null)
						{
							req.Content = new ByteArrayContent(postData);
							req.Content.Headers.TryAddWithoutValidation("Content-Type", type ?? "application/x-www-form-urlencoded");
						}
						using (HttpResponseMessage resp = await s_Client.SendAsync(req).ConfigureAwait(false))
						{
							m_Bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
							if (!resp.IsSuccessStatusCode) m_Error = (int)resp.StatusCode + " " + resp.ReasonPhrase;
						}
					}
				}
			}
			catch (Exception e)
			{
				Exception inner = e.InnerException ?? e;
				m_Error = inner.Message;
				if (m_Bytes == null) m_Bytes = new byte[0];
			}
			m_Done = true;
		}

		internal override bool keepWaiting { get { return !m_Done; } }

		public bool isDone { get { return m_Done; } }
		/// <summary>
		/// Only 0 or 1 in this stub, unlike Unity, whose progress climbs between them while the
		/// download runs.
		/// </summary>
		public float progress { get { return m_Done ? 1f : 0f; } }
		public string error { get { return m_Done ? m_Error : null; } }
		public byte[] bytes { get { Ready(); return m_Bytes; } }
		public string text { get { Ready(); return Encoding.UTF8.GetString(m_Bytes); } }
		public Texture2D texture
		{
			get
			{
				Ready();
				Texture2D t = new Texture2D(2, 2);
				t.LoadImage(m_Bytes);
				return t;
			}
		}
		void Ready() { if (!m_Done) throw new InvalidOperationException("WWW is not ready downloading yet"); }

		public static string EscapeURL(string s) { return System.Web.HttpUtility.UrlEncode(s, Encoding.UTF8); }
	}
}
