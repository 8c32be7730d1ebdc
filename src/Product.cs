using System.Reflection;

namespace NorvoRio.Remote.App;

/// <summary>What this build and this copy of the program are.</summary>
public static class Product
{
    /// <summary>The server built in with -p:ServerUrl=…, else null.</summary>
    public static string? BuiltInServerUrl { get; } = typeof(Product).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "ServerUrl")?.Value;

    public static string InstalledExe => Path.Combine(ServiceControl.InstallDir, "FentaVio.exe");

    /// <summary>Running from the install folder, rather than a portable copy.</summary>
    public static bool IsInstalledCopy => string.Equals(Environment.ProcessPath, InstalledExe, StringComparison.OrdinalIgnoreCase);
}
