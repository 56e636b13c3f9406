using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MelvaTix.WordAddIn.Engine
{
    public static class ModelHash
    {
        /// <summary>
        /// SHA-256 of the file as lowercase hex, as the engine writes it; null when it can't be read.
        /// </summary>
        public static string TryCompute(string path)
        {
            try
            {
                using (FileStream stream = File.OpenRead(path))
                using (SHA256 sha = SHA256.Create())
                {
                    StringBuilder hex = new StringBuilder();
                    foreach (byte b in sha.ComputeHash(stream)) { hex.Append(b.ToString("x2")); }
                    return hex.ToString();
                }
            }
            catch (Exception) { return null; }
        }
    }
}
