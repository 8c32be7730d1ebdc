/*
 * Defines every message of the Control channel as a record derived from ControlMessage.
 * System.Text.Json polymorphism writes each object with a "$type" property that names its record,
 * and reads that property back to choose the record. A record must appear in the attribute list
 * before it can be sent or read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorvoRio.Remote.Core.Protocol;

/// <summary>Messages on the Control channel: UTF-8 JSON, the record's name as discriminator.</summary>
[JsonPolymorphic]
[JsonDerivedType(typeof(HostInfo), nameof(HostInfo))]
[JsonDerivedType(typeof(HostStats), nameof(HostStats))]
[JsonDerivedType(typeof(PermissionsChanged), nameof(PermissionsChanged))]
[JsonDerivedType(typeof(HostNotice), nameof(HostNotice))]
[JsonDerivedType(typeof(SessionEnd), nameof(SessionEnd))]
[JsonDerivedType(typeof(ClipboardModeChanged), nameof(ClipboardModeChanged))]
[JsonDerivedType(typeof(RequestKeyFrame), nameof(RequestKeyFrame))]
[JsonDerivedType(typeof(ViewerStats), nameof(ViewerStats))]
[JsonDerivedType(typeof(ReleaseAllInput), nameof(ReleaseAllInput))]
[JsonDerivedType(typeof(SelectMonitor), nameof(SelectMonitor))]
[JsonDerivedType(typeof(QualitySettings), nameof(QualitySettings))]
[JsonDerivedType(typeof(RemoteRestart), nameof(RemoteRestart))]
[JsonDerivedType(typeof(SendCtrlAltDel), nameof(SendCtrlAltDel))]
[JsonDerivedType(typeof(AuthChallenge), nameof(AuthChallenge))]
[JsonDerivedType(typeof(AuthProof), nameof(AuthProof))]
[JsonDerivedType(typeof(SessionAccepted), nameof(SessionAccepted))]
public abstract record ControlMessage
{
    /// <summary>
    /// Because this call is made from the base record, the generic argument is ControlMessage,
    /// which is what makes the serializer write "$type"; serializing a record as its own derived
    /// type would leave it out.
    /// </summary>
    public byte[] ToJson() => JsonSerializer.SerializeToUtf8Bytes(this);

    /// <summary>
    /// No options are passed, so property names stay PascalCase and are matched case-sensitively; a
    /// JSON null gives null.
    /// </summary>
    public static ControlMessage? Parse(ReadOnlySpan<byte> json) => JsonSerializer.Deserialize<ControlMessage>(json);
}

public sealed record MonitorInfo(int Index, string Name, int Width, int Height, bool Primary);
public sealed record HostInfo(MonitorInfo[] Monitors, int ActiveMonitor, string Encoder, bool CanSendCtrlAltDel, bool Unattended) : ControlMessage;
public sealed record HostStats(double Fps, double Kbps, int Width, int Height) : ControlMessage;
public sealed record PermissionsChanged(string[] Permissions, string? Reason) : ControlMessage;
public sealed record HostNotice(string Code, string Text) : ControlMessage;
/// <summary>
/// Before the start is accepted, ViewerConnection reads this as a refusal; after that, it is passed
/// on to OnControl.
/// </summary>
public sealed record SessionEnd(string Reason) : ControlMessage;
public sealed record ClipboardModeChanged(string Mode) : ControlMessage;
public sealed record RequestKeyFrame : ControlMessage;
public sealed record ViewerStats(double DecodeMs, double Fps, int Dropped) : ControlMessage;
public sealed record ReleaseAllInput : ControlMessage;
public sealed record SelectMonitor(int Index) : ControlMessage;
public sealed record QualitySettings(string Preset, int Bitrate) : ControlMessage;
public sealed record RemoteRestart(bool Reconnect) : ControlMessage;
public sealed record SendCtrlAltDel : ControlMessage;
/// <summary>
/// Salt, B, A, M1 and M2 are the SrpAuth values, and byte arrays travel as base64 strings in the
/// JSON.
/// </summary>
public sealed record AuthChallenge(byte[] Salt, byte[] B) : ControlMessage;
public sealed record AuthProof(byte[] A, byte[] M1) : ControlMessage;
public sealed record SessionAccepted(string[] Permissions, byte[]? M2) : ControlMessage;
