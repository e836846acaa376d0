// Microsoft SQL Server için yer tutucu (stand-in): TDS protokolünün (MS-TDS) PriroTro'nun SQL
// istemcisinin kullandığı alt kümesini konuşur; gelen T-SQL'i birkaç düzenli ifadeyle çevirip
// MariaDB'ye (localhost:3306) verir. Kullanım: dotnet SqlServerStub.dll [port]  (varsayılan 1433)
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace SqlServerStub;

static class Program
{
    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 1433, acik = 0;
        // Listens only on the IPv4 and IPv6 loopback addresses, so only local clients can connect,
        // unlike SQL Server, which can accept remote connections. If neither address binds, the
        // process exits with code 1.
        foreach (var ip in new[] { IPAddress.Loopback, IPAddress.IPv6Loopback })
            try
            {
                var l = new TcpListener(ip, port);
                l.Start();
                acik++;
                new Thread(() => { while (true) new Thread(new Oturum(l.AcceptTcpClient()).Calis) { IsBackground = true }.Start(); }) { IsBackground = true }.Start();
                Console.WriteLine($"Dinleniyor: {new IPEndPoint(ip, port)}");
            }
            catch (SocketException e) { Console.Error.WriteLine($"{ip} dinlenemedi: {e.Message}"); }
        if (acik == 0) Environment.Exit(1);
        Thread.Sleep(Timeout.Infinite);
    }
}

// Tek istemci bağlantısı; oturum boyunca tek bir MariaDB bağlantısı tutar.
sealed class Oturum(TcpClient tcp)
{
    static readonly byte[] Kolasyon = [0x09, 0x04, 0xD0, 0x00, 0x34]; // SQL_Latin1_General_CP1_CI_AS
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    readonly NetworkStream ns = tcp.GetStream();
    readonly BinaryWriter w = new(new MemoryStream()); // yanıt tamponu
    MemoryStream O => (MemoryStream)w.BaseStream;
    MySqlConnection? my;
    string girisDb = "master";
    int paket = 4096;

    public void Calis()
    {
        try
        {
            for (bool devam = true; devam; Gonder())
            {
                var (tip, st, v) = Oku();
                try
                {
                    switch (tip)
                    {
                        case 18: w.Write([0, 0, 16, 0, 6, 1, 0, 22, 0, 1, 4, 0, 23, 0, 1, 0xFF, 16, 0, 3, 0xE8, 0, 0, 2, 0]); break; // PRELOGIN: şifreleme yok (ENCRYPT_NOT_SUP)
                        case 16: devam = Giris(v); break;
                        case 1: Sifirla(st); Calistir(Cevir(Encoding.Unicode.GetString(v[Atla(v)..]), []), false); break;
                        case 3: Sifirla(st); Rpc(v); break;
                        case 6: Done(0xFD, 0x20, 0); break; // ATTENTION: yalnızca onay
                        default: throw new NotSupportedException($"Desteklenmeyen TDS paketi: {tip}");
                    }
                }
                catch (Exception e) when (tip != 16) { O.SetLength(0); Hata(50000, 16, e.Message); Done(0xFD, 2, 0); }
            }
        }
        catch (Exception e) when (e is IOException or SocketException) { }
        catch (Exception e) { Console.Error.WriteLine(e); }
        finally { my?.Dispose(); tcp.Dispose(); }
    }

    (byte, byte, byte[]) Oku() // çok paketli mesajlar EOM bitine kadar birleştirilir
    {
        var ms = new MemoryStream();
        byte[] h;
        byte st = 0;
        do { h = Tam(8); st |= h[1]; ms.Write(Tam((h[2] << 8 | h[3]) - 8)); } while ((h[1] & 1) == 0);
        return (h[0], st, ms.ToArray());
    }

    byte[] Tam(int n) { var b = new byte[n]; ns.ReadExactly(b); return b; }

    void Gonder()
    {
        var d = O.ToArray();
        var c = new MemoryStream();
        O.SetLength(0);
        for (int i = 0, k, id = 1; i == 0 || i < d.Length; i += k, id++)
        {
            k = Math.Min(paket - 8, d.Length - i);
            c.Write([4, (byte)(i + k == d.Length ? 1 : 0), (byte)((k + 8) >> 8), (byte)(k + 8), 0, 0, (byte)id, 0]);
            c.Write(d, i, k);
        }
        ns.Write(c.ToArray());
    }

