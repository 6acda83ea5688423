/*
 * Reads key presses from the remote receiver over a serial port, splits the incoming text into
 * lines, and turns each valid line into a KumandaResponseData. Each press is posted to the UI
 * thread as TusGeldi and then written to JoystickLogs. Baslat, Durdur, the monitor timer and
 * Dispose change the open port under _kilit, while DataReceived reads under _tamponKilit only. The
 * monitor reopens a vanished or closed port unless Durdur cleared _otomatik. Without
 * StartAutoMonitor, Baslat opens a port once and nothing reconnects it.
 */
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Text;
using Avalonia.Threading;
using Elravik.App.Utilities;
using Elravik.Data.Context;
using Elravik.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

[assembly: InternalsVisibleTo("Elravik.Tests")]

namespace Elravik.App.Services;

/// <summary>
/// Kumanda alıcısını (USB seri port) okur. Alıcı her tuş basışı için bir satır gönderir:
/// <c>K;&lt;alıcıNo&gt;;&lt;kumandaNo&gt;;&lt;seriNo&gt;;&lt;tuş&gt;;&lt;pil%&gt;\n</c>
/// (ör. <c>K;1;7;A1B2C3D4;A;80</c>; ASCII, 115200 8N1, sonda \r olabilir). Uymayan satır yok sayılır.
/// Olaylar (TusGeldi, PortError, StateChanged) UI thread'inde yükselir.
/// </summary>
public sealed class KumandaService : IDisposable
{
    public const int BaudRate = 115200;
    /// <summary>
    /// The first monitor tick runs immediately (due time zero), then once per interval.
    /// </summary>
    private static readonly TimeSpan MonitorAraligi = TimeSpan.FromSeconds(1);

    private readonly ILogger<KumandaService> _logger;
    private readonly IDbContextFactory<ElravikDbContext> _dbFactory;
    /// <summary>
    /// Guards _port replacement, _monitor, _otomatik, _sonPort, _acilamayan and _disposed.
    /// </summary>
    private readonly object _kilit = new();
    // Okuma (DataReceived) yalnızca bunu kilitler; Close okuma bitene kadar bekleyebilir.
    private readonly object _tamponKilit = new();
    /// <summary>
    /// Holds received text not yet ended by '\n'; it is cleared when a new port opens, so a partial
    /// line from the old port cannot merge with new data.
    /// </summary>
    private readonly StringBuilder _tampon = new();
    /// <summary>
    /// Volatile because IsOpen, PortName and VeriGeldi read it without taking _kilit.
    /// </summary>
    private volatile SerialPort? _port;
    private Timer? _monitor;
    // false: Durdur çağrıldı; monitör Baslat'a kadar port açmaz.
    private bool _otomatik = true;
    // Son açılan port; koparsa önce o aranır.
    private string? _sonPort;
    // Monitör her saniye dener: aynı portun hatası bir kez uyarı olarak yazılır.
    private string? _acilamayan;
    private bool _disposed;

    public event Action<KumandaResponseData>? TusGeldi;
    public event Action<string>? PortError;
    public event Action? StateChanged;

    public KumandaService(ILogger<KumandaService> logger, IDbContextFactory<ElravikDbContext> dbFactory)
    {
        _logger = logger;
        _dbFactory = dbFactory;
    }

    public bool IsOpen => _port?.IsOpen == true;

    public string? PortName => _port?.PortName;

    /// <summary>
    /// Verilen portu (null ise bulunan alıcıyı) açar ve otomatik yeniden bağlanmayı sürdürür.
    /// Açılamazsa false döner.
    /// </summary>
    public bool Baslat(string? portName)
    {
        portName ??= AliciPortBulucu.Bul();
        // With no port found, it returns false and leaves _otomatik and any open port unchanged.
        if (string.IsNullOrEmpty(portName)) return false;
        lock (_kilit)
        {
            if (_disposed) return false;
            // The same port is already open: it only turns reconnection back on and raises no
            // StateChanged.
            if (_port?.IsOpen == true && _port.PortName == portName)
            {
                _otomatik = true;
                return true;
            }
            // Ac opens the new port before closing the old one, so on failure the previous port
            // stays open and _otomatik keeps its value.
            if (!Ac(portName)) return false;
            _otomatik = true;
        }
        OlayYukselt(() => StateChanged?.Invoke());
        return true;
    }

