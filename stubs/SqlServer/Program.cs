// Stand-in for SQL Server, which can't be had here: a TDS listener on 127.0.0.1 that hands every stored-procedure call
// of Mono's System.Data.SqlClient to MariaDB through MySqlConnector, as a stored-procedure call with the same parameter
// names. It speaks only what that client sends and needs: PRELOGIN (no encryption), MARS (SMP sessions, since the service
// uses one connection from several threads), LOGIN7 (any sign-in token is accepted), RPC requests with named parameters,
// and the answers: result sets, row counts and errors.
// Settings (environment): SQLSERVER_PORT (1433), SQLSERVER_MARIADB (MariaDB connection string without the database,
// which comes from the client's LOGIN7).
using System.Buffers.Binary;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;

// Unlike SQL Server, every accepted client runs on a background thread of its own. Each
// stored-procedure call is carried out by MariaDB, so a procedure answers only if MariaDB defines
// one with that name and those parameter names.
var intPort = int.Parse(Environment.GetEnvironmentVariable("SQLSERVER_PORT") ?? "1433");
var strMariaDb = Environment.GetEnvironmentVariable("SQLSERVER_MARIADB") ?? "Server=127.0.0.1;User ID=edge;Password=edge";
var objListener = new TcpListener(IPAddress.Loopback, intPort);
objListener.Start();
Console.WriteLine("SQL Server stand-in listening at 127.0.0.1:" + intPort);
while (true)
{
    var objClient = objListener.AcceptTcpClient();
    new Thread(() => new TdsConnection(objClient, strMariaDb).Run()) { IsBackground = true }.Start();
}

/// <summary>
/// One client connection: PRELOGIN, then its TDS messages either plain or, with MARS, in SMP sessions (one TdsSession each)
/// </summary>
internal class TdsConnection
{
    private const byte SmpSyn = 0x01, SmpAck = 0x02, SmpFin = 0x04, SmpData = 0x08;
    private const uint SmpWindow = 4;

    private readonly TcpClient _objClient;
    private readonly NetworkStream _objStream;
    private readonly object _lockWrite = new object();
    public readonly string MariaDb;
    public string Database;

    public TdsConnection(TcpClient objClient, string strMariaDb)
    {
        _objClient = objClient;
        _objStream = objClient.GetStream();
        MariaDb = strMariaDb;
    }

