namespace Lansanex.MyFinances.Core.Contracts;

/// <summary>
/// Each list defaults to null, so a change set carries only the entity kinds it sets. Null means no
/// list was sent, which differs from an empty list; readers must check both before iterating.
/// Record equality compares the list references, not their contents, so two change sets holding
/// equal items in separate lists are not equal.
/// </summary>
public sealed record SyncChanges(
    System.Collections.Generic.List<CurrencyDto>? Currencies = null,
    System.Collections.Generic.List<InstitutionDto>? Institutions = null,
    System.Collections.Generic.List<AccountDto>? Accounts = null,
    System.Collections.Generic.List<AccountPermissionDto>? AccountPermissions = null,
    System.Collections.Generic.List<AccountCurrencyDto>? AccountCurrencies = null,
    System.Collections.Generic.List<AccountIdentifierDto>? AccountIdentifiers = null,
    System.Collections.Generic.List<PayeeDto>? Payees = null,
    System.Collections.Generic.List<PayeeAliasDto>? PayeeAliases = null,
    System.Collections.Generic.List<CategoryDto>? Categories = null,
    System.Collections.Generic.List<PurchaseDto>? Purchases = null,
    System.Collections.Generic.List<PurchaseItemDto>? PurchaseItems = null,
    System.Collections.Generic.List<PaycheckReceiptDto>? PaycheckReceipts = null,
    System.Collections.Generic.List<PaycheckItemDto>? PaycheckItems = null,
    System.Collections.Generic.List<PaycheckAllocationDto>? PaycheckAllocations = null,
    System.Collections.Generic.List<InstallmentPlanDto>? InstallmentPlans = null,
    System.Collections.Generic.List<TransactionDto>? Transactions = null,
    System.Collections.Generic.List<TransactionLineDto>? TransactionLines = null,
    System.Collections.Generic.List<BillingCycleDto>? BillingCycles = null,
    System.Collections.Generic.List<FixedTermDepositDto>? FixedTermDeposits = null,
    System.Collections.Generic.List<ExchangeRateDto>? ExchangeRates = null,
    System.Collections.Generic.List<AttachmentDto>? Attachments = null,
    System.Collections.Generic.List<AttachmentFileDto>? AttachmentFiles = null);
