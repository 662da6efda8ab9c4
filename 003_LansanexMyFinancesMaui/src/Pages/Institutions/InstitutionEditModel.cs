using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;
using Lansanex.MyFinances.Maui.Services;

namespace Lansanex.MyFinances.Maui.Pages.Institutions;

/// <summary>
/// Estado del formulario de una institución financiera, independiente de la
/// UI.
/// </summary>
public sealed class InstitutionEditModel
{
    public string Name { get; set; } = string.Empty;
    public InstitutionType Type { get; set; }
    /// <summary>
    /// New institutions start with this color. Existing ones without a color get a different
    /// fallback in FromInstitution.
    /// </summary>
    public string Color { get; set; } = "#1565C0";

    public static InstitutionEditModel FromInstitution(Institution inst) => new()
    {
        Name = inst.Name,
        Type = inst.Type,
        Color = inst.Color ?? "#607D8B",
    };

    /// <summary>Huella de los datos (detección de cambios sin guardar).</summary>
    public string Snapshot()
        => FormSnapshot.Of(Name, Type, Color);

    /// <summary>Error de validación, o null si está OK.</summary>
    public string? Validate()
        => string.IsNullOrWhiteSpace(Name) ? "El nombre es obligatorio." : null;

    /// <summary>
    /// Institución no borrada con el mismo nombre normalizado, distinta de
    /// <paramref name="excludeId"/>; prefiere la activa sobre la archivada.
    /// </summary>
    public async Task<Institution?> FindSameNameAsync(
        IUnitOfWork uow,
        Guid? excludeId = null)
    {
        // Both sides go through the same normalizer, so names that differ only in ways it ignores
        // count as the same.
        var normalized = NameNormalizer.Normalize(Name);
        // Only deleted institutions are filtered in the query. Name matching runs in memory over
        // every remaining row.
        var institutions = await uow.Institutions
            .FindAsync(i => !i.IsDeleted);
        return institutions
            .Where(i => i.Id != excludeId
                && NameNormalizer.Normalize(i.Name) == normalized)
            .OrderByDescending(i => i.IsActive)
            .FirstOrDefault();
    }

    public async Task<Institution> CreateAsync(IUnitOfWork uow)
    {
        // New institutions are always active and user-owned.
        var inst = new Institution
        {
            IsActive = true,
            IsSystem = false,
        };
        ApplyTo(inst);
        await uow.Institutions.AddAsync(inst);
        await uow.SaveChangesAsync();
        return inst;
    }

    /// <summary>
    /// Null si ya no existe. Edición completa incluido el TIPO.
    /// </summary>
    public async Task<Institution?> UpdateAsync(IUnitOfWork uow, Guid id)
    {
        var inst = await uow.Institutions.GetByIdAsync(id);
        if (inst == null)
        {
            return null;
        }

        ApplyTo(inst);
        uow.Institutions.Update(inst);
        await uow.SaveChangesAsync();
        return inst;
    }

    /// <summary>Reactiva una institución archivada.</summary>
    public static async Task ReactivateAsync(IUnitOfWork uow, Institution inst)
    {
        inst.IsActive = true;
        uow.Institutions.Update(inst);
        await uow.SaveChangesAsync();
    }

    private void ApplyTo(Institution inst)
    {
        // The name is stored trimmed. Validate has already rejected names that are empty or
        // whitespace-only.
        inst.Name = Name.Trim();
        inst.Type = Type;
        inst.Color = Color;
    }
}
