/*
 * Another name for a payee, with its alias type and notes.
 */
namespace Lansanex.MyFinances.Core.Entities;

public class PayeeAlias : TenantEntity
{
    public Guid PayeeId { get; set; }
    public string Name { get; set; } = string.Empty;
    public AliasType AliasType { get; set; }
    public string? Notes { get; set; }
}
