/*
 * Encrypts strings with DES and renders the result as lowercase hex. EncryptString UTF-8 encodes
 * its input, encrypts it in ECB mode with PKCS7 padding, using the same fixed key bytes as both
 * key and IV, and hex-encodes the ciphertext. A failed encryption produces null and thus an empty
 * string.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace quameVik.CoreCefSharp
{
    public static class WebView2Common
    {
        private static byte[] KeyContent
        {
            get
            {
                // Returns a new array on each access; Encoding.Default is platform-dependent, so
                // the bytes can differ between runtimes.
                return Encoding.Default.GetBytes("CHANGEME");
            }
        }
        public static byte[] EncryptDesMode(byte[] buffer, byte[] rgbKey, byte[] rgbIV, CipherMode ciperMode, PaddingMode paddingMode)
        {
            if (buffer == null || rgbKey == null || rgbIV == null)
            {
                return null;
            }
            try
            {
                int length;
                // The output size is computed up front because encryptData backs a fixed-size
                // MemoryStream. None needs a multiple of 8; Zeros rounds up (10 bytes to 16, 16
                // stays 16); other modes add a full block when already aligned (10 to 16, 16 to
                // 24).
                if (paddingMode == PaddingMode.None)
                {
                    if (buffer.Length % 8 != 0)
                    {
                        return null;
                    }
                    length = buffer.Length;
                }
                else if (paddingMode == PaddingMode.Zeros)
                {
                    length = (buffer.Length + 8 - 1) / 8 * 8;
                }
                else
                {
                    length = (buffer.Length / 8 + 1) * 8;
                }
                byte[] encryptData = new byte[length];
                using (DESCryptoServiceProvider provider = new DESCryptoServiceProvider
                {
                    Key = rgbKey,
                    IV = rgbIV,
                    Mode = ciperMode,
                    Padding = paddingMode
                })
                {
                    using (MemoryStream output = new MemoryStream(encryptData))
                    {
                        using (CryptoStream s = new CryptoStream(output, provider.CreateEncryptor(), CryptoStreamMode.Write))
                        {
                            s.Write(buffer, 0, buffer.Length);
                            s.FlushFinalBlock();
                        }
                    }
                }
                return encryptData;
            }
            catch
            {
                // Any failure, such as a wrong key or IV size or ciphertext that does not fit the
                // buffer, returns null.
                return null;
            }
        }

        public static string ToHexString(byte[] datas)
        {
            if (datas == null || datas.Length == 0) return string.Empty;

            char[] hex_digits = "0123456789abcdef".ToCharArray();
            char[] hex = new char[datas.Length * 2];
            for (int index = 0; index < datas.Length; index++)
            {
                byte data = datas[index];
                // The high nibble picks the first digit and the low nibble the second, so 0xAB
                // gives "ab".
                hex[index * 2] = hex_digits[data >> 4];
                hex[index * 2 + 1] = hex_digits[data & 0xf];
            }
            return new string(hex);
        }

        /// <summary>
        /// Encrypts a string and returns it as lowercase hex
        /// </summary>
        /// <param name="str">source</param>
        /// <returns></returns>
        public static string EncryptString(string str)
        {
            return ToHexString(EncryptDesMode(Encoding.UTF8.GetBytes(str), KeyContent, KeyContent, CipherMode.ECB, PaddingMode.PKCS7));
        }

    }
}
