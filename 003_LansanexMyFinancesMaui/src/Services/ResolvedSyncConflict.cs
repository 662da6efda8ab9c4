using System.Text.Json;
using Lansanex.MyFinances.Core.Contracts;

namespace Lansanex.MyFinances.Maui.Services;

/// <summary>
/// Conflicto de sync resuelto para la UI: el conflicto y el nombre de la entidad.
/// </summary>
public sealed record ResolvedSyncConflict(SyncConflict Conflict, string EntityName);
