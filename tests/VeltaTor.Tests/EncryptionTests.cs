/*
 * Runs a message through MiriVel's TripleDES, padded to the 1000-byte frame the SDServer end
 * reads, and checks that a TripleDES with a different key fails to decrypt it.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace VeltaTor.Tests
{
    public class EncryptionTests
    {
        [Fact]
        public void MessageEncryptedByOneSideIsReadByTheOther()
        {
            var strMessage = "Controller (Front Door) is online,85036,Monitor,12/11/2026 10:00:00,1.1.3,False,1,7,Front Door,,,,,Monitor,1";
            // The ciphertext is padded with spaces to 1000 bytes, as SdServerEvents expects, and
            // the padding is trimmed off before decrypting.
            var byteSent = Encoding.ASCII.GetBytes(Helpers.NewMiriVel().EncryptMessage(strMessage).PadRight(1000, ' '));

            Assert.Equal(1000, byteSent.Length);
            Assert.Equal(strMessage, Helpers.NewMiriVel().DecryptMessage(Encoding.ASCII.GetString(byteSent).TrimEnd()));
        }

        [Fact]
        public void OtherKeyDoesNotReadTheMessage()
        {
            var strEncrypted = Helpers.NewMiriVel().EncryptMessage("SubmitBatch-12");
            // A different 24-byte key, with the same second argument that NewMiriVel uses.
            var objOther = new DalbeTia.Common.Encryption.TripleDES(Encoding.ASCII.GetBytes("ZYXWVUTSRQPONMLKJIHGFEDC"), Encoding.UTF8.GetBytes("CHANGEME"));

            // The wrong key is expected to throw rather than return wrong text.
            Assert.Throws<CryptographicException>(() => { objOther.Decrypt(strEncrypted); });
        }
    }
}
