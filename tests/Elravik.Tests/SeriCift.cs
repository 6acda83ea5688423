using System.Diagnostics;
using System.Text;
using Elravik.App.Services;

namespace Elravik.Tests;

/// <summary>
/// A receiver made with socat: a pty pair whose one end is linked at <c>alici</c> (where the program
/// opens it); the lines written go to the program as the receiver's frames. The test keeps both
/// ends open (so the program can close and open its end). Dispose = the receiver is unplugged.
/// </summary>
public sealed class SeriCift : IDisposable
{
    /// <summary>The receivers still plugged in; a failed test's are unplugged before the next test.</summary>
    private static readonly List<SeriCift> Takili = [];
    private readonly Process _socat;
    private readonly FileStream _yaz;
    private readonly FileStream _tut;
    private readonly string _yazYolu = Path.Combine(Path.GetTempPath(), "alici-" + Guid.NewGuid().ToString("N"));
    public string Yol { get; }

    public SeriCift(string alici)
    {
        Yol = alici;
        var yaz = _yazYolu;
        File.Delete(alici);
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
        lock (Takili) Takili.Add(this);
    }

    public static void HepsiniCikar()
    {
        lock (Takili) foreach (var c in Takili.ToList()) c.Dispose();
    }

    /// <summary>A receiver at a temp path.</summary>
    public static SeriCift Gecici() => new(Path.Combine(Directory.CreateTempSubdirectory("alici-").FullName, "ttyUSB0"));

    /// <summary>A receiver at a temp path, opened by the program's KumandaService as Settings' "Bağlan" opens a port.</summary>
    public static SeriCift Bagla()
    {
        var alici = Gecici();
        Assert.True(TestUygulamasi.Al<KumandaService>().Baslat(alici.Yol));
        return alici;
    }

    public void Bas(string satir)
    {
        _yaz.Write(Encoding.ASCII.GetBytes(satir + "\n"));
        _yaz.Flush();
    }

    /// <summary>One key press of a remote, as receiver 1 sends it.</summary>
    public void Bas(string seri, string tus, int pil = 80) => Bas($"K;1;3;{seri};{tus};{pil}");

    public void Dispose()
    {
        lock (Takili) Takili.Remove(this);
        if (_socat.HasExited) return;
        _socat.Kill();
        _socat.WaitForExit();
        _yaz.Dispose();
        _tut.Dispose();
        File.Delete(Yol);
        File.Delete(_yazYolu);
    }
}
