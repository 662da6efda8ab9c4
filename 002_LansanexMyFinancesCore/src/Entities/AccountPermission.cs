namespace Lansanex.MyFinances.Core.Entities;

/// <summary>What another member of the space may do with an account. UserId is a server user.</summary>
public class AccountPermission : TenantEntity
{
    public Guid AccountId { get; set; }
    public Guid UserId { get; set; }
    public AccountAccessLevel Level { get; set; }
    public TransactionVisibility Transactions { get; set; }
    public bool CanSeeBalance { get; set; }
    public string? Alias { get; set; }
}
