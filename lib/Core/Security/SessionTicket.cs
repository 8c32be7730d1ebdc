namespace NorvoRio.Remote.Core.Security;

/// <summary>What the server hands a device when a technician asks for a session.</summary>
public sealed record SessionTicket(string SessionId, string Token, string TechnicianName, string OrganizationName,
    string Mode, string[] Permissions, string Relay);
