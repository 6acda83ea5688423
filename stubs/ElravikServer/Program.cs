// Stand-in for the school server (not the real one). Usage:
//   dotnet run --project stubs/ElravikServer -- [--port 5080] [--update-version X] [--update-sha wrong] [--token-minutes N]
using ElravikServer;

var secenek = SunucuSecenekleri.Oku(args);
var (app, adres) = await ElravikSunucu.BaslatAsync(secenek);
Console.WriteLine($"ElravikServer (stand-in) dinliyor: {adres}");
await app.WaitForShutdownAsync();
