/*
 * Converts each synced entity type to its DTO and back, with three extension methods per type.
 * ToDto reads an entity into a new DTO record built positionally. ApplyFrom writes a DTO's fields
 * onto an entity that already exists. ToEntity creates a blank entity carrying the DTO's Id and
 * then delegates to ApplyFrom, so ApplyFrom alone decides which DTO fields reach an entity. The
 * methods keep no state and change only the objects passed in.
 */
using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Core.Contracts;

// Helpers estáticos de conversión entidad <-> DTO para la sincronización.
// Convencion:
//
//   - ToDto() copia TODO, incluidos Id, TenantId, UpdatedAt, IsDeleted,
//     DeletedAt.
//   - ToEntity() construye la entidad desde un DTO completo: setea Id y luego
//     aplica ApplyFrom, de modo que copia tambien los campos de control.
//   - ApplyFrom(target, dto) copia los campos del DTO sobre una entidad
//     existente, incluidos TenantId, UpdatedAt, IsDeleted y DeletedAt; no toca
//     Id. Los campos opcionales del DTO (TransfersOnlyWithParent,
//     CompensatesInReports, UploadedAt) solo se copian si traen valor, y el
//     CreatedAt de Purchase solo si no es el valor por defecto.

public static class SyncMappers
{
    /// <summary>
    /// The DTO is built by position, so the argument order must match the DTO constructor exactly.
    /// IsCrypto, IsDefault, IsActive and IsSystem are passed side by side with the same type, so
    /// swapping two of them would still compile and silently move values between fields.
    /// </summary>
    public static CurrencyDto ToDto(this Currency x) => new CurrencyDto(
        x.Id, x.Code, x.Name, x.Symbol, x.IsCrypto, x.IsDefault, x.IsActive, x.IsSystem, x.DecimalPlaces, x.TenantId, x.UpdatedAt, x.IsDeleted, x.DeletedAt);

    /// <summary>
    /// Each field is assigned unconditionally, so a null or empty value in the DTO replaces
    /// whatever the currency held; nothing is merged. The deletion flags and TenantId count as
    /// ordinary data here, exactly like Code or Name.
    /// </summary>
    public static void ApplyFrom(this Currency target, CurrencyDto dto)
    {
        target.Code = dto.Code;
        target.Name = dto.Name;
        target.Symbol = dto.Symbol;
        target.IsCrypto = dto.IsCrypto;
        target.IsDefault = dto.IsDefault;
        target.IsActive = dto.IsActive;
        target.IsSystem = dto.IsSystem;
        target.DecimalPlaces = dto.DecimalPlaces;
        // After this call the currency belongs to whatever tenant the DTO names. Any check that
        // the DTO's tenant matches the caller's has to happen before ApplyFrom runs.
        target.TenantId = dto.TenantId;
        // The DTO's timestamp is kept rather than the current time. For example, a DTO stamped at
        // 10:00 and applied at 10:05 leaves the entity at 10:00. Code that compares UpdatedAt
        // values to decide which side is newer therefore sees the sender's value.
        target.UpdatedAt = dto.UpdatedAt;
        // A DTO with IsDeleted true marks the row deleted. A DTO with IsDeleted false, applied to
        // a row already marked deleted, clears the flag again and takes whatever DeletedAt the DTO
        // holds.
        target.IsDeleted = dto.IsDeleted;
        target.DeletedAt = dto.DeletedAt;
    }

    public static Currency ToEntity(this CurrencyDto dto)
    {
        // Id must be set in the initializer because ApplyFrom never writes it. Without this, the
        // new entity would keep the Id its type starts with instead of the DTO's key.
        var e = new Currency { Id = dto.Id };
        e.ApplyFrom(dto);
        return e;
    }

    /// <summary>
    /// The same positional rule applies here: IsActive and IsSystem are adjacent booleans, so
    /// swapping them would compile and silently exchange their values.
    /// </summary>
    public static InstitutionDto ToDto(this Institution x) => new InstitutionDto(
        x.Id, x.Name, x.Type, x.Color, x.Icon, x.IsActive, x.IsSystem, x.TenantId, x.UpdatedAt, x.IsDeleted, x.DeletedAt);

