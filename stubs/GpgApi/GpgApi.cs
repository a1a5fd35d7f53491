// Stand-in for the outside GpgApi library (a .NET wrapper of gpg that no registry serves): only the members
// the Edge service calls, each running the gpg program at GpgInterface.ExePath with gpg's own arguments.
using System.ComponentModel;
using System.Diagnostics;

namespace GpgApi
{
    public abstract class GpgInterface
    {
        public static string ExePath { get; set; }

        protected abstract string Arguments { get; }

        /// <summary>
        /// Runs gpg and waits for it; false when the program can't be started or fails
        /// </summary>
        public bool Execute()
        {
            try
            {
                using (var objProcess = Process.Start(new ProcessStartInfo(ExePath, "--batch --yes " + Arguments) { UseShellExecute = false }))
                {
                    objProcess.WaitForExit();
                    return objProcess.ExitCode == 0;
                }
            }
            catch (Win32Exception)
            {
                return false;
            }
        }
    }

    public class GpgImportKey : GpgInterface
    {
        private readonly string _strKeyFile;

        public GpgImportKey(string strKeyFile)
        {
            _strKeyFile = strKeyFile;
        }

        protected override string Arguments
        {
            get { return "--import \"" + _strKeyFile + "\""; }
        }
    }

    public class GpgDecrypt : GpgInterface
    {
        private readonly string _strInputFile;
        private readonly string _strOutputFile;

        public GpgDecrypt(string strInputFile, string strOutputFile)
        {
            _strInputFile = strInputFile;
            _strOutputFile = strOutputFile;
        }

        protected override string Arguments
        {
            get { return "--output \"" + _strOutputFile + "\" --decrypt \"" + _strInputFile + "\""; }
        }
    }
}
