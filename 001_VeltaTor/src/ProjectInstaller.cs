using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace VeltaTor
{
    /// <summary>
    /// Installs the Edge service under the account and password given to -install (InstallData)
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            Installers.Add(new ServiceProcessInstaller
            {
                Account = ServiceAccount.User,
                Username = InstallData.ServiceAccount,
                Password = InstallData.ServicePassword
            });
            Installers.Add(new ServiceInstaller
            {
                ServiceName = VergeService.EdgeServiceName,
                StartType = ServiceStartMode.Automatic
            });
        }
    }
}
