namespace RemoteDesktop.Shared.Protocol;

/// <summary>A chat line: who said it and when, plus whether it was sent or received.</summary>
public sealed record ChatMessage(bool Mine, DateTimeOffset Time, string Text);

/// <summary>
/// Record equality compares all four fields by value.
/// </summary>
public sealed record ChatFile(string Name, long Size, string Path, ChatFileKind Kind);
