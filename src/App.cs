using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using NorvoRio.Remote.App.Install;
using NorvoRio.Remote.App.Web;

namespace NorvoRio.Remote.App;

/// <summary>The entry point: an admin command, the update hand-over, or the program with its windows.</summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // TryRunAdminCommand fails an empty argument list, so it only sees real ones.
        if (args.Length > 0 && ServiceControl.TryRunAdminCommand(args, out var exitCode)) return exitCode;
        var settings = AppSettings.Load();
        if (args.Contains("--pas-perditesimit")) return UpdateAsync(settings.ServerUrl).GetAwaiter().GetResult();

        Theme.Init(settings.Theme);
        Language.Init(settings.Language);
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        var controller = new AppController();
        app.Startup += async (_, _) => await controller.StartAsync();
        // Shutdown has closed the windows by now; the rest is network work, done off the ending dispatcher.
        app.Exit += (_, _) => Task.Run(() => controller.DisposeAsync().AsTask()).Wait(TimeSpan.FromSeconds(5));
        return app.Run();
    }

    /// <summary>Downloads the newer version, checks its SHA-256 against the manifest and starts it.</summary>
    private static async Task<int> UpdateAsync(string serverUrl)
    {
        try
        {
            if (await Updater.CheckAsync(serverUrl, TimeSpan.FromSeconds(20)) is not { } m) return 1;
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            var bytes = await http.GetByteArrayAsync(m.Url);
            if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(m.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                Log.Write("Përditësimi u refuzua: SHA-256 s'përputhet.");
                return 1;
            }
            var file = Path.Combine(Path.GetTempPath(), $"FentaVio-{m.Version}.exe");
            await File.WriteAllBytesAsync(file, bytes);
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
            return 0;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException)
        {
            Log.Write("Përditësimi dështoi: " + e.Message);
            return 1;
        }
    }
}
