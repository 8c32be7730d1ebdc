namespace NorvoRio.Remote.Client;

/// <summary>Where a party keeps its files: the user's own, or the machine's (the service's).</summary>
public sealed class StorageScope(string folder)
{
    public static readonly StorageScope User = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorvoRio Remote"));
    public static readonly StorageScope Machine = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorvoRio Remote"));

    public string Folder { get; } = folder;
}

/// <summary>Saved credentials by name: the device's id and secret, the technician's sign-in.</summary>
public static class Identity
{
    private static string File(StorageScope scope, string name) => Path.Combine(scope.Folder, name + ".id");

    public static string? Read(StorageScope scope, string name) =>
        System.IO.File.Exists(File(scope, name)) ? System.IO.File.ReadAllText(File(scope, name)) : null;

    public static void Write(StorageScope scope, string name, string value)
    {
        Directory.CreateDirectory(scope.Folder);
        System.IO.File.WriteAllText(File(scope, name), value);
    }

    public static void Delete(StorageScope scope, string name)
    {
        if (System.IO.File.Exists(File(scope, name))) System.IO.File.Delete(File(scope, name));   // the folder may not exist
    }
}