    bool Giris(byte[] v) // LOGIN7: kullanıcı/parola MariaDB'ye açılan bağlantıyla denetlenir
    {
        string Al(int i, bool sifre = false)
        {
            var b = v.AsSpan(BitConverter.ToUInt16(v, i), BitConverter.ToUInt16(v, i + 2) * 2).ToArray();
            if (sifre) for (int k = 0; k < b.Length; k++) { int x = b[k] ^ 0xA5; b[k] = (byte)(x << 4 | x >> 4); }
            return Encoding.Unicode.GetString(b);
        }
        string kul = Al(40), db = Al(68);
        if (BitConverter.ToInt32(v, 8) is >= 512 and <= 32767 and var ps) paket = ps;
        if (db.Length > 0) girisDb = db;
        try
        {
            my = new MySqlConnection(new MySqlConnectionStringBuilder
            {
                Server = "localhost", Port = 3306, UserID = kul, Password = Al(44, true), SslMode = MySqlSslMode.None,
                AllowUserVariables = true, ConvertZeroDateTime = true, GuidFormat = MySqlGuidFormat.None, DefaultCommandTimeout = 0,
            }.ConnectionString);
            my.Open();
        }
        catch (MySqlException e)
        {
            // Unless access was denied, the MariaDB error text is appended, so the message can
            // differ from SQL Server's own login failure text.
            return Red(18456, 14, $"Login failed for user '{kul}'." + (e.ErrorCode == MySqlErrorCode.AccessDenied ? "" : " " + e.Message));
        }
        try { my.ChangeDatabase(girisDb); }
        catch (MySqlException) { return Red(4060, 11, $"Cannot open database \"{girisDb}\" requested by the login. The login failed."); }
        Env(1, girisDb, "master");
        Tok(0xE3, () => w.Write([7, 5, .. Kolasyon, 0]));
        Tok(0xAD, () => { w.Write([1, 0x74, 0, 0, 4]); Bs("Microsoft SQL Server"); w.Write([16, 0, 3, 0xE8]); }); // LOGINACK, TDS 7.4
        Env(4, $"{paket}", $"{paket}");
        Done(0xFD, 0, 0);
        return true;
    }

    bool Red(int no, int sinif, string m) { Hata(no, sinif, m); Done(0xFD, 2, 0); return false; }

    // Havuzdan yeniden kullanılan bağlantı (RESETCONNECTION) girişteki veritabanına döner.
    void Sifirla(byte st) { if ((st & 0x18) != 0) try { my!.ChangeDatabase(girisDb); } catch (MySqlException) { } }

    static int Atla(byte[] v) => v.Length >= 4 && BitConverter.ToInt32(v) is >= 4 and var h && h <= v.Length ? h : 0; // ALL_HEADERS

