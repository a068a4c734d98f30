/*
 * Caches authentication state per account and writes Basic or Digest Authorization headers for two
 * HTTP client APIs, BestHTTP and the HTTP.Request/Response types. A TryFillAuthHeader call for an
 * unseen user only creates an invalid entry and adds no header. After a server challenge, the
 * matching GenerateAuthHeader call parses WWW-Authenticate into that entry and marks it valid.
 * Later TryFillAuthHeader calls then build headers through GetDigestHeader. The generate methods
 * index the cache directly, so a try call must come first for each account; ClearCache restarts
 * the cycle.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BestHTTP;

/// <summary>
/// http://www.wikidot.com/doc:http-authentication
/// An http auth helper to do digest and basic auth for both UniWeb and BestHTTP
/// </summary>
public class HTTPAuthHelper
{
    enum AuthType
    {
        Basic,
        Digest
    }
    
    /// <summary>
    /// AuthData is a class, so the entry fetched from m_authInfo is the stored object itself and
    /// changes to it take effect at once.
    /// </summary>
    private class AuthData
    {
        /// <summary>
        /// False until a challenge has been parsed; while it is false, no header is written.
        /// </summary>
        public bool valid;
        public AuthType authType;
        public string username;
        public string password;
        public string realm;
        public string nonce;
        public string qop;
        public string cnonce;
        /// <summary>
        /// Digest headers stop being written one hour after this time.
        /// </summary>
        public DateTime cnonceDate;
        /// <summary>
        /// Reset to 0 for each new challenge and raised before every Digest header, so the first
        /// header sends nc=00000001.
        /// </summary>
        public int nc;
    }

    public string serverHostname;
    public string appId;
    private Dictionary<string, AuthData> m_authInfo;
    /// <summary>
    /// One MD5 instance is shared by every hash this helper computes.
    /// </summary>
    private MD5 m_md5;
    
    public HTTPAuthHelper()
    {
        m_authInfo = new Dictionary<string, AuthData>();
        m_md5 = MD5.Create();
    }

    public void ClearCache()
    {
        m_authInfo.Clear();
    }

    /// <summary>
    /// Throws KeyNotFoundException unless TryFillAuthHeaderBestHTTP has already created the entry
    /// for this account. A challenge carrying a quoted nonce switches the entry to Digest and
    /// starts a fresh cnonce and count; otherwise the entry stays Basic.
    /// </summary>
    public void GenerateAuthHeaderBestHTTP(string account, HTTPResponse response)
    {
        AuthData authdata = m_authInfo[account];
        //Default to Basic auth in case this is a repeat response
        authdata.authType = AuthType.Basic;
        string authheader = response.GetFirstHeaderValue("WWW-Authenticate");
        authdata.realm = GrabHeaderVar("realm", authheader);
        authdata.nonce = GrabHeaderVar("nonce", authheader);
        if (!string.IsNullOrEmpty(authdata.nonce))
        {
            authdata.authType = AuthType.Digest;
            authdata.qop = GrabHeaderVar("qop", authheader);
            authdata.nc = 0;
            authdata.cnonce = GenerateCnonce();
            authdata.cnonceDate = DateTime.Now;
        }
        authdata.valid = true;
        //copy changes
        m_authInfo[account] = authdata;
    }
    
    /// <summary>
    /// Same steps as GenerateAuthHeaderBestHTTP, but reads the challenge from an HTTP.Response.
    /// </summary>
    public void GenerateAuthHeader(string account, HTTP.Response response)
    {
        AuthData authdata = m_authInfo[account];
        //Default to Basic auth in case this is a repeat response
        authdata.authType = AuthType.Basic;
        string authheader = response.headers.Get("WWW-Authenticate");
        authdata.realm = GrabHeaderVar("realm", authheader);
        authdata.nonce = GrabHeaderVar("nonce", authheader);
        if (!string.IsNullOrEmpty(authdata.nonce))
        {
            authdata.authType = AuthType.Digest;
            authdata.qop = GrabHeaderVar("qop", authheader);
            authdata.nc = 0;
            authdata.cnonce = GenerateCnonce();
            authdata.cnonceDate = DateTime.Now;
        }
        authdata.valid = true;
        //copy changes
        m_authInfo[account] = authdata;
    }
    
    public void TryFillAuthHeaderBestHTTP(ServerTransportData data, HTTPRequest req)
    {
        string user = data.Username;
        string pw = data.Password;
        // ExtraData must hold the request URI as a string, because it becomes the digest uri and
        // part of HA2.
        string uri = (string)data.ExtraData;
        // The method used in the digest is HTTPVerb when set, else POST for POST requests, else
        // GET.
        bool useOverride = !string.IsNullOrEmpty(data.HTTPVerb); 
        string method = "GET";
        if (data.RequestType == RequestType.POST)
            method = "POST";
        if (useOverride)
            method = data.HTTPVerb;
        
        // Credentials are recorded only the first time a user is seen; a later call with another
        // password keeps using the cached one until ClearCache.
        if (!m_authInfo.ContainsKey(user))
        {
            AuthData newAuthData = new AuthData();
            newAuthData.username = user;
            newAuthData.password = pw;
            newAuthData.valid = false;
            //copy changes
            m_authInfo[user] = newAuthData;
        }
        AuthData authdata = m_authInfo[user];
        if (!authdata.valid)
            return;
        
        if (authdata.authType == AuthType.Digest)
        {
            if (!string.IsNullOrEmpty(authdata.cnonce))
            {
                // Outside the one-hour window no header is set, until a new challenge produces a
                // fresh cnonce.
                if (DateTime.Now.Subtract(authdata.cnonceDate).TotalHours < 1)
                {
                    string authheader = GetDigestHeader(authdata, uri, method);
                    req.SetHeader("Authorization", authheader);
                }
            }
        }
        else 
        {
            // The Basic case also goes through GetDigestHeader, which takes its Basic branch.
            string authheader = GetDigestHeader(authdata, uri, method);
            req.SetHeader("Authorization", authheader);
        }
    }
    
    /// <summary>
    /// Same flow as TryFillAuthHeaderBestHTTP, except that the caller supplies the URI and method
    /// directly.
    /// </summary>
    public void TryFillAuthHeader(string user, string pw, string uri, string method, HTTP.Request req)
    {
        //generate if needed
        if (!m_authInfo.ContainsKey(user))
        {
            AuthData newAuthData = new AuthData();
            // The entry is stored before its fields are set; this works because AuthData is a
            // reference type.
            m_authInfo[user] = newAuthData;
            newAuthData.username = user;
            newAuthData.password = pw;
            newAuthData.valid = false;
        }
        
        UnityEngine.Debug.Log(" FILL HEADER UNIWEB1 : " + user);
        AuthData authdata = m_authInfo[user];
        if (!authdata.valid)
            return;
        
        UnityEngine.Debug.Log(" FILL HEADER UNIWEB2 : " + user);
        if (authdata.authType == AuthType.Digest)
        {
            if (!string.IsNullOrEmpty(authdata.cnonce))
            {
                if (DateTime.Now.Subtract(authdata.cnonceDate).TotalHours < 1)
                {
                    string authheader = GetDigestHeader(authdata, uri, method);
                    req.headers.Set("Authorization", authheader);
                }
            }
        }
        else 
        {
            string authheader = GetDigestHeader(authdata, uri, method);
            req.headers.Set("Authorization", authheader);
        }
    }
    
    /// <summary>
    /// Produces a client nonce from a cryptographically secure random source.
    /// </summary>
    private static string GenerateCnonce()
    {
        byte[] bytes = new byte[4];
        RandomNumberGenerator rng = RandomNumberGenerator.Create();
        rng.GetBytes(bytes);
        uint value = BitConverter.ToUInt32(bytes, 0);
        // 9999999 - 123400 is 9876599, so the remainder lies in 0..9876598 and the result is a
        // decimal string from 123400 to 9999998.
        return (123400 + (int)(value % (uint)(9999999 - 123400))).ToString();
    }
    
    /// <summary>
    /// Calculates the MD5 hash of the given string.
    /// http://msdn.microsoft.com/en-us/library/system.security.cryptography.md5.aspx
    /// </summary>
    /// <returns>The hex string of the computed md5 hash.</returns>
    /// <param name="input">The input string to hash.</param>
    private string CalculateMd5Hash(string input)
    {
        // convert input string to byte array
        byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);

        // hash the byte array
        byte[] hash = m_md5.ComputeHash(inputBytes);

        // create new string builder
        StringBuilder sb = new StringBuilder();

        // format each byte into a two-char hex string
        for (int i = 0; i < hash.Length; i++)
        {
            // Gives lowercase hex, 32 characters for MD5's 16 bytes.
            sb.Append(hash[i].ToString("x2"));
        }

        // return string
        return sb.ToString();
    }
    
    private string GrabHeaderVar(string varName, string header)
    {
        // Matches name="value" with the value in double quotes, takes the first such match in the
        // header, and returns an empty string when there is none.
        Regex regex = new Regex(string.Format("{0}=\"([^\"]*)\"", varName));
        Match match = regex.Match(header);
        if (match.Success)
            return match.Groups[1].Value;
        return string.Empty;
    }
    
    /// <summary>
    /// For Digest, nc is raised on the cached entry before hashing, so each header carries a new
    /// count. The response is MD5(HA1:nonce:nc:cnonce:qop:HA2), with nc padded to eight digits in
    /// both the hash and the header.
    /// </summary>
    private string GetDigestHeader(AuthData authdata, string dir, string method)
    {   
        string authheader = string.Empty;
        if (authdata.authType == AuthType.Digest)
        {
            authdata.nc++;
            // Equations follow the RFC2617 specification.  MD5 and "auth" are currently the only supported algorithms
            string ha1 = CalculateMd5Hash(string.Format("{0}:{1}:{2}", authdata.username, authdata.realm, authdata.password));
            string ha2 = CalculateMd5Hash(string.Format("{0}:{1}", method, dir));
            string response = CalculateMd5Hash(string.Format("{0}:{1}:{2:00000000}:{3}:{4}:{5}", ha1, authdata.nonce, authdata.nc,
                authdata.cnonce, authdata.qop, ha2));
            authheader = string.Format("Digest username=\"{0}\", " +
                    "realm=\"{1}\", " +
                    "nonce=\"{2}\", " +
                    "uri=\"{3}\", " +
                    "algorithm=MD5, " +
                    "response=\"{4}\", " +
                    "qop={5}, " +
                    "nc={6:00000000}, " +
                    "cnonce=\"{7}\"", authdata.username, authdata.realm, authdata.nonce, dir, response, authdata.qop, authdata.nc, authdata.cnonce);
        }
        else //basic
        {
            //Basic $base64_encoded_string 
            string userandpw = string.Format("{0}:{1}", authdata.username, authdata.password);
            // ASCII encoding turns any non-ASCII character in the username or password into '?'
            // before Base64.
            string encoded = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(userandpw));
            authheader = string.Format("Basic {0}", encoded);
			UnityEngine.Debug.Log("Basic auth user: " + authdata.username);
        }
        return authheader;
    }
}
