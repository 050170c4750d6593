// Stand-in for SQL Server, not the database engine: it speaks only the TDS that the repositories
// use (PRELOGIN, LOGIN7 and RPC calls of a stored procedure by name) and accepts any login. Each
// stored procedure of the schema runs as its one INSERT: the row is appended as a JSON line to
// <table>.jsonl in the folder that it is given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Stubs
{
    internal class SqlServerStandIn
    {
        /// <summary>
        /// Each procedure of the schema by name: the parameters it declares, its table, and the
        /// column that each parameter fills.
        /// </summary>
        private readonly Dictionary<string, (List<string> Parameters, string Table, List<(string Column, string Parameter)> Columns)> _procedures =
            new Dictionary<string, (List<string>, string, List<(string, string)>)>(StringComparer.OrdinalIgnoreCase);
        private readonly string _folder;
        private readonly object _write = new object();

        /// <summary>
        /// Learns every <c>CREATE PROCEDURE name @params AS INSERT INTO table (columns) VALUES
        /// (values)</c> of the schema file.
        /// </summary>
        public SqlServerStandIn(string schemaPath, string folder)
        {
            _folder = folder;
            string pattern = @"CREATE\s+PROCEDURE\s+(\w+)(.*?)\bAS\b.*?INSERT\s+INTO\s+(\w+)\s*\(([^)]*)\)\s*VALUES\s*\(([^)]*)\)";
            foreach (Match procedure in Regex.Matches(File.ReadAllText(schemaPath), pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                var parameters = Regex.Matches(procedure.Groups[2].Value, @"@(\w+)").Select(p => p.Groups[1].Value).ToList();
                var columns = procedure.Groups[4].Value.Split(',').Select(c => c.Trim())
                    .Zip(procedure.Groups[5].Value.Split(',').Select(v => v.Trim().TrimStart('@')))
                    .ToList();
                _procedures[procedure.Groups[1].Value] = (parameters, procedure.Groups[3].Value, columns);
            }
        }

        public void Start(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        /// <summary>
        /// Answers one client's messages until it closes the connection.
        /// </summary>
        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        (byte type, byte[] message) = ReadMessage(stream);
                        if (type == 0x12)
                            Send(stream, PreLoginAnswer());
                        else if (type == 0x10)
                            Send(stream, LoginAnswer());
                        else if (type == 0x03)
                            Send(stream, Call(message));
                        else
                            return;
                    }
                }
                catch (IOException)
                {
                    // The client closed the connection.
                }
            }
        }

        /// <summary>
        /// Reads one message, which may span several packets: each has an 8-byte header whose
        /// status bit 0 marks the last packet and whose bytes 2-3 give its length, big-endian.
        /// </summary>
        private static (byte, byte[]) ReadMessage(Stream stream)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            }
            while ((header[1] & 1) == 0);
            return (header[0], message.ToArray());
        }

        /// <summary>
        /// Sends a reply as one packet of type 4.
        /// </summary>
        private static void Send(Stream stream, byte[] payload)
        {
            int length = payload.Length + 8;
            stream.Write(new byte[] { 4, 1, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 });
            stream.Write(payload);
        }

        /// <summary>
        /// Options VERSION and ENCRYPTION = 2 (not supported), so the login and all after it go
        /// unencrypted.
        /// </summary>
        private static byte[] PreLoginAnswer()
        {
            return new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 };
        }

        /// <summary>
        /// ENVCHANGE with the SQL collation, LOGINACK for TDS 7.4, and DONE.
        /// </summary>
        private static byte[] LoginAnswer()
        {
            return Tokens(w =>
            {
                w.Write((byte)0xE3);
                w.Write((ushort)8);
                w.Write(new byte[] { 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
                string program = "stand-in";
                w.Write((byte)0xAD);
                w.Write((ushort)(10 + program.Length * 2));
                w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                WriteText(w, program, false);
                w.Write(new byte[] { 16, 0, 0, 0 });
                WriteDone(w, 0xFD, 0, 0);
            });
        }

        /// <summary>
        /// Runs an RPC request: ALL_HEADERS, the procedure name, option flags, then nvarchar
        /// parameters, each a name, a status byte, its type (0xE7, maximum length, collation) and
        /// its value.
        /// </summary>
        private byte[] Call(byte[] message)
        {
            var reader = new BinaryReader(new MemoryStream(message));
            reader.ReadBytes(reader.ReadInt32() - 4);
            string name = ReadText(reader, reader.ReadUInt16());
            reader.ReadUInt16();
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                string parameter = ReadText(reader, reader.ReadByte()).TrimStart('@');
                reader.ReadBytes(2);
                ushort maximumLength = reader.ReadUInt16();
                reader.ReadBytes(5);
                values[parameter] = maximumLength == 0xFFFF ? ReadMaxValue(reader) : ReadValue(reader);
            }

            if (!_procedures.TryGetValue(name, out var procedure))
                return Error(2812, 62, $"Could not find stored procedure '{name}'.", "");
            string unknown = values.Keys.FirstOrDefault(p => !procedure.Parameters.Contains(p, StringComparer.OrdinalIgnoreCase));
            if (unknown != null)
                return Error(8145, 2, $"@{unknown} is not a parameter for procedure {name}.", name);

            var row = procedure.Columns.ToDictionary(c => c.Column, c => values.GetValueOrDefault(c.Parameter));
            string line = JsonSerializer.Serialize(row);
            lock (_write)
            {
                File.AppendAllText(Path.Combine(_folder, procedure.Table + ".jsonl"), line + "\n");
            }
            Console.WriteLine($"{procedure.Table}: {line}");
            return Tokens(w =>
            {
                w.Write((byte)0x79);
                w.Write(0);
                WriteDone(w, 0xFE, 0x0010, 1);
            });
        }

        /// <summary>
        /// A 2-byte byte count (0xFFFF for NULL), then UTF-16LE text.
        /// </summary>
        private static string ReadValue(BinaryReader reader)
        {
            ushort length = reader.ReadUInt16();
            return length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
        }

        /// <summary>
        /// An nvarchar(max) value: an 8-byte total length (all ones for NULL), then chunks, each a
        /// 4-byte length and its bytes, ended by a zero-length chunk.
        /// </summary>
        private static string ReadMaxValue(BinaryReader reader)
        {
            if (reader.ReadUInt64() == ulong.MaxValue)
                return null;
            var text = new MemoryStream();
            for (int chunk = reader.ReadInt32(); chunk != 0; chunk = reader.ReadInt32())
                text.Write(reader.ReadBytes(chunk));
            return Encoding.Unicode.GetString(text.ToArray());
        }

        private static string ReadText(BinaryReader reader, int characters)
        {
            return Encoding.Unicode.GetString(reader.ReadBytes(characters * 2));
        }

        /// <summary>
        /// An ERROR token of severity 16, as SQL Server sends it, then DONEPROC with the error bit.
        /// </summary>
        private static byte[] Error(int number, byte state, string text, string procedure)
        {
            string server = "stand-in";
            return Tokens(w =>
            {
                w.Write((byte)0xAA);
                w.Write((ushort)(15 + (text.Length + server.Length + procedure.Length) * 2));
                w.Write(number);
                w.Write(new byte[] { state, 16 });
                WriteText(w, text, true);
                WriteText(w, server, false);
                WriteText(w, procedure, false);
                w.Write(1);
                WriteDone(w, 0xFE, 0x0002, 0);
            });
        }

        /// <summary>
        /// Text with its character count in front: 2 bytes when <paramref name="wide"/>, else 1.
        /// </summary>
        private static void WriteText(BinaryWriter writer, string text, bool wide)
        {
            if (wide)
                writer.Write((ushort)text.Length);
            else
                writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void WriteDone(BinaryWriter writer, byte token, ushort status, long rows)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(rows);
        }

        private static byte[] Tokens(Action<BinaryWriter> write)
        {
            var buffer = new MemoryStream();
            using (var writer = new BinaryWriter(buffer))
            {
                write(writer);
            }
            return buffer.ToArray();
        }
    }
}
