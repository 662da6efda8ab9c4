/*
 * Kinds of account, numbered from 0 in declaration order.
 */
namespace Lansanex.MyFinances.Core.Entities;

public enum AccountType
{
    BankAccount,
    VirtualWallet,
    CreditCard,
    Cash,
    CryptoWallet,
    FixedTerm,
    Other,
    SafeDepositBox
}
