using System;
using System.Collections;
using HTTP.Server;
using UnityEngine;

public class AnotherHelloWorldHandler : HttpRequestHandler
{
 // Note that we're overriding a function from HttpRequestHandler here...
 public override void GET(HTTP.Request request)
 {
    HTTP.Response r = request.response;

    var data = new System.Collections.Hashtable();
    data["boo"] = "ya!";
    // The one-key Hashtable becomes a JSON object as the response body.
    r.Text = HTTP.JsonSerializer.Encode(data);

    // The status stays the 200 OK that Dispatch set before calling GET.
    r.headers.Set("Content-Type", "application/json");
 }
}