    void Rpc(byte[] v)
    {
        int p = Atla(v) + 2, n = BitConverter.ToUInt16(v, p - 2);
        string ad = n == 0xFFFF ? "#" + BitConverter.ToUInt16(v, p) : Encoding.Unicode.GetString(v, p, n * 2);
        p += (n == 0xFFFF ? 2 : n * 2) + 2;
        var par = new List<(string Ad, object? D)>();
        while (p < v.Length && v[p] < 0x80)
        {
            int k = v[p];
            string pa = Encoding.Unicode.GetString(v, p + 1, k * 2);
            p += k * 2 + 2; // ad + durum baytı
            par.Add((pa, Deger(v, ref p)));
        }
        // Only sp_executesql, by name or as procedure id 10, runs as a statement. Its parameter
        // declaration list is ignored, and the remaining parameters are pasted in as literals
        // rather than bound. Any other procedure becomes a MariaDB CALL with literal arguments,
        // and no output parameters are ever returned.
        Calistir(ad == "#10" || ad.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase)
            ? Cevir((string)par[0].D!, par.Skip(2).ToDictionary(x => x.Ad, x => Literal(x.D), StringComparer.OrdinalIgnoreCase))
            : $"CALL {Cevir(ad, [])}({string.Join(",", par.Select(x => Literal(x.D)))})", true);
    }

    // RPC parametresinin TYPE_INFO'su ve değeri
    static object? Deger(byte[] v, ref int p)
    {
        byte t = v[p++];
        int n, sc = 0;
        byte[] b;
        switch (t)
        {
            case 0x26 or 0x68 or 0x6D or 0x6F: // INTN, BITN, FLTN, DATETIMN
                n = v[++p];
                b = v[++p..(p += n)];
                return n == 0 ? null : t switch
                {
                    0x68 => b[0] != 0,
                    0x6D => n == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b),
                    0x6F => new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3)),
                    _ => n switch { 1 => b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => (object)BitConverter.ToInt64(b) },
                };
            case 0x6A or 0x6C: // DECIMALN, NUMERICN
                sc = v[p += 2];
                n = v[++p];
                b = v[++p..(p += n)];
                if (n == 0) return null;
                var d = new BigInteger(b.AsSpan(1), true).ToString().PadLeft(sc + 1, '0');
                return decimal.Parse((b[0] == 0 ? "-" : "") + (sc > 0 ? d.Insert(d.Length - sc, ".") : d), Inv);
            case 0x28 or 0x2A: // DATEN, DATETIME2N
                if (t == 0x2A) sc = v[p++];
                n = v[p++];
                b = v[p..(p += n)];
                if (n == 0) return null;
                long z = 0;
                for (int i = n - 4; i >= 0; i--) z = z << 8 | b[i];
                return new DateTime((b[n - 3] | b[n - 2] << 8 | b[n - 1] << 16) * TimeSpan.TicksPerDay + z * (long)Math.Pow(10, 7 - sc));
            case 0x63: // NTEXT (uzun sp_executesql metni)
                n = BitConverter.ToInt32(v, p += 9);
                p += 4;
                return n < 0 ? null : Cikar(t, v[p..(p += n)]);
            case 0xE7 or 0xEF or 0xA7 or 0xAF or 0xA5 or 0xAD: // N/VAR/CHAR, VAR/BINARY
                int mx = BitConverter.ToUInt16(v, p);
                p += t is 0xA5 or 0xAD ? 2 : 7;
                if (mx != 0xFFFF)
                    return (n = BitConverter.ToUInt16(v, (p += 2) - 2)) == 0xFFFF ? null : Cikar(t, v[p..(p += n)]);
                if (BitConverter.ToInt64(v, (p += 8) - 8) == -1) return null; // PLP: toplam uzunluk, sonra parçalar
                var ms = new MemoryStream();
                for (; (n = BitConverter.ToInt32(v, p)) > 0; p += 4 + n) ms.Write(v, p + 4, n);
                p += 4;
                return Cikar(t, ms.ToArray());
            default: throw new NotSupportedException($"Desteklenmeyen parametre tipi: 0x{t:X2}");
        }
    }

    static object Cikar(byte t, byte[] b) =>
        t is 0xA5 or 0xAD ? b : (t is 0x63 or 0xE7 or 0xEF ? Encoding.Unicode : Encoding.Latin1).GetString(b);

    static string Literal(object? x) => x switch
    {
        null => "NULL",
        bool b => b ? "1" : "0",
        DateTime d => d.ToString("\\'yyyy-MM-dd HH:mm:ss.ffffff\\'", Inv),
        byte[] b => "X'" + Convert.ToHexString(b) + "'",
        sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal => Convert.ToString(x, Inv)!,
        _ => "'" + Convert.ToString(x, Inv)!.Replace("\\", "\\\\").Replace("'", "''") + "'",
    };

    // T-SQL → MariaDB: dizgeler ve parametreler yer tutucuya alınır (yorumlar atılır), kalan koda birkaç düzenli ifade uygulanır.
    static string Cevir(string sql, Dictionary<string, string> par)
    {
        var lit = new List<string>();
        string Yer(string s) { lit.Add(s); return $"\x01{lit.Count - 1}\x02"; }
        var k = Regex.Replace(sql, @"(\bLIKE\s+)?(?:(?<!\w)N)?'((?:[^']|'')*)'|--[^\n]*|/\*[\s\S]*?\*/|(?<!@)@\w+", m =>
            m.Value[0] == '@' ? (par.TryGetValue(m.Value, out var l) ? Yer(l) : m.Value)
            : !m.Groups[2].Success ? " " // LIKE 'vw[_]%' → 'vw\_%'
            : m.Groups[1].Value + Yer(Regex.Replace(Literal(m.Groups[2].Value.Replace("''", "'")), m.Groups[1].Success ? @"\[([_%])\]" : "$^", @"\$1")),
            RegexOptions.IgnoreCase);
        k = Regex.Replace(k, @"\[([^\]\x01]*)\]", "`$1`");
        k = Regex.Replace(k, @"(?<![\w$])`?dbo`?\.", "", RegexOptions.IgnoreCase);
        k = Regex.Replace(k, @"\bCREATE\s+OR\s+ALTER\b", "CREATE OR REPLACE", RegexOptions.IgnoreCase);
        k = Regex.Replace(k, @"\bIF\s+(NOT\s+)?EXISTS\s*(\((?>[^()]+|\((?<d>)|\)(?<-d>))*(?(d)(?!))\))\s*([^;]*[^;\s])\s*;?",
            "BEGIN NOT ATOMIC IF $1EXISTS $2 THEN $3; END IF; END;", RegexOptions.IgnoreCase);
        return Regex.Replace(k, @"\x01(\d+)\x02", m => lit[int.Parse(m.Groups[1].Value)]);
    }

    void Calistir(string sql, bool rpc)
    {
        int durum = 0;
        long adet = -1;
        try
        {
            using var rd = new MySqlCommand(sql, my).ExecuteReader();
            do if (rd.FieldCount > 0) Sonuc(rd, rpc); while (rd.NextResult());
            adet = rd.RecordsAffected;
        }
        catch (MySqlException e) { Hata(e.Number, 16, e.Message); durum = 2; }
        // The return status is always 0, whereas SQL Server sends the value the procedure
        // returned.
        if (rpc) w.Write([0x79, 0, 0, 0, 0]); // RETURNSTATUS
        Done(rpc ? 0xFE : 0xFD, durum | (adet >= 0 ? 0x10 : 0), Math.Max(adet, 0));
    }

    // Bir sonuç kümesi: satırlar önce tamponlanır ki kolon tipi değerlere göre seçilsin (ör. COUNT → int).
    void Sonuc(MySqlDataReader rd, bool rpc)
    {
        int n = rd.FieldCount;
        var satirlar = new List<object?[]>();
        while (rd.Read()) satirlar.Add(Enumerable.Range(0, n).Select(i => rd.IsDBNull(i) ? null : rd.GetValue(i)).ToArray());
        var (tur, olcek, uzun, sema) = (new char[n], new int[n], new bool[n], rd.GetColumnSchema());
        w.Write([0x81, (byte)n, (byte)(n >> 8)]); // COLMETADATA
        for (int i = 0; i < n; i++)
        {
            var d = satirlar.Select(r => r[i]).OfType<object>().ToList();
            w.Write([0, 0, 0, 0, 1, 0]); // UserType, Flags: nullable
            // Types come from the buffered values, not from the declared column. Integers become
            // int or bigint by range, and unknown types become nvarchar; when there are no rows,
            // the reader's field type is used.
            switch (sema[i].DataTypeName == "BIT" && sema[i].ColumnSize == 1 ? TypeCode.Boolean : Type.GetTypeCode(d.Count > 0 ? d[0].GetType() : rd.GetFieldType(i)))
            {
                case TypeCode.Boolean: tur[i] = 'b'; w.Write([0x68, 1]); break;
                case >= TypeCode.SByte and <= TypeCode.UInt64:
                    bool kisa = d.All(x => Convert.ToDecimal(x) is >= int.MinValue and <= int.MaxValue);
                    tur[i] = kisa ? 'i' : 'l';
                    w.Write([0x26, (byte)(kisa ? 4 : 8)]);
                    break;
                case TypeCode.Single: tur[i] = 'r'; w.Write([0x6D, 4]); break;
                case TypeCode.Double: tur[i] = 'f'; w.Write([0x6D, 8]); break;
                case TypeCode.Decimal:
                    tur[i] = 'd';
                    w.Write([0x6A, 17, 38, (byte)(olcek[i] = d.Count == 0 ? 0 : d.Max(x => ((decimal)x).Scale))]);
                    break;
                case TypeCode.DateTime: tur[i] = 't'; w.Write([0x2A, 7]); break;
                default: // NVARCHAR(4000) ya da NVARCHAR(MAX)
                    tur[i] = 's';
                    // Binary values go out as nvarchar text such as "0x0A0B" rather than as
                    // varbinary. nvarchar(max) is used only when some value is longer than 4000
                    // characters.
                    w.Write([0xE7, .. BitConverter.GetBytes((ushort)((uzun[i] = d.Any(x => Yazi(x).Length > 4000)) ? 0xFFFF : 8000)), .. Kolasyon]);
                    break;
            }
            Bs(rd.GetName(i));
        }
        foreach (var r in satirlar)
        {
            w.Write((byte)0xD1); // ROW
            for (int i = 0; i < n; i++)
            {
                var x = r[i];
                if (x == null) { if (tur[i] != 's') w.Write((byte)0); else if (uzun[i]) w.Write(-1L); else w.Write((ushort)0xFFFF); continue; }
                switch (tur[i])
                {
                    case 'b': w.Write((byte)1); w.Write(Convert.ToBoolean(x)); break;
                    case 'i': w.Write((byte)4); w.Write(Convert.ToInt32(x)); break;
                    case 'l': w.Write((byte)8); w.Write(Convert.ToInt64(x)); break;
                    case 'r': w.Write((byte)4); w.Write((float)x); break;
                    case 'f': w.Write((byte)8); w.Write((double)x); break;
                    case 'd':
                        var m = (decimal)x;
                        var g = decimal.GetBits(m);
                        var buf = new byte[18];
                        (buf[0], buf[1]) = (17, (byte)(m < 0 ? 0 : 1));
                        ((new BigInteger((uint)g[0]) | new BigInteger((uint)g[1]) << 32 | new BigInteger((uint)g[2]) << 64)
                            * BigInteger.Pow(10, olcek[i] - m.Scale)).TryWriteBytes(buf.AsSpan(2), out _, true);
                        w.Write(buf);
                        break;
                    case 't': // datetime2(7): 5 bayt gün içi 100 ns, 3 bayt gün
                        var dt = (DateTime)x;
                        long zt = dt.TimeOfDay.Ticks, gun = dt.Ticks / TimeSpan.TicksPerDay;
                        w.Write([8, .. BitConverter.GetBytes(zt)[..5], .. BitConverter.GetBytes(gun)[..3]]);
                        break;
                    default:
                        var e = Encoding.Unicode.GetBytes(Yazi(x));
                        if (!uzun[i]) w.Write((ushort)e.Length);
                        else { w.Write((long)e.Length); if (e.Length > 0) w.Write(e.Length); } // PLP: tek parça + sonlandırıcı
                        w.Write(e);
                        if (uzun[i]) w.Write(0);
                        break;
                }
            }
        }
        Done(rpc ? 0xFF : 0xFD, 0x11, satirlar.Count, 0xC1);
    }

    static string Yazi(object x) => x is byte[] b ? "0x" + Convert.ToHexString(b) : Convert.ToString(x, Inv) ?? "";

    void Hata(int no, int sinif, string m) => Tok(0xAA, () => // ERROR: numara, durum, sınıf, metin, sunucu, yordam, satır
    {
        m = m[..Math.Min(m.Length, 4000)];
        w.Write([.. BitConverter.GetBytes(no), 1, (byte)sinif, (byte)m.Length, (byte)(m.Length >> 8), .. Encoding.Unicode.GetBytes(m)]);
        // The server name is always SqlServerStub, the procedure name is empty, and the line
        // number and state are both 1.
        Bs("SqlServerStub"); Bs(""); w.Write(1);
    });

    void Done(int tok, int st, long adet, int kmt = 0) { w.Write((byte)tok); w.Write((ushort)st); w.Write((ushort)kmt); w.Write(adet); }

    void Env(byte t, string yeni, string eski) => Tok(0xE3, () => { w.Write(t); Bs(yeni); Bs(eski); });

    void Bs(string s) { w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }

    void Tok(byte t, Action f) // 2 bayt uzunluk önekli jeton
    {
        w.Write([t, 0, 0]);
        long p = O.Position, e;
        f();
        (e, O.Position) = (O.Position, p - 2);
        w.Write((ushort)(e - p));
        O.Position = e;
    }
}
