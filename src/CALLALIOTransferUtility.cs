/*
 * Fetches files over HTTPS with retries, either returning the response contents or writing them to
 * a local file. Both public Download overloads go through DownloadInternal, which builds each URL
 * with FormatRemotePath and moves to the next CDN host after a failed attempt. The second overload
 * passes the finished request to SerializeInternal only when the download succeeded. The static
 * DefaultCdnIdx is shared by every call: a success stores the host that worked, so the next
 * download starts there.
 */
using System;
using System.IO;

using UnityEngine;

public static class CALLALIOTransferUtility
{
    private const string S3_DOMAIN_NAME = "storage.example";
    private const int DEFAULT_MAX_ATTEMPTS = 5;

    /// <summary>
    /// Hosts tried in turn on retries; the local index into this array wraps modulo its length.
    /// </summary>
    private static readonly string[] CDNs = new string[] { "cdn1.downloads.example", "cdn2.downloads.example" };
    /// <summary>
    /// Starting host for the next download. It changes only on success, so the last host that
    /// answered with 200 is tried first next time.
    /// </summary>
    private static int DefaultCdnIdx = 0;

    //------------------------------ PUBLIC ------------------------------

    public enum Server
    {
        CDN,
        S3
    }

    /// <summary>
    /// Downloads the resource at `remotePath` (relative to the CDN), returning
    /// a `Response` upon completion or an `Exception` upon failure.
    /// </summary>
    public static Response Download(string remotePath, Server server = Server.CDN, int maxAttempts = DEFAULT_MAX_ATTEMPTS)
    {
        HTTP.Request request;
        // The returned error is dropped here, so callers see failures through the Response's
        // Exception or its missing Body and Data. With maxAttempts of 0 no request is made and
        // every Response property stays null.
        DownloadInternal(remotePath, server, maxAttempts, out request);

        return new Response(request);
    }

    /// <summary>
    /// Downloads the resource at `remotePath` (relative to the CDN), serializing
    /// the response to `localPath` and returning an `Exception` upon failure.
    /// </summary>
    public static Exception Download(string localPath, string remotePath, Server server = Server.CDN, int maxAttemps = DEFAULT_MAX_ATTEMPTS)
    {
        HTTP.Request request;

        // Because of the ?? operator, SerializeInternal runs only when DownloadInternal returned
        // null, meaning a 200 response exists to write. Otherwise the download error is returned
        // and nothing is written to disk.
        return DownloadInternal(remotePath, server, maxAttemps, out request) ?? SerializeInternal(request, localPath);
    }

    //------------------------------ PRIVATE ------------------------------
    private static Exception DownloadInternal(string remotePath, Server server, int maxAttempts, out HTTP.Request request)
    {
        int attemptIdx = 0;
        // Trace with two hosts, DefaultCdnIdx 0 and 5 attempts that all fail: the hosts tried are
        // 0, 1, 0, 1, 0.
        int cdn = DefaultCdnIdx;
        request = null;

        while (attemptIdx < maxAttempts)
        {
            request = new HTTP.Request("GET", FormatRemotePath(remotePath, server, cdn));

            string url = request.uri != null ? request.uri.ToString() : "DEFAULT_URI";
            Log(string.Format("GET {0}", url), DBG.LogSeverity.INFO);

            // The checks that follow read exception and response straight away, so this loop
            // relies on the call having finished the request.
            request.SendThreadSafe();
            string exceptionStr = request.exception != null ? request.exception.ToString() : "DEFAULT_EXCEPTION";
            string statusStr = request.response != null ? request.response.status.ToString() : "DEFAULT_STATUS";

            // Only status 200 counts as success. Any other status, a missing response or an
            // exception uses up one attempt.
            if (request.exception != null || request.response == null || request.response.status != 200)
            {
                ++attemptIdx;

                if (request.response == null)
                {
                    Log(string.Format("FAIL {0} (no response). {1} attempt(s) remaining.\n\n{2}", url, maxAttempts - attemptIdx, exceptionStr), DBG.LogSeverity.ERROR);
                }
                else
                {
                    Log(string.Format("FAIL {0} ({1}). {2} attempt(s) remaining.\n\n{3}", url, statusStr, maxAttempts - attemptIdx, exceptionStr), DBG.LogSeverity.ERROR);
                }

                cdn = (cdn + 1) % CDNs.Length;
            }
            else
            {
                Log(string.Format("GOT {0}", url), DBG.LogSeverity.INFO);
                DefaultCdnIdx = cdn;

                return null;
            }
        }
        // When every attempt fails, the last request's own exception is returned if it has one. A
        // plain Exception is built when the last failure was a non-200 status or when no attempt
        // ran.
        return request != null && request.exception != null
            ? request.exception
            : new Exception(string.Format("Failed to download {0} after {1} attempt(s).", remotePath, maxAttempts));
    }

    private static Exception SerializeInternal(HTTP.Request request, string localPath)
    {
        try
        {
            string dir = Path.GetDirectoryName(localPath);
            // A bare file name gives an empty directory, which is skipped, so the file is written
            // relative to the current directory.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // This method is reached only after a 200 response, so response is set here.
            // WriteAllBytes replaces any existing file.
            File.WriteAllBytes(localPath, request.response.Bytes);

            return null;
        }
        catch (Exception e)
        {
            // Write errors are logged and returned rather than thrown, the same way download
            // errors reach the caller.
            Log(string.Format("Failed to write {0} to disk.\n\n{1}", request.uri,e), DBG.LogSeverity.ERROR);
            return e;
        }
    }

    private static void Log(string message, DBG.LogSeverity severity)
    {
        DBG.Log(message, severity);
    }

    private static string FormatRemotePath(string remotePath, Server server, int cdn)
    {
        // Both switch cases overwrite this value. Because it still indexes CDNs, cdn must be in
        // range even for S3.
        string domainName = CDNs[cdn];
        switch (server)
        {
            case Server.CDN:
                domainName = CDNs[cdn];
                break;
            case Server.S3:
                // S3 requests ignore the host index, so every retry against S3 goes to the same
                // host.
                domainName = S3_DOMAIN_NAME;
                break;
        }
        return string.Format("https://{0}/{1}", domainName, remotePath);
    }
}
