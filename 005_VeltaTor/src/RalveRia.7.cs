/*
 * Wraps the native encryption library for this partial class: one method encrypts a payload and
 * frames it behind an ASCII length header, and two decrypt a buffer into either a string or a byte
 * array. All three hold one static lock across the native call. Each one writes into a buffer of
 * _objMiriVel.MaxByteLength bytes that is pinned with fixed, and then copies out only the length
 * the native code reports. Any exception is logged, reported through NotifySdServer with six event
 * parameters, and turned into a null return, so callers must check for null.
 */
#region NameSpaces

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Sockets;
using System.Text;

using static VeltaTor.MiriVel;

#endregion

namespace VeltaTor
{
    public partial class RalveRia
    {
        #region Private Functions

        /// <summary>
        /// Serializes the calls of the native encryption functions
        /// </summary>
        private static readonly object _lockNativeEncryption = new object();

        /// <summary>
        /// Encrypts the data using the native encryption functions
        /// </summary>
        /// <param name="plainData">Data to encrypt</param>
        /// <param name="key">The Encryption key to encrypt with</param>
        /// <returns>Encrypted byte array</returns>
        private byte[] GetEncryptedString(byte[] plainData, byte[] key)
        {
            try
            {
                // The lock object is static, so encryption and decryption calls from every
                // RalveRia instance run one at a time.
                lock (_lockNativeEncryption)
                {
                    uint lplainDatasize = Convert.ToUInt32(plainData.Length);
                    uint lpEncryptedDataSize = 0;

                    // The native code receives MaxByteLength as the capacity of this buffer, so
                    // the encrypted output must fit within that many bytes.
                    byte[] encryptedString = new byte[_objMiriVel.MaxByteLength];
                    unsafe
                    {
                        // Pinning keeps the garbage collector from moving the array while native
                        // code writes through the raw pointer.
                        fixed (byte* b = encryptedString)
                        {
                            IntPtr encPtr = (IntPtr)b;
                            int i = NativeMethods.vertx_encrypt(plainData, lplainDatasize, encPtr, (uint)_objMiriVel.MaxByteLength, ref lpEncryptedDataSize, key);
                        }
                    }


                    // The count includes the header itself, for example 123 encrypted bytes give
                    // the header "0128;" and a 128-byte message.
                    string stEncrptedDataSize = string.Format("{0:0000}", lpEncryptedDataSize + 5) + ";";
                    var headerByteArray = Encoding.ASCII.GetBytes(stEncrptedDataSize);
                    byte[] bytesToSend = new byte[headerByteArray.Length + lpEncryptedDataSize];
                    // Only the first lpEncryptedDataSize bytes are copied, because the rest of the
                    // MaxByteLength buffer was not written.
                    byte[] modifiedbyteArray = new byte[lpEncryptedDataSize];
                    for (int i = 0; i < lpEncryptedDataSize; i++)
                    {
                        modifiedbyteArray[i] = encryptedString[i];
                    }
                    headerByteArray.CopyTo(bytesToSend, 0);
                    // Offset 5 places the ciphertext right after the five-character header.
                    modifiedbyteArray.CopyTo(bytesToSend, 5);
                    return bytesToSend;
                }
            }
            catch (Exception ex)
            {
                _objMiriVel.WriteLogFile("", "UnhandledException - Method " + nameof(GetEncryptedString) + " failed in class " + nameof(RalveRia) + " with error: " + ex, DebugLevel.Error, _objMiriVel.ConfiguredLoggingLevel);

                // The list is rebuilt on each failure: four empty entries, a description of the
                // failed action, and the log folder name prefixed with a double backslash.
                _lstEventParameters = new List<string>();
                _lstEventParameters.Add("");
                _lstEventParameters.Add("");
                _lstEventParameters.Add("");
                _lstEventParameters.Add("");
                _lstEventParameters.Add("getting encrypted string");
                _lstEventParameters.Add(@"\\" + _objMiriVel.LogFolderName + @"\");
                _objMiriVel.NotifySdServer(null, ErrorCodes.UnknownError, _lstEventParameters);
            }
            // Reached only after an exception, so null signals failure to the caller.
            return null;
        }

        /// <summary>
        /// Decrypts the encrypted data using the native encryption functions
        /// </summary>
        /// <param name="encryptedData">Data to decrypt</param>
        /// <param name="key">The Encryption key to decrypt with</param>
        /// <param name="dataLength">Length of the encrypted data</param>
        /// <returns>Decrypted string</returns>
        private string GetDecryptedString(byte[] encryptedData, byte[] key, int dataLength)
        {
            try
            {
                lock (_lockNativeEncryption)
                {
                    // The length to decrypt comes from dataLength, not encryptedData.Length. A
                    // negative value makes Convert.ToUInt32 throw, which ends in the catch below
                    // and a null return.
                    uint lpEncryptedDataLength = Convert.ToUInt32(dataLength);
                    uint lpDataLen = 0;

                    byte[] decryptedData = new byte[_objMiriVel.MaxByteLength];
                    unsafe
                    {
                        fixed (byte* b = decryptedData)
                        {
                            IntPtr decPtr = (IntPtr)b;
                            int IsError = NativeMethods.vertx_decrypt(encryptedData, lpEncryptedDataLength, decPtr, (uint)_objMiriVel.MaxByteLength, ref lpDataLen, key);
                            // A nonzero status is turned into an exception so that it follows the
                            // same log, notify and null path as any other failure.
                            if (IsError != 0)
                            {
                                throw new InvalidOperationException("vertx_decrypt failed with error " + IsError);
                            }
                        }
                    }
                    StringBuilder plainString = new StringBuilder();
                    // Each byte becomes the char with the same code value, with no text decoding,
                    // for example 0x41 gives 'A' and 0xE9 gives 'é'.
                    for (short i = 0; i < lpDataLen; i++)
                        plainString.Append(Convert.ToChar(decryptedData[i]));

                    return plainString.ToString();
                }
            }
            catch (Exception ex)
            {
                _objMiriVel.WriteLogFile("", "UnhandledException - Method " + nameof(GetDecryptedString) + " failed in class " + nameof(RalveRia) + " with error: " + ex, DebugLevel.Error, _objMiriVel.ConfiguredLoggingLevel);
                _lstEventParameters = new List<string>();
                _lstEventParameters.Add("");
                _lstEventParameters.Add("");
                _lstEventParameters.Add("");
                _lstEventParameters.Add("");
                _lstEventParameters.Add("getting decrypted string");
                _lstEventParameters.Add(@"\\" + _objMiriVel.LogFolderName + @"\");
                _objMiriVel.NotifySdServer(null, ErrorCodes.UnknownError, _lstEventParameters);
            }
            return null;
        }

        /// <summary>
        /// Decrypts the encrypted data using the native encryption functions
        /// </summary>
        /// <param name="encryptedData">Data to decrypt</param>
        /// <param name="key">The Encryption key to decrypt with</param>
        /// <param name="dataLength">Length of the encrypted data</param>
        /// <returns>Decrypted byte array</returns>
        private byte[] DecryptFile(byte[] encryptedData, byte[] key, int dataLength)
        {
            try
            {
                lock (_lockNativeEncryption)
                {
                    // The native call receives dataLength as the encrypted length, and a negative
                    // value fails in the conversion and ends in a null return.
                    uint lpEncryptedDataLength = Convert.ToUInt32(dataLength);
                    uint lpDataLen = 0;

                    byte[] decryptedData = new byte[_objMiriVel.MaxByteLength];
                    unsafe
                    {
                        fixed (byte* b = decryptedData)
                        {
                            IntPtr decPtr = (IntPtr)b;
                            int IsError = NativeMethods.vertx_decrypt(encryptedData, lpEncryptedDataLength, decPtr, (uint)_objMiriVel.MaxByteLength, ref lpDataLen, key);
                            if (IsError != 0)
                            {
                                throw new InvalidOperationException("vertx_decrypt failed with error " + IsError);
                            }
                        }
                    }

                    // Take trims the MaxByteLength buffer to the reported length and returns the
                    // bytes unchanged, unlike GetDecryptedString, which maps them to characters.
                    return decryptedData.Take((int)lpDataLen).ToArray();
                }
            }
            catch (Exception ex)
            {
                _objMiriVel.WriteLogFile("", "UnhandledException - Method " + nameof(DecryptFile) + " failed in class " + nameof(RalveRia) + " with error: " + ex, DebugLevel.Error, _objMiriVel.ConfiguredLoggingLevel);
                _lstEventParameters = new List<string>();
                _lstEventParameters.Add("");
                _lstEventParameters.Add("");
                _lstEventParameters.Add("");
                _lstEventParameters.Add("");
                // This action text is the same as in GetDecryptedString, so the notification does
                // not show which of the two decryption methods failed.
                _lstEventParameters.Add("getting decrypted string");
                _lstEventParameters.Add(@"\\" + _objMiriVel.LogFolderName + @"\");
                _objMiriVel.NotifySdServer(null, ErrorCodes.UnknownError, _lstEventParameters);
            }
            return null;
        }
        #endregion
    }
}
