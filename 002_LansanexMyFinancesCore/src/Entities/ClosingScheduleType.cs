namespace Lansanex.MyFinances.Core.Entities;

/// <summary>
/// Sets how a card's monthly closing date is computed.
/// </summary>
public enum ClosingScheduleType
{
    /// <summary>E.g. every 13th of the month.</summary>
    FixedDay,

    /// <summary>E.g. the 2nd Sunday of each month.</summary>
    NthWeekday,

    /// <summary>E.g. the last Sunday of each month.</summary>
    LastWeekday,
}