    public void Run()
    {
        var objSessions = new Dictionary<ushort, SmpSession>();
        try
        {
            byte byteType;
            byte[] bytePayload;
            if (!ReadMessage(out byteType, out bytePayload))
            {
                return;
            }
            var isMars = TdsSession.ClientAsksForMars(bytePayload);
            Write(TdsSession.Packets(TdsSession.Prelogin(isMars)).SelectMany(x => x).ToArray());
            // LOGIN7 comes plain; with MARS, SMP sessions follow it
            using (var objPlain = new TdsSession(this))
            {
                while ((objPlain.Database == null || !isMars) && ReadMessage(out byteType, out bytePayload))
                {
                    Write(TdsSession.Packets(objPlain.Handle(byteType, bytePayload)).SelectMany(x => x).ToArray());
                }
            }
            byte[] byteSmp;
            while ((byteSmp = ReadExactly(16)) != null)
            {
                var byteFlags = byteSmp[1];
                var intSid = BitConverter.ToUInt16(byteSmp, 2);
                var byteData = ReadExactly((int)BitConverter.ToUInt32(byteSmp, 4) - 16);
                var intSeq = BitConverter.ToUInt32(byteSmp, 8);
                var intWindow = BitConverter.ToUInt32(byteSmp, 12);
                SmpSession objSession;
                objSessions.TryGetValue(intSid, out objSession);
                switch (byteFlags)
                {
                    case SmpSyn:
                        objSessions[intSid] = new SmpSession(this, intSid, intWindow);
                        break;
                    case SmpAck:
                        objSession?.Granted(intWindow);
                        break;
                    case SmpData:
                        objSession.Received(intSeq, intWindow, byteData);
                        break;
                    case SmpFin:
                        objSession?.Finish();
                        objSessions.Remove(intSid);
                        WriteSmp(SmpFin, intSid, 0, 0, new byte[0]);
                        break;
                }
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            foreach (var objSession in objSessions.Values)
            {
                objSession.Finish();
            }
            _objClient.Close();
        }
    }

    /// <summary>
    /// A whole TDS message outside SMP: its packets up to the one marked EOM
    /// </summary>
    private bool ReadMessage(out byte byteType, out byte[] bytePayload)
    {
        var objPackets = new MemoryStream();
        byteType = 0;
        bytePayload = null;
        byte[] byteHeader;
        while ((byteHeader = ReadExactly(8)) != null)
        {
            var byteData = ReadExactly(BinaryPrimitives.ReadUInt16BigEndian(byteHeader.AsSpan(2)) - 8);
            if (byteData == null)
            {
                return false;
            }
            if (TdsSession.TakeMessage(objPackets, byteHeader.Concat(byteData).ToArray(), out byteType, out bytePayload))
            {
                return true;
            }
        }
        return false;
    }

    private byte[] ReadExactly(int intLength)
    {
        var byteBuffer = new byte[intLength];
        var intRead = 0;
        while (intRead < intLength)
        {
            var intCount = _objStream.Read(byteBuffer, intRead, intLength - intRead);
            if (intCount == 0)
            {
                return null;
            }
            intRead += intCount;
        }
        return byteBuffer;
    }

    public void Write(byte[] byteData)
    {
        lock (_lockWrite)
        {
            _objStream.Write(byteData);
        }
    }

    public void WriteSmp(byte byteFlags, ushort intSid, uint intSeq, uint intWindow, byte[] byteData)
    {
        var byteHeader = new byte[16];
        byteHeader[0] = 0x53;
        byteHeader[1] = byteFlags;
        BitConverter.GetBytes(intSid).CopyTo(byteHeader, 2);
        BitConverter.GetBytes((uint)(16 + byteData.Length)).CopyTo(byteHeader, 4);
        BitConverter.GetBytes(intSeq).CopyTo(byteHeader, 8);
        BitConverter.GetBytes(intWindow).CopyTo(byteHeader, 12);
        Write(byteHeader.Concat(byteData).ToArray());
    }

    /// <summary>
    /// A MARS session: its TDS messages are handled in turn on its own thread; its answers go out as SMP DATA within the client's window
    /// </summary>
    private sealed class SmpSession
    {
        private readonly TdsConnection _objConnection;
        private readonly ushort _intSid;
        private readonly TdsSession _objTds;
        private readonly MemoryStream _objPackets = new MemoryStream();
        private readonly System.Collections.Concurrent.BlockingCollection<Tuple<byte, byte[]>> _objMessages = new System.Collections.Concurrent.BlockingCollection<Tuple<byte, byte[]>>();
        private uint _intSent, _intReceived, _intClientWindow;

        public SmpSession(TdsConnection objConnection, ushort intSid, uint intClientWindow)
        {
            _objConnection = objConnection;
            _intSid = intSid;
            _intClientWindow = intClientWindow;
            _objTds = new TdsSession(objConnection);
            new Thread(Work) { IsBackground = true }.Start();
        }

        public void Received(uint intSeq, uint intWindow, byte[] byteData)
        {
            lock (this)
            {
                _intReceived = intSeq;
                Granted(intWindow);
            }
            byte byteType;
            byte[] bytePayload;
            if (TdsSession.TakeMessage(_objPackets, byteData, out byteType, out bytePayload))
            {
                _objMessages.Add(Tuple.Create(byteType, bytePayload));
            }
            _objConnection.WriteSmp(SmpAck, _intSid, _intSent, intSeq + SmpWindow, new byte[0]);
        }

        public void Granted(uint intWindow)
        {
            lock (this)
            {
                _intClientWindow = Math.Max(_intClientWindow, intWindow);
                Monitor.PulseAll(this);
            }
        }

        public void Finish()
        {
            _objMessages.CompleteAdding();
        }

        private void Work()
        {
            foreach (var objMessage in _objMessages.GetConsumingEnumerable())
            {
                foreach (var bytePacket in TdsSession.Packets(_objTds.Handle(objMessage.Item1, objMessage.Item2)))
                {
                    uint intSeq, intWindow;
                    lock (this)
                    {
                        while (_intSent + 1 > _intClientWindow)
                        {
                            Monitor.Wait(this);
                        }
                        intSeq = ++_intSent;
                        intWindow = _intReceived + SmpWindow;
                    }
                    _objConnection.WriteSmp(SmpData, _intSid, intSeq, intWindow, bytePacket);
                }
            }
            _objTds.Dispose();
        }
    }
}

/// <summary>
/// One TDS session: LOGIN7 and the RPC requests, each answered with its token stream
/// </summary>
internal class TdsSession : IDisposable
{
    private const byte TypeRpc = 0x03, TypeReply = 0x04, TypeAttention = 0x06, TypeLogin7 = 0x10;
    private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    private readonly TdsConnection _objTdsConnection;
    private MySqlConnection _objConnection;

