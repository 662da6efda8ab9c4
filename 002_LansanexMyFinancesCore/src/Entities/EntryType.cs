namespace Lansanex.MyFinances.Core.Entities;

/// <summary>
/// The names follow account-side bookkeeping, where a debit adds money to the account.
/// </summary>
public enum EntryType
{
    /// <summary>Money flowing into an account (income, transfer in).</summary>
    Debit,

    /// <summary>Money flowing out of an account (expense, transfer out).</summary>
    Credit
}
