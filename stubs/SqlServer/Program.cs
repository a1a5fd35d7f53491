// Stand-in for SQL Server, which can't be had here: a TDS listener on 127.0.0.1 that hands every stored-procedure call
// of Mono's System.Data.SqlClient to MariaDB through MySqlConnector, as a stored-procedure call with the same parameter
// names. It speaks only what that client sends and needs: PRELOGIN (no encryption, no MARS), LOGIN7 (any sign-in token
// is accepted), RPC requests with named parameters, and the answers: result sets, row counts and errors.
// Settings (environment): SQLSERVER_PORT (1433), SQLSERVER_MARIADB (MariaDB connection string without the database,
// which comes from the client's LOGIN7).
using System.Buffers.Binary;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;

var intPort = int.Parse(Environment.GetEnvironmentVariable("SQLSERVER_PORT") ?? "1433");
var strMariaDb = Environment.GetEnvironmentVariable("SQLSERVER_MARIADB") ?? "Server=127.0.0.1;User ID=edge;Password=edge";
var objListener = new TcpListener(IPAddress.Loopback, intPort);
objListener.Start();
Console.WriteLine("SQL Server stand-in listening at 127.0.0.1:" + intPort);
while (true)
{
    var objClient = objListener.AcceptTcpClient();
    new Thread(() => new TdsSession(objClient, strMariaDb).Run()) { IsBackground = true }.Start();
}

internal class TdsSession
{
    private const byte TypeSqlBatch = 0x01, TypeRpc = 0x03, TypeReply = 0x04, TypeAttention = 0x06, TypeLogin7 = 0x10, TypePrelogin = 0x12;
    private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    private readonly TcpClient _objClient;
    private readonly NetworkStream _objStream;
    private readonly string _strMariaDb;
    private MySqlConnection _objConnection;

    public TdsSession(TcpClient objClient, string strMariaDb)
    {
        _objClient = objClient;
        _objStream = objClient.GetStream();
        _strMariaDb = strMariaDb;
    }

    public void Run()
    {
        try
        {
            byte byteType;
            byte[] bytePayload;
            while (ReadMessage(out byteType, out bytePayload))
            {
                var objReply = new MemoryStream();
                var objWriter = new BinaryWriter(objReply, Encoding.Unicode);
                switch (byteType)
                {
                    case TypePrelogin:
                        WritePrelogin(objWriter);
                        break;
                    case TypeLogin7:
                        Login(bytePayload, objWriter);
                        break;
                    case TypeRpc:
                        Rpc(bytePayload, objWriter);
                        break;
                    case TypeAttention:
                        WriteDone(objWriter, 0xFD, DoneAttention, 0);
                        break;
                    default:
                        WriteDone(objWriter, 0xFD, 0, 0);
                        break;
                }
                SendReply(objReply.ToArray());
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            _objConnection?.Dispose();
            _objClient.Close();
        }
    }

    #region Packets

    private bool ReadMessage(out byte byteType, out byte[] bytePayload)
    {
        var objPayload = new MemoryStream();
        var byteHeader = new byte[8];
        byteType = 0;
        do
        {
            if (!ReadExactly(byteHeader))
            {
                bytePayload = null;
                return false;
            }
            byteType = byteHeader[0];
            var byteData = new byte[BinaryPrimitives.ReadUInt16BigEndian(byteHeader.AsSpan(2)) - 8];
            if (!ReadExactly(byteData))
            {
                bytePayload = null;
                return false;
            }
            objPayload.Write(byteData);
        }
        while ((byteHeader[1] & 0x01) == 0);
        bytePayload = objPayload.ToArray();
        return true;
    }

    private bool ReadExactly(byte[] byteBuffer)
    {
        var intRead = 0;
        while (intRead < byteBuffer.Length)
        {
            var intCount = _objStream.Read(byteBuffer, intRead, byteBuffer.Length - intRead);
            if (intCount == 0)
            {
                return false;
            }
            intRead += intCount;
        }
        return true;
    }

    private void SendReply(byte[] byteReply)
    {
        const int intMaxData = 4096 - 8;
        byte bytePacketId = 1;
        var intOffset = 0;
        do
        {
            var intLength = Math.Min(intMaxData, byteReply.Length - intOffset);
            var byteHeader = new byte[8];
            byteHeader[0] = TypeReply;
            byteHeader[1] = (byte)(intOffset + intLength == byteReply.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(byteHeader.AsSpan(2), (ushort)(intLength + 8));
            byteHeader[6] = bytePacketId++;
            _objStream.Write(byteHeader);
            _objStream.Write(byteReply, intOffset, intLength);
            intOffset += intLength;
        }
        while (intOffset < byteReply.Length);
    }

    #endregion

    #region Prelogin and login

    private static void WritePrelogin(BinaryWriter objWriter)
    {
        // VERSION 11.0, ENCRYPTION not supported, INSTOPT, THREADID (empty), MARS off
        byte[][] arrValues = { new byte[] { 11, 0, 0, 0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[0], new byte[] { 0x00 } };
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
    }

    private void Login(byte[] bytePayload, BinaryWriter objWriter)
    {
        var strDatabase = Encoding.Unicode.GetString(bytePayload, BitConverter.ToUInt16(bytePayload, 68), BitConverter.ToUInt16(bytePayload, 70) * 2);
        _objConnection = new MySqlConnection(_strMariaDb + ";Database=" + strDatabase);
        _objConnection.Open();

        WriteEnvChange(objWriter, 1, strDatabase);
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
            using (var objCommand = new MySqlCommand(strProcedure, _objConnection) { CommandType = CommandType.StoredProcedure })
            {
                while (objReader.BaseStream.Position < objReader.BaseStream.Length)
                {
                    var strName = new string(objReader.ReadChars(objReader.ReadByte()));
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
