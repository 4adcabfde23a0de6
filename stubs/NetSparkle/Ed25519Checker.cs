// Stand-in for NetSparkleUpdater's Ed25519 signature verifier, over BouncyCastle. Without a public
// key every download is refused.
using System;
using System.IO;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace NetSparkleUpdater.SignatureVerifiers
{
    public class Ed25519Checker : ISignatureVerifier
    {
        private readonly Ed25519PublicKeyParameters? _publicKey;

        /// <summary>
        /// The key is the base64 text of publicKey, or else of the file publicKeyFile beside the
        /// program. Only OnlyVerifySoftwareDownloads exists, so mode changes nothing.
        /// </summary>
        public Ed25519Checker(SecurityMode mode, string? publicKey = null, string? publicKeyFile = null)
        {
            if (string.IsNullOrEmpty(publicKey) && !string.IsNullOrEmpty(publicKeyFile))
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, publicKeyFile);
                publicKey = File.Exists(path) ? File.ReadAllText(path) : null;
            }
            try
            {
                _publicKey = string.IsNullOrWhiteSpace(publicKey) ? null : new Ed25519PublicKeyParameters(Convert.FromBase64String(publicKey!.Trim()), 0);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException)
            {
                _publicKey = null;
            }
        }

        public bool VerifySignatureOfFile(string signature, string path)
        {
            if (_publicKey == null || string.IsNullOrEmpty(signature))
            {
                return false;
            }
            try
            {
                var signer = new Ed25519Signer();
                signer.Init(false, _publicKey);
                var data = File.ReadAllBytes(path);
                signer.BlockUpdate(data, 0, data.Length);
                return signer.VerifySignature(Convert.FromBase64String(signature));
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
