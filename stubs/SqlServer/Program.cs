// Stand-in for SQL Server (test and local use only): a small TDS 7.4 server on 127.0.0.1:1433 and
// an SSRP answer on UDP 127.0.0.1:1434 for named instances, written from MS-TDS and MS-SQLR. It
// accepts any login, encrypted with TLS on the given certificate when the client asks for
// encryption, runs SQL batches and sp_executesql calls on the Engine (TSql.cs) and answers with
// rows, row counts and errors.
//   usage: mono SqlServer.exe <data folder> <layout script> <certificate .pfx> [port]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    static class Program
    {
        static Engine engine;
        static int port = 1433;
        static X509Certificate2 certificate;

        static void Main(string[] args)
        {
            engine = new Engine(args[0], args[1]);
            certificate = new X509Certificate2(args[2], "");
            if (args.Length > 3) port = int.Parse(args[3]);
            new Thread(Browser) { IsBackground = true }.Start();
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>SQL Server Browser: tells a client which port a named instance listens on.</summary>
        static void Browser()
        {
            try
            {
                var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] request = udp.Receive(ref from);
                    if (request.Length == 0 || request[0] < 2 || request[0] > 4) continue;
                    // Every instance name in a CLNT_UCAST_INST request (type 4) gets an answer
                    // naming this one port. The other two request types list a single default
                    // instance. SQL Server Browser answers only for instances that exist, each
                    // with its own port.
                    string instance = request[0] == 4 ? Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0') : "MSSQLSERVER";
                    byte[] text = Encoding.ASCII.GetBytes("ServerName;" + Dns.GetHostName() + ";InstanceName;" + instance.ToUpperInvariant() + ";IsClustered;No;Version;15.0.2000.5;tcp;" + port + ";;");
                    var answer = new byte[3 + text.Length];
                    answer[0] = 5;
                    answer[1] = (byte)text.Length;
                    answer[2] = (byte)(text.Length >> 8);
                    Buffer.BlockCopy(text, 0, answer, 3, text.Length);
                    udp.Send(answer, answer.Length, from);
                }
            }
            catch (Exception ex) { Console.Error.WriteLine("SSRP: " + ex.Message); }
        }

        class Session
        {
            public Stream Stream;
            public string Catalog = "master";
            public int PacketSize = 4096;
        }

        static void Serve(TcpClient client)
        {
            var s = new Session { Stream = client.GetStream() };
            try
            {
                using (client)
                {
                    while (true)
                    {
                        int type;
                        byte[] message = ReadMessage(s.Stream, out type);
                        if (message == null) return;
                        var w = new Writer();
                        switch (type)
                        {
                            case 0x12:
                                bool encrypt = PreLogin(message, w);
                                Send(s, w.ToArray());
                                if (encrypt) StartTls(s);
                                continue;
                            case 0x10: Login(s, message, w); break;
                            case 0x01: Batch(s, message, w); break;
                            case 0x03: Rpc(s, message, w); break;
                            case 0x06: w.Done(0xFD, 0x20, 0); break;
                            default: w.Error("Unsupported request type " + type); w.Done(0xFD, 0x02, 0); break;
                        }
                        Send(s, w.ToArray());
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (Exception ex) { Console.Error.WriteLine("session: " + ex); }
        }

        static byte[] ReadMessage(Stream stream, out int type)
        {
            var data = new MemoryStream();
            type = 0;
            var header = new byte[8];
            while (true)
            {
                if (!ReadFull(stream, header, 8)) return null;
                type = header[0];
                int length = header[2] << 8 | header[3];
                var payload = new byte[length - 8];
                if (!ReadFull(stream, payload, payload.Length)) return null;
                data.Write(payload, 0, payload.Length);
                if ((header[1] & 1) == 1) return data.ToArray();
            }
        }

        static bool ReadFull(Stream stream, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }

        /// <summary>Sends a reply in packets of the negotiated size.</summary>
        static void Send(Session s, byte[] payload)
        {
            int max = s.PacketSize - 8, offset = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(max, payload.Length - offset);
                bool last = offset + n >= payload.Length;
                var packet = new byte[n + 8];
                packet[0] = 4;
                packet[1] = (byte)(last ? 1 : 0);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[6] = id++;
                Buffer.BlockCopy(payload, offset, packet, 8, n);
                s.Stream.Write(packet, 0, packet.Length);
                offset += n;
            } while (offset < payload.Length);
            s.Stream.Flush();
        }

        /// <summary>Answers PRELOGIN. Encryption is on for the whole session when the client asks for
        /// it (ENCRYPT_ON or ENCRYPT_REQ), else not supported. Returns whether it is on.</summary>
        static bool PreLogin(byte[] m, Writer w)
        {
            byte encryption = 2;
            // A client that sends ENCRYPT_OFF gets ENCRYPT_NOT_SUP here, so its login goes in
            // clear. SQL Server with a certificate answers ENCRYPT_OFF instead and still encrypts
            // the login packet.
            for (int i = 0; i + 4 < m.Length && m[i] != 0xFF; i += 5)
                if (m[i] == 1 && (m[m[i + 1] << 8 | m[i + 2]] & 1) == 1) encryption = 1;
            // VERSION, ENCRYPTION, INSTOPT, THREADID, MARS
            byte[][] values = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { encryption }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int offset = values.Length * 5 + 1;
            for (int i = 0; i < values.Length; i++)
            {
                w.Byte(i);
                w.UShortBE(offset);
                w.UShortBE(values[i].Length);
                offset += values[i].Length;
            }
            w.Byte(0xFF);
            foreach (var v in values) w.Bytes(v);
            return encryption == 1;
        }

        /// <summary>The TLS handshake travels in PRELOGIN packets; after it, the TDS packets go
        /// inside TLS records.</summary>
        static void StartTls(Session s)
        {
            var framing = new PreLoginFraming(s.Stream);
            var tls = new SslStream(framing, false);
            tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);
            framing.Done = true;
            s.Stream = tls;
        }

        class PreLoginFraming : Stream
        {
            readonly Stream inner;
            int left;
            public bool Done;
            public PreLoginFraming(Stream inner) { this.inner = inner; }

            public override int Read(byte[] buffer, int offset, int count)
            {
                if (Done) return inner.Read(buffer, offset, count);
                if (left == 0)
                {
                    var header = new byte[8];
                    if (!ReadFull(inner, header, 8)) return 0;
                    left = (header[2] << 8 | header[3]) - 8;
                }
                int n = inner.Read(buffer, offset, Math.Min(count, left));
                left -= n;
                return n;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                if (Done) { inner.Write(buffer, offset, count); return; }
                var packet = new byte[count + 8];
                packet[0] = 0x12;
                packet[1] = 1;
                packet[2] = (byte)((count + 8) >> 8);
                packet[3] = (byte)(count + 8);
                Buffer.BlockCopy(buffer, offset, packet, 8, count);
                inner.Write(packet, 0, packet.Length);
            }

            public override void Flush() { inner.Flush(); }
            public override bool CanRead { get { return true; } }
            public override bool CanWrite { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
        }

        /// <summary>
        /// The login name and password are never read, so every login succeeds. SQL Server checks
        /// them and refuses a wrong one with error 18456.
        /// </summary>
        static void Login(Session s, byte[] m, Writer w)
        {
            s.PacketSize = Math.Max(512, Math.Min(32767, BitConverter.ToInt32(m, 8)));
            int at = BitConverter.ToUInt16(m, 68), count = BitConverter.ToUInt16(m, 70);
            string catalog = Encoding.Unicode.GetString(m, at, count * 2);
            // A catalog that does not exist is accepted here and created as a new file on first
            // use. SQL Server fails such a login with error 4060.
            if (catalog != "") s.Catalog = catalog;
            w.EnvChange(1, s.Catalog, "master");
            w.EnvChangeBytes(7, Writer.Collation);
            // The language and collation are always us_english and SQL_Latin1_General_CP1_CI_AS.
            // SQL Server reports those of the login and the database.
            w.EnvChange(2, "us_english", "");
            w.EnvChange(4, s.PacketSize.ToString(), "4096");
            // LOGINACK: SQL_TSQL, TDS 7.4, program name and version
            var ack = new Writer();
            ack.Byte(1);
            ack.Bytes(new byte[] { 0x74, 0, 0, 4 });
            ack.BVarChar("Microsoft SQL Server");
            ack.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
            w.Byte(0xAD);
            w.UShort(ack.Length);
            w.Bytes(ack.ToArray());
            w.Done(0xFD, 0, 0);
        }

        static void Batch(Session s, byte[] m, Writer w)
        {
            int headers = BitConverter.ToInt32(m, 0);
            string sql = Encoding.Unicode.GetString(m, headers, m.Length - headers);
            Run(s, sql, new Dictionary<string, object>(), w, false);
        }

        static void Rpc(Session s, byte[] m, Writer w)
        {
            var r = new Reader(m);
            r.Pos = BitConverter.ToInt32(m, 0);
            int nameLength = r.UShort();
            string proc = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "?") : r.Chars(nameLength);
            r.UShort();
            var values = new List<KeyValuePair<string, object>>();
            while (r.Pos < m.Length)
            {
                string name = r.Chars(r.Byte());
                r.Byte();
                values.Add(new KeyValuePair<string, object>(name, r.Value()));
            }
            // Only sp_executesql is run. Any other procedure name gets a "could not find" error,
            // even where SQL Server would run a procedure of that name.
            if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count == 0)
            {
                w.Error("Could not find stored procedure '" + proc + "'.");
                w.Done(0xFE, 0x02, 0);
                return;
            }
            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // The second value, the parameter declarations, is skipped. Values keep the types they
            // arrived with and are never converted to the declared types. No OUTPUT parameter
            // values are sent back, unlike SQL Server.
            foreach (var p in values.Skip(2)) parameters[p.Key] = p.Value;
            Run(s, (string)values[0].Value, parameters, w, true);
        }

        static void Run(Session s, string sql, Dictionary<string, object> parameters, Writer w, bool rpc)
        {
            int done = rpc ? 0xFF : 0xFD;
            try
            {
                List<Result> results;
                // One lock serialises every session, so statements run one at a time. SQL Server
                // runs sessions concurrently.
                lock (engine.Lock) results = engine.Execute(s.Catalog, sql, parameters);
                foreach (var result in results)
                {
                    if (result.Columns != null) w.Rows(result);
                    w.Done(done, 0x11, result.Affected);
                }
                if (!rpc) w.Done(0xFD, 0, 0);
            }
            catch (SqlError ex)
            {
                Console.Error.WriteLine("error: " + ex.Message.Replace('\n', ' ') + " | " + sql.Replace('\n', ' '));
                w.Error(ex.Message);
                w.Done(done, 0x02, 0);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                w.Error(ex.Message);
                w.Done(done, 0x02, 0);
            }
            if (rpc)
            {
                w.Byte(0x79);
                w.Int(0);
                w.Done(0xFE, 0, 0);
            }
        }
    }

    /// <summary>Reads the values of RPC parameters.</summary>
    class Reader
    {
        readonly byte[] m;
        public int Pos;
        public Reader(byte[] m) { this.m = m; }
        public int Byte() { return m[Pos++]; }
        public int UShort() { int v = BitConverter.ToUInt16(m, Pos); Pos += 2; return v; }
        public string Chars(int count) { string v = Encoding.Unicode.GetString(m, Pos, count * 2); Pos += count * 2; return v; }
        byte[] Take(int count) { var v = new byte[count]; Buffer.BlockCopy(m, Pos, v, 0, count); Pos += count; return v; }

        byte[] Plp()
        {
            ulong total = BitConverter.ToUInt64(m, Pos);
            Pos += 8;
            if (total == ulong.MaxValue) return null;
            var data = new MemoryStream();
            while (true)
            {
                int chunk = BitConverter.ToInt32(m, Pos);
                Pos += 4;
                if (chunk == 0) return data.ToArray();
                data.Write(m, Pos, chunk);
                Pos += chunk;
            }
        }

        byte[] Sized(int max)
        {
            if (max == 0xFFFF) return Plp();
            int length = UShort();
            return length == 0xFFFF ? null : Take(length);
        }

        public object Value()
        {
            int type = Byte();
            switch (type)
            {
                case 0xE7:
                    {
                        int max = UShort(); Pos += 5;
                        var b = Sized(max);
                        return b == null ? null : Encoding.Unicode.GetString(b);
                    }
                case 0xA5:
                    return Sized(UShort());
                case 0x6A: case 0x6C:
                    {
                        Byte(); Byte();
                        int scale = Byte();
                        int n = Byte();
                        if (n == 0) return null;
                        bool positive = Byte() == 1;
                        var magnitude = Take(n - 1);
                        decimal v = 0;
                        for (int i = magnitude.Length - 1; i >= 0; i--) v = v * 256 + magnitude[i];
                        for (int i = 0; i < scale; i++) v /= 10;
                        return positive ? v : -v;
                    }
                default:
                    throw new SqlError("Parameter type 0x" + type.ToString("X2") + " is not supported by this server.");
            }
        }
    }

    /// <summary>Builds the tokens of a reply.</summary>
    class Writer
    {
        // SQL_Latin1_General_CP1_CI_AS
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        readonly MemoryStream ms = new MemoryStream();
        public int Length { get { return (int)ms.Length; } }
        public byte[] ToArray() { return ms.ToArray(); }
        public void Byte(int v) { ms.WriteByte((byte)v); }
        public void Bytes(byte[] b) { ms.Write(b, 0, b.Length); }
        public void UShort(int v) { Byte(v); Byte(v >> 8); }
        public void UShortBE(int v) { Byte(v >> 8); Byte(v); }
        public void Int(int v) { Bytes(BitConverter.GetBytes(v)); }
        public void Long(long v) { Bytes(BitConverter.GetBytes(v)); }
        public void BVarChar(string s) { Byte(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public void UsVarChar(string s) { UShort(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

        public void EnvChange(int type, string value, string old)
        {
            var e = new Writer();
            e.Byte(type); e.BVarChar(value); e.BVarChar(old);
            Byte(0xE3); UShort(e.Length); Bytes(e.ToArray());
        }

        public void EnvChangeBytes(int type, byte[] value)
        {
            Byte(0xE3); UShort(3 + value.Length); Byte(type); Byte(value.Length); Bytes(value); Byte(0);
        }

        public void Done(int token, int status, long count)
        {
            Byte(token); UShort(status); UShort(0xC1); Long(count);
        }

        public void Error(string message)
        {
            var e = new Writer();
            // Every error goes out as number 50000, state 1, class 16, with SQLite's or this
            // server's own message text. SQL Server sends the real error number, state and
            // severity.
            e.Int(50000); e.Byte(1); e.Byte(16); e.UsVarChar(message); e.BVarChar("HAZEL"); e.BVarChar(""); e.Int(1);
            Byte(0xAA); UShort(e.Length); Bytes(e.ToArray());
        }

        /// <summary>COLMETADATA and ROW tokens. A column whose values are all whole numbers goes
        /// as bigint, all numbers as float, all bytes as varbinary(max), else as nvarchar(max).</summary>
        public void Rows(Result result)
        {
            int n = result.Columns.Count;
            var types = new char[n];
            for (int c = 0; c < n; c++)
            {
                var values = result.Rows.Select(r => r[c]).Where(v => v != null && !(v is DBNull)).ToList();
                // Column types come from the values in the result, not from the table's declared
                // types. For example, a column of dates or decimals stored as text goes out as
                // nvarchar(max), and a column with only nulls also goes as nvarchar(max). SQL
                // Server sends the declared types.
                types[c] = values.Count == 0 ? 's' : values.All(v => v is long || v is int) ? 'i' : values.All(v => v is long || v is int || v is double) ? 'f' : values.All(v => v is byte[]) ? 'b' : 's';
            }
            Byte(0x81); UShort(n);
            for (int c = 0; c < n; c++)
            {
                Int(0); UShort(0x0009);
                switch (types[c])
                {
                    case 'i': Byte(0x26); Byte(8); break;
                    case 'f': Byte(0x6D); Byte(8); break;
                    case 'b': Byte(0xA5); UShort(0xFFFF); break;
                    default: Byte(0xE7); UShort(0xFFFF); Bytes(Collation); break;
                }
                BVarChar(result.Columns[c]);
            }
            foreach (var row in result.Rows)
            {
                Byte(0xD1);
                for (int c = 0; c < n; c++)
                {
                    object v = row[c];
                    bool isNull = v == null || v is DBNull;
                    switch (types[c])
                    {
                        case 'i': if (isNull) Byte(0); else { Byte(8); Long(Convert.ToInt64(v)); } break;
                        case 'f': if (isNull) Byte(0); else { Byte(8); Bytes(BitConverter.GetBytes(Convert.ToDouble(v))); } break;
                        case 'b': Plp(isNull ? null : (byte[])v); break;
                        default: Plp(isNull ? null : Encoding.Unicode.GetBytes(Text(v))); break;
                    }
                }
            }
        }

        static string Text(object v)
        {
            if (v is byte[]) return BitConverter.ToString((byte[])v).Replace("-", "");
            if (v is double) return ((double)v).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }

        void Plp(byte[] data)
        {
            if (data == null) { Long(-1); return; }
            Long(data.Length);
            if (data.Length > 0) { Int(data.Length); Bytes(data); }
            Int(0);
        }
    }
}
