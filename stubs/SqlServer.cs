// Stand-in for SQL Server: speaks only the TDS 7.4 that Mono's SqlClient sends for SqlConnection.Open
// and a SQL batch (PRELOGIN, answered without encryption; LOGIN7; SQL batch), and hands each batch to
// SQLite on a database made for the connection from the database's script (src/<database>.sql) and
// data (stubs/<database>.data.sql). Every column goes back as nvarchar.
using Mono.Data.Sqlite;
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    public static class SqlServer
    {
        public static void Start(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() => { while (true) { var client = listener.AcceptTcpClient(); new Thread(() => Serve(client)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
        }

        private static void Serve(TcpClient client)
        {
            SqliteConnection db = null;
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    while (true)
                    {
                        var message = Read(stream, out var type);
                        var reply = new MemoryStream();
                        var w = new BinaryWriter(reply, Encoding.Unicode);
                        if (type == 0x12)
                        {
                            // PRELOGIN: VERSION 11.0, ENCRYPTION NOT_SUP
                            w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2 });
                        }
                        else if (type == 0x10)
                        {
                            // LOGIN7: the database name's offset and length stand at bytes 68 and 70
                            db = Open(Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), 2 * BitConverter.ToUInt16(message, 70)));
                            w.Write((byte)0xAD);
                            w.Write((ushort)22);
                            w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                            Name(w, "SQLite");
                            w.Write(new byte[] { 11, 0, 0, 0 });
                            Done(w, 0);
                        }
                        else if (type == 0x01)
                        {
                            // SQL batch: ALL_HEADERS, whose first four bytes give its length, then the text
                            var headers = BitConverter.ToInt32(message, 0);
                            Execute(db, Encoding.Unicode.GetString(message, headers, message.Length - headers), w);
                        }
                        var bytes = reply.ToArray();
                        stream.Write(new byte[] { 4, 1, (byte)((bytes.Length + 8) >> 8), (byte)(bytes.Length + 8), 0, 0, 1, 0 }, 0, 8);
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            catch (Exception e)
            {
                // A failing batch ends the whole connection here. SQL Server would instead report
                // the error in an ERROR token and keep the session open.
                Console.WriteLine("SQL Server stand-in: " + e.Message);
            }
            db?.Dispose();
        }

        private static byte[] Read(Stream stream, out int type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                Fill(stream, header);
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                Fill(stream, body);
                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 1) == 0);
            type = header[0];
            return message.ToArray();
        }

        private static void Fill(Stream stream, byte[] buffer)
        {
            for (int at = 0, n; at < buffer.Length; at += n)
            {
                if ((n = stream.Read(buffer, at, buffer.Length - at)) == 0) throw new EndOfStreamException("connection closed");
            }
        }

        private static SqliteConnection Open(string database)
        {
            // Each connection gets its own in-memory SQLite database, built afresh from the
            // scripts. Unlike SQL Server, what one connection writes is not seen by another and is
            // gone once that connection closes.
            var db = new SqliteConnection("Data Source=:memory:");
            db.Open();
            foreach (var script in new[] { database + ".sql", database + ".data.sql" })
            {
                using (var command = new SqliteCommand(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, script)), db)) command.ExecuteNonQuery();
            }
            return db;
        }

        // COLMETADATA, a ROW for each row and DONE
        private static void Execute(SqliteConnection db, string sql, BinaryWriter w)
        {
            using (var command = new SqliteCommand(sql, db))
            using (var reader = command.ExecuteReader())
            {
                long rows = 0;
                if (reader.FieldCount > 0)
                {
                    w.Write((byte)0x81);
                    w.Write((ushort)reader.FieldCount);
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        // user type, nullable, nvarchar(4000) in SQL_Latin1_General_CP1_CI_AS
                        w.Write(0);
                        w.Write((ushort)1);
                        w.Write(new byte[] { 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 });
                        Name(w, reader.GetName(i));
                    }
                }
                while (reader.Read())
                {
                    rows++;
                    w.Write((byte)0xD1);
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        var value = reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);
                        w.Write((ushort)(value == null ? 0xFFFF : value.Length * 2));
                        w.Write((value ?? "").ToCharArray());
                    }
                }
                Done(w, reader.FieldCount > 0 ? rows : reader.RecordsAffected);
            }
        }

        private static void Name(BinaryWriter w, string name)
        {
            w.Write((byte)name.Length);
            w.Write(name.ToCharArray());
        }

        // DONE with its count
        private static void Done(BinaryWriter w, long rows)
        {
            w.Write((byte)0xFD);
            w.Write((ushort)0x10);
            w.Write((ushort)0);
            w.Write(rows);
        }
    }
}
