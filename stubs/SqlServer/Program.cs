// Stand-in für SQL Server, kein SQL Server: ein kleiner TDS-Server (MS-TDS 7.4) auf einem Loopback-Port, der nur das TDS
// spricht, das System.Data.SqlClient für die Aufrufe der Autoupdate-Bibliothek braucht (PRELOGIN ohne Verschlüsselung,
// LOGIN7, SQL-Batch, RPC sp_executesql), und das SQL an SQLite (Microsoft.Data.Sqlite) weiterreicht. GetDate() und
// db_name() sind SQLite-Funktionen, master..sysprocesses ist die Liste der eigenen Sitzungen.
// Aufruf: dotnet SqlServer.dll <port> <schema.sql>
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

class Sitzung
{
    public int Spid;
    public int DbId;
    public string Status = "sleeping";
}

static class Program
{
    /// <summary>
    /// The prelogin reply always says encryption is not supported, so a client that requires
    /// encryption cannot connect, unlike with SQL Server.
    /// </summary>
    static readonly byte[] COLLATION = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // SQL_Latin1_General_CP1_CI_AS
    static readonly DateTime DT_BASIS = new DateTime(1900, 1, 1);
    const int PACKET_SIZE = 4096;

    static SqliteConnection _db;
    static readonly object _lock = new object();
    static readonly List<Sitzung> _sitzungen = new List<Sitzung>();
    static readonly List<string> _datenbanken = new List<string>();  // dbid = Index + 1
    static int _iNextSpid = 51;