    public static void ApplyFrom(this Institution target, InstitutionDto dto)
    {
        target.Name = dto.Name;
        target.Type = dto.Type;
        target.Color = dto.Color;
        target.Icon = dto.Icon;
        target.IsActive = dto.IsActive;
        target.IsSystem = dto.IsSystem;
        target.TenantId = dto.TenantId;
        target.UpdatedAt = dto.UpdatedAt;
        target.IsDeleted = dto.IsDeleted;
        target.DeletedAt = dto.DeletedAt;
    }

    public static Institution ToEntity(this InstitutionDto dto)
    {
        var e = new Institution { Id = dto.Id };
        e.ApplyFrom(dto);
        return e;
    }

    /// <summary>
    /// Both currency ids are copied together with Rate, Date and Source. Re-applying a DTO under
    /// the same Id can therefore point the stored rate at a different currency pair.
    /// </summary>
    public static ExchangeRateDto ToDto(this ExchangeRate x) => new ExchangeRateDto(
        x.Id, x.FromCurrencyId, x.ToCurrencyId, x.Rate, x.Date, x.Source, x.TenantId, x.UpdatedAt, x.IsDeleted, x.DeletedAt);

    public static void ApplyFrom(this ExchangeRate target, ExchangeRateDto dto)
    {
        target.FromCurrencyId = dto.FromCurrencyId;
        target.ToCurrencyId = dto.ToCurrencyId;
        target.Rate = dto.Rate;
        target.Date = dto.Date;
        target.Source = dto.Source;
        target.TenantId = dto.TenantId;
        target.UpdatedAt = dto.UpdatedAt;
        target.IsDeleted = dto.IsDeleted;
        target.DeletedAt = dto.DeletedAt;
    }

    public static ExchangeRate ToEntity(this ExchangeRateDto dto)
    {
        var e = new ExchangeRate { Id = dto.Id };
        e.ApplyFrom(dto);
        return e;
    }

    /// <summary>
    /// TransfersOnlyWithParent is passed last, after DeletedAt, rather than beside the other
    /// account fields. The argument order must keep it in that position to match AccountDto.
    /// </summary>
    public static AccountDto ToDto(this Account x) => new AccountDto(
        x.Id, x.Name, x.Type, x.InstitutionId, x.ParentAccountId, x.IsActive, x.BalanceDisplayMode, x.Notes, x.CreatedAt, x.CountsTowardAvailable, x.IsFavorite, x.OwnerId, x.IsPrivate, x.ClosingScheduleType, x.ClosingFixedDay, x.ClosingWeekday, x.ClosingOrdinal, x.PaymentScheduleType, x.PaymentFixedDay, x.PaymentWeekday, x.PaymentOrdinal, x.PaymentDaysOffset, x.TenantId, x.UpdatedAt, x.IsDeleted, x.DeletedAt, x.TransfersOnlyWithParent);

    public static void ApplyFrom(this Account target, AccountDto dto)
    {
        target.Name = dto.Name;
        target.Type = dto.Type;
        target.InstitutionId = dto.InstitutionId;
        target.ParentAccountId = dto.ParentAccountId;
        target.IsActive = dto.IsActive;
        target.BalanceDisplayMode = dto.BalanceDisplayMode;
        target.Notes = dto.Notes;
        // CreatedAt is copied unconditionally for accounts, unlike the default check in the
        // Purchase mapper. A DTO carrying the default value therefore overwrites the account's
        // creation time with that default.
        target.CreatedAt = dto.CreatedAt;
        target.CountsTowardAvailable = dto.CountsTowardAvailable;
        target.IsFavorite = dto.IsFavorite;
        target.OwnerId = dto.OwnerId;
        target.IsPrivate = dto.IsPrivate;
        // The closing and payment schedule fields are copied one by one, with no cross-check
        // between them. A DTO that changes ClosingScheduleType without the matching day, weekday
        // or ordinal gives the entity exactly that combination.
        target.ClosingScheduleType = dto.ClosingScheduleType;
        target.ClosingFixedDay = dto.ClosingFixedDay;
        target.ClosingWeekday = dto.ClosingWeekday;
        target.ClosingOrdinal = dto.ClosingOrdinal;
        target.PaymentScheduleType = dto.PaymentScheduleType;
        target.PaymentFixedDay = dto.PaymentFixedDay;
        target.PaymentWeekday = dto.PaymentWeekday;
        target.PaymentOrdinal = dto.PaymentOrdinal;
        target.PaymentDaysOffset = dto.PaymentDaysOffset;
        target.TenantId = dto.TenantId;
        target.UpdatedAt = dto.UpdatedAt;
        target.IsDeleted = dto.IsDeleted;
        target.DeletedAt = dto.DeletedAt;
        // A null TransfersOnlyWithParent leaves the account's current value untouched: null keeps
        // an existing true, while false overwrites it. In ToEntity the untouched case leaves
        // whatever value a new Account starts with.
        if (dto.TransfersOnlyWithParent.HasValue)
        {
            target.TransfersOnlyWithParent = dto.TransfersOnlyWithParent.Value;
        }
    }

