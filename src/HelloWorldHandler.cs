using HTTP.Server;
using UnityEngine;

public class HelloWorldHandler : HttpRequestHandler
{
    // Note that we're overriding a function from HttpRequestHandler here...
    public override void GET(HTTP.Request request)
    {
        HTTP.Response r = request.response;

        // Return a "200 OK" response
        r.status = 200;
        r.message = "OK";
        // The body is plain text, and no Content-Type header is set here.
        r.Text = "Hello, World!";
    }
}