    public TdsSession(TdsConnection objTdsConnection)
    {
        _objTdsConnection = objTdsConnection;
    }

    public string Database
    {
        get { return _objTdsConnection.Database; }
    }

    public byte[] Handle(byte byteType, byte[] bytePayload)
    {
        var objReply = new MemoryStream();
        var objWriter = new BinaryWriter(objReply, Encoding.Unicode);
        switch (byteType)
        {
            case TypeLogin7:
                Login(bytePayload, objWriter);
                break;
            case TypeRpc:
                Rpc(bytePayload, objWriter);
                break;
            case TypeAttention:
                // An attention message is only acknowledged with a DONE carrying the attention
                // flag and nothing already running is stopped, unlike SQL Server, which cancels
                // the current request.
                WriteDone(objWriter, 0xFD, DoneAttention, 0);
                break;
            default:
                // Any other message type, SQL batches among them, gets an empty DONE and is not
                // run, unlike SQL Server, which executes a batch and sends back its results.
                WriteDone(objWriter, 0xFD, 0, 0);
                break;
        }
        return objReply.ToArray();
    }

    public void Dispose()
    {
        _objConnection?.Dispose();
    }

    #region Packets

    /// <summary>
    /// Adds the bytes to the packets received; when they hold a whole message (its last packet marked EOM) takes it out
    /// </summary>
    public static bool TakeMessage(MemoryStream objPackets, byte[] byteData, out byte byteType, out byte[] bytePayload)
    {
        objPackets.Write(byteData);
        var byteBuffer = objPackets.ToArray();
        var objPayload = new MemoryStream();
        var intOffset = 0;
        byteType = 0;
        bytePayload = null;
        while (byteBuffer.Length - intOffset >= 8)
        {
            var intLength = BinaryPrimitives.ReadUInt16BigEndian(byteBuffer.AsSpan(intOffset + 2));
            if (byteBuffer.Length - intOffset < intLength)
            {
                return false;
            }
            byteType = byteBuffer[intOffset];
            objPayload.Write(byteBuffer, intOffset + 8, intLength - 8);
            var isLast = (byteBuffer[intOffset + 1] & 0x01) != 0;
            intOffset += intLength;
            if (isLast)
            {
                bytePayload = objPayload.ToArray();
                objPackets.SetLength(0);
                objPackets.Write(byteBuffer, intOffset, byteBuffer.Length - intOffset);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The reply cut into TDS packets of at most 4096 bytes
    /// </summary>
    public static IEnumerable<byte[]> Packets(byte[] byteReply)
    {
        const int intMaxData = 4096 - 8;
        byte bytePacketId = 1;
        var intOffset = 0;
        do
        {
            var intLength = Math.Min(intMaxData, byteReply.Length - intOffset);
            var bytePacket = new byte[intLength + 8];
            bytePacket[0] = TypeReply;
            bytePacket[1] = (byte)(intOffset + intLength == byteReply.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(bytePacket.AsSpan(2), (ushort)(intLength + 8));
            bytePacket[6] = bytePacketId++;
            Array.Copy(byteReply, intOffset, bytePacket, 8, intLength);
            intOffset += intLength;
            yield return bytePacket;
        }
        while (intOffset < byteReply.Length);
    }

    #endregion

    #region Prelogin and login

    public static bool ClientAsksForMars(byte[] bytePayload)
    {
        for (var i = 0; bytePayload[i] != 0xFF; i += 5)
        {
            if (bytePayload[i] == 0x04)
            {
                return bytePayload[BinaryPrimitives.ReadUInt16BigEndian(bytePayload.AsSpan(i + 1))] == 1;
            }
        }
        return false;
    }

    public static byte[] Prelogin(bool isMars)
    {
        // VERSION 11.0, ENCRYPTION not supported, INSTOPT, THREADID (empty), MARS as the client asks
        var objReply = new MemoryStream();
        var objWriter = new BinaryWriter(objReply);
        byte[][] arrValues = { new byte[] { 11, 0, 0, 0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[0], new byte[] { (byte)(isMars ? 1 : 0) } };
        var intOffset = arrValues.Length * 5 + 1;
        for (var i = 0; i < arrValues.Length; i++)
        {
            objWriter.Write((byte)i);
            objWriter.Write(BinaryPrimitives.ReverseEndianness((ushort)intOffset));
            objWriter.Write(BinaryPrimitives.ReverseEndianness((ushort)arrValues[i].Length));
            intOffset += arrValues[i].Length;
        }
        objWriter.Write((byte)0xFF);
        foreach (var byteValue in arrValues)
        {
            objWriter.Write(byteValue);
        }
        return objReply.ToArray();
    }

    private void Login(byte[] bytePayload, BinaryWriter objWriter)
    {
        var strDatabase = Encoding.Unicode.GetString(bytePayload, BitConverter.ToUInt16(bytePayload, 68), BitConverter.ToUInt16(bytePayload, 70) * 2);
        _objTdsConnection.Database = strDatabase;
        MariaDbConnection();

        WriteEnvChange(objWriter, 1, strDatabase);
        // The packet size is always announced as 4096 and replies are cut to that size, whatever
        // size the client asked for in LOGIN7, while SQL Server answers with the size the client
        // requests, within its limits.
        WriteEnvChange(objWriter, 4, "4096");
        var objCollation = new MemoryStream();
        objCollation.WriteByte(7);
        objCollation.WriteByte((byte)Collation.Length);
        objCollation.Write(Collation);
        objCollation.WriteByte(0);
        objWriter.Write((byte)0xE3);
        objWriter.Write((ushort)objCollation.Length);
        objWriter.Write(objCollation.ToArray());

        // LOGINACK: SQL_TSQL, TDS 7.4, program name and version 11.0
        var strProgram = "SqlServer stand-in";
        objWriter.Write((byte)0xAD);
        objWriter.Write((ushort)(1 + 4 + 1 + strProgram.Length * 2 + 4));
        objWriter.Write((byte)1);
        objWriter.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        WriteBVarChar(objWriter, strProgram);
        objWriter.Write(new byte[] { 11, 0, 0, 0 });
        WriteDone(objWriter, 0xFD, 0, 0);
    }

    private MySqlConnection MariaDbConnection()
    {
        if (_objConnection == null)
        {
            _objConnection = new MySqlConnection(_objTdsConnection.MariaDb + ";Database=" + _objTdsConnection.Database);
            _objConnection.Open();
        }
        return _objConnection;
    }

    private static void WriteEnvChange(BinaryWriter objWriter, byte byteType, string strValue)
    {
        objWriter.Write((byte)0xE3);
        objWriter.Write((ushort)(1 + 1 + strValue.Length * 2 + 1));
        objWriter.Write(byteType);
        WriteBVarChar(objWriter, strValue);
        objWriter.Write((byte)0);
    }

    #endregion

    #region RPC

    private void Rpc(byte[] bytePayload, BinaryWriter objWriter)
    {
        var objReader = new BinaryReader(new MemoryStream(bytePayload), Encoding.Unicode);
        objReader.ReadBytes((int)objReader.ReadUInt32() - 4);
        var strProcedure = new string(objReader.ReadChars(objReader.ReadUInt16()));
        objReader.ReadUInt16();
        try
        {
            using (var objCommand = new MySqlCommand(strProcedure, MariaDbConnection()) { CommandType = CommandType.StoredProcedure })
            {
                while (objReader.BaseStream.Position < objReader.BaseStream.Length)
                {
                    var strName = new string(objReader.ReadChars(objReader.ReadByte()));
                    // The parameter's status flags are skipped, so an output parameter is passed
                    // in as input only and its value never comes back, unlike SQL Server, which
                    // returns output parameters in RETURNVALUE tokens.
                    objReader.ReadByte();
                    objCommand.Parameters.AddWithValue(strName, ReadValue(objReader) ?? DBNull.Value);
                }
                using (var objResult = objCommand.ExecuteReader())
                {
                    do
                    {
                        if (objResult.FieldCount > 0)
                        {
                            WriteResultSet(objWriter, objResult);
                        }
                    }
                    while (objResult.NextResult());
                    // The return status is always 0, whatever the procedure did, while SQL Server
                    // sends the procedure's own return value here.
                    objWriter.Write((byte)0x79);
                    objWriter.Write(0);
                    WriteDone(objWriter, 0xFE, DoneCount, Math.Max(objResult.RecordsAffected, 0));
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(strProcedure + ": " + ex.Message);
            WriteError(objWriter, ex.Message, strProcedure);
            WriteDone(objWriter, 0xFE, DoneError, 0);
        }
    }

    private static object ReadValue(BinaryReader objReader)
    {
        var byteType = objReader.ReadByte();
        switch (byteType)
        {
            case 0x26: // INTN
            case 0x68: // BITN
            case 0x6D: // FLTN
            case 0x6F: // DATETIMN
                objReader.ReadByte();
                var byteValue = objReader.ReadBytes(objReader.ReadByte());
                if (byteValue.Length == 0)
                {
                    return null;
                }
                switch (byteType)
                {
                    case 0x68:
                        return byteValue[0] != 0;
                    case 0x6D:
                        return byteValue.Length == 8 ? BitConverter.ToDouble(byteValue) : BitConverter.ToSingle(byteValue);
                    case 0x6F:
                        return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(byteValue)).AddMilliseconds(BitConverter.ToUInt32(byteValue, 4) / 0.3);
                    default:
                        return byteValue.Length switch { 1 => byteValue[0], 2 => BitConverter.ToInt16(byteValue), 4 => BitConverter.ToInt32(byteValue), _ => (object)BitConverter.ToInt64(byteValue) };
                }
            case 0xE7: // NVARCHAR
            case 0xA7: // VARCHAR
            case 0xA5: // VARBINARY
                var intMaxLength = objReader.ReadUInt16();
                if (byteType != 0xA5)
                {
                    objReader.ReadBytes(Collation.Length);
                }
                byte[] byteData;
                if (intMaxLength == 0xFFFF)
                {
                    if (objReader.ReadUInt64() == ulong.MaxValue)
                    {
                        return null;
                    }
                    var objData = new MemoryStream();
                    for (var intChunk = objReader.ReadUInt32(); intChunk > 0; intChunk = objReader.ReadUInt32())
                    {
                        objData.Write(objReader.ReadBytes((int)intChunk));
                    }
                    byteData = objData.ToArray();
                }
                else
                {
                    var intLength = objReader.ReadUInt16();
                    if (intLength == 0xFFFF)
                    {
                        return null;
                    }
                    byteData = objReader.ReadBytes(intLength);
                }
                return byteType == 0xE7 ? Encoding.Unicode.GetString(byteData) : byteType == 0xA7 ? Encoding.UTF8.GetString(byteData) : byteData;
            default:
                // Parameter types other than those above make the call fail with an error, whereas
                // SQL Server accepts every TDS parameter type, such as DECIMAL, MONEY, GUID or
                // DATETIME2.
                throw new NotSupportedException("TDS parameter type 0x" + byteType.ToString("X2"));
        }
    }

    #endregion

    #region Answers

    private static void WriteResultSet(BinaryWriter objWriter, MySqlDataReader objResult)
    {
        var arrTypes = Enumerable.Range(0, objResult.FieldCount).Select(objResult.GetFieldType).ToArray();
        objWriter.Write((byte)0x81);
        objWriter.Write((ushort)arrTypes.Length);
        for (var i = 0; i < arrTypes.Length; i++)
        {
            objWriter.Write(0u);
            // Every column is sent with user type 0 and flagged only as nullable, and its type
            // comes from the .NET field type. Decimal goes out as an 8-byte float and unsigned 32-
            // and 64-bit values as bigint. Other primitives go out as a 4-byte int, and everything
            // else as nvarchar(max) text. SQL Server instead describes each column with its
            // declared type, length, precision and flags.
            objWriter.Write((ushort)0x0001);
            var type = arrTypes[i];
            if (type == typeof(bool))
            {
                objWriter.Write(new byte[] { 0x68, 1 });
            }
            else if (type == typeof(long) || type == typeof(ulong) || type == typeof(uint))
            {
                objWriter.Write(new byte[] { 0x26, 8 });
            }
            else if (type.IsPrimitive && type != typeof(double) && type != typeof(float))
            {
                objWriter.Write(new byte[] { 0x26, 4 });
            }
            else if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
            {
                objWriter.Write(new byte[] { 0x6D, 8 });
            }
            else if (type == typeof(DateTime))
            {
                objWriter.Write(new byte[] { 0x6F, 8 });
            }
            else
            {
                objWriter.Write((byte)0xE7);
                objWriter.Write((ushort)0xFFFF);
                objWriter.Write(Collation);
            }
            WriteBVarChar(objWriter, objResult.GetName(i));
        }

        var intRows = 0;
        while (objResult.Read())
        {
            intRows++;
            objWriter.Write((byte)0xD1);
            for (var i = 0; i < arrTypes.Length; i++)
            {
                var objValue = objResult.GetValue(i);
                var type = arrTypes[i];
                var isNull = objValue is DBNull;
                if (type == typeof(bool))
                {
                    objWriter.Write((byte)(isNull ? 0 : 1));
                    if (!isNull)
                    {
                        objWriter.Write((bool)objValue);
                    }
                }
                else if (type == typeof(long) || type == typeof(ulong) || type == typeof(uint))
                {
                    objWriter.Write((byte)(isNull ? 0 : 8));
                    if (!isNull)
                    {
                        objWriter.Write(Convert.ToInt64(objValue));
                    }
                }
                else if (type.IsPrimitive && type != typeof(double) && type != typeof(float))
                {
                    objWriter.Write((byte)(isNull ? 0 : 4));
                    if (!isNull)
                    {
                        objWriter.Write(Convert.ToInt32(objValue));
                    }
                }
                else if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
                {
                    objWriter.Write((byte)(isNull ? 0 : 8));
                    if (!isNull)
                    {
                        objWriter.Write(Convert.ToDouble(objValue));
                    }
                }
                else if (type == typeof(DateTime))
                {
                    objWriter.Write((byte)(isNull ? 0 : 8));
                    if (!isNull)
                    {
                        var dtValue = (DateTime)objValue;
                        objWriter.Write((int)(dtValue.Date - new DateTime(1900, 1, 1)).TotalDays);
                        objWriter.Write((uint)Math.Min(dtValue.TimeOfDay.TotalMilliseconds * 0.3, 25919999));
                    }
                }
                else if (isNull)
                {
                    objWriter.Write(ulong.MaxValue);
                }
                else
                {
                    var byteText = Encoding.Unicode.GetBytes(Convert.ToString(objValue));
                    objWriter.Write((ulong)byteText.Length);
                    if (byteText.Length > 0)
                    {
                        objWriter.Write(byteText.Length);
                        objWriter.Write(byteText);
                    }
                    objWriter.Write(0);
                }
            }
        }
        WriteDone(objWriter, 0xFF, DoneMore | DoneCount, intRows);
    }

    private static void WriteError(BinaryWriter objWriter, string strMessage, string strProcedure)
    {
        var intLength = 4 + 1 + 1 + 2 + strMessage.Length * 2 + 1 + 1 + strProcedure.Length * 2 + 4;
        objWriter.Write((byte)0xAA);
        objWriter.Write((ushort)intLength);
        objWriter.Write(50000);
        objWriter.Write((byte)1);
        objWriter.Write((byte)16);
        objWriter.Write((ushort)strMessage.Length);
        objWriter.Write(Encoding.Unicode.GetBytes(strMessage));
        objWriter.Write((byte)0);
        WriteBVarChar(objWriter, strProcedure);
        objWriter.Write(1);
    }

    private static void WriteDone(BinaryWriter objWriter, byte byteToken, ushort intStatus, long lngCount)
    {
        objWriter.Write(byteToken);
        objWriter.Write(intStatus);
        objWriter.Write((ushort)0);
        objWriter.Write(lngCount);
    }

    private static void WriteBVarChar(BinaryWriter objWriter, string strValue)
    {
        objWriter.Write((byte)strValue.Length);
        objWriter.Write(Encoding.Unicode.GetBytes(strValue));
    }

    #endregion
}
