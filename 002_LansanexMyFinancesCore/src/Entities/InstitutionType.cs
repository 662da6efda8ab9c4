namespace Lansanex.MyFinances.Core.Entities;

public enum InstitutionType
{
    /// <summary>Physical bank or savings institution.</summary>
    Bank,

    /// <summary>Digital wallet / fintech app (Cuenta DNI, Ualá, etc.).</summary>
    VirtualWallet,

    /// <summary>Crypto exchange or DeFi protocol.</summary>      // [Crypto]
    CryptoExchange,

    /// <summary>Cash in hand.</summary>
    Cash,

    /// <summary>
    /// Pinned to 5 so it keeps its stored value right after Cash, which is 4.
    /// </summary>
    Other = 5
}
