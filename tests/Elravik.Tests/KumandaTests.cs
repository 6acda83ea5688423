/*
 * Drives the running program's KumandaService with SeriCift receivers, which are socat
 * pseudo-terminal pairs whose written lines arrive as receiver frames. A test either opens a
 * receiver through the service with SeriCift.Bagla, lets the program find one under /dev by
 * itself, or calls Baslat and Durdur directly. It then writes frames with Bas and waits on
 * view-model properties, TusGeldi and StateChanged events, or JoystickLogs rows. FrameCoz is also
 * checked on its own, with no port open, for which lines give a key press.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Elravik.App.Services;
using Elravik.App.ViewModels;

namespace Elravik.Tests;

/// <summary>The running program's KumandaService reading a receiver made with socat (socat needed).</summary>
public sealed class KumandaTests
{
    /// <summary>
    /// Resolved from the running program on each access, so the tests talk to the same service the
    /// screens use.
    /// </summary>
    private static KumandaService Servis => TestUygulamasi.Al<KumandaService>();

    /// <summary>
    /// Settings on the running program: the receiver plugged in at /dev/ttyUSB* is opened by itself;
    /// "Bağlantıyı Kes" keeps it closed, "Bağlan" opens it, a press shows on the screen, an unplugged
    /// port is refused and the monitor opens it again once it is back. Needs root for /dev.
    /// </summary>
    [AvaloniaFact]
    public async Task Ayarlar_alici_kendiliginden_acilir_Kes_Baglan_son_tus_cikan_port()
    {
        // Takes the lowest unused name from /dev/ttyUSB0 to 63, because SeriCift deletes whatever
        // is at its path before linking; First throws if all 64 exist.
        var yol = Enumerable.Range(0, 64).Select(n => $"/dev/ttyUSB{n}").First(p => !File.Exists(p));
        var alici = new SeriCift(yol);
        try
        {
            var view = await TestUygulamasi.AcAsync();
            var vm = (SettingsViewModel)view.DataContext!;
            // Nothing in the test opens this port, so this waits, with a limit of 10, for the
            // program to find the new device and open it by itself.
            await TestUygulamasi.BekleAsync(() => vm.KumandaBagli, 10);
            Assert.Equal("Alıcı bağlı — " + yol, vm.KumandaDurumText);

            TestUygulamasi.Tikla(TestUygulamasi.Dugme("Bağlantıyı Kes"));
            Assert.StartsWith("Port kapatıldı", vm.StatusMessage);
            // The pause gives the program's own port search time to run; the port must still be
            // closed afterwards because the user closed it.
            await Task.Delay(2500);
            Assert.False(TestUygulamasi.Al<KumandaService>().IsOpen);

            TestUygulamasi.Tikla(TestUygulamasi.Dugme("Bağlan"));
            Assert.Equal("Port açıldı: " + yol, vm.StatusMessage);
            // The fields are receiver 2, remote 7, serial A1B2C3D4, key A and battery 80, which
            // are the values the text below must show.
            alici.Bas("K;2;7;A1B2C3D4;A;80");
            await TestUygulamasi.BekleAsync(() => vm.HasLastKeyPress);
            Assert.Equal("Alıcı 2 • Kumanda 7 • Tuş A • Pil %80", vm.LastKeyPress);
            Assert.True(TestUygulamasi.Gorunur(vm.LastKeyPress));

            // Kills socat and deletes the link, as unplugging would; if the test fails before the
            // next receiver is made, the Dispose in finally returns early because socat has
            // already exited.
            alici.Dispose();
            await TestUygulamasi.BekleAsync(() => !vm.KumandaBagli, 10);
            Assert.Contains("koptu", vm.StatusMessage);
            TestUygulamasi.Tikla(TestUygulamasi.Dugme("Bağlan"));
            // The path no longer exists, so a manual connect must fail instead of reporting the
            // port open.
            Assert.StartsWith("Port açılamadı", vm.StatusMessage);

            // Same path as before; the reassigned variable is the one finally disposes.
            alici = new SeriCift(yol);
            await TestUygulamasi.BekleAsync(() => vm.KumandaBagli, 10);
        }
        finally { alici.Dispose(); }
    }

    /// <summary>
    /// A frame reads as K;receiver;remote;serial;key;battery. The first row has a lower-case key,
    /// battery 0 and a trailing carriage return and still parses. A missing field, another first
    /// letter, a remote that is not a number, an empty serial or key, battery 101 or an extra field
    /// each make FrameCoz return null.
    /// </summary>
    [Theory]
    [InlineData("K;1;7;A1B2;e;0\r", true)]
    [InlineData("K;1;7;A1B2;A", false)]
    [InlineData("X;1;7;A1B2;A;80", false)]
    [InlineData("K;1;x;A1B2;A;80", false)]
    [InlineData("K;1;7;;A;80", false)]
    [InlineData("K;1;7;A1B2;;80", false)]
    [InlineData("K;1;7;A1B2;A;101", false)]
    [InlineData("K;1;7;A1B2;A;80;9", false)]
    public void Frame_cozumu(string satir, bool gecerli) =>
        Assert.Equal(gecerli, KumandaService.FrameCoz(satir) != null);

    [AvaloniaFact]
    public async Task Bozuk_satir_yok_sayilir_sonraki_tus_gelir()
    {
        var gelen = new List<KumandaResponseData>();
        using var alici = SeriCift.Bagla();
        Servis.TusGeldi += gelen.Add;

        alici.Bas("K;1;7;A1B2");
        alici.Bas("çöp;;;");
        alici.Bas("K;1;3;F00D;D;15");
        await TestUygulamasi.BekleAsync(() => gelen.Count == 1);
        // After the one awaited event, 300 ms more lets a late event from the broken lines arrive,
        // so Single would catch it.
        await Task.Delay(300);
        var d = Assert.Single(gelen);
        Assert.Equal((1, 3, "F00D", "D", 15), (d.AliciNo, d.KumandaNo, d.SeriNo, d.BasilanTus, d.BataryaDurumu));
    }

    [AvaloniaFact]
    public async Task Acilis_kapanis_olaylari_UI_threadinde()
    {
        // Gecici rather than Bagla, so the test opens the port itself from a worker thread.
        using var alici = SeriCift.Gecici();
        var s = Servis;
        var olaylar = new List<(bool Acik, bool UiThread)>();
        var thread = new List<bool>();
        s.StateChanged += () => olaylar.Add((s.IsOpen, Dispatcher.UIThread.CheckAccess()));
        s.TusGeldi += _ => thread.Add(Dispatcher.UIThread.CheckAccess());

        // Baslat and Durdur run on pool threads, so CheckAccess being true inside the handlers
        // shows the service raises StateChanged and TusGeldi on the UI thread.
        await Task.Run(() => s.Baslat(alici.Yol));
        await TestUygulamasi.BekleAsync(() => olaylar.Count == 1);
        alici.Bas("K;1;1;AA;A;50");
        await TestUygulamasi.BekleAsync(() => thread.Count == 1);
        await Task.Run(s.Durdur);
        await TestUygulamasi.BekleAsync(() => olaylar.Count == 2);

        // Exactly one open event and one close event, in that order, both on the UI thread.
        Assert.Equal(new[] { (true, true), (false, true) }, olaylar);
        Assert.True(thread[0]);
    }

    [AvaloniaFact]
    public async Task Tus_basisi_JoystickLog_yazar()
    {
        await TestUygulamasi.AcAsync();
        using var alici = SeriCift.Bagla();
        // A lower bound with one second of slack, so PressDate must fall between just before the
        // press and the check.
        var once = DateTime.Now.AddSeconds(-1);

        alici.Bas("K;3;12;C0FFEE;B;42");
        // Each poll uses a new context so every check queries the database again.
        await TestUygulamasi.BekleAsync(() => { using var ctx = TestUygulamasi.Db(); return ctx.JoystickLogs.Any(); });
        using var ctx = TestUygulamasi.Db();
        // Single also requires that this one press wrote exactly one log row.
        var log = ctx.JoystickLogs.Single();
        Assert.Equal(("C0FFEE", 3, 12, "B", 42), (log.SerialNumber, log.AliciNo, log.KumandaNo, log.BasilanTus, log.BataryaDurumu));
        Assert.InRange(log.PressDate, once, DateTime.Now);
    }
}
