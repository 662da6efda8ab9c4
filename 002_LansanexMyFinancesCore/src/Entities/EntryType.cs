namespace Lansanex.MyFinances.Core.Entities;

/// <summary>
/// The names follow account-side bookkeeping, where a credit adds money to the account.
/// </summary>
public enum EntryType
{
    /// <summary>Money flowing out of an account (expense, transfer out).</summary>
    Debit,

    /// <summary>Money flowing into an account (income, transfer in).</summary>
    Credit
}
