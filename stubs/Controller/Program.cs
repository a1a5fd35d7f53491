// Plain stand-in for a door controller (a device that can't be had here), one controller a run:
//   mono Controller.exe <ip address> <MAC address> <encryption 1|0> <shared seed> [service port 9810] [contact port 9812]
// It connects to the Edge service from its own loopback address, opens with 1043 (encryption on: the MAC message, then an
// encrypted part) or 1042 (off), answers the service's commands and sends 1080 heartbeats. It holds no OEM certificate:
// what it answers for OEM_cert.asc is not one, so the service refuses it (0071).
// Standard input: "1065 <record>" sends a transaction, "1089 <a> <b>" a status, "refuse" / "ignore" the next batch
// command is refused (9910) / not answered, "quit" ends it.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using VeltaTor;

namespace Controller
{
    internal static class Program
    {
        private static string _strIpAddress, _strMacAddress, _strSeed;
        private static bool _boolEncryption;
        private static int _intServicePort = 9810, _intContactPort = 9812;
        private static Socket _socket;
        private static byte[] _byteKey;
        private static string _strNextBatchAnswer = "";
        private static readonly object _lockSend = new object();

        private static void Main(string[] args)
        {
            _strIpAddress = args[0];
            _strMacAddress = args[1];
            _boolEncryption = args[2] == "1";
            _strSeed = args[3];
            if (args.Length > 4)
            {
                _intServicePort = int.Parse(args[4]);
            }
            if (args.Length > 5)
            {
                _intContactPort = int.Parse(args[5]);
            }

            new Thread(ListenForContact) { IsBackground = true }.Start();
            new Thread(SendHeartbeats) { IsBackground = true }.Start();
            Connect();

            string strLine;
            while ((strLine = Console.ReadLine()) != null && strLine != "quit")
            {
                var arrWords = strLine.Split(new[] { ' ' }, 2);
                switch (arrWords[0])
                {
                    case "1065":
                        Send(Message("1065", arrWords[1]));
                        break;
                    case "1089":
                        Send(Message("1089", "0;" + arrWords[1].Replace(' ', ';') + ";"));
                        break;
                    case "refuse":
                    case "ignore":
                        _strNextBatchAnswer = arrWords[0];
                        break;
                }
            }
        }

        /// <summary>
        /// A controller message: code;length;body, the length counting the whole message
        /// </summary>
        private static string Message(string strCode, string strBody)
        {
            return strCode + ";" + (strBody.Length + 10).ToString("0000") + ";" + strBody;
        }

        #region Connection

