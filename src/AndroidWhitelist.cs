using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;

/** 
 * Checks a beta key entered by the user (or cached on the device) against the server to whitelist the device.
 **/
public class AndroidWhitelist
{
    private UnityEngine.TouchScreenKeyboard m_input;

    int m_numberToHash;

    bool m_whitelisted;
    bool m_waitingOnServer = false;

    public static AndroidWhitelist checker;

    readonly string KEYFILE = UnityEngine.Application.persistentDataPath + "/sncbeta.key"; //the key file resides on local device and contains the beta code
    string m_key = string.Empty;
    string m_keyHash = string.Empty;

    public AndroidWhitelist()
    {
        m_whitelisted = false;
        m_waitingOnServer = false;
    }

    public static void InitWhitelistCheck()
    {
        checker = new AndroidWhitelist();
    }

    //Generalized check of what this class class is doing now. We have several more possible states these days
    //waiting on key input, waiting on response from server, thats all we really need to concern God about.
    public bool IsWhiteListCheckWaitingOnInput()
    {
        // True means the caller should keep waiting: a server reply is pending, or the keyboard
        // has not finished.
        bool retVal = true;
        if (m_waitingOnServer)
        {
            return retVal;
        }
        //Key has been set, allow hash generation
        if (m_key != string.Empty)
        {
            // A key loaded from the key file counts as finished input.
            retVal = false;
        }
        else if (m_input != null)
        {
            // Cancelling is handled like finishing, so whatever text the keyboard holds, possibly
            // empty, is still hashed and checked.
            if (m_input.done || m_input.wasCanceled)
            {
                //put empty value into key variable
                m_key = m_input.text;

                //generate the key pair
                this.GenerateKeyPair();

                retVal = false;

                //Talk to server to see if this is a legit beta key
                this.IssueServerCheck();
            }
        }

        // With no key and no keyboard open, this stays true until GetKey is called.
        return retVal;
    }


    private void GenerateKeyPair()
    {
        //generate the key pair which is hashed via SHA1 (with salt, which is the number we generated, ensures unique response from SHA1)
        m_numberToHash = UnityEngine.Random.Range(0, 1000000);
        // Random.Range with ints excludes the upper bound, so the salt is 0 to 999999. For
        // example, key "ABC" with salt 42 hashes "ABC42". The salt is sent to the server together
        // with the hash.
        string saltedKey = m_key + m_numberToHash.ToString();

        // Retrieve a SHA1 value.
        System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
        byte[] data = encoding.GetBytes(saltedKey);
        var sha = new SHA1Managed();
        byte[] result = sha.ComputeHash(data);
        var sb = new System.Text.StringBuilder();
        foreach (var b in result)
            sb.AppendFormat("{0:X}", b);

        m_keyHash = sb.ToString();
    }

    public bool IsWaitingForServer()
    {
        return m_waitingOnServer;
    }

    private void IssueServerCheck()
    {
        //If it is the special bypass key, dont worry about server.
        if(m_key.Equals("BETA_BYPASS_KEY_PLACEHOLDER"))
        {
            m_whitelisted = true;
        }
        else
        {
            // Set before sending, so a reply that arrives at once, even on another thread, is not
            // followed by this flag being set again.
            m_waitingOnServer = true;
            Main.GetInstance().GetServer().CheckBetaKey(m_numberToHash, m_keyHash, BetaKeyCallabck);
        }
    }

    public void GetKey(bool retryEntry = false)
    {
        //Check from the local cache for what key to check
        if (File.Exists(KEYFILE))
        {
            System.IO.StreamReader sr = new System.IO.StreamReader(KEYFILE);
            sr.BaseStream.Position = 0;

            // Only the first line is read, matching the single line that WriteKeyFile writes.
            m_key = sr.ReadLine();
            sr.Close();

            //we can now just go down this checker is true, let the server tell us if this key is bunk
            this.GenerateKeyPair();
            // A cached key skips the keyboard. If the server rejects it, the callback deletes the
            // file, so the next GetKey opens the keyboard.
            this.IssueServerCheck();
        }
        else
        {   
            DBG.Log("Opening keyboard");
            // retryEntry only changes the prompt text.
            string text = (retryEntry) ? "Key Invalid! Please enter valid beta key" : "Please enter beta key";
            m_input = UnityEngine.TouchScreenKeyboard.Open(text, UnityEngine.TouchScreenKeyboardType.Default, false); 
        }
    }

    public bool CheckIfWhitelisted()
    {
        return m_whitelisted;
    }

    // WARNING: This may be called by the TCP thread
    private void BetaKeyCallabck(bool valid)
    {
        m_waitingOnServer = false;
        m_whitelisted = valid;

        //Only save key for user if valid, otherwise avoid potential recursion and make user enter the key each time until valid, it is a beta and easier for me to get the logs
        if (m_whitelisted)
        {
            this.WriteKeyFile();
        }

        //In case we find a bad key on saved file, remove it.
        if (m_whitelisted == false && File.Exists(KEYFILE))
        {
            this.RemoveKeyFile();
        }
    }

    private void RemoveKeyFile()
    {
        if (File.Exists(KEYFILE))
        {
            File.Delete(KEYFILE);
        }
    }

    private void WriteKeyFile()
    {
        // Overwrites any existing key file.
        System.IO.StreamWriter sw = new System.IO.StreamWriter(KEYFILE);
        sw.WriteLine(m_key);
        sw.Close();
    }
}
