/*
 * Bundles optional lists of data transfer objects, one list per entity kind, into a single record
 * with init-only properties.
 */
namespace Lansanex.MyFinances.Core.Contracts;

/// <summary>
/// Every parameter defaults to null, so callers can set any subset by name, and a null list stays
/// distinct from an empty one. Record equality compares the List references rather than their
/// contents, so two instances holding separate but identical lists are unequal.
/// </summary>
public sealed record SyncChanges(
    List<CurrencyDto>? Currencies = null,
    List<InstitutionDto>? Institutions = null,
    List<AccountDto>? Accounts = null,
    List<AccountPermissionDto>? AccountPermissions = null,
    List<AccountCurrencyDto>? AccountCurrencies = null,
    List<AccountIdentifierDto>? AccountIdentifiers = null,
    List<PayeeDto>? Payees = null,
    List<PayeeAliasDto>? PayeeAliases = null,
    List<CategoryDto>? Categories = null,
    List<PurchaseDto>? Purchases = null,
    List<PurchaseItemDto>? PurchaseItems = null,
    List<PaycheckReceiptDto>? PaycheckReceipts = null,
    List<PaycheckItemDto>? PaycheckItems = null,
    List<PaycheckAllocationDto>? PaycheckAllocations = null,
    List<InstallmentPlanDto>? InstallmentPlans = null,
    List<TransactionDto>? Transactions = null,
    List<TransactionLineDto>? TransactionLines = null,
    List<BillingCycleDto>? BillingCycles = null,
    List<FixedTermDepositDto>? FixedTermDeposits = null,
    List<ExchangeRateDto>? ExchangeRates = null,
    List<AttachmentDto>? Attachments = null,
    List<AttachmentFileDto>? AttachmentFiles = null);
