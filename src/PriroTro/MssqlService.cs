/*
 * Runs SQL Server queries for an agent configuration and packs the results into a plain row
 * structure. The server connection test uses the same configuration. AgentConfig.BaglantiDizesi
 * supplies the connection string for a given database name. SorguCalistirAsync reports failure in
 * its result object, while BaglantiTestiAsync lets exceptions propagate to the caller.
 */
using Microsoft.Data.SqlClient;

namespace PriroTro;

/// <summary>
/// Each row is a dictionary keyed by column name; on failure Satirlar stays an empty list and Hata
/// holds the exception message.
/// </summary>
public class SorguSonuc
{
    public bool Basarili { get; set; } = true;
    public List<Dictionary<string, object?>> Satirlar { get; set; } = new();
    public int SatirSayisi => Satirlar.Count;
    public double SureMs { get; set; }
    public string? Hata { get; set; }
}

public static class MssqlService
{
    private const string EVVAVO_DB = "EvvavoIntelligenceDB";

    /// <summary>
    /// When db is null the query runs against the built-in default database name. The elapsed time
    /// covers opening the connection as well as reading the rows.
    /// </summary>
    public static async Task<SorguSonuc> SorguCalistirAsync(AgentConfig cfg, string sql, string? db = null)
    {
        var bas = DateTime.UtcNow;
        try
        {
            await using var conn = new SqlConnection(cfg.BaglantiDizesi(db ?? EVVAVO_DB));
            await conn.OpenAsync();
            await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 60 };
            await using var reader = await cmd.ExecuteReaderAsync();
            // Column names are read once before the loop. If two columns share a name, reader[k]
            // returns the first one and the second dictionary write overwrites the same key, so
            // each row keeps a single entry for that name.
            var kolonlar = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetName(i)).ToList();
            var satirlar = new List<Dictionary<string, object?>>();
            // Only the first result set is read, and later result sets from a multi-statement
            // batch are ignored.
            while (await reader.ReadAsync())
            {
                var row = new Dictionary<string, object?>();
                foreach (var k in kolonlar)
                {
                    var v = reader[k];
                    // DBNull is mapped to null so that callers can test values with ordinary null
                    // checks.
                    row[k] = v is DBNull ? null : v;
                }
                satirlar.Add(row);
            }
            return new SorguSonuc { Basarili = true, Satirlar = satirlar, SureMs = (DateTime.UtcNow - bas).TotalMilliseconds };
        }
        catch (Exception ex)
        {
            return new SorguSonuc { Basarili = false, Hata = ex.Message, SureMs = (DateTime.UtcNow - bas).TotalMilliseconds };
        }
    }

    public static async Task<string> BaglantiTestiAsync(AgentConfig cfg)
    {
        // The connection goes to master, so the server and credentials can be checked even when
        // the configured database is missing.
        await using var conn = new SqlConnection(cfg.BaglantiDizesi("master"));
        await conn.OpenAsync();
        if (!string.IsNullOrWhiteSpace(cfg.MikroDb))
        {
            // The name is passed as a parameter, and a database only counts when it is listed and
            // ONLINE.
            await using var dbCmd = new SqlCommand("SELECT COUNT(*) FROM sys.databases WHERE name=@db AND state_desc='ONLINE'", conn);
            dbCmd.Parameters.AddWithValue("@db", cfg.MikroDb);
            var count = (int)(await dbCmd.ExecuteScalarAsync() ?? 0);
            if (count == 0)
                throw new Exception($"\"{cfg.MikroDb}\" veritabanı bulunamadı veya çevrimdışı.");
        }
        await using var vCmd = new SqlCommand("SELECT @@VERSION", conn);
        var ver = (await vCmd.ExecuteScalarAsync())?.ToString() ?? "";
        // The version banner is cut to its first 80 characters for display; shorter text is
        // returned unchanged.
        return ver.Length > 80 ? ver[..80] : ver;
    }
}
