namespace Lansanex.MyFinances.Core.Entities;

/// <summary>
/// The first three mirror ClosingScheduleType, but they apply to the month after closing.
/// </summary>
public enum PaymentScheduleType
{
    /// <summary>E.g. pay on the 15th of the following month.</summary>
    FixedDay,

    /// <summary>E.g. pay on the 2nd Sunday of the following month.</summary>
    NthWeekday,

    /// <summary>E.g. pay on the last Sunday of the following month.</summary>
    LastWeekday,

    /// <summary>
    /// E.g. pay 10 calendar days after the card's closing date.
    /// Use this when the bank gives payment days relative to closing
    /// rather than fixed calendar dates.
    /// </summary>
    DaysFromClosing,

    /// <summary>
    /// E.g. pay 10 business days after the card's closing date.
    /// Same as <see cref="DaysFromClosing"/> but skips weekends and
    /// Argentine national holidays when computing the due date.
    /// Use this when the bank counts business days, not calendar days.
    /// </summary>
    BusinessDaysFromClosing,

    /// <summary>
    /// E.g. pay on the 1st of the calendar month following the statement month.
    /// Used by physical credit cards where the bank gives a fixed calendar date
    /// for the following month, rather than a days-from-closing offset.
    /// </summary>
    FirstDayNextMonth,

    /// <summary>
    /// E.g. pay on the first business day of the calendar month following
    /// the statement month — skips weekends and Argentine national holidays.
    /// Used by physical credit cards where the bank gives a fixed calendar date
    /// rather than a days-from-closing offset.
    /// </summary>
    FirstBusinessDayNextMonth
}