    public static Account ToEntity(this AccountDto dto)
    {
        var e = new Account { Id = dto.Id };
        e.ApplyFrom(dto);
        return e;
    }

    public static AccountCurrencyDto ToDto(this AccountCurrency x) => new AccountCurrencyDto(
        x.Id, x.AccountId, x.CurrencyId, x.OpeningBalance, x.OpeningBalanceDate, x.IsPrimary, x.IsSelectedForDisplay, x.TenantId, x.UpdatedAt, x.IsDeleted, x.DeletedAt);

    public static void ApplyFrom(this AccountCurrency target, AccountCurrencyDto dto)
    {
        // AccountId and CurrencyId are both overwritten. Applying a DTO under the same Id can
        // therefore move this balance row to another account or currency.
        target.AccountId = dto.AccountId;
        target.CurrencyId = dto.CurrencyId;
        target.OpeningBalance = dto.OpeningBalance;
        target.OpeningBalanceDate = dto.OpeningBalanceDate;
        target.IsPrimary = dto.IsPrimary;
        target.IsSelectedForDisplay = dto.IsSelectedForDisplay;
        target.TenantId = dto.TenantId;
        target.UpdatedAt = dto.UpdatedAt;
        target.IsDeleted = dto.IsDeleted;
        target.DeletedAt = dto.DeletedAt;
    }

    public static AccountCurrency ToEntity(this AccountCurrencyDto dto)
    {
        var e = new AccountCurrency { Id = dto.Id };
        e.ApplyFrom(dto);
        return e;
    }

    /// <summary>
    /// The identifier belongs to an AccountCurrency row through AccountCurrencyId, not to the
    /// account directly. The copy takes that id as given.
    /// </summary>
    public static AccountIdentifierDto ToDto(this AccountIdentifier x) => new AccountIdentifierDto(
        x.Id, x.AccountCurrencyId, x.Kind, x.Value, x.Network, x.Label, x.IsPrimary, x.TenantId, x.UpdatedAt, x.IsDeleted, x.DeletedAt);

    public static void ApplyFrom(this AccountIdentifier target, AccountIdentifierDto dto)
    {
        target.AccountCurrencyId = dto.AccountCurrencyId;
        target.Kind = dto.Kind;
        target.Value = dto.Value;
        target.Network = dto.Network;
        target.Label = dto.Label;
        target.IsPrimary = dto.IsPrimary;
        target.TenantId = dto.TenantId;
        target.UpdatedAt = dto.UpdatedAt;
        target.IsDeleted = dto.IsDeleted;
        target.DeletedAt = dto.DeletedAt;
    }

    public static AccountIdentifier ToEntity(this AccountIdentifierDto dto)
    {
        var e = new AccountIdentifier { Id = dto.Id };
        e.ApplyFrom(dto);
        return e;
    }

    public static AccountPermissionDto ToDto(this AccountPermission x) => new AccountPermissionDto(
        x.Id, x.AccountId, x.UserId, x.Level, x.Transactions, x.CanSeeBalance, x.Alias, x.TenantId, x.UpdatedAt, x.IsDeleted, x.DeletedAt);

