/*
 * Names four parts of the day; Morning, first, is the default value.
 */
namespace Orate.UI;

public enum DaySlot { Morning, Day, Evening, Night }