    static void Main(string[] args)
    {
        // Every database name a client logs in with shares this one in-memory SQLite database,
        // which is lost when the process ends. SQL Server keeps separate, persistent databases.
        _db = new SqliteConnection("Data Source=:memory:");
        _db.Open();
        _db.CreateFunction("getdate", () => DateTime.Now);
        _db.CreateFunction("db_name", (long id) => _datenbanken[(int)id - 1]);
        using (SqliteCommand cmd = new SqliteCommand(File.ReadAllText(args[1]) + "; CREATE TEMP TABLE sysprocesses (spid int, dbid int, status nvarchar(30));", _db))
            cmd.ExecuteNonQuery();

        TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("SQL-Server-Stand-in auf 127.0.0.1," + args[0]);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Bediene(client)) { IsBackground = true }.Start();
        }
    }

    static void Bediene(TcpClient client)
    {
        Sitzung sitzung = new Sitzung();
        lock (_lock)
        {
            sitzung.Spid = _iNextSpid++;
            _sitzungen.Add(sitzung);
        }
        try
        {
            using NetworkStream stream = client.GetStream();
            byte[] data;
            while ((data = LeseNachricht(stream, out byte type)) != null)
            {
                MemoryStream antwort = new MemoryStream();
                BinaryWriter w = new BinaryWriter(antwort, Encoding.Unicode);
                // Packets of any other type get no reply. SQL Server answers an attention packet
                // with a DONE token, which this stub never sends.
                if (type == 0x12)
                    w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 11, 0, 0x0B, 0xB8, 0, 0, 2 });  // VERSION 11.0.3000, ENCRYPT_NOT_SUP
                else if (type == 0x10)
                    Login(w, sitzung, data);
                else if (type == 0x01)
                {
                    int pos = BitConverter.ToInt32(data, 0);    // ALL_HEADERS
                    Ausfuehren(w, sitzung, Encoding.Unicode.GetString(data, pos, data.Length - pos), new List<SqliteParameter>(), false);
                    Done(w, 0xFD, 0, 0, 0);
                }
                else if (type == 0x03)
                    Rpc(w, sitzung, data);
                else
                    continue;
                Sende(stream, antwort.ToArray());
            }
        }
        catch (Exception)
        {
            // Verbindung abgebrochen oder unlesbare Nachricht => Sitzung beenden
        }
        finally
        {
            lock (_lock)
                _sitzungen.Remove(sitzung);
            client.Close();
        }
    }

    // Eine Nachricht aus einem oder mehreren Paketen; null, wenn der Client die Verbindung schließt
    static byte[] LeseNachricht(Stream stream, out byte type)
    {
        MemoryStream nachricht = new MemoryStream();
        byte[] header = new byte[8];
        type = 0;
        do
        {
            if (stream.ReadAtLeast(header, 8, false) < 8)
                return null;
            byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(payload);
            nachricht.Write(payload);
            type = header[0];
        } while ((header[1] & 0x01) == 0);
        return nachricht.ToArray();
    }

    static void Sende(Stream stream, byte[] data)
    {
        int pos = 0;
        do
        {
            int len = Math.Min(PACKET_SIZE - 8, data.Length - pos);
            byte[] header = { 0x04, (byte)(pos + len == data.Length ? 1 : 0), (byte)((len + 8) >> 8), (byte)(len + 8), 0, 0, 1, 0 };
            stream.Write(header);
            stream.Write(data, pos, len);
            pos += len;
        } while (pos < data.Length);
    }

    /// <summary>
    /// Accepts any login name and password without checking them, unlike SQL Server, which rejects
    /// a failed login with error 18456.
    /// </summary>
    static void Login(BinaryWriter w, Sitzung sitzung, byte[] data)
    {
        string strDatenbank = Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, 68), 2 * BitConverter.ToUInt16(data, 70));
        if (strDatenbank.Length == 0)
            strDatenbank = "master";
        lock (_lock)
        {
            if (!_datenbanken.Contains(strDatenbank))
                _datenbanken.Add(strDatenbank);
            sitzung.DbId = _datenbanken.IndexOf(strDatenbank) + 1;
        }
        Token(w, 0xE3, t => { t.Write((byte)1); BVarChar(t, strDatenbank); BVarChar(t, "master"); });
        Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(COLLATION); t.Write((byte)0); });
        Token(w, 0xE3, t => { t.Write((byte)4); BVarChar(t, PACKET_SIZE.ToString()); BVarChar(t, PACKET_SIZE.ToString()); });
        Token(w, 0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(t, "SQL Server Stand-in"); t.Write(new byte[] { 11, 0, 0x0B, 0xB8 }); });
        Done(w, 0xFD, 0, 0, 0);
    }

    // RPC sp_executesql: Anweisung, Parameterdeklaration, dann die Parameter
    static void Rpc(BinaryWriter w, Sitzung sitzung, byte[] data)
    {
        BinaryReader r = new BinaryReader(new MemoryStream(data), Encoding.Unicode);
        r.ReadBytes(r.ReadInt32() - 4);     // ALL_HEADERS
        ushort len = r.ReadUInt16();
        string strProc = (len == 0xFFFF) ? "#" + r.ReadUInt16() : new string(r.ReadChars(len));
        r.ReadUInt16();
        List<SqliteParameter> parameter = new List<SqliteParameter>();
        while (r.BaseStream.Position < data.Length)
        {
            string strName = new string(r.ReadChars(r.ReadByte()));
            r.ReadByte();
            parameter.Add(new SqliteParameter(strName, LeseWert(r) ?? DBNull.Value));
        }
        // Only sp_executesql runs. Every other procedure name gets error 2812, including system
        // procedures that SQL Server would run.
        if (strProc != "#10" && strProc != "sp_executesql")
            Fehler(w, 2812, "Could not find stored procedure '" + strProc + "'.");
        else
            Ausfuehren(w, sitzung, (string)parameter[0].Value, parameter.Skip(2).ToList(), true);
        w.Write((byte)0x79);
        w.Write(0);
        Done(w, 0xFE, 0, 0, 0);
    }

    static object LeseWert(BinaryReader r)
    {
        byte type = r.ReadByte();
        switch (type)
        {
            case 0x26: case 0x68: case 0x6F:                // INTN, BITN, DATETIMEN
                r.ReadByte();
                int len = r.ReadByte();
                if (len == 0)
                    return null;
                if (type == 0x68)
                    return r.ReadByte() != 0;
                if (type == 0x6F)
                    return DT_BASIS.AddDays(r.ReadInt32()).AddMilliseconds(Math.Round(r.ReadUInt32() * 10 / 3.0));
                return len == 1 ? r.ReadByte() : len == 2 ? r.ReadInt16() : len == 4 ? r.ReadInt32() : r.ReadInt64();
            case 0xE7: case 0xA7:                           // NVARCHAR, BIGVARCHAR
                Encoding encoding = (type == 0xE7) ? Encoding.Unicode : Encoding.Latin1;
                bool bPlp = r.ReadUInt16() == 0xFFFF;
                r.ReadBytes(5);
                if (!bPlp)
                {
                    ushort size = r.ReadUInt16();
                    return size == 0xFFFF ? null : encoding.GetString(r.ReadBytes(size));
                }
                if (r.ReadUInt64() == ulong.MaxValue)
                    return null;
                MemoryStream text = new MemoryStream();
                for (uint chunk = r.ReadUInt32(); chunk > 0; chunk = r.ReadUInt32())
                    text.Write(r.ReadBytes((int)chunk));
                return encoding.GetString(text.ToArray());
            default:
                // Parameter types other than int, bit, datetime and (n)varchar throw and end the
                // session. SQL Server accepts every TDS type.
                throw new NotSupportedException("TDS-Typ 0x" + type.ToString("X2"));
        }
    }

    // Jede Anweisung endet mit DONE (Batch) oder DONEINPROC (RPC) mit DONE_MORE; das letzte DONE schreibt der Aufrufer
    static void Ausfuehren(BinaryWriter w, Sitzung sitzung, string strSql, List<SqliteParameter> parameter, bool bRpc)
    {
        // Both replacements are plain text substitutions, so they also apply inside string
        // literals, which SQL Server would not alter.
        strSql = strSql.Replace("master..sysprocesses", "sysprocesses").Replace("@@spid", sitzung.Spid.ToString());
        byte done = bRpc ? (byte)0xFF : (byte)0xFD;
        sitzung.Status = "runnable";
        lock (_lock)
        {
            try
            {
                if (strSql.Contains("sysprocesses"))
                    AktualisiereSysprocesses();
                using SqliteCommand cmd = new SqliteCommand(strSql, _db);
                cmd.Parameters.AddRange(parameter);
                using SqliteDataReader reader = cmd.ExecuteReader();
                MemoryStream ergebnis = new MemoryStream();
                BinaryWriter e = new BinaryWriter(ergebnis, Encoding.Unicode);
                bool bSelect = false;
                do
                {
                    if (reader.FieldCount > 0)
                    {
                        bSelect = true;
                        Done(e, done, 0x11, 0xC1, Ergebnis(e, reader));
                    }
                } while (reader.NextResult());
                if (!bSelect)
                    Done(e, done, 0x11, 0xC3, reader.RecordsAffected);
                w.Write(ergebnis.ToArray());
            }
            catch (Exception e)
            {
                // Every failure is reported as error 50000, severity 16, with the SQLite message,
                // not with SQL Server's own error numbers and texts.
                Fehler(w, 50000, e.Message);
                Done(w, done, 0x03, 0, 0);
            }
            finally
            {
                sitzung.Status = "sleeping";
            }
        }
    }

    static void AktualisiereSysprocesses()
    {
        using SqliteCommand cmd = new SqliteCommand("DELETE FROM sysprocesses", _db);
        cmd.ExecuteNonQuery();
        cmd.CommandText = "INSERT INTO sysprocesses VALUES (@spid, @dbid, @status)";
        foreach (Sitzung s in _sitzungen)
        {
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@spid", s.Spid);
            cmd.Parameters.AddWithValue("@dbid", s.DbId);
            cmd.Parameters.AddWithValue("@status", s.Status);
            cmd.ExecuteNonQuery();
        }
    }

    // COLMETADATA und ROWs eines Ergebnisses; die Typen kommen aus den deklarierten Spaltentypen
    static int Ergebnis(BinaryWriter w, SqliteDataReader reader)
    {
        List<object[]> rows = new List<object[]>();
        while (reader.Read())
        {
            object[] row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        char[] typen = new char[reader.FieldCount];
        w.Write((byte)0x81);
        w.Write((ushort)typen.Length);
        for (int i = 0; i < typen.Length; i++)
        {
            string strTyp = reader.GetDataTypeName(i).ToLowerInvariant();
            // Column types are guessed from the declared type name, with only bit, datetime, int
            // and nvarchar(max) possible. A computed column without a declared type is sent as
            // nvarchar, where SQL Server would report its real type.
            typen[i] = strTyp.Contains("bit") ? 'b' : strTyp.Contains("date") ? 'd' : strTyp.Contains("int") ? 'i' : 's';
            w.Write(0);
            w.Write((ushort)1);     // nullable
            switch (typen[i])
            {
                case 'b': w.Write(new byte[] { 0x68, 1 }); break;
                case 'd': w.Write(new byte[] { 0x6F, 8 }); break;
                case 'i': w.Write(new byte[] { 0x26, 4 }); break;
                default: w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(COLLATION); break;
            }
            BVarChar(w, reader.GetName(i));
        }
        foreach (object[] row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < typen.Length; i++)
            {
                object wert = row[i];
                if (wert is DBNull)
                {
                    if (typen[i] == 's')
                        w.Write(ulong.MaxValue);
                    else
                        w.Write((byte)0);
                    continue;
                }
                switch (typen[i])
                {
                    case 'b': w.Write((byte)1); w.Write((byte)(Convert.ToInt64(wert) != 0 ? 1 : 0)); break;
                    case 'i': w.Write((byte)4); w.Write(Convert.ToInt32(wert)); break;
                    case 'd':
                        DateTime dt = Convert.ToDateTime(wert, CultureInfo.InvariantCulture);
                        w.Write((byte)8);
                        w.Write((dt.Date - DT_BASIS).Days);
                        w.Write((uint)Math.Round(dt.TimeOfDay.TotalMilliseconds * 0.3));
                        break;
                    default:
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(wert, CultureInfo.InvariantCulture));
                        w.Write((ulong)text.Length);
                        if (text.Length > 0)
                        {
                            w.Write(text.Length);
                            w.Write(text);
                        }
                        w.Write(0);
                        break;
                }
            }
        }
        return rows.Count;
    }

    static void Fehler(BinaryWriter w, int iNummer, string strMeldung)
    {
        Token(w, 0xAA, t => { t.Write(iNummer); t.Write((byte)1); t.Write((byte)16); t.Write((ushort)strMeldung.Length); t.Write(strMeldung.ToCharArray()); BVarChar(t, "SqlServer"); BVarChar(t, ""); t.Write(1); });
    }

    static void Done(BinaryWriter w, byte token, ushort status, ushort curCmd, long count)
    {
        w.Write(token);
        w.Write(status);
        w.Write(curCmd);
        w.Write(count);
    }

    static void Token(BinaryWriter w, byte token, Action<BinaryWriter> inhalt)
    {
        MemoryStream daten = new MemoryStream();
        inhalt(new BinaryWriter(daten, Encoding.Unicode));
        w.Write(token);
        w.Write((ushort)daten.Length);
        w.Write(daten.ToArray());
    }

    static void BVarChar(BinaryWriter w, string s)
    {
        w.Write((byte)s.Length);
        w.Write(s.ToCharArray());
    }
}
