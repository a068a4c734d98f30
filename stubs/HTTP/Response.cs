// Stand-in for the HTTP library's Response (HTTP.Response, not src's global Response): status, reason, body and headers.
using System.Text;

namespace HTTP
{
    public class Response
    {
        public int status = 200;
        public string message = "OK";
        public Headers headers = new Headers();

        public byte[] Bytes { get; internal set; }

        public string Text
        {
            get { return Bytes == null ? null : Encoding.UTF8.GetString(Bytes); }
            set { Bytes = value == null ? null : Encoding.UTF8.GetBytes(value); }
        }
    }
}
