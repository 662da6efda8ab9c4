using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;
using Lansanex.MyFinances.Maui.Services;

namespace Lansanex.MyFinances.Maui.Pages.Payees;

/// <summary>
/// Estado del formulario de Contacto (crear / editar).
/// </summary>
public sealed class PayeeEditModel
{
    /// <summary>El nombre único (principal).</summary>
    public string DisplayName { get; set; } = string.Empty;

    public PayeeType Type { get; set; } = PayeeType.Business;

    public TaxIdType? TaxIdType { get; set; }
    public string? TaxId { get; set; }
    public bool IsFavorite { get; set; }
    public string? Notes { get; set; }

    public List<PayeeAlias> Aliases { get; set; } = new();

    /// <summary>Carga el estado desde un contacto existente (incluye sus alias).</summary>
    public static async Task<PayeeEditModel> FromPayeeAsync(IUnitOfWork uow, Payee payee)
    {
        return new PayeeEditModel
        {
            DisplayName = payee.DisplayName,
            Type = payee.Type,
            TaxIdType = payee.TaxIdType,
            TaxId = payee.TaxId,
            IsFavorite = payee.IsFavorite,
            Notes = payee.Notes,
            Aliases = (await uow.PayeeAliases.FindAsync(a => a.PayeeId == payee.Id)).ToList()
        };
    }

    public void AddAlias() => Aliases.Add(new PayeeAlias { AliasType = AliasType.Other, Name = string.Empty });

    /// <summary>Captura del formulario, para detectar cambios sin guardar.</summary>
    public string Snapshot() => FormSnapshot.Of(
        DisplayName, Type, TaxIdType, TaxId, IsFavorite, Notes,
        string.Join(";", Aliases.Select(a => FormSnapshot.Of(a.AliasType, a.Name))));

    /// <summary>Primer error de validación, o null si pasa.</summary>
    public string? Validate()
    {
        if (string.IsNullOrWhiteSpace(DisplayName))
            return "El nombre es obligatorio.";
        if (Aliases.Any(a => string.IsNullOrWhiteSpace(a.Name)))
            return "Completá el texto de cada nombre alternativo o eliminá los vacíos.";
        return null;
    }

    /// <summary>
    /// Un Contacto no eliminado con el mismo nombre normalizado, o null.
    /// Si hay varios, gana uno activo. Los alias no cuentan como conflicto.
    /// </summary>
    public async Task<Payee?> FindSameNameAsync(IUnitOfWork uow, Guid? excludeId = null)
    {
        var normalized = NameNormalizer.Normalize(DisplayName);
        // Deleted payees are excluded from the query; pass excludeId when editing so the payee
        // being edited does not match itself.
        var same = (await uow.Payees.FindAsync(p => !p.IsDeleted))
            .Where(p => p.Id != excludeId
                && NameNormalizer.Normalize(p.DisplayName) == normalized)
            .OrderByDescending(p => p.IsActive);
        // Inactive payees sort after active ones (false before true when descending), so an active
        // match wins over a deactivated one with the same normalized name.
        return same.FirstOrDefault();
    }

    public async Task<Payee> CreateAsync(IUnitOfWork uow)
    {
        var payee = new Payee { IsActive = true };
        ApplyTo(payee);
        await uow.Payees.AddAsync(payee);
        // Saved before the aliases are added so that payee.Id is available as their PayeeId.
        await uow.SaveChangesAsync();
        await AddAliasesAsync(uow, payee.Id);
        return payee;
    }

    public async Task<Payee?> UpdateAsync(IUnitOfWork uow, Guid id)
    {
        var payee = await uow.Payees.GetByIdAsync(id);
        if (payee is null) return null;
        ApplyTo(payee);
        uow.Payees.Update(payee);
        await uow.SaveChangesAsync();

        // Los alias se reemplazan (soft delete + nuevos) — el form muestra el estado completo.
        foreach (var old in await uow.PayeeAliases.FindAsync(a => a.PayeeId == id))
        {
            old.IsDeleted = true;
            old.DeletedAt = DateTime.UtcNow;
            uow.PayeeAliases.Update(old);
        }
        await AddAliasesAsync(uow, id);
        return payee;
    }

    /// <summary>
    /// Reactiva un Contacto desactivado (IsActive pasa a True), conservando todo
    /// su historial.
    /// </summary>
    public static async Task ReactivateAsync(IUnitOfWork uow, Payee payee)
    {
        // Only IsActive changes; the payee's other fields and its history are left as they are.
        payee.IsActive = true;
        uow.Payees.Update(payee);
        await uow.SaveChangesAsync();
    }

    private void ApplyTo(Payee payee)
    {
        // Trim assumes a non-null name; call Validate first, which also rejects blank aliases that
        // would otherwise be stored empty.
        payee.DisplayName = DisplayName.Trim();
        payee.Type = Type;
        payee.TaxIdType = TaxIdType;
        // A blank or whitespace tax id is stored as null, not as an empty string.
        payee.TaxId = string.IsNullOrWhiteSpace(TaxId) ? null : TaxId.Trim();
        payee.IsFavorite = IsFavorite;
        payee.Notes = Notes;
    }

    private async Task AddAliasesAsync(IUnitOfWork uow, Guid payeeId)
    {
        foreach (var alias in Aliases)
        {
            // New rows are built from the form entries rather than reusing them, so aliases loaded
            // in FromPayeeAsync become fresh records after each update.
            await uow.PayeeAliases.AddAsync(new PayeeAlias
            {
                PayeeId = payeeId,
                Name = alias.Name.Trim(),
                AliasType = alias.AliasType,
                Notes = alias.Notes
            });
        }
        await uow.SaveChangesAsync();
    }
}
