/*
 * Runs the program as a Windows service, or, when given command-line arguments, installs or
 * uninstalls it through ManagedInstallerClass.InstallHelper on the entry assembly. Main stores
 * install credentials in the static InstallData properties before calling the installer. Unhandled
 * exceptions are written to the Windows event log.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;

namespace VeltaTor
{
    static class Program
    {
        public static ServiceHost Host = null;

        /// <summary>
        /// The main entry point for the service
        /// </summary>
        public static void Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            if (args.Length > 0)
            {
                try
                {
                    var arg = args[0];
                    if (arg.Equals("-install", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Install runs only with exactly three arguments (-install, password,
                        // account); any other count does nothing.
                        if (args.Length == 3)
                        {
                            // The account is the third argument and the password the second; both
                            // are stored before InstallHelper runs.
                            InstallData.ServiceAccount = args[2];
                            InstallData.ServicePassword = args[1];
                            System.Configuration.Install.ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetEntryAssembly().Location });
                        }
                    }
                    else if (arg.Equals("-uninstall", StringComparison.CurrentCultureIgnoreCase))
                    {
                        System.Configuration.Install.ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetEntryAssembly().Location });
                    }
                }
                catch (Exception ex)
                {
                    // Install or uninstall failures are only printed to the console, and Main then
                    // returns normally.
                    Console.WriteLine(ex.Message);
                }
            }
            else
            {
                ServiceBase[] servicesToRun = new ServiceBase[] { new VergeService() };
                ServiceBase.Run(servicesToRun);
            }
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Program.HandleException((Exception)e.ExceptionObject);
        }

        static void HandleException(Exception e)
        {
            // Logged under the event source "EdgeService"; concatenating the exception includes
            // its type, message and stack trace.
            EventLog.WriteEntry("EdgeService", "Service has failed unexpectedly with error: " + e, EventLogEntryType.Error);
        }
    }

    public static class InstallData
    {
        public static string ServiceAccount { get; set; }
        public static string ServicePassword { get; set; }
    }
}
