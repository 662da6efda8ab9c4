using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Maui.Services;

/// <summary>
/// Filtros del catalogo de Payees (muestran archivados, tipos, favoritos,
/// texto de busqueda) que persisten mientras la app siga viva. Mismo
/// criterio que <see cref="PurchaseListViewState"/>.
/// </summary>
public sealed class PayeeListViewState
{
    public bool ShowArchived { get; set; }

    /// <summary>
    /// Starts empty. The list decides what an empty set means.
    /// </summary>
    public HashSet<PayeeType> ActiveTypes { get; } = [];

    public bool OnlyFavorites { get; set; }

    public string Search { get; set; } = string.Empty;

    /// <summary>Agrupador del listado (vacío = sin agrupar); mismo patrón que PurchaseListViewState.</summary>
    public string GroupBy { get; set; } = "";
}