        private static void Connect()
        {
            try
            {
                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.Bind(new IPEndPoint(IPAddress.Parse(_strIpAddress), 0));
                socket.Connect(new IPEndPoint(IPAddress.Loopback, _intServicePort));
                _socket = socket;
                Console.WriteLine("connected to the Edge service from " + _strIpAddress);
                if (_boolEncryption)
                {
                    // the 39-byte MAC message: 1043;0039;<17-character MAC>;<10-character nonce>;
                    var strMacMessage = Message("1043", _strMacAddress + ";" + Guid.NewGuid().ToString("N").Substring(0, 10) + ";");
                    _byteKey = new byte[32];
                    unsafe
                    {
                        fixed (byte* byteKey = _byteKey)
                        {
                            NativeMethods.vertx_generate_key(Encoding.ASCII.GetBytes(strMacMessage + "\0"), Encoding.ASCII.GetBytes(_strSeed + "\0"), (IntPtr)byteKey, 32);
                        }
                    }
                    Console.WriteLine("sent " + strMacMessage);
                    SendBytes(Encoding.ASCII.GetBytes(strMacMessage).Concat(Encrypt("1046;0010;")).ToArray());
                }
                else
                {
                    Send("1042;0010;");
                }
                new Thread(() => Receive(socket)) { IsBackground = true }.Start();
            }
            catch (SocketException ex)
            {
                Console.WriteLine("connecting to the Edge service failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Reconnects when the service contacts the controller on its contact port ("0045;0010;")
        /// </summary>
        private static void ListenForContact()
        {
            var objListener = new TcpListener(IPAddress.Parse(_strIpAddress), _intContactPort);
            objListener.Start();
            while (true)
            {
                using (var objClient = objListener.AcceptTcpClient())
                {
                    var byteContact = new byte[10];
                    objClient.GetStream().Read(byteContact, 0, byteContact.Length);
                    Console.WriteLine("contacted by the Edge service: " + Encoding.ASCII.GetString(byteContact));
                }
                if (_socket == null || !_socket.Connected)
                {
                    Connect();
                }
            }
        }

        private static void SendHeartbeats()
        {
            while (true)
            {
                Thread.Sleep(20000);
                if (_socket != null && _socket.Connected)
                {
                    Send("1080;0010;");
                }
            }
        }

        #endregion

        #region Messages

        private static void Receive(Socket socket)
        {
            var objPending = new MemoryStream();
            var byteBuffer = new byte[8192];
            int intCount;
            try
            {
                while ((intCount = socket.Receive(byteBuffer)) > 0)
                {
                    objPending.Write(byteBuffer, 0, intCount);
                    var byteData = objPending.ToArray();
                    var intUsed = 0;
                    string strCommand;
                    while ((strCommand = NextCommand(byteData, ref intUsed)) != null)
                    {
                        Console.WriteLine("received " + strCommand.Replace("\0", ""));
                        Answer(strCommand.TrimEnd('\0'));
                    }
                    objPending = new MemoryStream();
                    objPending.Write(byteData, intUsed, byteData.Length - intUsed);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("connection ended: " + ex.Message);
            }
            Console.WriteLine("disconnected from the Edge service");
            socket.Close();
        }

        /// <summary>
        /// Takes the next whole command from the bytes received: encrypted ones come as "LLLL;" and LLLL - 5 bytes,
        /// plain ones as code;length;... or as an EXECUTEEXE line ending with NUL
        /// </summary>
        private static string NextCommand(byte[] byteData, ref int intUsed)
        {
            var intAvailable = byteData.Length - intUsed;
            if (intAvailable < 10)
            {
                return null;
            }
            var strHead = Encoding.ASCII.GetString(byteData, intUsed, 10);
            int intLength;
            if (_boolEncryption)
            {
                intLength = int.Parse(strHead.Substring(0, 4));
                if (intAvailable < intLength)
                {
                    return null;
                }
                var strCommand = Decrypt(byteData.Skip(intUsed + 5).Take(intLength - 5).ToArray());
                intUsed += intLength;
                return strCommand;
            }
            var intEnd = Array.IndexOf(byteData, (byte)0, intUsed);
            if (!int.TryParse(strHead.Substring(5, 4), out intLength) || strHead[4] != ';')
            {
                intLength = (intEnd < 0 ? byteData.Length : intEnd + 1) - intUsed;
            }
            intLength = Math.Min(intLength, intAvailable);
            var strPlain = Encoding.ASCII.GetString(byteData, intUsed, intLength);
            intUsed += intLength;
            return strPlain;
        }

        private static void Answer(string strCommand)
        {
            var strCode = strCommand.Substring(0, 4);
            switch (strCode)
            {
                case "0033":
                    var strFile = Path.GetFileName(strCommand.Split(';')[2]);
                    if (strFile == "OEM_cert.asc")
                    {
                        // Sends text rather than a certificate here, unlike a controller that
                        // holds one; per the header, the service refuses this with 0071.
                        Send(Message("1034", "stand-in controller: no OEM certificate;"));
                    }
                    else if (strFile == "HereIAm")
                    {
                        Send(Message("1034", "HereIAm\ninterval\n30"));
                    }
                    else
                    {
                        Send(Message("1033", strFile + " of the stand-in controller;"));
                    }
                    break;
                case "0079":
                    Send(Message("1079", _strMacAddress + ";0;standin-" + _strIpAddress + ";0;EVO-Standin;1.0.0;2026-12-01;"));
                    break;
                case "0071":
                    Console.WriteLine("refused by the Edge service");
                    _socket.Close();
                    break;
                case "0018":
                    Send("1018;0010;");
                    break;
                case "0094":
                    Send(Message("1094", "0;0012;0;"));
                    break;
                case "0070":
                case "0067":
                case "0080":
                case "0034":
                case "0096":
                    break;
                default:
                    // batch commands
                    var strAnswer = _strNextBatchAnswer;
                    _strNextBatchAnswer = "";
                    if (strAnswer == "refuse")
                    {
                        Send(Message("9910", "1007; ERROR;"));
                    }
                    else if (strAnswer != "ignore")
                    {
                        Send("1030;0010;");
                    }
                    break;
            }
        }

        private static void Send(string strMessage)
        {
            Console.WriteLine("sent " + strMessage.Replace("\n", "|"));
            SendBytes(_boolEncryption ? Encrypt(strMessage) : Encoding.ASCII.GetBytes(strMessage));
        }

        private static void SendBytes(byte[] byteMessage)
        {
            lock (_lockSend)
            {
                _socket.Send(byteMessage);
                // one message a read on the service's side
                Thread.Sleep(50);
            }
        }

        #endregion

        #region Encryption (the native stand-in, as the service uses it)

        private static byte[] Encrypt(string strPlain)
        {
            var bytePlain = Encoding.ASCII.GetBytes(strPlain + "\0");
            var byteEncrypted = new byte[bytePlain.Length + 64];
            uint intLength = 0;
            unsafe
            {
                fixed (byte* byteOut = byteEncrypted)
                {
                    NativeMethods.vertx_encrypt(bytePlain, (uint)bytePlain.Length, (IntPtr)byteOut, (uint)byteEncrypted.Length, ref intLength, _byteKey);
                }
            }
            return Encoding.ASCII.GetBytes((intLength + 5).ToString("0000") + ";").Concat(byteEncrypted.Take((int)intLength)).ToArray();
        }

        private static string Decrypt(byte[] byteEncrypted)
        {
            var bytePlain = new byte[byteEncrypted.Length + 64];
            uint intLength = 0;
            unsafe
            {
                fixed (byte* byteOut = bytePlain)
                {
                    NativeMethods.vertx_decrypt(byteEncrypted, (uint)byteEncrypted.Length, (IntPtr)byteOut, (uint)bytePlain.Length, ref intLength, _byteKey);
                }
            }
            return Encoding.ASCII.GetString(bytePlain, 0, (int)intLength);
        }

        #endregion
    }
}