    /// <summary>
    /// The permission fields (Level, Transactions, CanSeeBalance) are replaced wholesale. A DTO
    /// that lowers Level takes effect on the entity as soon as it is applied, with no further step.
    /// </summary>
    public static void ApplyFrom(this AccountPermission target, AccountPermissionDto dto)
    {
        target.AccountId = dto.AccountId;
        target.UserId = dto.UserId;
        target.Level = dto.Level;
        target.Transactions = dto.Transactions;
        target.CanSeeBalance = dto.CanSeeBalance;
        target.Alias = dto.Alias;
        target.TenantId = dto.TenantId;
        target.UpdatedAt = dto.UpdatedAt;
        target.IsDeleted = dto.IsDeleted;
        target.DeletedAt = dto.DeletedAt;
    }

    public static AccountPermission ToEntity(this AccountPermissionDto dto)
    {
        var e = new AccountPermission { Id = dto.Id };
        e.ApplyFrom(dto);
        return e;
    }

    public static FixedTermDepositDto ToDto(this FixedTermDeposit x) => new FixedTermDepositDto(
        x.Id, x.AccountId, x.Principal, x.AnnualRate, x.StartDate, x.MaturityDate, x.IsReinvesting, x.TenantId, x.UpdatedAt, x.IsDeleted, x.DeletedAt);

    /// <summary>
    /// The fields are copied as given. Nothing here relates MaturityDate to StartDate or derives
    /// one amount from Principal and AnnualRate.
    /// </summary>
    public static void ApplyFrom(this FixedTermDeposit target, FixedTermDepositDto dto)
    {
        target.AccountId = dto.AccountId;
        target.Principal = dto.Principal;
        target.AnnualRate = dto.AnnualRate;
        target.StartDate = dto.StartDate;
        target.MaturityDate = dto.MaturityDate;
        target.IsReinvesting = dto.IsReinvesting;
        target.TenantId = dto.TenantId;
        target.UpdatedAt = dto.UpdatedAt;
        target.IsDeleted = dto.IsDeleted;
        target.DeletedAt = dto.DeletedAt;
    }

    public static FixedTermDeposit ToEntity(this FixedTermDepositDto dto)
    {
        var e = new FixedTermDeposit { Id = dto.Id };
        e.ApplyFrom(dto);
        return e;
    }

    public static PayeeDto ToDto(this Payee x) => new PayeeDto(
        x.Id, x.DisplayName, x.Type, x.TaxId, x.TaxIdType, x.Notes, x.IsActive, x.IsFavorite, x.TenantId, x.UpdatedAt, x.IsDeleted, x.DeletedAt);

    /// <summary>
    /// TaxId and TaxIdType are copied independently. A DTO that changes one and leaves the other
    /// unchanged produces exactly that pair on the payee.
    /// </summary>
    public static void ApplyFrom(this Payee target, PayeeDto dto)
    {
        target.DisplayName = dto.DisplayName;
        target.Type = dto.Type;
        target.TaxId = dto.TaxId;
        target.TaxIdType = dto.TaxIdType;
        target.Notes = dto.Notes;
        target.IsActive = dto.IsActive;
        target.IsFavorite = dto.IsFavorite;
        target.TenantId = dto.TenantId;
        target.UpdatedAt = dto.UpdatedAt;
        target.IsDeleted = dto.IsDeleted;
        target.DeletedAt = dto.DeletedAt;
    }

    public static Payee ToEntity(this PayeeDto dto)
    {
        var e = new Payee { Id = dto.Id };
        e.ApplyFrom(dto);
        return e;
    }

    public static PayeeAliasDto ToDto(this PayeeAlias x) => new PayeeAliasDto(
        x.Id, x.PayeeId, x.Name, x.AliasType, x.Notes, x.TenantId, x.UpdatedAt, x.IsDeleted, x.DeletedAt);

    public static void ApplyFrom(this PayeeAlias target, PayeeAliasDto dto)
    {
        // PayeeId is overwritten, so applying a DTO under the same Id can attach the alias to a
        // different payee.
        target.PayeeId = dto.PayeeId;
        target.Name = dto.Name;
        target.AliasType = dto.AliasType;
        target.Notes = dto.Notes;
        target.TenantId = dto.TenantId;
        target.UpdatedAt = dto.UpdatedAt;
        target.IsDeleted = dto.IsDeleted;
        target.DeletedAt = dto.DeletedAt;
    }

    public static PayeeAlias ToEntity(this PayeeAliasDto dto)
    {
        var e = new PayeeAlias { Id = dto.Id };
        e.ApplyFrom(dto);
        return e;
    }

