namespace Lansanex.MyFinances.Core.Entities;

public class FixedTermDeposit : TenantEntity
{
    public Guid AccountId { get; set; }
    public decimal Principal { get; set; }
    public decimal AnnualRate { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime MaturityDate { get; set; }
    public bool IsReinvesting { get; set; }

    /// <summary>
    /// The principal plus simple interest at <see cref="AnnualRate"/> (a percentage) for the days
    /// elapsed since <see cref="StartDate"/>, up to <see cref="MaturityDate"/>.
    /// </summary>
    public decimal CurrentBalance()
    {
        var end = DateTime.Today < MaturityDate.Date ? DateTime.Today : MaturityDate.Date;
        var days = Math.Max(0, (end - StartDate.Date).Days);
        return Principal + Principal * AnnualRate / 100m * days / 365m;
    }
}
