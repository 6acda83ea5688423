/*
 * Starts the desktop app only after three startup checks pass in order: it resolves the data
 * folder, proves the folder is writable, and takes an exclusive lock file so that a second copy
 * cannot run. Any failed check ends Main early without starting the UI. Failures are reported
 * through BaslatmaHatasiniYaz. The lock is held in a static field for the whole UI lifetime and is
 * released in the finally block once the desktop lifetime returns.
 */
using Avalonia;
using Elravik.Data;

namespace Elravik.App;

internal static class Program
{
    // Tek örnek kilidi uygulama kapanana kadar açık kalmalı; bu yüzden statik alanda tutuluyor.
    private static FileStream? _singleInstanceLock;

    [STAThread]
    public static void Main(string[] args)
    {
        // Veri klasörü buradan alınıyor.
        string klasor;
        try
        {
            klasor = DbPaths.GetAppDataDirectory();
        }
        catch (Exception ex)
        {
            BaslatmaHatasiniYaz("Veri klasörü hazırlanamadı. Disk dolu olabilir ya da kullanıcının bu klasöre yazma izni yok.", ex);
            return;
        }

        // İlk kaydetme denemesinde patlamasın diye önceden yokla.
        if (!KlasoreYazilabiliyorMu(klasor, out var yazmaHatasi))
        {
            BaslatmaHatasiniYaz($"Veri klasörüne yazılamıyor: {klasor}. Disk dolu olabilir ya da klasör salt okunur.", yazmaHatasi);
            return;
        }

        // Aynı anda yalnızca bir kopya çalışsın.
        if (!TryAcquireSingleInstance(klasor, out var kilitHatasi))
        {
            // A null error means an IOException was caught, and any IOException is treated as
            // another copy already holding the lock. That case gets a short message with no log
            // file entry.
            if (kilitHatasi is null) Console.Error.WriteLine("ElraVik zaten çalışıyor. İkinci kopya açılamaz.");
            else BaslatmaHatasiniYaz("Tek örnek kilidi alınamadı.", kilitHatasi);
            return;
        }

        try
        {
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            // Disposing the stream closes the handle so that a later start can open the lock file
            // again. The file itself stays on disk.
            _singleInstanceLock?.Dispose();
            _singleInstanceLock = null;
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    // Yazma iznini doğrudan bir deneme dosyası yazarak sınıyorum.
    private static bool KlasoreYazilabiliyorMu(string klasor, out Exception? hata)
    {
        hata = null;
        // The process id in the name keeps two starting processes from probing the same file.
        var test = Path.Combine(klasor, $".yazma_denemesi_{Environment.ProcessId}");
        try
        {
            File.WriteAllText(test, "x");
            return true;
        }
        catch (Exception ex)
        {
            hata = ex;
            return false;
        }
        finally
        {
            // Deneme dosyası silinemezse sessizce kalsın.
            try { if (File.Exists(test)) File.Delete(test); } catch { }
        }
    }

    private static bool TryAcquireSingleInstance(string klasor, out Exception? hata)
    {
        hata = null;
        try
        {
            // FileShare.None makes any other open of this file fail with IOException while this
            // stream stays open.
            _singleInstanceLock = new FileStream(
                Path.Combine(klasor, "elravik.lock"),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);

            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (Exception ex)
        {
            hata = ex;
            return false;
        }
    }

    /// <summary>
    /// Başlatma hatalarını hem konsola hem geçici klasördeki bir dosyaya yazar.
    /// </summary>
    private static void BaslatmaHatasiniYaz(string mesaj, Exception? ex)
    {
        var metin =
            $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ElraVik başlatılamadı" +
            $"{Environment.NewLine}{mesaj}{Environment.NewLine}" +
            (ex is null ? "" : $"{ex}{Environment.NewLine}") +
            new string('-', 60) + Environment.NewLine;
        // Both writes swallow their own errors so that reporting a startup failure never throws
        // from Main.
        try { Console.Error.Write(metin); } catch { }

        try
        {
            File.AppendAllText(
                Path.Combine(Path.GetTempPath(), "elravik-baslatma-hatasi.txt"), metin);
        }
        catch { }
    }
}
