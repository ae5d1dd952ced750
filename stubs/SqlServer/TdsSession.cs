// Parte dello stand-in di SQL Server (vedi Program.cs): una connessione TDS, legata a una connessione MariaDB.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace PelteMex.Stubs.SqlServer
{
    partial class TdsSession
    {
        #region Private Members
        /// <summary>
        /// The login reply gives 4096 as both the old and the new packet size, whatever the client
        /// asks for in LOGIN7, unlike SQL Server, which adopts the size the client requests.
        /// </summary>
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly Encoding Ansi = Encoding.GetEncoding(1252);

        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly string mariaDb;
        private MySqlConnection db;
        #endregion

        private class Parameter
        {
            public string Name;
            public bool Output;
            public byte Type;
            public object Value;
            public string Variable;
        }

        public TdsSession(TcpClient client, string mariaDb)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.mariaDb = mariaDb;
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = ReadMessage(out type)) != null)
                {
                    switch (type)
                    {
                        case 0x12: SendPreLogin(); break;
                        case 0x10: Login(); break;
                        case 0x01: Batch(message); break;
                        case 0x03: Rpc(message); break;
                        // An attention message is only acknowledged with a DONE carrying the
                        // attention flag. A request here has already run to the end before the
                        // next message is read, whereas SQL Server stops the request that is
                        // running.
                        case 0x06: Send(w => Done(w, 0xFD, 0x20, 0)); break;
                        default: Send(w => Done(w, 0xFD, 0, 0)); break;
                    }
                }
            }
            catch (IOException) { }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
            }
            finally
            {
                if (db != null) db.Dispose();
                client.Close();
            }
        }

        #region Packets
        private byte[] ReadMessage(out byte type)
        {
            MemoryStream payload = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadFully(header, 8)) return null;
                type = header[0];
                int length = (header[2] << 8) | header[3];
                byte[] body = new byte[length - 8];
                if (!ReadFully(body, body.Length)) return null;
                payload.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) return payload.ToArray();
            }
        }

        private bool ReadFully(byte[] buffer, int count)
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

        private void Send(Action<BinaryWriter> tokens)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms, Encoding.Unicode);
            tokens(w);
            w.Flush();
            byte[] data = ms.ToArray();
            int offset = 0;
            byte packetId = 1;
            do
            {
                int chunk = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + chunk >= data.Length;
                byte[] packet = new byte[chunk + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((chunk + 8) >> 8);
                packet[3] = (byte)(chunk + 8);
                // Bytes 4 and 5 of the header (the SPID) stay zero, while SQL Server writes the
                // session id there.
                packet[6] = packetId++;
                Array.Copy(data, offset, packet, 8, chunk);
                stream.Write(packet, 0, packet.Length);
                offset += chunk;
            } while (offset < data.Length);
        }
        #endregion

        #region Login
        private void SendPreLogin()
        {
            // VERSION, ENCRYPTION (non supportata), INSTOPT, THREADID, MARS, terminatore
            byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            Send(w =>
            {
                int offset = options.Length * 5 + 1;
                for (int i = 0; i < options.Length; i++)
                {
                    w.Write((byte)i);
                    WriteBigEndian(w, (ushort)offset);
                    WriteBigEndian(w, (ushort)options[i].Length);
                    offset += options[i].Length;
                }
                w.Write((byte)0xFF);
                foreach (byte[] option in options) w.Write(option);
            });
        }

        /// <summary>
        /// The LOGIN7 message is never read, so any user name and password succeed as long as the
        /// MariaDB connection opens, whereas SQL Server checks the credentials.
        /// </summary>
        private void Login()
        {
            try
            {
                db = new MySqlConnection(mariaDb);
                db.Open();
            }
            catch (Exception ex)
            {
                Send(w => { Error(w, 18456, "Accesso non riuscito: " + ex.Message); Done(w, 0xFD, 0x02, 0); });
                return;
            }
            Send(w =>
            {
                EnvChange(w, 1, BVarchar(db.Database), BVarchar(""));
                EnvChange(w, 7, BVarbyte(Collation), BVarbyte(new byte[0]));
                EnvChange(w, 4, BVarchar(PacketSize.ToString()), BVarchar(PacketSize.ToString()));
                byte[] name = BVarchar("SQL Server stand-in");
                w.Write((byte)0xAD);
                w.Write((ushort)(1 + 4 + name.Length + 4));
                w.Write((byte)1);
                w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                w.Write(name);
                w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
                Done(w, 0xFD, 0, 0);
            });
        }
        #endregion

        #region Requests
        private void Batch(byte[] message)
        {
            int headers = BitConverter.ToInt32(message, 0);
            string sql = Encoding.Unicode.GetString(message, headers, message.Length - headers);
            Execute(sql, new List<Parameter>(), false, null);
        }

        private void Rpc(byte[] message)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            r.BaseStream.Position = BitConverter.ToInt32(message, 0);
            ushort nameLength = r.ReadUInt16();
            string procName = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
            r.ReadUInt16();
            List<Parameter> parameters = new List<Parameter>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                parameters.Add(ReadParameter(r));
            }

            if (procName.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                string sql = (string)parameters[0].Value;
                Execute(sql, parameters.GetRange(Math.Min(2, parameters.Count), Math.Max(0, parameters.Count - 2)), true, null);
            }
            else
            {
                // Procedura per nome: parametri per posizione, quelli di uscita in variabili di sessione
                StringBuilder call = new StringBuilder();
                for (int i = 0; i < parameters.Count; i++)
                {
                    parameters[i].Variable = (parameters[i].Output ? "@__out" : "@__in") + i;
                    if (parameters[i].Output)
                    {
                        call.Insert(0, String.Format("SET {0} = NULL; ", parameters[i].Variable));
                    }
                    call.Append(i == 0 ? "CALL " + procName + "(" : ", ").Append(parameters[i].Variable);
                }
                call.Append(parameters.Count == 0 ? "CALL " + procName + "()" : ")");
                Execute(call.ToString(), parameters.FindAll(p => !p.Output), true, parameters.FindAll(p => p.Output));
            }
        }

        private void Execute(string sql, List<Parameter> parameters, bool isRpc, List<Parameter> outputs)
        {
            byte partialDone = (byte)(isRpc ? 0xFF : 0xFD);
            try
            {
                using (MySqlCommand cmd = new MySqlCommand(Regex.Replace(sql, @"\[([^\]]+)\]", "`$1`"), db))
                {
                    foreach (Parameter p in parameters)
                    {
                        object value = p.Value is Guid ? p.Value.ToString() : p.Value;
                        cmd.Parameters.AddWithValue(p.Variable ?? p.Name, value ?? DBNull.Value);
                    }
                    List<Action<BinaryWriter>> results = new List<Action<BinaryWriter>>();
                    int affected;
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                            {
                                results.Add(ResultSet(reader, partialDone));
                            }
                        } while (reader.NextResult());
                        affected = reader.RecordsAffected;
                    }
                    object[] outValues = new object[outputs == null ? 0 : outputs.Count];
                    for (int i = 0; i < outValues.Length; i++)
                    {
                        using (MySqlCommand sel = new MySqlCommand("SELECT " + outputs[i].Variable, db))
                        {
                            outValues[i] = sel.ExecuteScalar();
                        }
                    }
                    Send(w =>
                    {
                        foreach (Action<BinaryWriter> result in results) result(w);
                        if (isRpc)
                        {
                            w.Write((byte)0x79);
                            w.Write(0);
                            for (int i = 0; i < outValues.Length; i++) ReturnValue(w, outputs[i], outValues[i]);
                        }
                        Done(w, (byte)(isRpc ? 0xFE : 0xFD), (ushort)(affected >= 0 ? 0x10 : 0), Math.Max(affected, 0));
                    });
                }
            }
            catch (MySqlException ex)
            {
                Console.Error.WriteLine("{0}: {1}", ex.Message, sql);
                // Every MariaDB failure is sent as error 50000 with MariaDB's message text, unlike
                // SQL Server, which sends the number of the specific error.
                Send(w => { Error(w, 50000, ex.Message); Done(w, (byte)(isRpc ? 0xFE : 0xFD), 0x02, 0); });
            }
        }
        #endregion
    }
}
