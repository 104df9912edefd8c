/*
 * Stand-in for ExcelEncryptor.Encrypt (not served here): it writes the workbook's bytes to the
 * file unchanged. The password is NOT applied; no served package encrypts an existing .xlsx here.
 */
using System.IO;

namespace ExcelEncryptor
{
    public static class Encrypt
    {
        public static void FromBytesToFile(byte[] bytes, string path, string password) => File.WriteAllBytes(path, bytes);
    }
}
