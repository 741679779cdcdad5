/*
 * Names four sound styles, Off among them; Lyre, first, is the default value.
 */
namespace Orate.Audio;

public enum SoundStyle { Lyre, Bronze, Krotala, Off }
