/*
 * The api/sync route accepts a push only for the space in the bearer token, and only when the user
 * is a member of it. Each call is stamped once with NextStamp. For each set it stores new ids and
 * replaces rows whose updatedAt is newer; Merge keeps the stored value of the set's optional field
 * when the incoming one is unset. Ids pushed with an older updatedAt are remembered. The answer
 * holds the rows stamped after LastSyncAt plus those older ids, or every row when no cursor is
 * sent. The content routes first require, through FileOf, a live file row. PUT checks the size and
 * sha256 before saving the bytes, then restamps the row. TenantSeeder returns the non-system
 * currencies and categories that TenantInitializerService creates, as DTO JSON.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lansanex.MyFinances.Core.Constants;
using Lansanex.MyFinances.Core.Contracts;
using Lansanex.MyFinances.Core.Interfaces;
using Lansanex.MyFinances.Infrastructure.Data;
using Lansanex.MyFinances.Infrastructure.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using static Lansanex.MyFinances.Api.Stub.Program;

namespace Lansanex.MyFinances.Api.Stub;

/// <summary>api/sync (rows as DTO JSON per space, set and id; last writer wins on updatedAt) and attachment contents.</summary>
public static class SyncEndpoints
{
    private const string Files = "attachmentFiles";

    /// <summary>Optional fields whose null (or, for a purchase's createdAt, default) means "keep the stored value".</summary>
    private static readonly Dictionary<string, string> KeepWhenUnset = new()
    {
        [Files] = "uploadedAt",
        ["accounts"] = "transfersOnlyWithParent",
        ["categories"] = "compensatesInReports",
        ["purchases"] = "createdAt",
    };

    public static void MapSync(this WebApplication app)
    {
        app.MapPost("api/sync", (SyncRequest req, HttpContext h, Store s) => Bearer(s, h, (u, tenant) =>
        {
            if (tenant is not Guid t || t != req.TenantId || s.Member(u.Id, t) is null)
                return Err(403, "No podés sincronizar este espacio.");
            var now = s.NextStamp();
            // All 22 keys, in the order of SyncChanges, with null for a list that was not sent.
            var pushed = JsonSerializer.SerializeToNode(req.Changes ?? new SyncChanges(), s.Json)!.AsObject();
            var back = new JsonObject();
            foreach (var (set, list) in pushed)
            {
                var table = s.Table(t, set);
                var older = new HashSet<Guid>();
                foreach (var dto in list?.AsArray().OfType<JsonObject>() ?? [])
                {
                    var id = (Guid)dto["id"]!;
                    if (!table.TryGetValue(id, out var row))
                        table[id] = new SyncRow(dto.DeepClone().AsObject(), now);
                    else if (UpdatedAt(dto) > UpdatedAt(row.Data))
                        table[id] = new SyncRow(Merge(set, dto, row.Data), now);
                    else if (UpdatedAt(dto) < UpdatedAt(row.Data))
                        older.Add(id);
                }
                // Everything on a first sync; afterwards what changed since the cursor, and the server
                // copies of rows the client pushed older than they are here.
                back[set] = new JsonArray(table
                    .Where(r => req.LastSyncAt is not DateTime since || r.Value.Stamp > since || older.Contains(r.Key))
                    .Select(r => (JsonNode)r.Value.Data.DeepClone()).ToArray());
            }
            return Results.Ok(new SyncResponse(now, back.Deserialize<SyncChanges>(s.Json)!, []));
        }));

        var content = "api/attachment-files/{fileId:guid}/content";

        app.MapPut(content, async (Guid fileId, HttpContext h, Store s) =>
        {
            if (FileOf(s, h, fileId, out var tenant) is { } refused) return refused;
            var type = MediaTypeHeaderValue.TryParse(h.Request.ContentType, out var mt) ? mt.MediaType : null;
            if (!AttachmentRules.IsAllowedContentType(type)) return Err(415, "Tipo de archivo no permitido.");
            if (h.Request.ContentLength > AttachmentRules.MaxFileBytes) return Err(413, "El archivo supera los 10 MB.");
            using var buffer = new MemoryStream();
            await h.Request.Body.CopyToAsync(buffer, h.RequestAborted);
            if (buffer.Length > AttachmentRules.MaxFileBytes) return Err(413, "El archivo supera los 10 MB.");
            var bytes = buffer.ToArray();

            var meta = s.Locked(() => s.Table(tenant, Files)[fileId].Data);
            if (bytes.Length != (long)meta["sizeBytes"]! || Convert.ToHexStringLower(SHA256.HashData(bytes)) != (string?)meta["sha256"])
                return Err(400, "El contenido no coincide con el tamaño o el sha256 del archivo.");
            await s.Files.SaveAsync(tenant, fileId, bytes, h.RequestAborted);

            // uploadedAt set and updatedAt bumped, so every device's last-writer-wins takes the row.
            s.Locked(() =>
            {
                var table = s.Table(tenant, Files);
                var row = table[fileId].Data.DeepClone().AsObject();
                var stamp = s.NextStamp();
                var updated = UpdatedAt(row);
                row["uploadedAt"] = stamp;
                row["updatedAt"] = stamp > updated ? stamp : updated.AddTicks(1);
                return table[fileId] = new SyncRow(row, stamp);
            });
            return Results.NoContent();
        });

        app.MapGet(content, (Guid fileId, HttpContext h, Store s) =>
        {
            if (FileOf(s, h, fileId, out var tenant) is { } refused) return refused;
            var type = s.Locked(() => (string?)s.Table(tenant, Files)[fileId].Data["contentType"]);
            return s.Files.OpenRead(tenant, fileId) is { } stream
                ? Results.Stream(stream, type)
                : Err(404, "El archivo todavía no se subió.");
        });
    }

    private static DateTime UpdatedAt(JsonObject row) => (DateTime)row["updatedAt"]!;

    private static JsonObject Merge(string set, JsonObject incoming, JsonObject stored)
    {
        var row = incoming.DeepClone().AsObject();
        if (KeepWhenUnset.TryGetValue(set, out var field)
            && (row[field] is null || set == "purchases" && (DateTime)row[field]! == DateTime.MinValue))
            row[field] = stored[field]?.DeepClone();
        return row;
    }

    /// <summary>Null when the bearer is a member of the token's space and that space has a live row for the file.</summary>
    private static IResult? FileOf(Store s, HttpContext h, Guid fileId, out Guid tenant)
    {
        Guid found = default;
        var refused = s.Locked(() =>
        {
            if (s.Authenticate(h) is not { } who) return Unauthorized;
            if (who.TenantId is not Guid t || s.Member(who.User.Id, t) is null) return Err(403, "No hay un espacio activo.");
            found = t;
            return s.Table(t, Files).TryGetValue(fileId, out var row) && (bool?)row.Data["isDeleted"] != true
                ? null
                : Err(404, "El archivo no existe.");
        });
        tenant = found;
        return refused;
    }
}

/// <summary>
/// Seeds a new space the way the client's own code does: Infrastructure's TenantInitializerService on
/// a scratch in-memory SQLite AppDbContext; the seeded rows come back as DTO JSON (Core's SyncMappers).
/// </summary>
public static class TenantSeeder
{
    private sealed class Space(Guid id) : ITenantContext
    {
        public Guid? TenantId => id;
    }

    public static async Task<List<(string Set, JsonObject Row)>> SeedAsync(Guid tenantId, JsonSerializerOptions json)
    {
        await using var connection = new SqliteConnection("DataSource=:memory:");
        await connection.OpenAsync();
        var options = new DbContextOptionsBuilder<AppDbContext>().UseSqlite(connection).Options;
        await using var db = new AppDbContext(options, new Space(tenantId), new NullSyncTrigger());
        await db.Database.EnsureCreatedAsync();
        await new TenantInitializerService(db).InitializeAsync(tenantId);

        JsonObject Node<T>(T dto) => JsonSerializer.SerializeToNode(dto, json)!.AsObject();
        var currencies = await db.Currencies.IgnoreQueryFilters().Where(c => !c.IsSystem).ToListAsync();
        var categories = await db.Categories.IgnoreQueryFilters().Where(c => !c.IsSystem).ToListAsync();
        return [.. currencies.Select(c => ("currencies", Node(c.ToDto()))), .. categories.Select(c => ("categories", Node(c.ToDto())))];
    }
}
