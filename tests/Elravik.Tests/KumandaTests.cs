using System.Diagnostics;
using System.Text;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Elravik.App.Services;
using Elravik.Data.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Elravik.Tests;

/// <summary>KumandaService, testin kurduğu bir socat seri çifti üzerinde (socat gerekir).</summary>
public sealed class KumandaTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("kumanda-test-").FullName;
    private readonly List<SeriCift> _ciftler = new();
    private readonly PooledDbContextFactory<ElravikDbContext> _db;

    public KumandaTests()
    {
        _db = new PooledDbContextFactory<ElravikDbContext>(new DbContextOptionsBuilder<ElravikDbContext>()
            .UseSqlite($"Data Source={Path.Combine(_dir, "t.db")}").Options);
        using var ctx = _db.CreateDbContext();
        ctx.Database.EnsureCreated();
    }

    private string AliciYolu => Path.Combine(_dir, "ttyUSB0");

    private KumandaService Servis(bool monitor = false)
    {
        var s = new KumandaService(NullLogger<KumandaService>.Instance, _db) { PortBul = () => File.Exists(AliciYolu) ? AliciYolu : null };
        if (monitor) s.StartAutoMonitor();
        return s;
    }

    // Alıcı ucu AliciYolu; yazılan satırlar programın açtığı uca gider. Dispose = alıcı çıkarıldı.
    private SeriCift Tak()
    {
        var c = new SeriCift(AliciYolu, Path.Combine(_dir, "yaz"));
        _ciftler.Add(c);
        return c;
    }

    private static async Task Bekle(Func<bool> kosul, int ms = 6000)
    {
        var sw = Stopwatch.StartNew();
        while (!kosul())
        {
            Assert.True(sw.ElapsedMilliseconds < ms, "koşul zamanında sağlanmadı");
            await Task.Delay(50);
        }
    }

    [AvaloniaFact]
    public async Task Baslangicta_alici_bulunur_cikarilinca_kapanir_takilinca_yeniden_acilir()
    {
        var alici = Tak();
        using var s = Servis(monitor: true);
        var degisim = 0;
        s.StateChanged += () => degisim++;

        await Bekle(() => s.IsOpen && degisim == 1);
        Assert.Equal(AliciYolu, s.PortName);

        var hata = "";
        s.PortError += m => hata = m;
        alici.Dispose();
        await Bekle(() => !s.IsOpen && degisim == 2);
        Assert.Contains("koptu", hata);

        alici = Tak();
        await Bekle(() => s.IsOpen && degisim == 3);
        KumandaResponseData? d = null;
        s.TusGeldi += x => d = x;
        alici.Bas("K;1;4;SER4;C;60");
        await Bekle(() => d != null);
        Assert.Equal("C", d!.BasilanTus);
    }

    [AvaloniaFact]
    public async Task Ayarlar_baglan_tus_kapat_ve_acilamayan_port()
    {
        var alici = Tak();
        using var s = Servis();

        Assert.True(s.Baslat(AliciYolu));
        Assert.True(s.IsOpen);
        Assert.Equal(AliciYolu, s.PortName);

        KumandaResponseData? d = null;
        s.TusGeldi += x => d = x;
        alici.Bas("K;2;7;A1B2C3D4;A;80");
        await Bekle(() => d != null);
        Assert.Equal($"Alıcı 2 • Kumanda 7 • Tuş A • Pil %80",
            $"Alıcı {d!.AliciNo} • Kumanda {d.KumandaNo} • Tuş {d.BasilanTus} • Pil %{d.BataryaDurumu}");
        Assert.Equal("A1B2C3D4", d.SeriNo);

        s.Durdur();
        Assert.False(s.IsOpen);

        Assert.False(s.Baslat(Path.Combine(_dir, "ttyUSB9")));
        Assert.False(s.IsOpen);
    }

    [Theory]
    [InlineData("K;1;7;A1B2;A;80", true)]
    [InlineData("K;1;7;A1B2;e;0\r", true)]
    [InlineData("K;1;7;A1B2;A", false)]
    [InlineData("X;1;7;A1B2;A;80", false)]
    [InlineData("K;1;x;A1B2;A;80", false)]
    [InlineData("K;1;7;;A;80", false)]
    [InlineData("K;1;7;A1B2;;80", false)]
    [InlineData("K;1;7;A1B2;A;101", false)]
    [InlineData("K;1;7;A1B2;A;80;9", false)]
    [InlineData("", false)]
    public void Frame_cozumu(string satir, bool gecerli) =>
        Assert.Equal(gecerli, KumandaService.FrameCoz(satir) != null);

    [AvaloniaFact]
    public async Task Bozuk_satir_yok_sayilir_sonraki_tus_gelir()
    {
        var alici = Tak();
        using var s = Servis();
        Assert.True(s.Baslat(AliciYolu));
        var gelen = new List<KumandaResponseData>();
        s.TusGeldi += gelen.Add;

        alici.Bas("K;1;7;A1B2");
        alici.Bas("çöp;;;");
        alici.Bas("K;1;3;F00D;D;15");
        await Bekle(() => gelen.Count == 1);
        await Task.Delay(300);
        var d = Assert.Single(gelen);
        Assert.Equal((1, 3, "F00D", "D", 15), (d.AliciNo, d.KumandaNo, d.SeriNo, d.BasilanTus, d.BataryaDurumu));
    }

    [AvaloniaFact]
    public async Task Acilis_kapanis_olaylari_UI_threadinde()
    {
        Tak();
        using var s = Servis();
        var olaylar = new List<(bool Acik, bool UiThread)>();
        var thread = new List<bool>();
        s.StateChanged += () => olaylar.Add((s.IsOpen, Dispatcher.UIThread.CheckAccess()));
        s.TusGeldi += _ => thread.Add(Dispatcher.UIThread.CheckAccess());

        await Task.Run(() => s.Baslat(AliciYolu));
        await Bekle(() => olaylar.Count == 1);
        _ciftler[0].Bas("K;1;1;AA;A;50");
        await Bekle(() => thread.Count == 1);
        await Task.Run(s.Durdur);
        await Bekle(() => olaylar.Count == 2);

        Assert.Equal(new[] { (true, true), (false, true) }, olaylar);
        Assert.True(thread[0]);
    }

    [AvaloniaFact]
    public async Task Durdur_monitoru_durdurur_Baslat_yeniden_acar()
    {
        var alici = Tak();
        using var s = Servis(monitor: true);
        await Bekle(() => s.IsOpen);

        s.Durdur();
        await Task.Delay(2500);
        Assert.False(s.IsOpen);

        Assert.True(s.Baslat(null));
        Assert.True(s.IsOpen);
        // Baslat sonrası monitör yine çalışır: çıkarılıp takılan alıcı kendiliğinden açılır.
        alici.Dispose();
        await Bekle(() => !s.IsOpen);
        Tak();
        await Bekle(() => s.IsOpen);
    }

    [AvaloniaFact]
    public async Task Tus_basisi_JoystickLog_yazar()
    {
        var alici = Tak();
        using var s = Servis();
        Assert.True(s.Baslat(AliciYolu));
        var once = DateTime.Now.AddSeconds(-1);

        alici.Bas("K;3;12;C0FFEE;B;42");
        using var ctx = _db.CreateDbContext();
        await Bekle(() => ctx.JoystickLogs.Count() == 1);
        var log = ctx.JoystickLogs.Single();
        Assert.Equal(("C0FFEE", 3, 12, "B", 42), (log.SerialNumber, log.AliciNo, log.KumandaNo, log.BasilanTus, log.BataryaDurumu));
        Assert.InRange(log.PressDate, once, DateTime.Now);
    }

    public void Dispose()
    {
        foreach (var c in _ciftler) c.Dispose();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>socat ile bir pty çifti; test her iki ucu da açık tutar (program kapatıp açabilsin diye).</summary>
    private sealed class SeriCift : IDisposable
    {
        private readonly Process _socat;
        private readonly FileStream _yaz;
        private readonly FileStream _tut;
        private readonly string _alici;

        public SeriCift(string alici, string yaz)
        {
            _alici = alici;
            File.Delete(alici);
            File.Delete(yaz);
            _socat = Process.Start(new ProcessStartInfo("socat",
                ["pty,raw,echo=0,link=" + alici, "pty,raw,echo=0,link=" + yaz]) { RedirectStandardError = true })!;
            var sw = Stopwatch.StartNew();
            while (!(File.Exists(alici) && File.Exists(yaz)))
            {
                Assert.True(sw.ElapsedMilliseconds < 5000, "socat başlamadı");
                Thread.Sleep(20);
            }
            _tut = new FileStream(alici, FileMode.Open, FileAccess.Read);
            _yaz = new FileStream(yaz, FileMode.Open, FileAccess.Write);
        }

        public void Bas(string satir)
        {
            _yaz.Write(Encoding.ASCII.GetBytes(satir + "\n"));
            _yaz.Flush();
        }

        public void Dispose()
        {
            if (_socat.HasExited) return;
            _socat.Kill();
            _socat.WaitForExit();
            _yaz.Dispose();
            _tut.Dispose();
            File.Delete(_alici);
        }
    }
}
