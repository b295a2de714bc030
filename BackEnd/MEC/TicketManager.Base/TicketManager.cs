using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MEC.TicketManager.Base
{
    /// <summary>What a ticket signs: the time and the subject of a released message.</summary>
    public class TMSignature
    {
        string signature;

        public TMSignature(DateTime time, string subject)
        {
            signature = time.ToUniversalTime().ToString("yyyyMMddHHmmss") + ":" + (subject ?? String.Empty);
        }

        public string Signature
        {
            get { return signature; }
        }
    }

    /// <summary>A signed ticket: the ticket id (Signee) and its keyed signature.</summary>
    [Serializable]
    public class TMPayload
    {
        public string Signee;
        public string Signature;

        public TMPayload(string signee, string signature)
        {
            Signee = signee;
            Signature = signature;
        }
    }

    /// <summary>
    /// Signs release tickets with a keyed hash (HMAC-SHA256). The key is kept in a file in the
    /// store's TicketMan folder, made on first use.
    /// </summary>
    public class QuarTicketManager
    {
        byte[] key;

        public QuarTicketManager(string keyFile)
        {
            if (!File.Exists(keyFile))
            {
                byte[] k = new byte[32];
                new RNGCryptoServiceProvider().GetBytes(k);
                Directory.CreateDirectory(Path.GetDirectoryName(keyFile));
                File.WriteAllBytes(keyFile, k);
            }
            key = File.ReadAllBytes(keyFile);
        }

        public TMPayload Encrypt(string signature)
        {
            string signee = Guid.NewGuid().ToString("N");
            using (HMACSHA256 h = new HMACSHA256(key))
            {
                byte[] mac = h.ComputeHash(Encoding.UTF8.GetBytes(signee + ":" + signature));
                return new TMPayload(signee, Convert.ToBase64String(mac));
            }
        }
    }
}
