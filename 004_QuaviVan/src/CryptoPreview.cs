/*
 * Encrypts and decrypts files, streams and UTF-8 strings with Rijndael. A 32-byte key and a
 * 16-byte IV come from PBKDF2 (Rfc2898DeriveBytes) over the password and salt given to the
 * constructor. Every method builds its own deriver, so each call gets the same key and IV. Data
 * written by one method can be read back by the matching decrypt method only with the same
 * password, salt and iteration count. Data moves one byte at a time through a CryptoStream, and
 * NotesManager uses EncryptString and DecryptString for its notes file.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace QuaviVan
{
    public class CryptoPreview
    {
        private byte[] saltValue;
        private string password;
        /// <summary>
        /// Part of the key derivation: changing it changes every key and IV, so data already
        /// encrypted could no longer be decrypted.
        /// </summary>
        private int iterations = 1024;
        public CryptoPreview(string psw, string sSalt)
        {
            // Encoding.ASCII turns every non-ASCII character into '?', so salts that differ only
            // in such characters give the same bytes.
            saltValue = Encoding.ASCII.GetBytes(sSalt);
            password = psw;
        }

        public void DecryptFile(string filePath, string destPath)
        {
            // The first 32 derived bytes become the key and the next 16 the IV; the two GetBytes
            // calls must stay in this order in every method.
            Rfc2898DeriveBytes DeriveBytes = new Rfc2898DeriveBytes(password, saltValue, iterations);
            RijndaelManaged RM = new RijndaelManaged();
            using (FileStream inFile = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            using (CryptoStream encStream = new CryptoStream(inFile, RM.CreateDecryptor(DeriveBytes.GetBytes(32), DeriveBytes.GetBytes(16)), CryptoStreamMode.Read))
            using (FileStream outFile = new FileStream(destPath, FileMode.Create))
            {
                int data;
                // The decryptor removes the padding at the end of the stream; with a wrong
                // password or salt it usually throws a CryptographicException here instead,
                // leaving outFile partly written.
                while ((data = encStream.ReadByte()) != -1)
                    outFile.WriteByte((byte)data);

                outFile.Flush();
                outFile.Close();

                encStream.Close();
                inFile.Close();
            }
        }

        public void DecryptStream(Stream inStream, Stream outStream)
        {
            Rfc2898DeriveBytes DeriveBytes = new Rfc2898DeriveBytes(password, saltValue, iterations);
            RijndaelManaged RM = new RijndaelManaged();
            // Closing this CryptoStream also closes inStream; outStream stays open, with its
            // position at the end of the written data.
            CryptoStream encStream = new CryptoStream(inStream, RM.CreateDecryptor(DeriveBytes.GetBytes(32), DeriveBytes.GetBytes(16)), CryptoStreamMode.Read);
            int data;
            while ((data = encStream.ReadByte()) != -1)
                outStream.WriteByte((byte)data);
            encStream.Close();
        }

        public void EncryptString(string text, System.IO.Stream outStream)
        {
            Rfc2898DeriveBytes DeriveBytes = new Rfc2898DeriveBytes(password, saltValue, iterations);
            RijndaelManaged RM = new RijndaelManaged();
            byte[] inArr = Encoding.UTF8.GetBytes(text);
            MemoryStream inStream = new MemoryStream(inArr);
            // In Read mode the CryptoStream pulls plain bytes from inStream and yields ciphertext
            // padded to whole 16-byte blocks: 5 bytes of text give 16 bytes, and exactly 16 give
            // 32.
            CryptoStream encStream = new CryptoStream(inStream, RM.CreateEncryptor(DeriveBytes.GetBytes(32), DeriveBytes.GetBytes(16)), CryptoStreamMode.Read);
            int data;
            while ((data = encStream.ReadByte()) != -1)
                outStream.WriteByte((byte)data);
            encStream.Close();
            inStream.Close();
        }

        public string DecryptString(Stream inStream)
        {
            Rfc2898DeriveBytes DeriveBytes = new Rfc2898DeriveBytes(password, saltValue, iterations);
            RijndaelManaged RM = new RijndaelManaged();
            CryptoStream encStream = new CryptoStream(inStream, RM.CreateDecryptor(DeriveBytes.GetBytes(32), DeriveBytes.GetBytes(16)), CryptoStreamMode.Read);
            MemoryStream outStream = new MemoryStream();
            int data;
            while ((data = encStream.ReadByte()) != -1)
                outStream.WriteByte((byte)data);
            // The bytes are taken before the streams are closed; bytes that are not valid UTF-8
            // become replacement characters in the returned text.
            byte[] outArr = outStream.ToArray();
            encStream.Close();
            outStream.Close();
            return Encoding.UTF8.GetString(outArr);
        }

        public void EncryptStream(Stream inStream, Stream outStream)
        {
            Rfc2898DeriveBytes DeriveBytes = new Rfc2898DeriveBytes(password, saltValue, iterations);
            RijndaelManaged RM = new RijndaelManaged();
            CryptoStream encStream = new CryptoStream(inStream, RM.CreateEncryptor(DeriveBytes.GetBytes(32), DeriveBytes.GetBytes(16)), CryptoStreamMode.Read);
            int data;
            while ((data = encStream.ReadByte()) != -1)
                outStream.WriteByte((byte)data);
            encStream.Close();
        }

        public void EncryptFile(string filePath, string destPath)
        {
            Rfc2898DeriveBytes DeriveBytes = new Rfc2898DeriveBytes(password, saltValue, iterations);
            RijndaelManaged RM = new RijndaelManaged();
            using (FileStream outFile = new FileStream(destPath, FileMode.Create))
            using (CryptoStream encStream = new CryptoStream(outFile, RM.CreateEncryptor(DeriveBytes.GetBytes(32), DeriveBytes.GetBytes(16)), CryptoStreamMode.Write))
            using (FileStream inFile = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                int data;
                while ((data = inFile.ReadByte()) != -1)
                    encStream.WriteByte((byte)data);
                inFile.Close();
                encStream.Close();
                outFile.Close();
            }
        }
    }
}
