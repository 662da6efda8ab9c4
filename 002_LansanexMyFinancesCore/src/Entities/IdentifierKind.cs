namespace Lansanex.MyFinances.Core.Entities;

public enum IdentifierKind
{
    /// <summary>
    /// Cbu, Cvu and Alias identify accounts for local transfers.
    /// </summary>
    Cbu,
    Cvu,
    Alias,   // CBU/CVU alias

    /// <summary>
    /// Wallet address for a crypto account or wallet <c>[Crypto]</c>.
    /// </summary>
    CryptoAddress
}
