/*
 * Encrypts and decrypts strings with AES under one fixed key that both methods derive the same
 * way. Encrypt returns Base64 of a fresh random IV followed by the ciphertext, and Decrypt splits
 * that layout apart again.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

public static class Cifrado
{
    // Clave secreta compartida
    private static readonly string clave = "CHANGE_ME_SECRET_KEY";

    // Cifrar texto
    public static string Encrypt(string textoPlano)
    {
        using (Aes aesAlg = Aes.Create())
        {
            // The key text is space-padded or cut to 32 characters, which gives a 32-byte AES-256
            // key for ASCII text.
            aesAlg.Key = Encoding.UTF8.GetBytes(clave.PadRight(32).Substring(0, 32));

            aesAlg.GenerateIV();

            using (ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV))
            using (MemoryStream msEncrypt = new MemoryStream())
            {
                // The IV goes first, unencrypted. For example, "hello" gives 16 IV bytes plus one
                // 16-byte padded block: 32 bytes, or 44 Base64 characters.
                msEncrypt.Write(aesAlg.IV, 0, aesAlg.IV.Length);

                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                {
                    swEncrypt.Write(textoPlano);
                }

                // The writer's using block has already closed the CryptoStream, which writes the
                // final padded block. ToArray still works on the closed stream.
                return Convert.ToBase64String(msEncrypt.ToArray());
            }
        }
    }

    // Descifrar texto
    public static string Decrypt(string textoCifrado)
    {
        byte[] datosCifrados = Convert.FromBase64String(textoCifrado);

        using (Aes aesAlg = Aes.Create())
        {
            aesAlg.Key = Encoding.UTF8.GetBytes(clave.PadRight(32).Substring(0, 32));

            byte[] iv = new byte[aesAlg.BlockSize / 8];
            // BlockSize is 128 bits, so the first 16 bytes are the IV. Input shorter than that
            // makes Array.Copy throw.
            Array.Copy(datosCifrados, 0, iv, 0, iv.Length);
            aesAlg.IV = iv;

            using (ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV))
            using (MemoryStream msDecrypt = new MemoryStream(datosCifrados, iv.Length, datosCifrados.Length - iv.Length))
            using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
            using (StreamReader srDecrypt = new StreamReader(csDecrypt))
            {
                return srDecrypt.ReadToEnd();
            }
        }
    }
}
