/*
 * Base Unity component for HTTP server handlers. Dispatch first sets a 200 OK response. It then
 * calls the virtual verb method that matches the request method, and subclasses override those
 * methods to fill in the response.
 */
using HTTP;
using UnityEngine;

namespace HTTP.Server
{
    public class HttpRequestHandler : MonoBehaviour
    {
        public string path = "/";

        public virtual void GET(Request request)
        {
        }

        public virtual void PUT(Request request)
        {
        }

        public virtual void POST(Request request)
        {
        }

        public virtual void DELETE(Request request)
        {
        }

        public void Dispatch(Request request)
        {
            // These defaults are set before the verb method runs, so an override can replace them,
            // and an override that leaves them alone still answers 200 OK.
            request.response.status = 200;
            request.response.message = "OK";
            // Uppercasing lets lowercase verbs match. Any other verb, such as HEAD, gets only the
            // 200 OK set above.
            var lower = request.method.ToUpper();
            if (lower == "GET")
            {
                GET(request);
            }
            if (lower == "PUT")
            {
                PUT(request);
            }
            if (lower == "POST")
            {
                POST(request);
            }
            if (lower == "DELETE")
            {
                DELETE(request);
            }
        }
    }

}
