// Parte dello stand-in di SQL Server (vedi Program.cs): lettura dei parametri RPC e scrittura dei token TDS.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MySqlConnector;

namespace PelteMex.Stubs.SqlServer
{
    partial class TdsSession
    {
        private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);

        #region Parametri RPC
        private Parameter ReadParameter(BinaryReader r)
        {
            Parameter p = new Parameter();
            p.Name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            p.Output = (r.ReadByte() & 0x01) != 0;
            p.Type = r.ReadByte();
            switch (p.Type)
            {
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x24: // GUIDN
                case 0x6F: // DATETIMN
                case 0x6D: // FLTN
                    {
                        r.ReadByte();
                        byte[] data = r.ReadBytes(r.ReadByte());
                        p.Value = data.Length == 0 ? null : FixedValue(p.Type, data);
                        break;
                    }
                case 0x6A: // DECIMALN
                case 0x6C: // NUMERICN
                    {
                        r.ReadByte();
                        r.ReadByte();
                        byte scale = r.ReadByte();
                        byte[] data = r.ReadBytes(r.ReadByte());
                        if (data.Length > 0)
                        {
                            byte[] magnitude = new byte[16];
                            Array.Copy(data, 1, magnitude, 0, data.Length - 1);
                            decimal d = new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4), BitConverter.ToInt32(magnitude, 8), data[0] == 0, scale);
                            p.Value = d;
                        }
                        break;
                    }
                case 0xE7: // NVARCHAR
                case 0xEF: // NCHAR
                case 0xA7: // VARCHAR
                case 0xAF: // CHAR
                case 0xA5: // VARBINARY
                    {
                        ushort maxLength = r.ReadUInt16();
                        if (p.Type != 0xA5) r.ReadBytes(5);
                        byte[] data = maxLength == 0xFFFF ? ReadPlp(r) : ReadUShortBytes(r);
                        p.Value = data == null ? null : p.Type == 0xA5 ? (object)data : (p.Type & 0x40) != 0 ? Encoding.Unicode.GetString(data) : Ansi.GetString(data);
                        break;
                    }
                case 0x63: // NTEXT
                case 0x23: // TEXT
                    {
                        r.ReadInt32();
                        r.ReadBytes(5);
                        int length = r.ReadInt32();
                        p.Value = length < 0 ? null : p.Type == 0x63 ? Encoding.Unicode.GetString(r.ReadBytes(length)) : Ansi.GetString(r.ReadBytes(length));
                        break;
                    }
                default:
                    // Only the parameter types listed above are read, and any other type code,
                    // such as money or datetime2, throws here, whereas SQL Server accepts them.
                    throw new NotSupportedException(String.Format("Tipo TDS 0x{0:X2} non gestito", p.Type));
            }
            return p;
        }

        private static byte[] ReadUShortBytes(BinaryReader r)
        {
            ushort length = r.ReadUInt16();
            return length == 0xFFFF ? null : r.ReadBytes(length);
        }

        private static byte[] ReadPlp(BinaryReader r)
        {
            ulong total = r.ReadUInt64();
            if (total == UInt64.MaxValue) return null;
            MemoryStream ms = new MemoryStream();
            int chunk;
            while ((chunk = r.ReadInt32()) > 0)
            {
                ms.Write(r.ReadBytes(chunk), 0, chunk);
            }
            return ms.ToArray();
        }

        private static object FixedValue(byte type, byte[] data)
        {
            switch (type)
            {
                case 0x68: return data[0] != 0;
                case 0x24: return new Guid(data);
                case 0x6D: return data.Length == 8 ? BitConverter.ToDouble(data, 0) : BitConverter.ToSingle(data, 0);
                case 0x6F:
                    return data.Length == 8
                        ? BaseDate.AddDays(BitConverter.ToInt32(data, 0)).AddMilliseconds(BitConverter.ToInt32(data, 4) * 10 / 3.0)
                        : BaseDate.AddDays(BitConverter.ToUInt16(data, 0)).AddMinutes(BitConverter.ToUInt16(data, 2));
                default:
                    if (data.Length == 1) return (int)data[0];
                    if (data.Length == 2) return (int)BitConverter.ToInt16(data, 0);
                    if (data.Length == 4) return BitConverter.ToInt32(data, 0);
                    return BitConverter.ToInt64(data, 0);
            }
        }
        #endregion

        #region Risultati
        private Action<BinaryWriter> ResultSet(MySqlDataReader reader, byte doneToken)
        {
            int count = reader.FieldCount;
            Type[] types = new Type[count];
            string[] names = new string[count];
            for (int i = 0; i < count; i++)
            {
                types[i] = reader.GetFieldType(i);
                names[i] = reader.GetName(i);
            }
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[count];
                reader.GetValues(row);
                rows.Add(row);
            }
            return w =>
            {
                w.Write((byte)0x81);
                w.Write((ushort)count);
                for (int i = 0; i < count; i++)
                {
                    // Every column goes out with user type 0 and flags 0x0001, nullable, whatever
                    // the source column allows; SQL Server sets these flags for each column.
                    w.Write(0);
                    w.Write((ushort)0x0001);
                    TypeInfo(w, types[i]);
                    w.Write(BVarchar(names[i]));
                }
                foreach (object[] row in rows)
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < count; i++) Value(w, types[i], row[i]);
                }
                Done(w, doneToken, 0x11, rows.Count);
            };
        }

        private void ReturnValue(BinaryWriter w, Parameter p, object value)
        {
            // The type sent back for an output parameter comes from its type code only for INTN
            // and BITN, and otherwise from the runtime type of the value, with string for null;
            // SQL Server describes it by the parameter's declared type.
            Type type = p.Type == 0x26 ? typeof(int) : p.Type == 0x68 ? typeof(bool) : value == null || value is DBNull ? typeof(string) : value.GetType();
            if (type == typeof(int) && value != null && !(value is DBNull)) value = Convert.ToInt32(value);
            if (type == typeof(bool) && value != null && !(value is DBNull)) value = Convert.ToBoolean(value);
            w.Write((byte)0xAC);
            w.Write((ushort)0);
            w.Write(BVarchar(p.Name));
            w.Write((byte)0x01);
            w.Write(0);
            w.Write((ushort)0x0001);
            TypeInfo(w, type);
            Value(w, type, value);
        }

        private static void TypeInfo(BinaryWriter w, Type type)
        {
            // Values are described with only a few fixed types. Every integer becomes a 4- or
            // 8-byte INTN, decimal and float become an 8-byte float, and anything else becomes
            // nvarchar(max). SQL Server instead keeps each column's own type, precision and
            // length.
            if (type == typeof(Guid)) w.Write(new byte[] { 0x24, 16 });
            else if (type == typeof(DateTime)) w.Write(new byte[] { 0x6F, 8 });
            else if (type == typeof(bool)) w.Write(new byte[] { 0x68, 1 });
            else if (type == typeof(int) || type == typeof(short) || type == typeof(byte) || type == typeof(sbyte) || type == typeof(ushort)) w.Write(new byte[] { 0x26, 4 });
            else if (type == typeof(long) || type == typeof(uint) || type == typeof(ulong)) w.Write(new byte[] { 0x26, 8 });
            else if (type == typeof(double) || type == typeof(float) || type == typeof(decimal)) w.Write(new byte[] { 0x6D, 8 });
            else
            {
                w.Write((byte)0xE7);
                w.Write((ushort)0xFFFF);
                w.Write(Collation);
            }
        }

        private static void Value(BinaryWriter w, Type type, object value)
        {
            bool isNull = value == null || value is DBNull;
            if (type == typeof(Guid))
            {
                w.Write((byte)(isNull ? 0 : 16));
                if (!isNull) w.Write(((Guid)value).ToByteArray());
            }
            else if (type == typeof(DateTime))
            {
                w.Write((byte)(isNull ? 0 : 8));
                if (!isNull)
                {
                    DateTime dt = (DateTime)value;
                    w.Write((dt.Date - BaseDate).Days);
                    w.Write((int)Math.Min(25919999, Math.Round(dt.TimeOfDay.TotalMilliseconds * 0.3)));
                }
            }
            else if (type == typeof(bool))
            {
                w.Write((byte)(isNull ? 0 : 1));
                if (!isNull) w.Write((byte)(Convert.ToBoolean(value) ? 1 : 0));
            }
            else if (type == typeof(int) || type == typeof(short) || type == typeof(byte) || type == typeof(sbyte) || type == typeof(ushort))
            {
                w.Write((byte)(isNull ? 0 : 4));
                if (!isNull) w.Write(Convert.ToInt32(value));
            }
            else if (type == typeof(long) || type == typeof(uint) || type == typeof(ulong))
            {
                w.Write((byte)(isNull ? 0 : 8));
                if (!isNull) w.Write(Convert.ToInt64(value));
            }
            else if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
            {
                w.Write((byte)(isNull ? 0 : 8));
                if (!isNull) w.Write(Convert.ToDouble(value));
            }
            else if (isNull)
            {
                w.Write(UInt64.MaxValue);
            }
            else
            {
                byte[] data = Encoding.Unicode.GetBytes(Convert.ToString(value));
                w.Write((ulong)data.Length);
                if (data.Length > 0)
                {
                    w.Write(data.Length);
                    w.Write(data);
                }
                w.Write(0);
            }
        }
        #endregion

        #region Token
        private static void Done(BinaryWriter w, byte token, ushort status, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }

        private static void Error(BinaryWriter w, int number, string message)
        {
            byte[] text = Encoding.Unicode.GetBytes(message);
            byte[] server = BVarchar("stand-in");
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + server.Length + 1 + 4));
            w.Write(number);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)message.Length);
            w.Write(text);
            w.Write(server);
            w.Write((byte)0);
            w.Write(1);
        }

        private static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + newValue.Length + oldValue.Length));
            w.Write(type);
            w.Write(newValue);
            w.Write(oldValue);
        }

        private static byte[] BVarchar(string value)
        {
            byte[] text = Encoding.Unicode.GetBytes(value ?? String.Empty);
            byte[] result = new byte[text.Length + 1];
            result[0] = (byte)(text.Length / 2);
            Array.Copy(text, 0, result, 1, text.Length);
            return result;
        }

        private static byte[] BVarbyte(byte[] value)
        {
            byte[] result = new byte[value.Length + 1];
            result[0] = (byte)value.Length;
            Array.Copy(value, 0, result, 1, value.Length);
            return result;
        }

        private static void WriteBigEndian(BinaryWriter w, ushort value)
        {
            w.Write((byte)(value >> 8));
            w.Write((byte)value);
        }
        #endregion
    }
}