    /// <summary>Portu kapatır; monitör Baslat çağrılana kadar yeniden açmaz.</summary>
    public void Durdur()
    {
        bool kapandi;
        lock (_kilit)
        {
            _otomatik = false;
            // Kapat reports true whenever a port object was held, even one that had already
            // stopped being open.
            kapandi = Kapat();
        }
        if (kapandi) OlayYukselt(() => StateChanged?.Invoke());
    }

    /// <summary>Alıcıyı arar, açar, koptuğunu fark edip yeniden açar (uygulama ömrü boyunca).</summary>
    public void StartAutoMonitor()
    {
        lock (_kilit)
        {
            // A second call, or a call after Dispose, does nothing.
            if (_disposed || _monitor != null) return;
            _monitor = new Timer(_ =>
            {
                // Timer callback'inden kaçan bir hata uygulamayı kapatırdı.
                try { MonitorTick(); }
                catch (Exception ex) { _logger.LogWarning(ex, "Alıcı monitörü hatası"); }
            }, null, TimeSpan.Zero, MonitorAraligi);
        }
    }

    private void MonitorTick()
    {
        string? koptu = null;
        bool acildi = false;
        lock (_kilit)
        {
            if (_disposed) return;
            if (_port != null)
            {
                // IsOpen can stay true after the device is unplugged, so the OS port list or
                // device file is also checked.
                if (_port.IsOpen && PortVar(_port.PortName)) return;
                koptu = _port.PortName;
                Kapat();
            }
            if (_otomatik)
            {
                // The last port is preferred. For example, if ttyUSB0 is gone and ttyUSB1 is
                // plugged in, Bul supplies ttyUSB1.
                var aday = _sonPort != null && PortVar(_sonPort) ? _sonPort : AliciPortBulucu.Bul();
                // This repeats every tick while no port opens; _acilamayan keeps the repeats at
                // Debug level.
                acildi = aday != null && Ac(aday);
            }
        }
        if (koptu != null)
        {
            _logger.LogWarning("Alıcı bağlantısı koptu: {Port}", koptu);
            OlayYukselt(() => PortError?.Invoke($"Alıcı bağlantısı koptu ({koptu}) — yeniden aranıyor"));
        }
        // Events are posted only after _kilit is released.
        if (koptu != null || acildi) OlayYukselt(() => StateChanged?.Invoke());
    }

    /// <summary>
    /// On Windows, names are compared case-insensitively against the system list; elsewhere the
    /// port name is a device path such as /dev/ttyUSB0, so the file is checked.
    /// </summary>
    private static bool PortVar(string port) =>
        OperatingSystem.IsWindows() ? SerialPort.GetPortNames().Contains(port, StringComparer.OrdinalIgnoreCase) : File.Exists(port);

    // _kilit altında çağrılır.
    private bool Ac(string portName)
    {
        SerialPort? port = null;
        try
        {
            port = new SerialPort(portName, BaudRate, Parity.None, 8, StopBits.One) { Encoding = Encoding.ASCII };
            port.Open();
            // Port kapalıyken alıcıda biriken eski basışlar atılır.
            port.DiscardInBuffer();
        }
        catch (Exception ex)
        {
            // The first failure for a port logs a warning and later failures for the same port log
            // at Debug; a different port name resets this.
            _logger.Log(portName == _acilamayan ? LogLevel.Debug : LogLevel.Warning, "Port açılamadı {Port}: {Hata}", portName, ex.Message);
            _acilamayan = portName;
            port?.Dispose();
            return false;
        }
        // The old port is closed only once the new one is open.
        Kapat();
        lock (_tamponKilit) _tampon.Clear();
        _port = port;
        // The lambda captures this exact port instance, so VeriGeldi can discard events from a
        // port that has since been replaced.
        port.DataReceived += (_, _) => VeriGeldi(port);
        port.ErrorReceived += (_, e) => _logger.LogWarning("Seri port hatası {Port}: {Hata}", portName, e.EventType);
        _sonPort = portName;
        _acilamayan = null;
        _logger.LogInformation("Alıcı portu açıldı: {Port}", portName);
        return true;
    }

