using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Valdavik
{
  public static class Encryption
  {
    const int Pbkdf2Iterations = 10000;

    /// <summary>
    /// Decrypts Base64 text in OpenSSL's salted format ("Salted__", an 8-byte salt, then the
    /// ciphertext) with AES-256-CBC, its key and IV derived from the passphrase by PBKDF2 with
    /// SHA-256 and 10000 iterations: what "openssl enc -aes-256-cbc -pbkdf2 -a" writes.
    /// </summary>
    public static string DecryptString(string text, string passphrase)
    {
      var data = Convert.FromBase64String(text);
      if (data.Length < 16 || Encoding.ASCII.GetString(data, 0, 8) != "Salted__")
        throw new CryptographicException("The encrypted text has no salt header.");
      var salt = data.Skip(8).Take(8).ToArray();
      byte[] keyAndIv;
      using (var derive = new Rfc2898DeriveBytes(passphrase, salt, Pbkdf2Iterations, HashAlgorithmName.SHA256))
        keyAndIv = derive.GetBytes(48);
      using (var aes = Aes.Create())
      {
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        aes.Key = keyAndIv.Take(32).ToArray();
        aes.IV = keyAndIv.Skip(32).ToArray();
        using (var decryptor = aes.CreateDecryptor())
        {
          var plain = decryptor.TransformFinalBlock(data, 16, data.Length - 16);
          return Encoding.UTF8.GetString(plain);
        }
      }
    }
  }
}
