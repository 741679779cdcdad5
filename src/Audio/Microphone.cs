namespace Orate.Audio;

/// <summary>
/// A connected capture device. The id is what opens it; the name is what Settings shows and what
/// the choice is saved as.
/// </summary>
public sealed record Microphone(string Id, string Name);
