using System.Diagnostics;
using System.ServiceProcess;

ServiceBase.Run(new AgentService());

/// <summary>The Windows service: runs the machine's agent, FentaVio.exe --agent beside it, while it runs.</summary>
sealed class AgentService : ServiceBase
{
    private Process? _agent;

    public AgentService() => ServiceName = "NorvoRioRemote";

    protected override void OnStart(string[] args) =>
        _agent = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "FentaVio.exe"), "--agent") { UseShellExecute = false });

    protected override void OnStop()
    {
        try { _agent?.Kill(true); } catch (InvalidOperationException) { }
    }
}
