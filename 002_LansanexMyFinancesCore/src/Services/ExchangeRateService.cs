using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;

namespace Lansanex.MyFinances.Core.Services;

public class ExchangeRateService
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly ITenantContext _tenantContext;

    public ExchangeRateService(IUnitOfWork unitOfWork, ITenantContext tenantContext)
    {
        _unitOfWork = unitOfWork;
        _tenantContext = tenantContext;
    }

    public Task<decimal?> GetRateAsync(Guid fromCurrencyId, Guid toCurrencyId)
    {
        // Takes today's date in UTC, so the latest rate dated on or before the current UTC day
        // applies.
        return GetRateAsync(fromCurrencyId, toCurrencyId, DateTime.UtcNow);
    }

    /// <summary>The published rate that was effective on <paramref name="asOfDate"/> — the latest one dated on or before that day.</summary>
    public async Task<decimal?> GetRateAsync(Guid fromCurrencyId, Guid toCurrencyId, DateTime asOfDate)
    {
        // The same currency always converts at 1, even when no rate is stored for it.
        if (fromCurrencyId == toCurrencyId) return 1m;

        var direct = await GetDirectOrInverseRateAsync(fromCurrencyId, toCurrencyId, asOfDate);
        if (direct.HasValue) return direct;

        // Pivot through the currency the rates are published against (the
        // tenant's default currency): convert from -> bridge -> to. When that
        // currency is one of the pair itself, USD is used as the bridge instead.
        var bridgeId = await GetBridgeCurrencyIdAsync();
        // A bridge equal to one side of the pair would only repeat the direct lookup, which has
        // already failed.
        if (bridgeId == fromCurrencyId || bridgeId == toCurrencyId)
        {
            bridgeId = Constants.SeedIds.CurrencyUsd;
            // When both the tenant default and USD belong to the pair, there is no third currency
            // left to bridge through.
            if (bridgeId == fromCurrencyId || bridgeId == toCurrencyId)
                return null;
        }

        // Each leg may come from its own latest date, so the product can mix rates from different
        // days, e.g. 0.5 from Monday times 2 from Tuesday gives 1.
        var fromToBridge = await GetDirectOrInverseRateAsync(fromCurrencyId, bridgeId, asOfDate);
        var bridgeToTo = await GetDirectOrInverseRateAsync(bridgeId, toCurrencyId, asOfDate);

        if (fromToBridge.HasValue && bridgeToTo.HasValue)
            return fromToBridge.Value * bridgeToTo.Value;

        return null;
    }

    /// <summary>An exact pair rate (latest one on or before the date), or its inverse.</summary>
    private async Task<decimal?> GetDirectOrInverseRateAsync(Guid fromCurrencyId, Guid toCurrencyId, DateTime asOfDate)
    {
        // Effectiveness is day-based: a rate dated any time during the
        // requested day counts, so the watermark extends to the end of that
        // day, not the timestamp it happens to be.
        var asOfExclusive = asOfDate.Date.AddDays(1);

        var rate = (await _unitOfWork.ExchangeRates.FindAsync(r =>
                r.FromCurrencyId == fromCurrencyId && r.ToCurrencyId == toCurrencyId && r.Date < asOfExclusive))
            .MaxBy(r => r.Date);

        if (rate != null) return rate.Rate;

        var inverseRate = (await _unitOfWork.ExchangeRates.FindAsync(r =>
                r.FromCurrencyId == toCurrencyId && r.ToCurrencyId == fromCurrencyId && r.Date < asOfExclusive))
            .MaxBy(r => r.Date);

        // A stored zero rate has no usable inverse and is treated as missing instead of dividing
        // by zero.
        if (inverseRate != null && inverseRate.Rate != 0)
            return 1m / inverseRate.Rate;

        return null;
    }

    /// <summary>The currency rates are expressed in: the tenant's default, else USD (global fallback / new tenants).</summary>
    private async Task<Guid> GetBridgeCurrencyIdAsync()
    {
        if (_tenantContext.TenantId.HasValue)
        {
            var tenant = await _unitOfWork.Tenants.GetByIdAsync(_tenantContext.TenantId.Value);
            // An empty default currency id counts as unset and falls back to USD.
            if (tenant != null && tenant.DefaultCurrencyId != Guid.Empty)
                return tenant.DefaultCurrencyId;
        }
        return Constants.SeedIds.CurrencyUsd;
    }

    public async Task DeleteAsync(Guid exchangeRateId)
    {
        var rate = await _unitOfWork.ExchangeRates.GetByIdAsync(exchangeRateId);
        if (rate == null) return;
        // Soft delete: the row is flagged rather than removed.
        rate.IsDeleted = true;
        rate.DeletedAt = DateTime.UtcNow;
        _unitOfWork.ExchangeRates.Update(rate);
        await _unitOfWork.SaveChangesAsync();
    }

    public async Task SetRateAsync(Guid fromCurrencyId, Guid toCurrencyId,
        decimal rate, string source = "manual")
    {
        var exchangeRate = new ExchangeRate
        {
            FromCurrencyId = fromCurrencyId,
            ToCurrencyId = toCurrencyId,
            Rate = rate,
            Date = DateTime.UtcNow,
            Source = source
        };

        await _unitOfWork.ExchangeRates.AddAsync(exchangeRate);
        await _unitOfWork.SaveChangesAsync();
    }
}
