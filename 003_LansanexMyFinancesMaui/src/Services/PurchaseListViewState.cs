namespace Lansanex.MyFinances.Maui.Services;

/// <summary>
/// Filtros y estado de sesion del listado de Movimientos. En una app MAUI la
/// instancia sigue viva mientras la app no se cierre, asi que estos valores
/// persisten al cambiar de pantalla; al reiniciar la app arrancan en sus
/// defaults. Los campos son nullables para distinguir "sin elegir" de un
/// valor real (p.ej. FilterPayeeId == null->Todos los proveedores).
/// </summary>
public sealed class PurchaseListViewState
{
    /// <summary>True desde que el listado termina su carga inicial.</summary>
    public bool Initialized { get; set; }

    /// <summary>Incluir movimientos con fecha futura. False oculta las futuras.</summary>
    public bool IncludeFuture { get; set; } = true;

    /// <summary>
    /// Preset de rango elegido (o "" si hay rango a mano): la lista lo reaplica cada vez
    /// que se abre, resolviendo los relativos contra la fecha del momento.
    /// </summary>
    public string? ActivePreset { get; set; } = "rolling1";

    /// <summary>
    /// Preset que vuelve a aplicar "Limpiar filtros": independiente de
    /// <see cref="ActivePreset"/>, así un rango a mano no pierde el último preset elegido.
    /// </summary>
    public string LastPreset { get; set; } = "rolling1";

    /// <summary>Fecha explicita "Desde", o null si no se filtra.</summary>
    public DateTime? FilterFrom { get; set; }

    /// <summary>Fecha explicita "Hasta", o null si no se filtra.</summary>
    public DateTime? FilterTo { get; set; }

    /// <summary>Texto de busqueda del chip Buscar.</summary>
    public string Search { get; set; } = string.Empty;

    /// <summary>Proveedor del chip de filtros, o null = todos.</summary>
    public Guid? FilterPayeeId { get; set; }

    /// <summary>Filtro por estado de pago.</summary>
    public StatusFilter FilterStatus { get; set; }

    /// <summary>
    /// True una vez que el usuario toco una fecha del periodo a mano: los presets
    /// dejan de sincronizar.
    /// </summary>
    public bool ManualDateEdit { get; set; }
}
