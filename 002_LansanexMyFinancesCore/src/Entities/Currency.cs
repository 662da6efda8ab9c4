/*
 * A currency with its code, name and symbol, flags for crypto, default, active and system, and its
 * number of decimal places.
 */
namespace Lansanex.MyFinances.Core.Entities;

public class Currency : TenantEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Symbol { get; set; } = string.Empty;
    public bool IsCrypto { get; set; }
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsSystem { get; set; }
    public int DecimalPlaces { get; set; }
}
