// Part of a stand-in for Microsoft SQL Server (not the real product): the TDS network front end.
// It speaks TDS 7.4 without encryption on 127.0.0.1 and hands SQL batches, RPC calls and transaction
// requests to an IEngine session (see Contract.cs).
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>Listens on 127.0.0.1 from construction on; one task per client connection.</summary>
    public sealed class TdsServer : IDisposable
    {
        private readonly IEngine _engine;
        private readonly TcpListener _listener;
        private readonly ConcurrentDictionary<TcpClient, bool> _clients = new();
        private volatile bool _stopped;

        public int Port { get; }

        public TdsServer(IEngine engine, int port)
        {
            _engine = engine;
            // Only the loopback address is bound, so no remote client can connect, unlike SQL
            // Server, which can accept TCP connections from other machines.
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = Task.Run(AcceptLoop);
        }

        private async Task AcceptLoop()
        {
            while (!_stopped)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch when (_stopped) { return; }
                catch (SocketException) { continue; }
                client.NoDelay = true;
                _clients[client] = true;
                _ = Task.Factory.StartNew(() =>
                {
                    try { new TdsConnection(_engine, client.GetStream()).Run(); }
                    finally
                    {
                        _clients.TryRemove(client, out _);
                        client.Dispose();
                    }
                }, TaskCreationOptions.LongRunning);
            }
        }

        public void Dispose()
        {
            if (_stopped) return;
            _stopped = true;
            _listener.Stop();
            foreach (var c in _clients.Keys) c.Dispose();
        }
    }

    /// <summary>One client connection: reads TDS messages, answers them in order.</summary>
    internal sealed class TdsConnection(IEngine engine, Stream stream)
    {
        private const byte PktBatch = 0x01, PktRpc = 0x03, PktReply = 0x04, PktAttention = 0x06, PktTransaction = 0x0E,
            PktLogin = 0x10, PktPrelogin = 0x12;
        private const byte TokDone = 0xFD, TokDoneProc = 0xFE, TokDoneInProc = 0xFF, TokError = 0xAA;
        private const int DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;
        private const int CmdSelect = 0xC1;
        private const string ServerName = "SQLSTANDIN";
        private static readonly string[] ProcNames =
        [
            "", "sp_cursor", "sp_cursoropen", "sp_cursorprepare", "sp_cursorexecute", "sp_cursorprepexec", "sp_cursorunprepare",
            "sp_cursorfetch", "sp_cursoroption", "sp_cursorclose", "sp_executesql", "sp_prepare", "sp_execute", "sp_prepexec",
            "sp_prepexecrpc", "sp_unprepare",
        ];

        private readonly TdsWriter _writer = new();
        private readonly byte[] _header = new byte[8];
        private readonly byte[] _packet = new byte[32768];
        private ISession? _session;
        private int _packetSize = 4096;
        private byte _packetId;
        private string _database = "master";
        private bool _txOpen;           // what the client was last told
        private long _txDescriptor, _txCounter;

        public void Run()
        {
            try
            {
                while (ReadMessage() is { } m) Handle(m.Type, m.Status, m.Data);
            }
            catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or EndOfStreamException) { }
            catch (Exception e) { Console.Error.WriteLine($"TDS connection failed: {e}"); }
            finally
            {
                try { _session?.Dispose(); } catch (Exception) { }
            }
        }

        // ---------------------------------------------------------------- packets

        private (byte Type, byte Status, byte[] Data)? ReadMessage()
        {
            var body = new MemoryStream();
            byte type = 0, status = 0;
            for (bool first = true; ; first = false)
            {
                int got = stream.ReadAtLeast(_header, 8, throwOnEndOfStream: false);
                if (got == 0 && first) return null;
                if (got < 8) throw new EndOfStreamException();
                int len = (_header[2] << 8) | _header[3];
                if (len < 8) throw new InvalidDataException("Bad TDS packet length.");
                if (first)
                {
                    type = _header[0];
                    status = _header[1];
                }
                var chunk = new byte[len - 8];
                stream.ReadExactly(chunk);
                body.Write(chunk);
                if ((_header[1] & 0x01) != 0) return (type, status, body.ToArray());
            }
        }

        /// <summary>Sends the buffered tokens that fill whole packets; the rest stays for later.</summary>
        private void Pump()
        {
            int max = _packetSize - 8, sent = 0;
            while (_writer.Length - sent > max)
            {
                SendPacket(sent, max, false);
                sent += max;
            }
            if (sent > 0) _writer.Consume(sent);
        }

        /// <summary>Sends everything buffered, the last packet with END OF MESSAGE.</summary>
        private void EndResponse()
        {
            int max = _packetSize - 8, sent = 0;
            while (_writer.Length - sent > max)
            {
                SendPacket(sent, max, false);
                sent += max;
            }
            SendPacket(sent, _writer.Length - sent, true);
            _writer.Length = 0;
            stream.Flush();
        }

        private void SendPacket(int offset, int count, bool eom)
        {
            // Header and payload in one write: a client may mishandle a header that arrives on its own.
            var p = _packet;
            p[0] = PktReply;
            p[1] = (byte)(eom ? 1 : 0);
            p[2] = (byte)((count + 8) >> 8);
            p[3] = (byte)(count + 8);
            p[4] = 0;
            // Every connection reports the same session id, unlike SQL Server, which gives each
            // session its own.
            p[5] = 51; // SPID
            p[6] = ++_packetId;
            p[7] = 0;
            Array.Copy(_writer.Buffer, offset, p, 8, count);
            stream.Write(p, 0, count + 8);
        }

        // ---------------------------------------------------------------- dispatch

        private void Handle(byte type, byte status, byte[] data)
        {
            switch (type)
            {
                case PktPrelogin:
                    Prelogin();
                    return;
                case PktLogin:
                    Login(data);
                    return;
                case PktAttention:
                    // Only an acknowledgement is sent here. Each request has already run to
                    // completion before the next message is read, so nothing is cancelled, unlike
                    // SQL Server, where an attention aborts the request that is running.
                    _writer.Done(TokDone, DoneAttn, 0, 0);
                    EndResponse();
                    return;
            }
            if (_session is null) throw new InvalidDataException($"TDS request type {type} before login.");
            try
            {
                if ((status & 0x18) != 0)
                {
                    // RESETCONNECTION (0x08) / RESETCONNECTIONSKIPTRAN (0x10) of a pooled connection.
                    _session.Reset();
                    _writer.EnvChangeBytes(18, [], []);
                    _txOpen = _session.InTransaction;
                    _txDescriptor = 0;
                    _database = _session.Database;
                }
                var r = new TdsReader(data);
                switch (type)
                {
                    case PktBatch:
                        SkipAllHeaders(r);
                        string sql = r.Utf16((data.Length - r.Pos) / 2);
                        RunRequest(false, () => _session.ExecuteBatch(sql), true);
                        break;
                    case PktRpc:
                        SkipAllHeaders(r);
                        var calls = ReadRpcCalls(r);
                        for (int i = 0; i < calls.Count; i++)
                        {
                            var (name, ps) = calls[i];
                            RunRequest(true, () => _session.ExecuteRpc(name, ps), i == calls.Count - 1);
                        }
                        break;
                    case PktTransaction:
                        SkipAllHeaders(r);
                        TransactionRequest(r);
                        break;
                    default:
                        // Only batches, RPC calls and transaction manager requests are served.
                        // Other message types, such as bulk load, fail here, whereas SQL Server
                        // accepts them.
                        throw new NotSupportedException($"TDS packet type 0x{type:X2} is not supported by this SQL Server stand-in.");
                }
            }
            catch (Exception e) when (e is not IOException and not SocketException and not ObjectDisposedException)
            {
                // Nothing of this request's reply has been sent yet beyond whole RunRequest calls.
                SyncState(true);
                // Every engine exception is reported as error 50000 with severity 16, not as the
                // specific error number SQL Server would raise.
                _writer.Message(TokError, 50000, 1, 16, e.Message, ServerName, "", 1);
                _writer.Done(TokDone, DoneError, 0, 0);
            }
            EndResponse();
        }

        private static void SkipAllHeaders(TdsReader r)
        {
            if (r.End) return;
            int start = r.Pos;
            uint total = r.ReadUInt32();
            while (r.Pos < start + total)
            {
                int at = r.Pos;
                uint len = r.ReadUInt32();
                ushort kind = r.ReadUInt16();
                if (kind == 2)
                {
                    r.ReadUInt64();
                    r.ReadUInt32();
                } // transaction descriptor, outstanding request count (not needed)
                r.Pos = at + (int)len;
            }
            r.Pos = start + (int)total;
        }

        // ---------------------------------------------------------------- login

        private void Prelogin()
        {
            // Options: VERSION, ENCRYPTION, INSTOPT, THREADID, MARS, then the terminator; data follows the table.
            byte[][] values =
            [
                [16, 0, 0x03, 0xE8, 0, 0],    // 16.0.1000.0
                [0x02],                        // ENCRYPT_NOT_SUP
                [0x00],                        // instance name matches
                [0, 0, 0, 0],
                [0x00],                        // MARS off
            ];
            // Whatever the client asks for, the reply always declines encryption and always
            // reports MARS as off, unlike SQL Server, which can negotiate TLS and supports MARS.
            int offset = values.Length * 5 + 1;
            for (int i = 0; i < values.Length; i++)
            {
                _writer.WriteByte(i);
                _writer.WriteByte(offset >> 8);
                _writer.WriteByte(offset);
                _writer.WriteByte(0);
                _writer.WriteByte(values[i].Length);
                offset += values[i].Length;
            }
            _writer.WriteByte(0xFF);
            foreach (var v in values) _writer.Bytes(v);
            EndResponse();
        }

        private void Login(byte[] data)
        {
            // Only the requested packet size and the database name are read from the login record.
            // The user name and password are never checked, unlike SQL Server, which rejects a
            // login that fails authentication.
            int requested = BitConverter.ToInt32(data, 8);
            int ib = BitConverter.ToUInt16(data, 68), cch = BitConverter.ToUInt16(data, 70);
            string db = cch > 0 ? Encoding.Unicode.GetString(data, ib, cch * 2) : "master";
            try
            {
                _session = engine.OpenSession(db);
            }
            catch (Exception e)
            {
                _writer.Message(TokError, 4060, 1, 11, $"Cannot open database \"{db}\" requested by the login. {e.Message}", ServerName, "", 1);
                _writer.Done(TokDone, DoneError, 0, 0);
                EndResponse();
                return;
            }
            _database = _session.Database;
            int size = requested is >= 512 and <= 32767 ? requested : 4096;

            _writer.EnvChange(1, _database, "master");
            _writer.EnvChangeBytes(7, TdsTypes.Collation, []);
            // LOGINACK: interface, TDS 7.4, program name, version 16.0.1000
            const string prog = "Microsoft SQL Server";
            _writer.WriteByte(0xAD);
            _writer.WriteUInt16(1 + 4 + 1 + prog.Length * 2 + 4);
            _writer.WriteByte(1);
            _writer.Bytes([0x74, 0x00, 0x00, 0x04]);
            _writer.BVarChar(prog);
            _writer.Bytes([16, 0, 0x03, 0xE8]);
            _writer.EnvChange(4, size.ToString(), "4096");
            _writer.Done(TokDone, 0, 0, 0);
            EndResponse();
            _packetSize = size;
            _writer.PacketPayload = size - 8;
        }

        // ---------------------------------------------------------------- RPC

        private static List<(string Name, List<RpcParameter> Params)> ReadRpcCalls(TdsReader r)
        {
            var calls = new List<(string, List<RpcParameter>)>();
            while (!r.End)
            {
                ushort nameLen = r.ReadUInt16();
                string name;
                if (nameLen == 0xFFFF)
                {
                    int id = r.ReadUInt16();
                    name = id < ProcNames.Length && id > 0 ? ProcNames[id] : $"proc#{id}";
                }
                else name = r.Utf16(nameLen);
                r.ReadUInt16(); // option flags
                var ps = new List<RpcParameter>();
                while (!r.End && r.Peek() is not (0xFF or 0x80 or 0xFE))
                {
                    string pname = r.BVarChar();
                    byte flags = r.ReadByte();
                    var wire = TdsTypes.ReadTypeInfo(r);
                    var value = TdsTypes.ReadValue(r, wire);
                    ps.Add(new RpcParameter(pname, TdsTypes.ToSqlType(wire), value, (flags & 0x01) != 0, (flags & 0x02) != 0));
                }
                if (!r.End) r.ReadByte(); // batch separator
                calls.Add((name, ps));
            }
            return calls;
        }

        // ---------------------------------------------------------------- transactions

        private void TransactionRequest(TdsReader r)
        {
            var s = _session!;
            ushort kind = r.ReadUInt16();
            switch (kind)
            {
                case 5: // TM_BEGIN_XACT
                    Begin(s);
                    _writer.Done(TokDone, 0, 0, 0);
                    break;
                case 7: // TM_COMMIT_XACT
                case 8: // TM_ROLLBACK_XACT
                {
                    string name = r.End ? "" : TmName(r);
                    bool beginAgain = !r.End && (r.ReadByte() & 1) != 0;
                    if (kind == 8 && name.Length > 0)
                    {
                        RunRequest(false, () => s.RollbackTransaction(name), true);
                        return;
                    }
                    try
                    {
                        if (kind == 7) s.Commit();
                        else s.Rollback();
                    }
                    finally
                    {
                        if (_txOpen && !s.InTransaction)
                        {
                            _writer.EnvChangeBytes((byte)(kind == 7 ? 9 : 10), [], BitConverter.GetBytes(_txDescriptor));
                            _txOpen = false;
                            _txDescriptor = 0;
                        }
                    }
                    if (beginAgain) Begin(s);
                    _writer.Done(TokDone, 0, 0, 0);
                    break;
                }
                case 9: // TM_SAVE_XACT
                {
                    string name = TmName(r);
                    RunRequest(false, () => s.SaveTransaction(name), true);
                    break;
                }
                default:
                    // Distributed transaction requests (promote, enlist, DTC address) fail here,
                    // whereas SQL Server supports them.
                    throw new NotSupportedException($"Transaction manager request {kind} is not supported by this SQL Server stand-in.");
            }
        }

        /// <summary>Transaction and savepoint names in these requests carry their length in bytes.</summary>
        private static string TmName(TdsReader r) => r.Utf16(r.ReadByte() / 2);

        private void Begin(ISession s)
        {
            // A transaction already open is reported, not begun twice.
            if (!s.InTransaction) s.BeginTransaction();
            if (_txDescriptor == 0) _txDescriptor = ++_txCounter;
            _writer.EnvChangeBytes(8, BitConverter.GetBytes(_txDescriptor), []);
            _txOpen = true;
        }

        /// <summary>Tells the client about transaction and database changes made by T-SQL statements.</summary>
        private void SyncState(bool error)
        {
            var s = _session;
            if (s is null) return;
            bool open;
            string db;
            try
            {
                open = s.InTransaction;
                db = s.Database;
            }
            catch (Exception) { return; }
            if (open != _txOpen)
            {
                if (open)
                {
                    _txDescriptor = ++_txCounter;
                    _writer.EnvChangeBytes(8, BitConverter.GetBytes(_txDescriptor), []);
                }
                else
                {
                    _writer.EnvChangeBytes((byte)(error ? 10 : 9), [], BitConverter.GetBytes(_txDescriptor));
                    _txDescriptor = 0;
                }
                _txOpen = open;
            }
            if (db != _database)
            {
                _writer.EnvChange(1, db, _database);
                _database = db;
            }
        }

        // ---------------------------------------------------------------- outcomes

        /// <summary>
        /// Runs one batch or one RPC call and writes its tokens. Statement DONE tokens (DONEINPROC for RPC) are held
        /// back one step so that all but a batch's last carry DONE_MORE; an RPC ends with DONEPROC.
        /// </summary>
        private void RunRequest(bool rpc, Func<IEnumerable<Outcome>> execute, bool last)
        {
            (int Status, int Cmd, long Count)? pending = null;
            bool anyError = false;
            byte stmtToken = rpc ? TokDoneInProc : TokDone;
            void FlushPending(bool more)
            {
                if (pending is { } p) _writer.Done(stmtToken, p.Status | (more ? DoneMore : 0), p.Cmd, p.Count);
                pending = null;
            }

            int mark = _writer.Length;
            IEnumerator<Outcome>? e = null;
            try
            {
                e = execute().GetEnumerator();
                while (e.MoveNext())
                {
                    var o = e.Current;
                    SyncState(anyError);
                    FlushPending(true);
                    mark = _writer.Length;
                    switch (o)
                    {
                        case ResultSetOutcome { Columns.Count: 0 } rs:
                            pending = (DoneCount, 0, rs.Rows.Count);
                            break;
                        case ResultSetOutcome rs:
                            WriteResultSet(rs);
                            pending = (DoneCount, CmdSelect, rs.Rows.Count);
                            break;
                        case DoneOutcome d:
                            pending = (d.RowCount is null ? 0 : DoneCount, 0, d.RowCount ?? 0);
                            break;
                        case ErrorOutcome err:
                            _writer.Message(TokError, err.Number, err.State, err.Class, err.Message, ServerName, "", err.Line);
                            pending = (DoneError, 0, 0);
                            anyError = true;
                            break;
                        case ReturnStatusOutcome st:
                            _writer.WriteByte(0x79);
                            _writer.WriteInt32(st.Status);
                            break;
                        case ReturnValueOutcome rv:
                            WriteReturnValue(rv);
                            break;
                    }
                    Pump();
                    mark = _writer.Length;
                }
            }
            catch (Exception ex) when (ex is not IOException and not SocketException)
            {
                _writer.Length = mark;
                SyncState(true);
                FlushPending(true);
                _writer.Message(TokError, 50000, 1, 16, ex.Message, ServerName, "", 1);
                pending = (DoneError, 0, 0);
                anyError = true;
            }
            finally
            {
                try { e?.Dispose(); } catch (Exception) { }
            }
            SyncState(anyError);
            if (rpc)
            {
                FlushPending(true);
                _writer.Done(TokDoneProc, (anyError ? DoneError : 0) | (last ? 0 : DoneMore), 0, 0);
            }
            else if (pending is not null) FlushPending(!last);
            else _writer.Done(TokDone, last ? 0 : DoneMore, 0, 0);
            Pump();
        }

        private void WriteResultSet(ResultSetOutcome rs)
        {
            int n = rs.Columns.Count;
            var wires = new WireType[n];
            for (int i = 0; i < n; i++)
            {
                int col = i;
                wires[i] = TdsTypes.ForColumn(rs.Columns[i].Type, rs.Rows.Select(row => col < row.Length ? row[col] : null));
            }
            _writer.WriteByte(0x81);
            _writer.WriteUInt16(n);
            for (int i = 0; i < n; i++)
            {
                _writer.WriteUInt32(0);          // user type
                // Every column is reported as nullable, unlike SQL Server, which sets this flag
                // from the column's definition.
                _writer.WriteUInt16(0x0001);     // flags: nullable
                TdsTypes.WriteTypeInfo(_writer, wires[i]);
                _writer.BVarChar(rs.Columns[i].Name);
            }
            foreach (var row in rs.Rows)
            {
                _writer.WriteByte(0xD1);
                for (int i = 0; i < n; i++) TdsTypes.WriteValue(_writer, wires[i], i < row.Length ? row[i] : null);
            }
        }

        private void WriteReturnValue(ReturnValueOutcome rv)
        {
            var wire = TdsTypes.ForColumn(rv.Type, [rv.Value]);
            string name = rv.Name.StartsWith('@') || rv.Name.Length == 0 ? rv.Name : "@" + rv.Name;
            _writer.WriteByte(0xAC);
            _writer.WriteUInt16(0);              // ordinal: SqlClient matches output parameters by name
            _writer.BVarChar(name);
            _writer.WriteByte(0x01);            // output parameter
            _writer.WriteUInt32(0);
            _writer.WriteUInt16(0x0001);
            TdsTypes.WriteTypeInfo(_writer, wire);
            TdsTypes.WriteValue(_writer, wire, rv.Value);
        }
    }
}