    /// <summary>
    /// CompensatesInReports is the last argument, after the control fields, and must stay in that
    /// position to match CategoryDto.
    /// </summary>
    public static CategoryDto ToDto(this Category x) => new CategoryDto(
        x.Id, x.Name, x.ParentCategoryId, x.Icon, x.Color, x.IsSystem, x.IsActive, x.Group, x.TenantId, x.UpdatedAt, x.IsDeleted, x.DeletedAt, x.CompensatesInReports);

    public static void ApplyFrom(this Category target, CategoryDto dto)
    {
        target.Name = dto.Name;
        // ParentCategoryId is copied as given. The mapper does not look at the parent, so cycles
        // or missing parents are not detected here.
        target.ParentCategoryId = dto.ParentCategoryId;
        target.Icon = dto.Icon;
        target.Color = dto.Color;
        target.IsSystem = dto.IsSystem;
        target.IsActive = dto.IsActive;
        target.Group = dto.Group;
        target.TenantId = dto.TenantId;
        target.UpdatedAt = dto.UpdatedAt;
        target.IsDeleted = dto.IsDeleted;
        target.DeletedAt = dto.DeletedAt;
        // The null rule matches TransfersOnlyWithParent: null keeps the category's current
        // setting, while true or false replaces it.
        if (dto.CompensatesInReports.HasValue)
        {
            target.CompensatesInReports = dto.CompensatesInReports.Value;
        }
    }

    public static Category ToEntity(this CategoryDto dto)
    {
        var e = new Category { Id = dto.Id };
        e.ApplyFrom(dto);
        return e;
    }

    /// <summary>
    /// CreatedAt is appended after DeletedAt, so it is the last positional argument to PurchaseDto.
    /// </summary>
    public static PurchaseDto ToDto(this Purchase x) => new PurchaseDto(
        x.Id, x.Description, x.Date, x.TotalAmount, x.CurrencyId, x.PayeeId, x.Notes, x.CreatedByUserId, x.TenantId, x.UpdatedAt, x.IsDeleted, x.DeletedAt, x.CreatedAt);

    public static void ApplyFrom(this Purchase target, PurchaseDto dto)
    {
        target.Description = dto.Description;
        target.Date = dto.Date;
        target.TotalAmount = dto.TotalAmount;
        target.CurrencyId = dto.CurrencyId;
        target.PayeeId = dto.PayeeId;
        target.Notes = dto.Notes;
        target.CreatedByUserId = dto.CreatedByUserId;
        target.TenantId = dto.TenantId;
        target.UpdatedAt = dto.UpdatedAt;
        target.IsDeleted = dto.IsDeleted;
        target.DeletedAt = dto.DeletedAt;
        // Only a non-default CreatedAt overwrites the stored value. A DTO whose CreatedAt equals
        // the type's default leaves an existing purchase's creation time as it was, and in
        // ToEntity leaves whatever a new Purchase starts with. Any other value replaces it, even
        // one earlier than the stored time.
        if (dto.CreatedAt != default)
        {
            target.CreatedAt = dto.CreatedAt;
        }
    }

    public static Purchase ToEntity(this PurchaseDto dto)
    {
        var e = new Purchase { Id = dto.Id };
        e.ApplyFrom(dto);
        return e;
    }

    public static PurchaseItemDto ToDto(this PurchaseItem x) => new PurchaseItemDto(
        x.Id, x.PurchaseId, x.Description, x.Amount, x.CategoryId, x.TenantId, x.UpdatedAt, x.IsDeleted, x.DeletedAt);

    public static void ApplyFrom(this PurchaseItem target, PurchaseItemDto dto)
    {
        // PurchaseId is overwritten, so an item can be moved to another purchase by applying a DTO
        // under the same Id.
        target.PurchaseId = dto.PurchaseId;
        target.Description = dto.Description;
        target.Amount = dto.Amount;
        target.CategoryId = dto.CategoryId;
        target.TenantId = dto.TenantId;
        target.UpdatedAt = dto.UpdatedAt;
        target.IsDeleted = dto.IsDeleted;
        target.DeletedAt = dto.DeletedAt;
    }

    public static PurchaseItem ToEntity(this PurchaseItemDto dto)
    {
        var e = new PurchaseItem { Id = dto.Id };
        e.ApplyFrom(dto);
        return e;
    }

