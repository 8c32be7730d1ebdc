/*
 * Installs and removes a Windows service by relaunching the current executable elevated with a
 * command-line flag, so the privileged work runs in that child process. The unelevated parent
 * picks a temp file, passes it with `--out`, waits, then reads and deletes it. The child
 * dispatches on its first argument, writes a status or error message to that file and sets the
 * exit code. Install copies the app folder into Program Files, registers the service with sc.exe,
 * adds a firewall rule through netsh and starts the service. Uninstall stops and deletes the
 * service, removes machine-scope data and drops the rule.
 */
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using NorvoRio.Remote.Client;

namespace NorvoRio.Remote.App;

/// SCM wrapper for the service install / uninstall flows.
public static class ServiceControl
{
    /// <summary>
    /// The SCM queries and every sc.exe call use this name, so it has to match the registered
    /// service.
    /// </summary>
    public const string ServiceName = "NorvoRioRemote";
    public const string DisplayName = "FentaVio";

    public static string InstallDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NorvoRio Remote");

    /// <summary>
    /// Any exception counts as not installed, including a denied SCM query, not only a missing
    /// service.
    /// </summary>
    public static bool IsInstalled()
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            _ = sc.Status;   // touches the SCM: throws if the service doesn't exist
            return true;
        }
        catch { return false; }
    }

    public static Task InstallAsync() => RunOrThrow("--install-service");
    public static Task UninstallAsync() => RunOrThrow("--uninstall-service");

    /// <summary>
    /// A cancelled UAC prompt becomes exit code 1223 with its own message, so that message is what
    /// gets thrown. The generic text is used only when a failing child wrote nothing.
    /// </summary>
    internal static async Task<string> RunOrThrow(params string[] args)
    {
        var result = await RunElevatedAsync(args);
        if (result.ExitCode != 0)
            throw new InvalidOperationException(
                result.Output.Length > 0 ? result.Output : "Veprimi u anulua ose dështoi.");
        return result.Output;
    }

    /// Runs this executable with `<args>` elevated. The parent (running as the
    /// invoking user) chooses the `--out` temp path, then waits. Returns the exit
    /// code plus whatever the child wrote to the file (used for `--enroll`).
    public static async Task<Result> RunElevatedAsync(params string[] args)
    {
        // The GUID keeps concurrent runs from sharing a file. The path is resolved in the invoking
        // user's temp folder and handed to the child explicitly.
        var outFile = Path.Combine(Path.GetTempPath(), "pdr-" + Guid.NewGuid().ToString("N") + ".txt");
        var psi = new ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = true,          // required for "runas"
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // `--out` goes after the caller's arguments. The child finds it by scanning rather than by
        // position.
        psi.ArgumentList.Add("--out");
        psi.ArgumentList.Add(outFile);

        try
        {
            using var p = Process.Start(psi)!;
            await p.WaitForExitAsync();
            // Commands that never call Write, or a child that crashed early, leave no file, so the
            // output is empty.
            var output = File.Exists(outFile) ? File.ReadAllText(outFile).Trim() : "";
            try { File.Delete(outFile); } catch { }
            return new Result(p.ExitCode, output);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return new Result(1223, "Veprimi u anulua (nuk u dha leja e administratorit).");
        }
    }

    public sealed record Result(int ExitCode, string Output);

    // ---- Elevated worker ------

    public static bool TryRunAdminCommand(string[] args, out int exitCode)
    {
        exitCode = 0;
        // Takes the value after the first `--out`. It is null when the flag is absent or comes
        // last, and then Write does nothing.
        var outFile = args.SkipWhile(a => a != "--out").Skip(1).FirstOrDefault();
        void Write(string s) { if (outFile != null) File.WriteAllText(outFile, s); }

        try
        {
            // An empty args array throws here, lands in the catch, and yields exit code 1 with a
            // return of true.
            switch (args[0])
            {
                case "--agent":
                    exitCode = Service.AgentMode.Run();
                    return true;
                case "--install-service":
                    Install();
                    Write("Shërbimi u instalua.");
                    return true;
                case "--uninstall-service":
                    Uninstall();
                    Write("Shërbimi u çinstalua.");
                    return true;
                case "--enroll":
                    // args[1] is the value sent with the enroll request. A null reply is written
                    // as an empty string.
                    Write(ServiceClient.AdminRequestAsync("enroll", args[1]).GetAwaiter().GetResult() ?? "");
                    return true;
                case "--unenroll":
                    ServiceClient.AdminRequestAsync("unenroll", null).GetAwaiter().GetResult();
                    return true;
                // False tells the caller these arguments are not an admin command.
                default:
                    return false;
            }
        }
        catch (Exception ex)
        {
            // The message goes to the `--out` file, so the parent's RunOrThrow throws it with the
            // child's own text.
            Write(ex.Message);
            exitCode = 1;
            return true;
        }
    }

    private static void Install()
    {
        var source = AppContext.BaseDirectory;
        var target = InstallDir;

        // Copying is skipped when already running from the install folder, since a file can't be
        // copied onto itself. TrimEnd makes "...\NorvoRio Remote\" and "...\NorvoRio Remote"
        // compare equal.
        if (!string.Equals(Path.GetFullPath(source).TrimEnd('\\'),
                           Path.GetFullPath(target).TrimEnd('\\'),
                           StringComparison.OrdinalIgnoreCase))
        {
            Directory.CreateDirectory(target);
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                // The relative path keeps the subfolder layout. Overwrite lets a reinstall replace
                // older files.
                var dest = Path.Combine(target, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                File.Copy(file, dest, overwrite: true);
            }
        }

        // This is checked after copying, so a missing service binary throws before any SCM change
        // is made.
        var exe = Path.Combine(target, "NorvoRioRemoteService.exe");
        if (!File.Exists(exe))
            throw new FileNotFoundException(
                "Versioni portativ s'e ka shërbimin. Për qasje pa pranim përdor instaluesin (FentaVio-Setup).");

        // Create, description and failure settings run only on a first install. A reinstall leaves
        // the existing registration, including binPath, unchanged.
        if (!IsInstalled())
        {
            // The exe path is quoted because the install folder name contains a space.
            Sc("create", ServiceName, "binPath=", $"\"{exe}\"", "start=", "auto", "DisplayName=", DisplayName);
            Sc("description", ServiceName,
               "FentaVio: qasje në distancë e autorizuar. Pa këtë shërbim, qasja pa pranim s'është e mundur.");
            // Restarts after 5, 10 and 30 seconds. The failure count resets after 86400 seconds.
            Sc("failure", ServiceName, "reset=", "86400", "actions=", "restart/5000/restart/10000/restart/30000");
        }

        // Inbound LAN rule on the private and domain profiles.
        FirewallRule.Add(Path.Combine(target, "FentaVio.exe"));

        using var svc = new ServiceController(ServiceName);
        if (svc.Status != ServiceControllerStatus.Running)
        {
            svc.Start();
            // A timeout here throws, and TryRunAdminCommand reports that as exit code 1.
            svc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
        }
    }

    private static void Uninstall()
    {
        if (IsInstalled())
        {
            using (var svc = new ServiceController(ServiceName))
                if (svc.Status != ServiceControllerStatus.Stopped)
                {
                    svc.Stop();
                    svc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                }
            // Sc ignores a non-zero exit for delete.
            Sc("delete", ServiceName);
        }

        // Machine data is removed even when no service was registered. Folder deletion errors are
        // swallowed.
        Identity.Delete(StorageScope.Machine, "device");
        try { Directory.Delete(StorageScope.Machine.Folder, true); } catch { }

        FirewallRule.Remove();
    }

    private static void Sc(params string[] args)
    {
        var psi = new ProcessStartInfo("sc.exe") { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // For every verb except delete, a non-zero exit throws with sc's trimmed output.
        if (p.ExitCode != 0 && args[0] != "delete") throw new InvalidOperationException($"sc {args[0]}: {o.Trim()}");
    }
}

/// The firewall rule `--install-service` adds for inbound LAN reachability.
public static class FirewallRule
{
    private const string Name = "NorvoRio Remote (lidhje direkte)";

    /// <summary>
    /// Exit code 0 means netsh found a rule with this name.
    /// </summary>
    public static bool Exists() => Netsh("advfirewall", "firewall", "show", "rule", "name=" + Name) == 0;

    public static void Add(string exe)
    {
        // Removing first keeps repeated installs from stacking several rules under the same name.
        Remove();
        Netsh("advfirewall", "firewall", "add", "rule", "name=" + Name,
              "dir=in", "action=allow", "program=" + exe, "protocol=TCP", "profile=private,domain", "enable=yes");
    }

    public static void Remove() =>
        Netsh("advfirewall", "firewall", "delete", "rule", "name=" + Name);

    private static int Netsh(params string[] args)
    {
        // A failure to start netsh, or reading ExitCode after the 5-second wait expires, returns
        // -1. Add and Remove ignore the result.
        try
        {
            var psi = new ProcessStartInfo("netsh.exe") { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
            return p.ExitCode;
        }
        catch { return -1; }
    }
}
