using System.IO;
using System.Reflection;
using System.Text;
using DalbeTia.Common.Encryption;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VeltaTor.Tests
{
    internal static class Helpers
    {
        public const string EncryptionKey = "MDEyMzQ1Njc4OWFiY2RlZmdoaWprbG1u";
        public const string ConnectionString = "Server=localhost;Database=Velocity;Trusted_Connection=True;MultipleActiveResultSets=True;Integrated Security=SSPI;";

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

        /// <summary>
        /// Reloads the Velocity database with its seed and sample rows
        /// </summary>
        public static void ResetDatabase()
        {
            System.Diagnostics.Process.Start("sh", Path.Combine(RepoRoot, "db", "setup.sh") + " --sample").WaitForExit();
        }

        /// <summary>
        /// The service started as the service control manager starts it; its MiriVel is what the tests look into
        /// </summary>
        public sealed class RunningService : System.IDisposable
        {
            public readonly VergeService Service = new VergeService();
            public readonly MiriVel MiriVel;

            public RunningService()
            {
                typeof(VergeService).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Service, new object[] { new string[0] });
                MiriVel = (MiriVel)typeof(VergeService).GetField("_objMiriVel", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Service);
            }

            public void Dispose()
            {
                typeof(VergeService).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Service, null);
            }
        }
    }
}