    public static AttachmentDto ToDto(this Attachment x) => new AttachmentDto(
        x.Id, x.PurchaseId, x.Notes, x.CapturedAt, x.CreatedByUserId, x.TenantId, x.UpdatedAt, x.IsDeleted, x.DeletedAt);

    public static void ApplyFrom(this Attachment target, AttachmentDto dto)
    {
        // The attachment's link to its purchase and its CapturedAt are replaced as given on every
        // apply.
        target.PurchaseId = dto.PurchaseId;
        target.Notes = dto.Notes;
        target.CapturedAt = dto.CapturedAt;
        target.CreatedByUserId = dto.CreatedByUserId;
        target.TenantId = dto.TenantId;
        target.UpdatedAt = dto.UpdatedAt;
        target.IsDeleted = dto.IsDeleted;
        target.DeletedAt = dto.DeletedAt;
    }

    public static Attachment ToEntity(this AttachmentDto dto)
    {
        var e = new Attachment { Id = dto.Id };
        e.ApplyFrom(dto);
        return e;
    }

    /// <summary>
    /// SizeBytes and Sha256 travel only as record fields. This mapper copies them as they come and
    /// never reads or hashes any file content.
    /// </summary>
    public static AttachmentFileDto ToDto(this AttachmentFile x) => new AttachmentFileDto(
        x.Id, x.AttachmentId, x.Order, x.FileName, x.ContentType, x.SizeBytes, x.Sha256, x.UploadedAt, x.TenantId, x.UpdatedAt, x.IsDeleted, x.DeletedAt);

    public static void ApplyFrom(this AttachmentFile target, AttachmentFileDto dto)
    {
        target.AttachmentId = dto.AttachmentId;
        target.Order = dto.Order;
        target.FileName = dto.FileName;
        target.ContentType = dto.ContentType;
        target.SizeBytes = dto.SizeBytes;
        target.Sha256 = dto.Sha256;
        // A null UploadedAt keeps the target's current value, so this method never sets UploadedAt
        // back to null. A non-null value replaces it, and it is assigned as the nullable itself
        // rather than through Value.
        if (dto.UploadedAt.HasValue)
        {
            target.UploadedAt = dto.UploadedAt;
        }
        target.TenantId = dto.TenantId;
        target.UpdatedAt = dto.UpdatedAt;
        target.IsDeleted = dto.IsDeleted;
        target.DeletedAt = dto.DeletedAt;
    }

    public static AttachmentFile ToEntity(this AttachmentFileDto dto)
    {
        var e = new AttachmentFile { Id = dto.Id };
        e.ApplyFrom(dto);
        return e;
    }

    /// <summary>
    /// TransactionId is passed straight through. The receipt's link to a transaction is whatever
    /// the sender's entity held.
    /// </summary>
    public static PaycheckReceiptDto ToDto(this PaycheckReceipt x) => new PaycheckReceiptDto(
        x.Id, x.Date, x.CurrencyId, x.PayeeId, x.TransactionId, x.Notes, x.CreatedByUserId, x.TenantId, x.UpdatedAt, x.IsDeleted, x.DeletedAt);

    public static void ApplyFrom(this PaycheckReceipt target, PaycheckReceiptDto dto)
    {
        target.Date = dto.Date;
        target.CurrencyId = dto.CurrencyId;
        target.PayeeId = dto.PayeeId;
        // Overwriting TransactionId can repoint an existing receipt to another transaction, or to
        // none if the DTO carries no id.
        target.TransactionId = dto.TransactionId;
        target.Notes = dto.Notes;
        target.CreatedByUserId = dto.CreatedByUserId;
        target.TenantId = dto.TenantId;
        target.UpdatedAt = dto.UpdatedAt;
        target.IsDeleted = dto.IsDeleted;
        target.DeletedAt = dto.DeletedAt;
    }

    public static PaycheckReceipt ToEntity(this PaycheckReceiptDto dto)
    {
        var e = new PaycheckReceipt { Id = dto.Id };
        e.ApplyFrom(dto);
        return e;
    }

