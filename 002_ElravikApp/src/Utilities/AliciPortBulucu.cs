using System.IO.Ports;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Elravik.App.Utilities;

/// <summary>
/// Kumanda alıcısının seri portunu bulur. Alıcı bir USB seri cihazdır: Linux'ta /dev/ttyUSB* veya
/// /dev/ttyACM*, macOS'ta /dev/cu.usbserial* / /dev/cu.usbmodem*, Windows'ta USB sürücülü bir COM portu.
/// </summary>
public static class AliciPortBulucu
{
    private static readonly string[] UnixUsbDesenleri =
    [
        "ttyUSB*", "ttyACM*",                                                   // Linux
        "cu.usbserial*", "cu.usbmodem*", "cu.wchusbserial*", "cu.SLAB_USBtoUART*" // macOS
    ];

    /// <summary>Bu makinedeki seri portlar (USB alıcılar önce).</summary>
    public static IEnumerable<string> TumPortlar()
    {
        var usb = UsbPortlari();
        string[] diger;
        try { diger = SerialPort.GetPortNames(); }
        catch (Exception) { diger = []; }
        return usb.Concat(diger.Where(p => !usb.Contains(p)).OrderBy(SiralamaAnahtari, StringComparer.Ordinal)).ToList();
    }

    /// <summary>Alıcının portu; takılı bir USB seri cihaz yoksa null.</summary>
    public static string? Bul() => UsbPortlari().FirstOrDefault();

    private static List<string> UsbPortlari()
    {
        var liste = new List<string>();
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // SERIALCOMM: değer adı sürücü aygıtı (\Device\USBSER000, \Device\VCP0, \Device\Silabser0 ...),
                // değeri COM adı. Anakart portu (\Device\Serial0) ve Bluetooth modem alıcı değildir.
                using var anahtar = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
                if (anahtar != null)
                    foreach (var ad in anahtar.GetValueNames())
                        if (!ad.StartsWith(@"\Device\Serial", StringComparison.OrdinalIgnoreCase)
                            && !ad.Contains("BthModem", StringComparison.OrdinalIgnoreCase)
                            && anahtar.GetValue(ad) is string com)
                            liste.Add(com);
            }
            else if (Directory.Exists("/dev"))
            {
                foreach (var desen in UnixUsbDesenleri)
                    // File.Exists izler: bağlantısı kopmuş (sarkan) sembolik bağ port sayılmaz.
                    liste.AddRange(Directory.GetFiles("/dev", desen).Where(File.Exists));
            }
        }
        catch (Exception) { /* okunamayan aygıt listesi: alıcı yok sayılır */ }
        return liste.OrderBy(SiralamaAnahtari, StringComparer.Ordinal).ToList();
    }

    // ttyUSB2 < ttyUSB10, COM3 < COM12
    private static string SiralamaAnahtari(string port) =>
        Regex.Replace(port, @"\d+", m => m.Value.PadLeft(6, '0'));
}
