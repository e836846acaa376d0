// Yer tutucu: yalnızca net48 yapısına (Mono altında çalışan) derlenir.
// Microsoft.Data.SqlClient'ın programın çağırdığı türleri ve üyeleri (net4x için burada
// geri yüklenemiyor) işi System.Data.SqlClient'a devreder; .NET Framework 4.8'de
// olmayan .NET 8 üyeleri (OperatingSystem.IsWindows, Environment.ProcessPath /
// ProcessId, Application.SetHighDpiMode, StringComparison'lı Contains / Replace,
// byte[] ile WebSocket SendAsync / ReceiveAsync, ClientWebSocketOptions
// .RemoteCertificateValidationCallback) 4.8 kitaplığıyla yazılır.
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.WebSockets;
using System.Reflection;
using S = System.Data.SqlClient;

namespace Microsoft.Data.SqlClient
{
    public enum SqlConnectionEncryptOption { Optional, Mandatory }

    public sealed class SqlConnectionStringBuilder
    {
        private readonly S.SqlConnectionStringBuilder _b = new();
        /// <summary>
        /// All builder properties here can only be set; the library's builder also lets them be
        /// read.
        /// </summary>
        public string DataSource { set => _b.DataSource = value; }
        public string InitialCatalog { set => _b.InitialCatalog = value; }
        public string UserID { set => _b.UserID = value; }
        public string Password { set => _b.Password = value; }
        /// <summary>
        /// Optional switches encryption off and Mandatory switches it on; the library's Strict
        /// option does not exist in this stub.
        /// </summary>
        public SqlConnectionEncryptOption Encrypt { set => _b.Encrypt = value == SqlConnectionEncryptOption.Mandatory; }
        public bool TrustServerCertificate { set => _b.TrustServerCertificate = value; }
        public int ConnectTimeout { set => _b.ConnectTimeout = value; }
        public bool IntegratedSecurity { set => _b.IntegratedSecurity = value; }
        public string ConnectionString => _b.ConnectionString;
    }

    public sealed class SqlConnection : IAsyncDisposable
    {
        internal readonly S.SqlConnection Ic;
        public SqlConnection(string baglantiDizesi) => Ic = new S.SqlConnection(baglantiDizesi);
        public Task OpenAsync() => Ic.OpenAsync();
        public ValueTask DisposeAsync() { Ic.Dispose(); return default; }
    }

    public sealed class SqlCommand : IAsyncDisposable
    {
        private readonly S.SqlCommand _c;
        public SqlCommand(string sql, SqlConnection conn) => _c = new S.SqlCommand(sql, conn.Ic);
        public int CommandTimeout { get => _c.CommandTimeout; set => _c.CommandTimeout = value; }
        public S.SqlParameterCollection Parameters => _c.Parameters;
        public async Task<SqlDataReader> ExecuteReaderAsync() => new(await _c.ExecuteReaderAsync());
        public Task<object?> ExecuteScalarAsync() => _c.ExecuteScalarAsync()!;
        public Task<int> ExecuteNonQueryAsync() => _c.ExecuteNonQueryAsync();
        public ValueTask DisposeAsync() { _c.Dispose(); return default; }
    }

    public sealed class SqlDataReader : IAsyncDisposable
    {
        private readonly S.SqlDataReader _r;
        internal SqlDataReader(S.SqlDataReader r) => _r = r;
        public int FieldCount => _r.FieldCount;
        public string GetName(int i) => _r.GetName(i);
        public string GetString(int i) => _r.GetString(i);
        public object this[string ad] => _r[ad];
        public Task<bool> ReadAsync() => _r.ReadAsync();
        public ValueTask DisposeAsync() { _r.Dispose(); return default; }
    }
}

namespace System.Windows.Forms
{
    public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

namespace PriroTro
{
    public static class Net48Uyum
    {
        extension(OperatingSystem)
        {
            public static bool IsWindows() => Environment.OSVersion.Platform == PlatformID.Win32NT;
        }

        extension(Environment)
        {
            // Mono altında süreç "mono"dur; servis PriroTro.exe'nin yoluyla kurulur.
            public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
            public static int ProcessId => Process.GetCurrentProcess().Id;
        }

        extension(Application)
        {
            // Does nothing and returns false, unlike Windows Forms on .NET, which sets the process
            // DPI mode and returns true when it succeeds.
            public static bool SetHighDpiMode(HighDpiMode mod) => false;
        }

        extension(string s)
        {
            public bool Contains(string deger, StringComparison karsilastirma) => s.IndexOf(deger, karsilastirma) >= 0;

            public string Replace(string eski, string yeni, StringComparison karsilastirma)
            {
                var b = new System.Text.StringBuilder();
                int i = 0, j;
                while ((j = s.IndexOf(eski, i, karsilastirma)) >= 0)
                {
                    b.Append(s, i, j - i).Append(yeni);
                    i = j + eski.Length;
                }
                return b.Append(s, i, s.Length - i).ToString();
            }
        }

        extension(WebSocket ws)
        {
            public Task SendAsync(byte[] veri, WebSocketMessageType tur, bool son, CancellationToken ct)
                => ws.SendAsync(new ArraySegment<byte>(veri), tur, son, ct);

            public Task<WebSocketReceiveResult> ReceiveAsync(byte[] tampon, CancellationToken ct)
                => ws.ReceiveAsync(new ArraySegment<byte>(tampon), ct);
        }

        extension(ClientWebSocketOptions o)
        {
            // 4.8'de seçenek yok: süreç genelindeki doğrulama geri çağrısına verilir.
            public RemoteCertificateValidationCallback? RemoteCertificateValidationCallback
            {
                get => ServicePointManager.ServerCertificateValidationCallback;
                set => ServicePointManager.ServerCertificateValidationCallback = value;
            }
        }
    }
}