    public static PaycheckItemDto ToDto(this PaycheckItem x) => new PaycheckItemDto(
        x.Id, x.PaycheckReceiptId, x.Description, x.Amount, x.CategoryId, x.TenantId, x.UpdatedAt, x.IsDeleted, x.DeletedAt);

    public static void ApplyFrom(this PaycheckItem target, PaycheckItemDto dto)
    {
        // PaycheckReceiptId is overwritten like the other parent links, so an item follows
        // whichever receipt the DTO names.
        target.PaycheckReceiptId = dto.PaycheckReceiptId;
        target.Description = dto.Description;
        target.Amount = dto.Amount;
        target.CategoryId = dto.CategoryId;
        target.TenantId = dto.TenantId;
        target.UpdatedAt = dto.UpdatedAt;
        target.IsDeleted = dto.IsDeleted;
        target.DeletedAt = dto.DeletedAt;
    }

    public static PaycheckItem ToEntity(this PaycheckItemDto dto)
    {
        var e = new PaycheckItem { Id = dto.Id };
        e.ApplyFrom(dto);
        return e;
    }

    /// <summary>
    /// Amount and SettledAmount are both copied as given. No relation between them is enforced or
    /// recomputed here.
    /// </summary>
    public static PaycheckAllocationDto ToDto(this PaycheckAllocation x) => new PaycheckAllocationDto(
        x.Id, x.PaycheckReceiptId, x.AccountId, x.CurrencyId, x.Amount, x.SettledAmount, x.TenantId, x.UpdatedAt, x.IsDeleted, x.DeletedAt);

    public static void ApplyFrom(this PaycheckAllocation target, PaycheckAllocationDto dto)
    {
        target.PaycheckReceiptId = dto.PaycheckReceiptId;
        target.AccountId = dto.AccountId;
        target.CurrencyId = dto.CurrencyId;
        target.Amount = dto.Amount;
        target.SettledAmount = dto.SettledAmount;
        target.TenantId = dto.TenantId;
        target.UpdatedAt = dto.UpdatedAt;
        target.IsDeleted = dto.IsDeleted;
        target.DeletedAt = dto.DeletedAt;
    }

    public static PaycheckAllocation ToEntity(this PaycheckAllocationDto dto)
    {
        var e = new PaycheckAllocation { Id = dto.Id };
        e.ApplyFrom(dto);
        return e;
    }

    /// <summary>
    /// NumberOfInstallments and TotalAmount are copied independently. This mapper does not split
    /// the total into per-installment amounts or create any transactions.
    /// </summary>
    public static InstallmentPlanDto ToDto(this InstallmentPlan x) => new InstallmentPlanDto(
        x.Id, x.Description, x.TotalAmount, x.CurrencyId, x.NumberOfInstallments, x.PurchaseDate, x.CardAccountId, x.PayeeId, x.Notes, x.TenantId, x.UpdatedAt, x.IsDeleted, x.DeletedAt);

    public static void ApplyFrom(this InstallmentPlan target, InstallmentPlanDto dto)
    {
        target.Description = dto.Description;
        target.TotalAmount = dto.TotalAmount;
        target.CurrencyId = dto.CurrencyId;
        target.NumberOfInstallments = dto.NumberOfInstallments;
        target.PurchaseDate = dto.PurchaseDate;
        target.CardAccountId = dto.CardAccountId;
        target.PayeeId = dto.PayeeId;
        target.Notes = dto.Notes;
        target.TenantId = dto.TenantId;
        target.UpdatedAt = dto.UpdatedAt;
        target.IsDeleted = dto.IsDeleted;
        target.DeletedAt = dto.DeletedAt;
    }

    public static InstallmentPlan ToEntity(this InstallmentPlanDto dto)
    {
        var e = new InstallmentPlan { Id = dto.Id };
        e.ApplyFrom(dto);
        return e;
    }

    /// <summary>
    /// The fields that tie a transaction to an installment plan (InstallmentPlanId,
    /// InstallmentNumber), to a BillingCycleId and to a PurchaseId are all carried in the DTO.
    /// </summary>
    public static TransactionDto ToDto(this Transaction x) => new TransactionDto(
        x.Id, x.Date, x.Description, x.Notes, x.PayeeId, x.InstallmentPlanId, x.InstallmentNumber, x.BillingCycleId, x.PurchaseId, x.CreatedAt, x.CreatedByUserId, x.TenantId, x.UpdatedAt, x.IsDeleted, x.DeletedAt);

