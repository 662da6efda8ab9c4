namespace Lansanex.MyFinances.Core.Constants;

/// <summary>
/// Fixed per-tenant seed ids, referenced by name instead of
/// repeating the raw GUID.
/// </summary>
public static class SeedIds
{
    /// <summary>
    /// Every tenant gets these same ids, so code can refer to seeded rows without looking them up
    /// by name.
    /// </summary>
    public static readonly Guid CurrencyArs = Guid.Parse("00000000-0000-0000-0001-000000000001");
    public static readonly Guid CurrencyUsd = Guid.Parse("00000000-0000-0000-0001-000000000002");
    public static readonly Guid InstitutionCash = Guid.Parse("00000000-0000-0000-0002-000000000001");
    /// <summary>
    /// The last group is hexadecimal, so this is the thirteenth category seed.
    /// </summary>
    public static readonly Guid CategoryTransferencia = Guid.Parse("00000000-0000-0000-0003-00000000000d");
}
