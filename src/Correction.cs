namespace Orate;

/// <summary>
/// One word swap the user made in text Orate had just pasted: what was heard, what the user put
/// in its place, and the pasted span before and after that one swap, so the service sees the
/// word in its sentence.
/// </summary>
/// <remarks>
/// A record because FieldWatch recomputes the whole diff on every change and keeps the pairs it
/// already reported in a set: the same swap found again must compare equal by value.
/// </remarks>
public sealed record Correction(string Heard, string Corrected, string Pasted, string Edited);
