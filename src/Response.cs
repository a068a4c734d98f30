/*
 * Holds the result of a finished request (its exception, text and bytes), leaving each value null
 * when the request or its response is missing.
 */
using System;


public class Response
{
    public Response(HTTP.Request request)
    {
        if (request != null)
        {
            Exception = request.exception;

            if (request.response != null)
            {
                Body = request.response.Text;
                Data = request.response.Bytes;
            }
        }
    }

    public Exception Exception{ get; private set; }
    public string Body{ get; private set; }
    public byte[] Data{ get; private set; }
}