    // _kilit altında çağrılır. Port açıktıysa true.
    private bool Kapat()
    {
        if (_port == null) return false;
        var port = _port;
        // _port is cleared before Close, so a concurrent VeriGeldi sees a mismatch and returns
        // without reading.
        _port = null;
        // Dispose still runs even if Close throws.
        try { port.Close(); } catch (Exception ex) { _logger.LogDebug(ex, "Port kapatılırken hata"); }
        port.Dispose();
        _logger.LogInformation("Alıcı portu kapatıldı: {Port}", port.PortName);
        return true;
    }

    private void VeriGeldi(SerialPort port)
    {
        // Presses are collected first so that events and database writes run outside _tamponKilit.
        var tuslar = new List<KumandaResponseData>();
        lock (_tamponKilit)
        {
            if (!ReferenceEquals(port, _port)) return;
            try { _tampon.Append(port.ReadExisting()); }
            catch (Exception ex)
            {
                // Okunamayan port: monitör bir sonraki turda kapatıp yeniden açar.
                _logger.LogDebug(ex, "Alıcıdan okunamadı");
                return;
            }
            int satirSonu;
            // Each pass removes one complete line; an unfinished tail stays. For example,
            // "K;1;7;X;A;80\nK;1" yields one press and leaves "K;1" for the next read.
            while ((satirSonu = _tampon.ToString().IndexOf('\n')) >= 0)
            {
                // A trailing '\r' stays in the line and is removed by FrameCoz's Trim.
                var satir = _tampon.ToString(0, satirSonu);
                _tampon.Remove(0, satirSonu + 1);
                // Lines that are empty after trimming are dropped without a warning.
                var d = FrameCoz(satir);
                if (d != null) tuslar.Add(d);
                else if (satir.Trim().Length > 0) _logger.LogWarning("Geçersiz alıcı satırı yok sayıldı: {Satir}", satir);
            }
        }
        // The database write runs synchronously on the thread that raised DataReceived, once for
        // each press.
        foreach (var d in tuslar)
        {
            OlayYukselt(() => TusGeldi?.Invoke(d));
            LogYaz(d);
        }
    }

    /// <summary>Bir alıcı satırını çözer; biçime uymazsa null.</summary>
    internal static KumandaResponseData? FrameCoz(string satir)
    {
        var p = satir.Trim().Split(';');
        // The first field must be exactly "K" (case-sensitive). "K;1;7;X;A" has five fields and is
        // rejected.
        if (p.Length != 6 || p[0] != "K") return null;
        if (!int.TryParse(p[1], out var alici) || alici < 0) return null;
        if (!int.TryParse(p[2], out var kumanda) || kumanda < 0) return null;
        // The battery value must be in the range 0 to 100 inclusive, so "…;A;101" is rejected.
        if (!int.TryParse(p[5], out var pil) || pil is < 0 or > 100) return null;
        var seri = p[3].Trim();
        var tus = p[4].Trim();
        // The serial number and key fields must not be empty after trimming.
        if (seri.Length == 0 || tus.Length == 0) return null;
        return new KumandaResponseData { AliciNo = alici, KumandaNo = kumanda, SeriNo = seri, BasilanTus = tus, BataryaDurumu = pil };
    }

    private void LogYaz(KumandaResponseData d)
    {
        try
        {
            // A new context is created for each press; a failure is only logged, so reading
            // continues.
            using var ctx = _dbFactory.CreateDbContext();
            ctx.JoystickLogs.Add(new JoystickLog
            {
                PressDate = DateTime.Now,
                SerialNumber = d.SeriNo,
                AliciNo = d.AliciNo,
                KumandaNo = d.KumandaNo,
                BasilanTus = d.BasilanTus,
                BataryaDurumu = d.BataryaDurumu,
            });
            ctx.SaveChanges();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Kumanda logu yazılamadı");
        }
    }

    // Dinleyiciler bağlı özellikleri dispatcher'sız yazar: olaylar UI thread'inde yükselir.
    private static void OlayYukselt(Action olay) => Dispatcher.UIThread.Post(olay);

    public void Dispose()
    {
        lock (_kilit)
        {
            if (_disposed) return;
            // It is set before closing, so later Baslat calls and monitor ticks return at their
            // _disposed check.
            _disposed = true;
            // Disposing the timer does not wait for a tick that is already running; that tick
            // takes _kilit and then stops at its _disposed check.
            _monitor?.Dispose();
            _monitor = null;
            Kapat();
        }
    }
}
