/*
 * Declares P/Invoke entry points into two native libraries: buffer-based encryption, decryption
 * and key generation from one, and a card-building routine from the other that takes file paths
 * and a log level.
 */
using System;
using System.Runtime.InteropServices; // Required for DllImport


namespace VeltaTor
{
    internal class NativeMethods
    {
        /// <summary>
        /// Output goes into a caller-supplied buffer of the stated size, and the number of bytes
        /// written comes back through the ref length argument.
        /// </summary>
        [DllImport("vertx_encryption.dll")]
        public static extern int vertx_encrypt(Byte[] plainData, UInt32 plainDataLen, IntPtr encryptedData, UInt32 encryptedDataSize, ref UInt32 encryptedDataLen, Byte[] encryptionKey);

        [DllImport("vertx_encryption.dll")]
        public static extern int vertx_decrypt(Byte[] encryptedData, UInt32 encryptedDataLen, IntPtr plainData, UInt32 plainDataSize, ref UInt32 plainDataLen, Byte[] encryptionKey);

        [DllImport("vertx_encryption.dll")]
        public static extern int vertx_generate_key(Byte[] variableMsg, Byte[] sharedSeed, IntPtr encryptionKey, UInt32 keysize);

        [DllImport("BuildDumpCards.dll")]
        public static extern int BuildCards(string path, string inputfile, string identfile, string accessfile, string fmtsfile, string cardsetfile, string logfile, int loglvl);

        /// <summary>
        /// The private constructor keeps this static holder from being instantiated.
        /// </summary>
        private NativeMethods()
        {
        }
    }
}
