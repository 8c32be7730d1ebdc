// Stand-in for restarting this machine: the "reboot" is a few seconds in which the agent stays offline.
namespace NorvoRio.Remote.Desktop;

public static class Power
{
    public static Task RestartAsync() => Task.Delay(TimeSpan.FromSeconds(5));
}
