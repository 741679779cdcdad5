/*
 * Names four dictation states; Idle, listed first, is the enum's default value.
 */
namespace Orate;

public enum DictationState { Idle, Listening, HandsFree, Transcribing }
