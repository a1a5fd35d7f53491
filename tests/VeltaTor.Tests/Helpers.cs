/*
 * Shared fixtures for the tests. They reset and query the database through external processes,
 * start and stop the service by reflection, play the SDServer's event end, and act as a plain
 * socket controller that records what it receives and answers batch commands. ConnectedController
 * builds these in a fixed order: SDServer listener, service, wait for the service's SDServer
 * socket, controller connection, then registration as controller 1. Parallel test runs are turned
 * off for the assembly, since every test uses the one database and the fixed ports 9810 and 9811.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using DalbeTia.Common.Encryption;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VeltaTor.Tests
{
    internal static class Helpers
    {
        /// <summary>
        /// NewMiriVel decodes this Base64 text into the TripleDES key and also stores it as
        /// MiriVel.EncryptionKey.
        /// </summary>
        public const string EncryptionKey = "MDEyMzQ1Njc4OWFiY2RlZmdoaWprbG1u";
        public const string ConnectionString = "Server=localhost;Database=Velocity;Trusted_Connection=True;MultipleActiveResultSets=True;Integrated Security=SSPI;";

        /// <summary>
        /// Walks up from the test's base directory to the first folder that holds VeltaTor.slnx. If
        /// no such folder exists, GetDirectoryName reaches null at the root and Path.Combine then
        /// throws.
        /// </summary>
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
            // Blocks until the setup script, run with --sample, has exited.
            System.Diagnostics.Process.Start("sh", Path.Combine(RepoRoot, "db", "setup.sh") + " --sample").WaitForExit();
        }

        /// <summary>
        /// The service started as the service control manager starts it; its MiriVel is what the tests look into
        /// </summary>
        public sealed class RunningService : System.IDisposable
        {
            /// <summary>
            /// OnStart and OnStop are protected, so the service is started and stopped by
            /// reflection as the service control manager would.
            /// </summary>
            public readonly VergeService Service = new VergeService();
            public readonly MiriVel MiriVel;

            public RunningService()
            {
                typeof(VergeService).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Service, new object[] { new string[0] });
                // The field is read after OnStart, so it holds the MiriVel instance that OnStart
                // filled.
                MiriVel = (MiriVel)typeof(VergeService).GetField("_objMiriVel", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Service);
            }

            public void Dispose()
            {
                // OnStop takes no arguments, hence null.
                typeof(VergeService).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Service, null);
            }

            /// <summary>
            /// The service's side of the connection a controller opened
            /// </summary>
            public Socket AcceptedSocket(EndPoint objControllerEndPoint)
            {
                // The service adds sockets as it accepts them, so ToArray takes a snapshot before
                // each search. The socket matched is the one whose remote end is the controller's
                // local endpoint. Null comes back if none appears within WaitUntil's time.
                var lstSockets = (List<Socket>)typeof(VergeService).GetField("_lstControllerSockets", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Service);
                Socket socket = null;
                WaitUntil(() => (socket = lstSockets.ToArray().FirstOrDefault(x => x.Connected && x.RemoteEndPoint.Equals(objControllerEndPoint))) != null);
                return socket;
            }
        }

        /// <summary>
        /// A controller message: code;length;body, the length counting the whole message
        /// </summary>
        public static string Message(string strCode, string strBody)
        {
            // The 10 covers four code characters, a semicolon, four length digits and a semicolon.
            // For example, body "odd;" has length 4 + 10 = 14, giving "1111;0014;odd;".
            return strCode + ";" + (strBody.Length + 10).ToString("0000") + ";" + strBody;
        }

        /// <summary>
        /// The first column of the first row a query of the Velocity database answers
        /// </summary>
        public static string Query(string strSql)
        {
            // -N drops the column headers, so output is rows only, with tab-separated columns. The
            // SQL is placed inside double quotes on the command line.
            var objProcess = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mariadb", "Velocity -N -e \"" + strSql + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // Only the first output line is kept; a query with no rows gives "".
            var strResult = objProcess.StandardOutput.ReadToEnd().Split('\n')[0];
            // Output is read to the end before WaitForExit, so a full pipe cannot hold the
            // process.
            objProcess.WaitForExit();
            return strResult;
        }

        public static bool WaitUntil(System.Func<bool> isDone)
        {
            // Up to 100 checks, 100 ms apart (about ten seconds), then one final check whose
            // result is returned.
            for (var i = 0; i < 100 && !isDone(); i++)
            {
                Thread.Sleep(100);
            }
            return isDone();
        }

        /// <summary>
        /// The SDServer's end of the service's events: each 1000-byte TripleDES message, decrypted
        /// </summary>
        public sealed class SdServerEvents : System.IDisposable
        {
            /// <summary>
            /// The service connects to this port to send its events.
            /// </summary>
            private readonly TcpListener _objListener = new TcpListener(IPAddress.Loopback, 9811);
            public readonly ConcurrentQueue<string> Events = new ConcurrentQueue<string>();

            public SdServerEvents()
            {
                _objListener.Start();
                // Accepts a single connection and reads fixed 1000-byte frames. The inner loop
                // collects a frame across several Reads, and a read of 0 means the service closed
                // the stream.
                new Thread(() =>
                {
                    try
                    {
                        using (var objStream = _objListener.AcceptTcpClient().GetStream())
                        {
                            var byteMessage = new byte[1000];
                            while (true)
                            {
                                var intRead = 0;
                                while (intRead < 1000)
                                {
                                    var intCount = objStream.Read(byteMessage, intRead, 1000 - intRead);
                                    if (intCount == 0)
                                    {
                                        return;
                                    }
                                    intRead += intCount;
                                }
                                // Trims the space padding and decrypts with the same key as
                                // NewMiriVel.
                                Events.Enqueue(NewMiriVel().DecryptMessage(Encoding.ASCII.GetString(byteMessage).Trim()));
                            }
                        }
                    }
                    catch (System.Exception)
                    {
                    }
                }) { IsBackground = true }.Start();
            }

            /// <summary>
            /// The first event whose message starts so, waiting for it
            /// </summary>
            public string[] WaitFor(string strMessageStart)
            {
                string strEvent = null;
                // Takes the first match in arrival order, so repeated events return the earliest
                // one.
                WaitUntil(() => (strEvent = Events.FirstOrDefault(x => x.StartsWith(strMessageStart))) != null);
                // On timeout, the failure message lists every event received so far.
                Assert.True(strEvent != null, "no event " + strMessageStart + " among: " + string.Join(" | ", Events));
                // Fields are split on commas: [0] is the message text and [1] is the event code.
                return strEvent.Split(',');
            }

            public void Dispose()
            {
                _objListener.Stop();
            }
        }

        /// <summary>
        /// A controller speaking to the service without encryption from its own loopback address
        /// </summary>
        public sealed class PlainController : System.IDisposable
        {
            public readonly Socket Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            /// <summary>
            /// How the next batch commands are answered ("" leaves one unanswered); the others are acknowledged with 1030
            /// </summary>
            public readonly ConcurrentQueue<string> BatchAnswers = new ConcurrentQueue<string>();
            private readonly StringBuilder _strReceived = new StringBuilder();

            public PlainController(string strIpAddress)
            {
                Socket.Bind(new IPEndPoint(IPAddress.Parse(strIpAddress), 0));
                Socket.Connect(new IPEndPoint(IPAddress.Loopback, 9810));
                new Thread(() =>
                {
                    var byteBuffer = new byte[8192];
                    int intCount;
                    try
                    {
                        // Each chunk received is appended under the lock. Only a chunk that starts
                        // with EXECUTEEXE is answered, with the next queued answer or, once the
                        // queue is empty, an acknowledgement.
                        while ((intCount = Socket.Receive(byteBuffer)) > 0)
                        {
                            var strData = Encoding.ASCII.GetString(byteBuffer, 0, intCount);
                            lock (_strReceived)
                            {
                                _strReceived.Append(strData);
                            }
                            if (strData.StartsWith("EXECUTEEXE"))
                            {
                                string strAnswer;
                                Send(BatchAnswers.TryDequeue(out strAnswer) ? strAnswer : "1030;0010;");
                            }
                        }
                    }
                    catch (System.Exception)
                    {
                    }
                }) { IsBackground = true }.Start();
            }

            public string Received
            {
                get
                {
                    lock (_strReceived)
                    {
                        return _strReceived.ToString();
                    }
                }
            }

            public void Send(string strMessage)
            {
                // An empty answer sends nothing, which leaves the command unanswered. Every real
                // send is followed by a 100 ms pause.
                if (strMessage != "")
                {
                    Socket.Send(Encoding.ASCII.GetBytes(strMessage));
                    Thread.Sleep(100);
                }
            }

            public void Dispose()
            {
                // Closing the socket ends the receive loop on its thread.
                Socket.Close();
            }
        }

        /// <summary>
        /// The running service with the SDServer's end and controller 1 connected without encryption, in the state the OEM check leaves a controller that passed it
        /// </summary>
        public sealed class ConnectedController : System.IDisposable
        {
            /// <summary>
            /// As a field initializer, the listener exists before the constructor starts the
            /// service, so the service can connect to it.
            /// </summary>
            public readonly SdServerEvents SdServer = new SdServerEvents();
            public readonly RunningService Service;
            public readonly PlainController Controller;

            public ConnectedController()
            {
                Service = new RunningService();
                // Encryption is turned off before the plain controller connects.
                Service.MiriVel.PerformEncryption = false;
                // Waits until the service has connected to the SDServer end, so its events are not
                // missed.
                WaitUntil(() => Service.MiriVel.SocketSdServer != null);
                Controller = new PlainController("127.0.0.2");
                // Sets the socket and the connected flag directly, in place of the handshake and
                // OEM check.
                Service.MiriVel.ControllerPropertiesList["1"].CurrentSocket = Service.AcceptedSocket(Controller.Socket.LocalEndPoint);
                Service.MiriVel.ConnectedControllers.Add("1");
            }

            public MiriVel MiriVel
            {
                get { return Service.MiriVel; }
            }

            public void Dispose()
            {
                // Disposes in reverse order of creation: controller socket, then service, then
                // listener.
                Controller.Dispose();
                Service.Dispose();
                SdServer.Dispose();
            }
        }
    }
}
