using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace Lansanex.MyFinances.Maui.Services;

public sealed partial class SyncManager
{
    /// <summary>
    /// Upsert de un conjunto recibido, fila por fila con LWW: un id nuevo se inserta; uno conocido se
    /// pisa solo si viene mas nuevo que el local o esta en <paramref name="forcedIds"/>; los de
    /// <paramref name="keepLocal"/> no se tocan. Una lista null no se aplica. Los borrados
    /// (<paramref name="isDeleted"/>) se insertan igual que el resto, asi un hijo vivo que todavia
    /// apunta a un padre borrado lo encuentra. No guarda: eso lo hace el que llama, una vez.
    /// </summary>
    private static async Task UpsertManyAsync<TEntity, TDto>(
        AppDbContext db, List<TDto>? dtos,
        Action<TEntity, TDto> apply, Func<TDto, TEntity> toEntity,
        Func<TDto, Guid> id, Func<TDto, DateTime> updatedAt, Func<TDto, bool> isDeleted,
        HashSet<Guid> forcedIds, HashSet<Guid> keepLocal, CancellationToken ct)
        where TEntity : TenantEntity
    {
        if (dtos is null || dtos.Count == 0) return;

        var ids = dtos.Select(id).Distinct().ToList();
        // Sin filtros: una fila borrada o de otro tenant con el mismo id se actualiza, no se duplica.
        var local = await db.Set<TEntity>().IgnoreQueryFilters()
            .Where(e => ids.Contains(e.Id))
            .ToDictionaryAsync(e => e.Id, ct);

        foreach (var dto in dtos)
        {
            var key = id(dto);
            if (keepLocal.Contains(key)) continue; // guardado aca durante el ciclo: gana el dispositivo

            if (!local.TryGetValue(key, out var entity))
            {
                entity = toEntity(dto);
                db.Set<TEntity>().Add(entity);
                local[key] = entity;
            }
            else if (forcedIds.Contains(key) || updatedAt(dto) > entity.UpdatedAt)
            {
                apply(entity, dto);
            }
        }
    }

    /// <summary>Si existe en la DB, sin filtros, la fila de <typeparamref name="T"/> con esa clave. Se llama por reflexion (ExistsInDbMethod).</summary>
    private static async Task<bool> ExistsInDbAsync<T>(AppDbContext db, string keyName, Guid id, CancellationToken ct)
        where T : class
        => await db.Set<T>().IgnoreQueryFilters().AnyAsync(e => EF.Property<Guid>(e, keyName) == id, ct);
}
