/*
 * Runs MssqlService and ViewService against the SQL server on localhost with the priro login from
 * Ortak.Cfg; its version string names MariaDB. Tests create and drop their own databases through
 * SorguCalistirAsync on master, so they do not depend on earlier runs.
 */
namespace PriroTro.Tests;

/// <summary>SQL Server yer tutucusu üzerinden MssqlService ve ViewService: J3'ün SQL testi ve kurulumu,
/// J4'ün view kurulumu, J7'nin merkez lisansı arkasındaki "sql" ve "view_guncelle" işleri.</summary>
public class SqlTestleri
{
    [Fact]
    public async Task BaglantiTesti_SurumVerir_EksikMikroDbVeYanlisSifredeHata()
    {
        Assert.Contains("MariaDB", await MssqlService.BaglantiTestiAsync(Ortak.Cfg()));

        // A missing MikroDb gives exactly this message, while a wrong password surfaces the
        // server's own login error.
        var eksik = await Assert.ThrowsAsync<Exception>(() => MssqlService.BaglantiTestiAsync(Ortak.Cfg("YOK_DB")));
        Assert.Equal("\"YOK_DB\" veritabanı bulunamadı veya çevrimdışı.", eksik.Message);

        var cfg = Ortak.Cfg();
        cfg.SqlSifre = "yanlis";
        Assert.Contains("Login failed for user 'priro'",
            (await Assert.ThrowsAnyAsync<Exception>(() => MssqlService.BaglantiTestiAsync(cfg))).Message);
    }

    [Fact]
    public async Task VeriTabaniOlustur_EvvavoDbyiKurar_TekrarCalisir()
    {
        var cfg = Ortak.Cfg();
        Assert.True((await MssqlService.SorguCalistirAsync(cfg, "DROP DATABASE IF EXISTS [EvvavoIntelligenceDB]", "master")).Basarili);
        await ViewService.VeriTabaniOlusturAsync(cfg);
        // The second call must succeed on an existing database; one matching row shows it was not
        // duplicated.
        await ViewService.VeriTabaniOlusturAsync(cfg);
        Assert.Equal(1, (await MssqlService.SorguCalistirAsync(cfg,
            "SELECT name FROM sys.databases WHERE name = 'EvvavoIntelligenceDB'", "master")).SatirSayisi);
    }

    [Fact]
    public async Task ViewleriKur_MikroTablolariniOkur_HataliBatchiSayar_YetimiDusurur_SorguSatirlariVerir()
    {
        var cfg = Ortak.Cfg("MIKRO_TEST");
        await ViewService.VeriTabaniOlusturAsync(cfg);
        Assert.True((await MssqlService.SorguCalistirAsync(cfg,
            "DROP DATABASE IF EXISTS [MIKRO_TEST]; CREATE DATABASE [MIKRO_TEST]; " +
            "CREATE TABLE [MIKRO_TEST].dbo.[CARI] (kod nvarchar(10), bakiye decimal(10,2)); " +
            "INSERT INTO [MIKRO_TEST].dbo.[CARI] VALUES (N'C1', 12.50), (N'C2', NULL);", "master")).Basarili);

        // vw_eski is absent from the next script, so the sys.views check below shows it was
        // dropped.
        Assert.Equal(1, (await ViewService.ViewleriKurAsync(cfg, "CREATE OR ALTER VIEW dbo.[vw_eski] AS SELECT 1 AS x\nGO\n")).Ok);
        // GO splits batches whatever its case and line ending, and {{MIKRO_DB}} becomes the
        // MikroDb value. Here that gives two batches, one ok and one failing, whose single error
        // names MIKRO_TEST.
        var (ok, hata, hatalar) = await ViewService.ViewleriKurAsync(cfg,
            "-- cari\r\nCREATE OR ALTER VIEW dbo.[vw_cari] AS SELECT kod, bakiye FROM [{{MIKRO_DB}}].dbo.[CARI]\r\nGO\r\n" +
            "CREATE OR ALTER VIEW dbo.[vw_bozuk] AS SELECT yok FROM [{{MIKRO_DB}}].dbo.[YOK]\r\ngo");
        Assert.Equal((1, 1), (ok, hata));
        Assert.Contains("MIKRO_TEST", Assert.Single(hatalar));

        var viewlar = await MssqlService.SorguCalistirAsync(cfg, "SELECT name FROM sys.views WHERE name LIKE 'vw[_]%'");
        // Only vw_cari remains, since vw_bozuk failed and vw_eski was dropped; [_] makes LIKE
        // match a literal underscore.
        Assert.Equal(new object[] { "vw_cari" }, viewlar.Satirlar.Select(r => r["name"]!));

        var sonuc = await MssqlService.SorguCalistirAsync(cfg, "SELECT kod, bakiye FROM vw_cari ORDER BY kod");
        Assert.Equal(2, sonuc.SatirSayisi);
        // Decimals come back as decimal 12.50, and SQL NULL comes back as null.
        Assert.Equal(12.50m, sonuc.Satirlar[0]["bakiye"]);
        Assert.Null(sonuc.Satirlar[1]["bakiye"]);

        // A failing query returns Basarili false with the server's message instead of throwing.
        var bozuk = await MssqlService.SorguCalistirAsync(cfg, "SELECT * FROM vw_yok");
        Assert.False(bozuk.Basarili);
        Assert.Contains("vw_yok' doesn't exist", bozuk.Hata);
    }
}
