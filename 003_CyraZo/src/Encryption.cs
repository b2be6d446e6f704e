using System;
using System.Security.Cryptography;
using System.Text;

using System.Windows;


namespace CyraZo
{
  /** non-symmetric cryptographic encryption */
  public class Encryption {
    public class Asymmetric {
      // Reference https://msdn.microsoft.com/zh-tw/library/system.security.cryptography.rsacryptoserviceprovider(v=vs.100).aspx
      public class RSA {        
        /// <summary>
        /// Returns the pair as XML strings; the private string holds both halves and must be kept
        /// secret. Larger sizes make generation noticeably slower.
        /// </summary>
        public static void CreateKeys(out string publicKey, out string privateKey, int keySize = 4096)
        {
          // Initialize the return values
          publicKey = null;
          privateKey = null;

          // Create a CSP parameter object
          var cspParams = new System.Security.Cryptography.CspParameters
          {ProviderType = 1, Flags = System.Security.Cryptography.CspProviderFlags.UseArchivableKey, KeyNumber = 1};

          // Create a new instance of RSACryptoServiceProvider using the CSP parameter object
          using (var rsaProvider = new System.Security.Cryptography.RSACryptoServiceProvider(keySize, cspParams)) {
            // Get the key pair in XML format. One is public and one is private.
            publicKey = rsaProvider.ToXmlString(false);
            // The private export needs the key marked exportable, which the archivable flag above
            // allows.
            privateKey = rsaProvider.ToXmlString(true);

            // Prevent the public and private key information from being stored in the key container.
            rsaProvider.PersistKeyInCsp = false;
          }
        }        

        // Encrypt the given bytes using the specified key.
        // @Param bytes  The plain bytes to be encrypted
        // @Param publicKey  The string containing the key to be used for encrypting.
        // @Returns  The encrypted bytes.
        public static byte[] Encrypt(byte[] bytes, string publicKey)
        {
          // Create a CSP parameter object
          var cspParams = new System.Security.Cryptography.CspParameters();
          cspParams.ProviderType = 1;

          // Create a new instance of RSACryptoServiceProvider using the CSP parameter object
          using (var rsaProvider = new System.Security.Cryptography.RSACryptoServiceProvider(cspParams)) {
            rsaProvider.FromXmlString(publicKey);
            // Passing false selects PKCS#1 v1.5 padding, so input must be at least 11 bytes
            // shorter than the modulus; a 4096-bit key takes at most 501 bytes, longer input
            // throws.
            var encrypted = rsaProvider.Encrypt(bytes, false);

            // Prevent the public key information from being stored in the key container.
            rsaProvider.PersistKeyInCsp = false;

            return encrypted;
          }
        }

        // Encrypt the given string using the specified key.
        // @Param input  The plain text string to be encrypted
        // @Param publicKey  The string containing the key to be used for encrypting.
        // @Returns  The encrypted string.
        public static string Encrypt(string input, string publicKey)
        {
          if (input == null) {
            throw new Exception("Input cannot be null");
          }

          // Text is UTF-8 encoded before encryption and the ciphertext returned as Base64; Decrypt
          // expects exactly that form.
          return Convert.ToBase64String(Encrypt(Encoding.UTF8.GetBytes(input), publicKey));          
        }        

        // Decrypt the given bytes using the specified key.
        // @Param bytes  The encrypted bytes to be decrypted
        // @Param privateKey  The string containing the key to be used for decrypting.
        // @Returns The decrypted bytes.
        public static byte[] Decrypt(byte[] bytes, string privateKey)
        {
          // Create a CSP parameter object
          var cspParams = new System.Security.Cryptography.CspParameters();
          cspParams.ProviderType = 1;

          // Create a new instance of RSACryptoServiceProvider using the CSP parameter object
          using (var rsaProvider = new System.Security.Cryptography.RSACryptoServiceProvider(cspParams)) {
            rsaProvider.FromXmlString(privateKey);
            // Padding must match Encrypt; a wrong key or altered data throws a
            // CryptographicException rather than returning garbage.
            var decrypted = rsaProvider.Decrypt(bytes, false);

            // Prevent the private key information from being stored in the key container.
            rsaProvider.PersistKeyInCsp = false;

            return decrypted;
          }
        }

        // Decrypt the given string using the specified key.
        // @Param input  The encrypted string to be decrypted
        // @Param privateKey  The string containing the key to be used for decrypting.
        // @Returns The decrypted string.
        public static string Decrypt(string input, string privateKey)
        {
          if (input == null) {
            throw new Exception("Input cannot be null");
          }

          // Malformed Base64 throws FormatException before any decryption is tried.
          return Encoding.UTF8.GetString(Decrypt(Convert.FromBase64String(input), privateKey));
        }        
      }
    }
  }
}
