/*
 * Handles files under Unity's persistent data path. Delete removes a file named relative to root.
 * Download sends a HEAD request to the URL and logs the Content-Length on status 200, or logs the
 * exception.
 */
using UnityEngine;
using System.IO;

namespace HTTP {
public class WebCache {
    
    public string root;

    public WebCache() {
        
        root = Application.persistentDataPath;
    }
    
    void RecvHead( Request req )
    {
    }
    
    public void Delete( string filename )
    {
        // Path.Combine returns filename alone when it is an absolute path, so root is ignored in
        // that case.
        string localPath = Path.Combine( root, filename );
        File.Delete( localPath );
    }
    
    public void Download( string filename, string url )
    {
        Request head = new Request( "HEAD", url );
        // Send runs this callback when the request completes, and the result is read from the
        // request passed in.
        head.Send( (Request headreq) => {
            if (headreq.exception == null) {
                if (headreq.response.status == 200) {
                    Debug.Log( headreq.response.headers.Get("Content-Length") );
                }
            } else {
                Debug.Log( headreq.exception );
            }
        });
    }
}

}
