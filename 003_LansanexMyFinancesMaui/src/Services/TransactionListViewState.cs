/*
 * A plain mutable holder for the transaction list filters with no logic of its own. Both preset
 * fields start as "rolling1", future-dated entries are included by default, and Search starts
 * empty rather than null.
 */
namespace Lansanex.MyFinances.Maui.Services;

/// <summary>
/// Filter state for the transactions list.
/// </summary>
public sealed class TransactionListViewState
{
    public bool Initialized { get; set; }
    public Guid? FilterAccountId { get; set; }
    public Guid? FilterPayeeId { get; set; }
    public DateTime? FilterFrom { get; set; }
    public DateTime? FilterTo { get; set; }
    public string ActivePreset { get; set; } = "rolling1";
    public string LastPreset { get; set; } = "rolling1";
    public bool ManualDateEdit { get; set; }
    public Guid? FilterCategoryId { get; set; }
    public string? FilterCategoryType { get; set; }
    public bool IncludeFuture { get; set; } = true;
    public string Search { get; set; } = string.Empty;
}
