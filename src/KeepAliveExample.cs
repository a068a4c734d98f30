/*
 * Test component that runs a coroutine on Start and on each Restart button press. The coroutine
 * sends three GET requests one second apart and logs each status or exception.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HTTP;

public class KeepAliveExample : MonoBehaviour
{
    void Start()
    {
        StartCoroutine(TestKeepAlive());
    }
    void OnGUI()
    {
        // Calling Start again starts another coroutine without stopping one that is still running.
        if ( GUILayout.Button( "Restart" ) )
            Start();
    }
   IEnumerator TestKeepAlive()
   {
     for ( int i = 0; i < 3; i++ )
     {
        Request r = new Request( "GET", "http://google.com/" );
        yield return r.Send();
        if (r.exception == null)        
            Debug.Log( r.response.status );
        else                            
            Debug.LogError( r.exception );

        yield return new WaitForSeconds( 1.0f );
    }
}
}
