// Stand-in for SQL Server: enough TDS on 127.0.0.1 for System.Data.SqlClient; each database is <data folder>/<database>.db in SQLite.
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Servers
{
    public static class SqlServerStandIn
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        // dotnet run --project stubs/Servers -- <data folder> <sql port> [<lookup port>]
        public static void Main(string[] args)
        {
            Start(args[0], int.Parse(args[1]));
            if (args.Length > 2)
            {
                LookupStandIn.Start(args[0], int.Parse(args[2]));
            }
            System.Console.WriteLine("listening on 127.0.0.1");
            Thread.Sleep(Timeout.Infinite);
        }
        public static void Start(string folder, int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client, folder));
                }
            });
        }
        private static void Serve(TcpClient client, string folder)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                SqliteConnection db = null;
                try
                {
                    while (true)
                    {
                        var msg = Read(stream, out var type);
                        if (type == 0x12)   // PRELOGIN: VERSION, ENCRYPTION = 2 (不支持加密)
                        {
                            Send(stream, new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2 });
                        }
                        else if (type == 0x10)  // LOGIN7: 数据库名在 68..71，不检查密码
                        {
                            var name = Encoding.Unicode.GetString(msg, BitConverter.ToUInt16(msg, 68), BitConverter.ToUInt16(msg, 70) * 2);
                            // SQLite creates a missing database file empty on open, so login to
                            // any database name succeeds here, whereas SQL Server refuses a login
                            // to a database it does not have.
                            db = new SqliteConnection("Data Source=" + Path.Combine(folder, name + ".db"));
                            db.Open();
                            // LOGINACK, ENVCHANGE 7 (collation), DONE
                            Send(stream, new byte[] { 0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 15, 0, 0, 0, 0xE3, 8, 0, 7, 5 }
                                .Concat(Collation).Concat(new byte[] { 0, 0xFD }).Concat(new byte[12]).ToArray());
                        }
                        else if (type == 1 || type == 3)    // SQL batch, RPC sp_executesql
                        {
                            Send(stream, Execute(db, type, msg));
                        }
                    }
                }
                catch (IOException)
                {
                }
                finally
                {
                    db?.Dispose();
                }
            }
        }
        private static byte[] Execute(SqliteConnection db, byte type, byte[] msg)
        {
            var cmd = db.CreateCommand();
            int p = BitConverter.ToInt32(msg, 0);   // ALL_HEADERS
            if (type == 1)
            {
                cmd.CommandText = Encoding.Unicode.GetString(msg, p, msg.Length - p);
            }
            // RPC: 0xFFFF, proc id, option flags; 参数：语句、声明、各值
            for (int i = 0, q = p + 6; type == 3 && q < msg.Length; i++)
            {
                var name = Encoding.Unicode.GetString(msg, q + 1, msg[q] * 2);
                q += 2 + msg[q] * 2;
                object value = DBNull.Value;
                if (msg[q] == 0x26)   // INTN
                {
                    if (msg[q + 2] == 4)
                    {
                        value = BitConverter.ToInt32(msg, q + 3);
                    }
                    q += 3 + msg[q + 2];
                }
                else    // NVARCHAR: max length, collation, length
                {
                    int len = BitConverter.ToUInt16(msg, q + 8);
                    q += 10;
                    if (len != 0xFFFF)
                    {
                        value = Encoding.Unicode.GetString(msg, q, len);
                        q += len;
                    }
                }
                if (i == 0)
                {
                    cmd.CommandText = (string)value;
                }
                else if (i > 1)
                {
                    cmd.Parameters.AddWithValue(name, value);
                }
            }
            // Statements run as SQLite SQL, not T-SQL; only this view name is mapped, to one that
            // lists table names with no schema column.
            cmd.CommandText = cmd.CommandText.Replace("INFORMATION_SCHEMA.TABLES", "(SELECT name AS TABLE_NAME FROM sqlite_master WHERE type = 'table')");
            var w = new BinaryWriter(new MemoryStream());
            try
            {
                using (var reader = cmd.ExecuteReader())
                {
                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                    var isInt = new bool[reader.FieldCount];
                    if (reader.FieldCount > 0)
                    {
                        w.Write((byte)0x81);    // COLMETADATA
                        w.Write((ushort)reader.FieldCount);
                    }
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // Column types come from the returned values, not the table: a column is
                        // sent as an 8-byte integer only when every row holds an integer or NULL,
                        // else as NVARCHAR, so an empty result gives integer columns; SQL Server
                        // reports the declared types.
                        isInt[i] = rows.All(r => r[i] is long || r[i] is DBNull);
                        w.Write(0);
                        w.Write((ushort)1);     // nullable
                        w.Write(isInt[i] ? new byte[] { 0x26, 8 } : new byte[] { 0xE7, 0x40, 0x1F }.Concat(Collation).ToArray());
                        w.Write((byte)reader.GetName(i).Length);
                        w.Write(Encoding.Unicode.GetBytes(reader.GetName(i)));
                    }
                    foreach (var row in rows)
                    {
                        w.Write((byte)0xD1);    // ROW
                        for (int i = 0; i < row.Length; i++)
                        {
                            if (row[i] is DBNull)
                            {
                                w.Write(isInt[i] ? new byte[] { 0 } : new byte[] { 0xFF, 0xFF });
                            }
                            else if (isInt[i])
                            {
                                w.Write((byte)8);
                                w.Write((long)row[i]);
                            }
                            else
                            {
                                var text = Encoding.Unicode.GetBytes(row[i].ToString());
                                w.Write((ushort)text.Length);
                                w.Write(text);
                            }
                        }
                    }
                    Done(w, 0x10, reader.FieldCount > 0 ? rows.Count : reader.RecordsAffected);
                }
            }
            catch (SqliteException e)
            {
                // Every SQLite failure is sent as one error with the same number and severity 16,
                // whereas SQL Server sends its own number for each kind of error.
                var text = Encoding.Unicode.GetBytes(e.Message);
                w.Write((byte)0xAA);    // ERROR: number, state, class 16, message, server, proc, line
                w.Write((ushort)(14 + text.Length));
                w.Write(50000);
                w.Write(new byte[] { 1, 16 });
                w.Write((ushort)(text.Length / 2));
                w.Write(text);
                w.Write(new byte[6]);
                Done(w, 2, 0);
            }
            return ((MemoryStream)w.BaseStream).ToArray();
        }
        private static void Done(BinaryWriter w, ushort status, long count)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }
        private static byte[] Read(Stream stream, out byte type)
        {
            var msg = new MemoryStream();
            var head = new byte[8];
            do
            {
                stream.ReadExactly(head);
                var body = new byte[(head[2] << 8 | head[3]) - 8];
                stream.ReadExactly(body);
                msg.Write(body);
            } while ((head[1] & 1) == 0);
            type = head[0];
            return msg.ToArray();
        }
        private static void Send(Stream stream, byte[] data)
        {
            for (int off = 0; off < data.Length; off += 4088)
            {
                int n = Math.Min(4088, data.Length - off);
                stream.Write(new byte[] { 4, (byte)(off + n == data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 1, 0 });
                stream.Write(data, off, n);
            }
        }
    }
}
