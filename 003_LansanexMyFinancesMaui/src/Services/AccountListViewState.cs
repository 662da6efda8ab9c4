using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Maui.Services;

/// <summary>
/// Estado de la page Accounts: sus filtros y su agrupamiento sobreviven la navegación.
/// </summary>
public sealed class AccountListViewState {
    /// <summary>
    /// Empty string means no text filter; the same empty value in GroupBy means no grouping.
    /// </summary>
    public string Search { get; set; } = "";
    public string GroupBy { get; set; } = "";
    public bool ShowArchived { get; set; }
    /// <summary>Tipos de cuenta elegidos; vacío = todos.</summary>
    public HashSet<AccountType> ActiveAccountTypes { get; } = new();
    /// <summary>
    /// Same rule as the account types: an empty set means every value passes, so clearing a set
    /// removes that filter.
    /// </summary>
    public HashSet<Guid> ActiveCurrencies { get; } = new();
    public HashSet<Guid> ActiveInstitutions { get; } = new();
    public HashSet<InstitutionType> ActiveInstitutionTypes { get; } = new();
    /// <summary>
    /// Holding both true and false selects everything, just as an empty set does.
    /// </summary>
    public HashSet<bool> ActiveFavoriteValues { get; } = new();
    public HashSet<bool> ActiveAvailableValues { get; } = new();
}
