namespace NorvoRio.Remote.Core.Api;

/// <summary>A device enrolled in the technician's organization (/api/devices/mine).</summary>
public sealed record DeviceSummary(string Id, string Name, string Version, bool Online, DateTimeOffset LastSeen);

/// <summary>A session the technician opened (/api/sessions/mine).</summary>
public sealed record SessionSummary(string Id, string DeviceId, string DeviceName, string Mode, DateTimeOffset Started,
    DateTimeOffset? Ended, string? Reason, long BytesSent, long BytesReceived);

/// <summary>The signed-in technician (/api/auth/me).</summary>
public sealed record UserInfo(string Email, string Name, string Organization);
