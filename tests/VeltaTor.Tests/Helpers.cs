using System.IO;
using System.Text;
using DalbeTia.Common.Encryption;

namespace VeltaTor.Tests
{
    internal static class Helpers
    {
        public const string EncryptionKey = "MDEyMzQ1Njc4OWFiY2RlZmdoaWprbG1u";

        public static string RepoRoot
        {
            get
            {
                var strFolder = System.AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(strFolder, "VeltaTor.slnx")))
                {
                    strFolder = Path.GetDirectoryName(strFolder);
                }
                return strFolder;
            }
        }

        /// <summary>
        /// A MiriVel holding the TripleDES that LoadEventDefinitions makes from EC_EncKey
        /// </summary>
        public static MiriVel NewMiriVel()
        {
            return new MiriVel { EncryptionKey = EncryptionKey, TripleDes = new TripleDES(System.Convert.FromBase64String(EncryptionKey), Encoding.UTF8.GetBytes("CHANGEME")) };
        }
    }
}