    public static void ApplyFrom(this Transaction target, TransactionDto dto)
    {
        target.Date = dto.Date;
        target.Description = dto.Description;
        target.Notes = dto.Notes;
        target.PayeeId = dto.PayeeId;
        target.InstallmentPlanId = dto.InstallmentPlanId;
        target.InstallmentNumber = dto.InstallmentNumber;
        target.BillingCycleId = dto.BillingCycleId;
        target.PurchaseId = dto.PurchaseId;
        // CreatedAt is copied unconditionally here, as with accounts, so a default value in the
        // DTO replaces the stored creation time.
        target.CreatedAt = dto.CreatedAt;
        target.CreatedByUserId = dto.CreatedByUserId;
        target.TenantId = dto.TenantId;
        target.UpdatedAt = dto.UpdatedAt;
        target.IsDeleted = dto.IsDeleted;
        target.DeletedAt = dto.DeletedAt;
    }

    public static Transaction ToEntity(this TransactionDto dto)
    {
        var e = new Transaction { Id = dto.Id };
        e.ApplyFrom(dto);
        return e;
    }

    /// <summary>
    /// Each line carries its own AccountId, CurrencyId, Amount and EntryType. Per-line data
    /// therefore moves without any reference to the parent TransactionDto.
    /// </summary>
    public static TransactionLineDto ToDto(this TransactionLine x) => new TransactionLineDto(
        x.Id, x.TransactionId, x.AccountId, x.CurrencyId, x.Amount, x.EntryType, x.CategoryId, x.Notes, x.SettledAmount, x.TenantId, x.UpdatedAt, x.IsDeleted, x.DeletedAt);

    public static void ApplyFrom(this TransactionLine target, TransactionLineDto dto)
    {
        // TransactionId is overwritten, so applying a DTO can move a line to another transaction.
        // No balancing across a transaction's lines is checked here.
        target.TransactionId = dto.TransactionId;
        target.AccountId = dto.AccountId;
        target.CurrencyId = dto.CurrencyId;
        target.Amount = dto.Amount;
        target.EntryType = dto.EntryType;
        target.CategoryId = dto.CategoryId;
        target.Notes = dto.Notes;
        target.SettledAmount = dto.SettledAmount;
        target.TenantId = dto.TenantId;
        target.UpdatedAt = dto.UpdatedAt;
        target.IsDeleted = dto.IsDeleted;
        target.DeletedAt = dto.DeletedAt;
    }

    public static TransactionLine ToEntity(this TransactionLineDto dto)
    {
        var e = new TransactionLine { Id = dto.Id };
        e.ApplyFrom(dto);
        return e;
    }

    /// <summary>
    /// Status and PreviousStatus travel as a pair, so the receiver gets both values exactly as the
    /// sender stored them.
    /// </summary>
    public static BillingCycleDto ToDto(this BillingCycle x) => new BillingCycleDto(
        x.Id, x.CardAccountId, x.ClosingDate, x.PaymentDate, x.Status, x.PreviousStatus, x.Notes, x.TenantId, x.UpdatedAt, x.IsDeleted, x.DeletedAt);

    public static void ApplyFrom(this BillingCycle target, BillingCycleDto dto)
    {
        target.CardAccountId = dto.CardAccountId;
        target.ClosingDate = dto.ClosingDate;
        target.PaymentDate = dto.PaymentDate;
        // PreviousStatus is taken from the DTO rather than from the entity's current Status.
        // Applying a DTO replaces both fields at once; for example, an entity in one status
        // receiving a DTO with two other values ends with the DTO's two values, and its own
        // earlier status is not kept.
        target.Status = dto.Status;
        target.PreviousStatus = dto.PreviousStatus;
        target.Notes = dto.Notes;
        target.TenantId = dto.TenantId;
        target.UpdatedAt = dto.UpdatedAt;
        target.IsDeleted = dto.IsDeleted;
        target.DeletedAt = dto.DeletedAt;
    }

    public static BillingCycle ToEntity(this BillingCycleDto dto)
    {
        var e = new BillingCycle { Id = dto.Id };
        e.ApplyFrom(dto);
        return e;
    }

}
