/*
 * Encrypts a password string to RSA ciphertext bytes and decrypts it back; both directions build
 * the provider from the same key string with the same two settings. Text is UTF-8 encoded, limited
 * to 200 bytes and padded with PKCS#1 v1.5, and null input gives null output.
 */
using System;
using System.Text;

using System.Security.Cryptography;

using MeldeTia;

public class PasswordProtector
{
  /// <summary>
  /// Checks lengths first, then compares byte by byte; a null a throws on a.Length.
  /// </summary>
  public static bool BytesEqual(byte[] a, byte[] b)
  {
    if (a.Length != b.Length)
      return false;
    for (int i = 0; i < b.Length; i++)
      if (a[i] != b[i])
        return false;
    return true;
  }

  public static byte[] EncryptPassword(string data, string kldrRsaKey)
  {
    if (data == null)
      return null;

    byte[] temp = Encoding.UTF8.GetBytes(data);
    if (temp.Length > 200)
      throw new Exception("Maximum saved password length is 200 bytes");

    RSACryptoServiceProvider asymProv = RsaKeyProvider.CreateProvider(kldrRsaKey, 2048, true);
    if (asymProv == null)
      throw new Exception("RSA key container is damaged or unreadable.");
    return asymProv.Encrypt(temp, false);
  }

  public static string DecryptPassword(byte[] encBytes, string kldrRsaKey)
  {
    if (encBytes == null)
      return null;

    RSACryptoServiceProvider asymProv = RsaKeyProvider.CreateProvider(kldrRsaKey, 2048, true);
    return Encoding.UTF8.GetString(asymProv.Decrypt(encBytes, false));
  }
}
