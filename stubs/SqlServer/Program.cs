// SQL Server 的替身（stand-in for SQL Server），不是 SQL Server。
// 在 127.0.0.1 上以 TDS 7.4 应答 System.Data.SqlClient，把每条语句（译成 MariaDB 的方言）交给 MariaDB 执行（MySqlConnector）。
// 只做本库的调用所需：PRELOGIN/LOGIN7、SQL 批处理、RPC（sp_executesql、存储过程）、SqlBulkCopy、事务管理请求；
// 类型 int、bigint、bit、float、datetime、uniqueidentifier、nvarchar。
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace SqlServerStandIn
{
    internal class Program
    {
        /// <summary>
        /// MariaDB 连接串（环境变量 MARIADB）
        /// </summary>
        public static readonly string MariaDb = Environment.GetEnvironmentVariable("MARIADB") ?? "Server=127.0.0.1;User ID=root;Database=dbo;AllowUserVariables=true";

        /// <summary>
        /// 参数：端口（默认 1433），其后为启动时执行的建表脚本
        /// </summary>
        private static void Main(string[] args)
        {
            using (var db = new MySqlConnection(MariaDb))
            {
                db.Open();
                foreach (var file in args.Skip(1))
                    new MySqlCommand(Session.Translate(File.ReadAllText(file)), db).ExecuteNonQuery();
            }
            var listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 1433);
            listener.Start();
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => new Session(client).Run()).Start();
            }
        }
    }

    /// <summary>
    /// 一个 TDS 连接；它的全部请求（含事务）都在同一个 MariaDB 连接上执行
    /// </summary>
    internal class Session
    {
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1);
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly TcpClient client;
        private readonly NetworkStream net;
        private readonly MySqlConnection db = new MySqlConnection(Program.MariaDb);
        private MemoryStream output;
        private BinaryWriter w;
        private int packetSize = 4096;
        private long tranId;
        private string bulkTable;

        public Session(TcpClient client)
        {
            this.client = client;
            net = client.GetStream();
        }

        #region 报文
        public void Run()
        {
            try
            {
                while (true)
                {
                    byte[] msg = ReadMessage(out byte type);
                    var r = new BinaryReader(new MemoryStream(msg), Encoding.Unicode);
                    output = new MemoryStream();
                    w = new BinaryWriter(output, Encoding.Unicode);
                    if (type == 0x12)
                        w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                    else if (type == 0x10)
                        Login(BitConverter.ToInt32(msg, 8));
                    else if (type == 0x06)
                        Done(0x20, 0, 0, 0xFD); // SqlBulkCopy 出错后发 attention，须回以 DONE_ATTN
                    else
                        Request(type, r);
                    Send();
                }
            }
            catch (Exception e)
            {
                if (!(e is IOException)) Console.Error.WriteLine(e);
            }
            finally
            {
                db.Dispose();
                client.Dispose();
            }
        }

        private byte[] ReadMessage(out byte type)
        {
            var ms = new MemoryStream();
            var header = new byte[8];
            do
            {
                net.ReadExactly(header);
                type = header[0];
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                net.ReadExactly(body);
                ms.Write(body);
            } while ((header[1] & 1) == 0);
            return ms.ToArray();
        }

        private void Send()
        {
            byte[] data = output.ToArray();
            int max = packetSize - 8, id = 1;
            for (int off = 0; ; off += max)
            {
                int n = Math.Min(max, data.Length - off);
                bool last = off + n >= data.Length;
                net.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id++, 0 });
                net.Write(data, off, n);
                if (last) break;
            }
        }

        /// <summary>
        /// Accepts any login: only the packet size is taken from the LOGIN7 body, and the user name
        /// and password are never checked, unlike SQL Server, which rejects a bad login; every
        /// session then reports dbo as its database.
        /// </summary>
        private void Login(int size)
        {
            packetSize = size;
            db.Open();
            EnvChange(1, "dbo", "master");
            Token(0xE3, b => { b.Write((byte)7); b.Write((byte)5); b.Write(Collation); b.Write((byte)0); });
            Token(0xAD, b => { b.Write((byte)1); b.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(b, "SQL Server stand-in"); b.Write(new byte[] { 16, 0, 0, 0 }); });
            EnvChange(4, size.ToString(), "4096");
            Done(0, 0, 0, 0xFD);
        }
        #endregion

        #region 请求
        private void Request(byte type, BinaryReader r)
        {
            bool rpc = type == 0x03;
            try
            {
                if (type != 0x07)
                    r.BaseStream.Position = r.ReadUInt32(); // ALL_HEADERS
                if (type == 0x01)
                    Batch(new string(r.ReadChars((int)(r.BaseStream.Length - r.BaseStream.Position) / 2)));
                else if (rpc)
                    Rpc(r);
                else if (type == 0x07)
                    Bulk(r);
                else if (type == 0x0E)
                    Transaction(r.ReadUInt16());
            }
            catch (Exception e)
            {
                string text = e.Message;
                Token(0xAA, b =>
                {
                    // The error number is MariaDB's own, or 50000 for any other exception, with a
                    // fixed state and severity, unlike SQL Server, which reports errors in its own
                    // numbering.
                    b.Write(e is MySqlException m ? m.Number : 50000);
                    b.Write((byte)1);
                    b.Write((byte)16);
                    b.Write((ushort)text.Length);
                    b.Write(Encoding.Unicode.GetBytes(text));
                    BVarChar(b, "stand-in");
                    BVarChar(b, "");
                    b.Write(1);
                });
                Done(0x02, 0, 0, (byte)(rpc ? 0xFE : 0xFD));
            }
        }

        private void Batch(string sql)
        {
            var bulk = Regex.Match(sql, @"^\s*insert\s+bulk\s+(.+?)\s*\(", RegexOptions.IgnoreCase);
            if (bulk.Success)
            {
                // Only the table name is kept; the column list and any options in the statement
                // are ignored, and the rows that follow are inserted under the column names given
                // in the BULK LOAD metadata.
                bulkTable = Translate(bulk.Groups[1].Value);
                Done(0, 0, 0, 0xFD);
                return;
            }
            Exec(Translate(sql), new List<MySqlParameter>(), false);
        }

        private void Rpc(BinaryReader r)
        {
            int nameLength = r.ReadUInt16();
            string proc = nameLength == 0xFFFF ? "sp_executesql#" + r.ReadUInt16() : new string(r.ReadChars(nameLength));
            r.ReadUInt16(); // OptionFlags
            var ps = new List<MySqlParameter>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string name = new string(r.ReadChars(r.ReadByte()));
                // Each parameter's status flags are discarded, and no values are ever sent back,
                // so output parameters stay unset, unlike SQL Server, which returns them after a
                // procedure call.
                r.ReadByte(); // StatusFlags
                var (t, len) = ReadType(r);
                ps.Add(new MySqlParameter(name, ReadValue(r, t, len)));
            }
            if (proc == "sp_executesql#10")
                Exec(Translate((string)ps[0].Value), ps.Skip(2).ToList(), true);
            else
                Exec("CALL " + Translate(proc) + "(" + string.Join(", ", ps.Select(p => p.ParameterName)) + ")", ps, true);
        }

        /// <summary>
        /// BULK LOAD：COLMETADATA 与 ROW 令牌，插入到 insert bulk 所指的表
        /// </summary>
        private void Bulk(BinaryReader r)
        {
            r.ReadByte(); // COLMETADATA
            var cols = new (byte type, int len, string name)[r.ReadUInt16()];
            for (int i = 0; i < cols.Length; i++)
            {
                r.ReadBytes(6); // UserType, Flags
                var (t, len) = ReadType(r);
                cols[i] = (t, len, new string(r.ReadChars(r.ReadByte())));
            }
            var ps = new List<MySqlParameter>();
            var rows = new List<string>();
            while (r.ReadByte() == 0xD1)
            {
                var names = new List<string>();
                foreach (var c in cols)
                {
                    names.Add("@p" + ps.Count);
                    ps.Add(new MySqlParameter(names[^1], ReadValue(r, c.type, c.len)));
                }
                rows.Add("(" + string.Join(", ", names) + ")");
            }
            Exec("INSERT INTO " + bulkTable + " (" + string.Join(", ", cols.Select(c => "`" + c.name + "`")) + ") VALUES " + string.Join(", ", rows), ps, false);
        }

        /// <summary>
        /// 事务管理请求：5 开始、7 提交、8 回滚；回以 ENVCHANGE 8、9、10，带 8 字节的事务描述符
        /// </summary>
        private void Transaction(ushort request)
        {
            if (request == 5) tranId++;
            using (var cmd = new MySqlCommand(request == 5 ? "START TRANSACTION" : request == 7 ? "COMMIT" : "ROLLBACK", db))
                cmd.ExecuteNonQuery();
            byte[] id = BitConverter.GetBytes(tranId);
            Token(0xE3, b =>
            {
                b.Write((byte)(request == 5 ? 8 : request == 7 ? 9 : 10));
                if (request == 5)
                {
                    b.Write((byte)8);
                    b.Write(id);
                    b.Write((byte)0);
                }
                else
                {
                    b.Write((byte)0);
                    b.Write((byte)8);
                    b.Write(id);
                }
            });
            Done(0, 0, 0, 0xFD);
        }

        /// <summary>
        /// 在 MariaDB 上执行，每个结果集回以 COLMETADATA、ROW 与 DONE，最后的 DONE 带受影响的行数
        /// </summary>
        private void Exec(string sql, List<MySqlParameter> ps, bool rpc)
        {
            int affected;
            using (var cmd = new MySqlCommand(sql, db))
            {
                cmd.Parameters.AddRange(ps.ToArray());
                using (var reader = cmd.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0) continue;
                        var types = new (byte type, byte len)[reader.FieldCount];
                        w.Write((byte)0x81);
                        w.Write((ushort)types.Length);
                        for (int i = 0; i < types.Length; i++)
                        {
                            types[i] = TypeOf(reader.GetFieldType(i));
                            w.Write(0);
                            // Every column is described this way whatever the MariaDB table
                            // declares, unlike SQL Server, which reports each column's real
                            // nullability and updatability.
                            w.Write((ushort)0x0005); // 可空、可更新
                            w.Write(types[i].type);
                            if (types[i].type == 0xE7)
                            {
                                w.Write((ushort)0xFFFF);
                                w.Write(Collation);
                            }
                            else
                                w.Write(types[i].len);
                            BVarChar(w, reader.GetName(i));
                        }
                        long count = 0;
                        for (; reader.Read(); count++)
                        {
                            w.Write((byte)0xD1);
                            for (int i = 0; i < types.Length; i++)
                                WriteValue(types[i].type, types[i].len, reader.GetValue(i));
                        }
                        Done(0x11, 0xC1, count, (byte)(rpc ? 0xFF : 0xFD));
                    } while (reader.NextResult());
                    reader.Close();
                    affected = reader.RecordsAffected;
                }
            }
            // No return status precedes this final DONE, even for procedure calls, unlike SQL
            // Server, which sends one after a stored procedure.
            Done((ushort)(affected >= 0 ? 0x10 : 0), 0, Math.Max(affected, 0), (byte)(rpc ? 0xFE : 0xFD));
        }
        #endregion

        #region T-SQL 译为 MariaDB
        /// <summary>
        /// 把本项目写的 T-SQL 与 SqlClient 自己发的语句译成 MariaDB 的方言
        /// </summary>
        public static string Translate(string sql)
        {
            const RegexOptions ci = RegexOptions.IgnoreCase | RegexOptions.Singleline;
            // Rewriting is done only by these patterns, so any other T-SQL reaches MariaDB
            // unchanged and succeeds or fails by MariaDB's rules, unlike SQL Server.
            sql = Regex.Replace(sql, @"SET\s+FMTONLY\s+ON;?(.*?)\s*SET\s+FMTONLY\s+OFF;?", "$1 LIMIT 0;", ci);
            sql = Regex.Replace(sql, @"SET\s+(FMTONLY|NO_BROWSETABLE)\s+(ON|OFF);?", "", ci);
            sql = Regex.Replace(sql, @"exec\s+\S*sp_tablecollations_100\s+N'(?:.*\.)?\[?(.+?)\]?'",
                "SELECT ORDINAL_POSITION colid, COLUMN_NAME name, NULL tds_collation_100, CAST(NULL AS CHAR) collation_name " +
                "FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = '$1' ORDER BY ORDINAL_POSITION", ci);
            sql = Regex.Replace(sql, @"@@trancount", "@@in_transaction", ci);
            sql = Regex.Replace(sql, @"\bNEWID\(\)", "UUID()", ci);
            sql = Regex.Replace(sql, @"\bGETDATE\(\)", "NOW()", ci);
            sql = Regex.Replace(sql, @"\[([^\]]*)\]", "`$1`");
            sql = Regex.Replace(sql, @"\buniqueidentifier\b", "CHAR(36)", ci);
            return Regex.Replace(sql, @"\bnvarchar\s*\(\s*max\s*\)", "LONGTEXT", ci);
        }
        #endregion

        #region 令牌与类型
        /// <summary>
        /// Column types come from the .NET type the MariaDB reader gives, so decimals are sent with
        /// the same type and width as doubles, and every text or unmatched type as an unbounded
        /// Unicode string, unlike SQL Server, which uses the declared column type.
        /// </summary>
        private static (byte type, byte len) TypeOf(Type t)
        {
            switch (Type.GetTypeCode(t))
            {
                case TypeCode.SByte: case TypeCode.Byte: case TypeCode.Int16: case TypeCode.UInt16: case TypeCode.Int32:
                    return (0x26, 4);
                case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64:
                    return (0x26, 8);
                case TypeCode.Boolean:
                    return (0x68, 1);
                case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal:
                    return (0x6D, 8);
                case TypeCode.DateTime:
                    return (0x6F, 8);
                default:
                    return t == typeof(Guid) ? ((byte)0x24, (byte)16) : ((byte)0xE7, (byte)0);
            }
        }

        private void WriteValue(byte type, byte len, object v)
        {
            if (type == 0xE7)
            {
                if (v is DBNull)
                {
                    w.Write(ulong.MaxValue);
                    return;
                }
                byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                w.Write((ulong)text.Length);
                if (text.Length > 0)
                {
                    w.Write(text.Length);
                    w.Write(text);
                }
                w.Write(0);
                return;
            }
            w.Write(v is DBNull ? (byte)0 : len);
            if (v is DBNull) return;
            if (type == 0x26 && len == 4) w.Write(Convert.ToInt32(v));
            else if (type == 0x26) w.Write(Convert.ToInt64(v));
            else if (type == 0x68) w.Write(Convert.ToBoolean(v));
            else if (type == 0x6D) w.Write(Convert.ToDouble(v));
            else if (type == 0x24) w.Write(((Guid)v).ToByteArray());
            else
            {
                var d = Convert.ToDateTime(v);
                w.Write((d.Date - Epoch).Days);
                w.Write((uint)Math.Round(d.TimeOfDay.Ticks * 3 / 100000.0));
            }
        }

        private static (byte type, int len) ReadType(BinaryReader r)
        {
            byte t = r.ReadByte();
            if (t != 0xE7) return (t, r.ReadByte());
            int len = r.ReadUInt16();
            r.ReadBytes(5); // 排序规则
            return (t, len);
        }

        private static object ReadValue(BinaryReader r, byte type, int len)
        {
            if (type == 0xE7 && len == 0xFFFF)
            {
                if (r.ReadUInt64() == ulong.MaxValue) return DBNull.Value;
                var text = new MemoryStream();
                for (uint n; (n = r.ReadUInt32()) > 0;)
                    text.Write(r.ReadBytes((int)n));
                return Encoding.Unicode.GetString(text.ToArray());
            }
            if (type == 0xE7)
            {
                int n = r.ReadUInt16();
                return n == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(n));
            }
            int size = r.ReadByte();
            if (size == 0) return DBNull.Value;
            switch (type)
            {
                case 0x26: return size == 8 ? r.ReadInt64() : size == 4 ? r.ReadInt32() : size == 2 ? r.ReadInt16() : r.ReadByte();
                case 0x68: return r.ReadByte() != 0;
                case 0x6D: return size == 8 ? r.ReadDouble() : r.ReadSingle();
                case 0x6F: return Epoch.AddDays(r.ReadInt32()).AddTicks(r.ReadUInt32() * 100000L / 3);
                case 0x24: return new Guid(r.ReadBytes(16));
            }
            throw new NotSupportedException("TDS type 0x" + type.ToString("X2") + " is not supported by the stand-in");
        }

        private void Done(ushort status, ushort command, long count, byte token)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }

        private void EnvChange(byte type, string newValue, string oldValue)
        {
            Token(0xE3, b => { b.Write(type); BVarChar(b, newValue); BVarChar(b, oldValue); });
        }

        private void Token(byte token, Action<BinaryWriter> body)
        {
            var ms = new MemoryStream();
            using (var b = new BinaryWriter(ms, Encoding.Unicode))
                body(b);
            byte[] data = ms.ToArray();
            w.Write(token);
            w.Write((ushort)data.Length);
            w.Write(data);
        }

        private static void BVarChar(BinaryWriter b, string s)
        {
            b.Write((byte)s.Length);
            b.Write(Encoding.Unicode.GetBytes(s));
        }
        #endregion
    }
}
