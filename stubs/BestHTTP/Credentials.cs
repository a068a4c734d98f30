// Stand-in for BestHTTP.Authentication's Credentials and AuthenticationTypes: Basic credentials, sent by the
// HTTPRequest stand-in as an Authorization header.
namespace BestHTTP.Authentication
{
    public enum AuthenticationTypes
    {
        Basic
    }

    public class Credentials
    {
        public string UserName { get; private set; }
        public string Password { get; private set; }

        public Credentials(AuthenticationTypes type, string userName, string password)
        {
            UserName = userName;
            Password = password;
        }
    }
}
