using NorvoRio.Remote.Client;

namespace NorvoRio.Remote.App;

/// <summary>Appends to log.txt in the user's folder; logging never takes the program down.</summary>
public static class Log
{
    private static readonly object Lock = new();

    public static void Write(string message)
    {
        try
        {
            lock (Lock)
            {
                Directory.CreateDirectory(StorageScope.User.Folder);
                File.AppendAllText(Path.Combine(StorageScope.User.Folder, "log.txt"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch (IOException) { }
    }
}
