/*
 * Store keeps all server state in one StateData object, loaded from state.json when it exists. The
 * first run gets a random 32-byte JWT key, and users from the users file are added when their
 * email is not yet known. Locked runs each call's work under one lock and then calls Save, which
 * rewrites the file through a temp file only when the serialised JSON differs from the last write.
 * Passwords use PBKDF2-SHA256 with a 16-byte salt per user and 100,000 iterations, and are
 * compared in fixed time. Issue drops expired refresh tokens, stores a new one, records the space
 * as the user's last and signs an HS256 token. Authenticate checks that token by recomputing its
 * signature and its exp claim. NextStamp keeps stamps strictly increasing even when the clock
 * stands still or goes back.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Lansanex.MyFinances.Core.Contracts;
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Infrastructure.Storage;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.Extensions.Options;
using Base64Url = System.Buffers.Text.Base64Url;

namespace Lansanex.MyFinances.Api.Stub;

public sealed class UserRecord
{
    public Guid Id { get; set; }
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Salt { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public Guid? LastTenantId { get; set; }
}

public sealed class SpaceRecord
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public Guid DefaultCurrencyId { get; set; }
    public DateTime? DeletedAt { get; set; }
}

public sealed record MemberRecord(Guid TenantId, Guid UserId)
{
    public TenantRole Role { get; set; }
}

public sealed class InvitationRecord
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid InvitedBy { get; set; }
    public string Email { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>The code typed by hand, or the token of the e-mailed link.</summary>
    public string Token { get; set; } = "";
    public TenantRole Role { get; set; }
    public TenantInvitationStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }

    public TenantInvitationStatus StatusAt(DateTime now) =>
        Status == TenantInvitationStatus.Pending && ExpiresAt <= now ? TenantInvitationStatus.Expired : Status;
}

public sealed record RefreshRecord(Guid UserId, Guid? TenantId, DateTime ExpiresAt);

/// <summary>One synced row: the DTO as JSON and the server stamp of its last change.</summary>
public sealed record SyncRow(JsonObject Data, DateTime Stamp);

public sealed class StateData
{
    public string JwtKey { get; set; } = "";
    public DateTime LastStamp { get; set; }
    public List<UserRecord> Users { get; set; } = [];
    public List<SpaceRecord> Spaces { get; set; } = [];
    public List<MemberRecord> Members { get; set; } = [];
    public List<InvitationRecord> Invitations { get; set; } = [];
    public Dictionary<string, RefreshRecord> RefreshTokens { get; set; } = [];
    /// <summary>tenant → set (the SyncChanges key) → id → row.</summary>
    public Dictionary<Guid, Dictionary<string, Dictionary<Guid, SyncRow>>> Rows { get; set; } = [];
}

/// <summary>
/// The whole server state, kept in {DataFolder}/state.json and written after every call that changes it. Callers
/// hold the store's lock (<see cref="Locked{T}"/>) while they read or change it.
/// </summary>
public sealed class Store
{
    public const int AccessMinutes = 60;
    public const int RefreshDays = 30;
    public const int GraceDays = 30;

    private readonly string _file;
    private readonly byte[] _key;
    private readonly Lock _gate = new();
    private string _saved = "";

    public Store(IConfiguration config, IHostEnvironment env, IOptions<JsonOptions> json)
    {
        Json = json.Value.SerializerOptions;
        DataFolder = Path.GetFullPath(config["Api:DataFolder"] ?? Path.Combine(env.ContentRootPath, "data"));
        MailFolder = Path.GetFullPath(config["Api:MailFolder"] ?? Path.Combine(DataFolder, "mail"));
        Files = new DiskAttachmentStore(Path.Combine(DataFolder, "attachments"));
        Versions = new VersionResponse(config["Api:Versions:Windows"] ?? "1.0.0",
            config["Api:Versions:Android"] ?? "1.0.0", config["Api:Versions:Api"] ?? "1.0.0");
        Directory.CreateDirectory(DataFolder);
        _file = Path.Combine(DataFolder, "state.json");
        State = File.Exists(_file) ? JsonSerializer.Deserialize<StateData>(File.ReadAllText(_file), Json)! : new StateData();
        if (State.JwtKey == "") State.JwtKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        _key = Convert.FromBase64String(State.JwtKey);

        var usersFile = config["Api:UsersFile"] ?? Path.Combine(AppContext.BaseDirectory, "users.json");
        foreach (var seed in JsonSerializer.Deserialize<List<SeedUser>>(File.ReadAllText(usersFile), Json)!)
        {
            if (FindUser(seed.Email) is not null) continue;
            var user = new UserRecord { Id = seed.Id == Guid.Empty ? Guid.NewGuid() : seed.Id, Email = seed.Email, DisplayName = seed.DisplayName };
            SetPassword(user, seed.Password);
            State.Users.Add(user);
        }
        Save();
    }

    private sealed record SeedUser(Guid Id, string Email, string Password, string DisplayName);

    public JsonSerializerOptions Json { get; }
    public StateData State { get; }
    public string DataFolder { get; }
    public string MailFolder { get; }
    public DiskAttachmentStore Files { get; }
    public VersionResponse Versions { get; }

    public T Locked<T>(Func<T> work)
    {
        lock (_gate)
        {
            var result = work();
            Save();
            return result;
        }
    }

    /// <summary>Writes the state file when the state changed (a temp file, then a move).</summary>
    private void Save()
    {
        var text = JsonSerializer.Serialize(State, Json);
        if (text == _saved) return;
        _saved = text;
        var temp = _file + ".tmp";
        File.WriteAllText(temp, text);
        File.Move(temp, _file, overwrite: true);
    }

    /// <summary>A server time later than every stamp given before, also across restarts.</summary>
    public DateTime NextStamp()
    {
        var now = DateTime.UtcNow;
        State.LastStamp = now > State.LastStamp ? now : State.LastStamp.AddTicks(1);
        return State.LastStamp;
    }

    /// <summary>The rows of one set (a SyncChanges key) of one space, created empty when missing.</summary>
    public Dictionary<Guid, SyncRow> Table(Guid tenantId, string set)
    {
        var sets = State.Rows.TryGetValue(tenantId, out var found) ? found : State.Rows[tenantId] = [];
        return sets.TryGetValue(set, out var rows) ? rows : sets[set] = [];
    }

    // ── Users and passwords ─────────────────────────────────────────────────

    public UserRecord? FindUser(string? emailOrUsername)
    {
        var key = emailOrUsername?.Trim() ?? "";
        return State.Users.FirstOrDefault(u => string.Equals(u.Email, key, StringComparison.OrdinalIgnoreCase)
            || string.Equals(u.Email.Split('@')[0], key, StringComparison.OrdinalIgnoreCase));
    }

    public UserRecord? User(Guid id) => State.Users.FirstOrDefault(u => u.Id == id);

    public static void SetPassword(UserRecord user, string password)
    {
        user.Salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        user.PasswordHash = Hash(password, user.Salt);
    }

    public static bool CheckPassword(UserRecord user, string? password) =>
        password is not null && CryptographicOperations.FixedTimeEquals(
            Convert.FromBase64String(user.PasswordHash), Convert.FromBase64String(Hash(password, user.Salt)));

    private static string Hash(string password, string salt) => Convert.ToBase64String(
        Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(salt), 100_000, HashAlgorithmName.SHA256, 32));

    // ── Spaces and members ──────────────────────────────────────────────────

    public SpaceRecord? Space(Guid id) => State.Spaces.FirstOrDefault(s => s.Id == id);

    /// <summary>The membership of a user in a space that is not deleted.</summary>
    public MemberRecord? Member(Guid userId, Guid tenantId) =>
        Space(tenantId) is { DeletedAt: null } ? State.Members.FirstOrDefault(m => m.UserId == userId && m.TenantId == tenantId) : null;

    public List<MembershipInfo> Memberships(Guid userId) => State.Members
        .Where(m => m.UserId == userId)
        .Select(m => (m, s: Space(m.TenantId)!))
        .Where(x => x.s.DeletedAt is null)
        .Select(x => new MembershipInfo(x.s.Id, x.s.Name, x.m.Role))
        .ToList();

    public IEnumerable<InvitationRecord> PendingFor(UserRecord user)
    {
        var now = DateTime.UtcNow;
        return State.Invitations.Where(i => i.StatusAt(now) == TenantInvitationStatus.Pending
            && string.Equals(i.Email, user.Email, StringComparison.OrdinalIgnoreCase)
            && Space(i.TenantId) is { DeletedAt: null });
    }

    // ── Tokens ──────────────────────────────────────────────────────────────

    /// <summary>A new session on the given space (null = no space): access token, rotating refresh token.</summary>
    public AuthResponse Issue(UserRecord user, Guid? tenantId)
    {
        var now = DateTime.UtcNow;
        var expires = now.AddMinutes(AccessMinutes);
        var refreshExpires = now.AddDays(RefreshDays);
        var refresh = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        foreach (var old in State.RefreshTokens.Where(r => r.Value.ExpiresAt <= now).Select(r => r.Key).ToList())
            State.RefreshTokens.Remove(old);
        State.RefreshTokens[refresh] = new RefreshRecord(user.Id, tenantId, refreshExpires);
        if (tenantId is not null) user.LastTenantId = tenantId;

        var space = tenantId is Guid t ? Space(t) : null;
        return new AuthResponse(Jwt(user, tenantId, expires), refresh, expires, refreshExpires, tenantId, user.Id,
            user.DisplayName, space?.Name, Memberships(user.Id), PendingFor(user).Any(), space?.DefaultCurrencyId);
    }

    private string Jwt(UserRecord user, Guid? tenantId, DateTime expires)
    {
        var payload = new JsonObject
        {
            ["sub"] = user.Id.ToString("D"),
            ["email"] = user.Email,
            ["displayName"] = user.DisplayName,
            ["jti"] = Guid.NewGuid().ToString("N"),
            ["iat"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["exp"] = new DateTimeOffset(expires).ToUnixTimeSeconds(),
        };
        if (tenantId is Guid t) payload["tenantId"] = t.ToString("D");
        var head = Base64Url.EncodeToString("""{"alg":"HS256","typ":"JWT"}"""u8);
        var body = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        return $"{head}.{body}.{Sign(head + "." + body)}";
    }

    private string Sign(string data) => Base64Url.EncodeToString(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(data)));

    /// <summary>The user and space of a valid, unexpired bearer token; null otherwise.</summary>
    public (UserRecord User, Guid? TenantId)? Authenticate(HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        var parts = header[7..].Trim().Split('.');
        if (parts.Length != 3) return null;
        var expected = Encoding.ASCII.GetBytes(Sign(parts[0] + "." + parts[1]));
        if (!CryptographicOperations.FixedTimeEquals(expected, Encoding.ASCII.GetBytes(parts[2]))) return null;
        try
        {
            var claims = JsonNode.Parse(Base64Url.DecodeFromChars(parts[1]))!;
            if (DateTimeOffset.FromUnixTimeSeconds((long)claims["exp"]!) <= DateTimeOffset.UtcNow) return null;
            var user = User(Guid.Parse((string)claims["sub"]!));
            Guid? tenant = claims["tenantId"] is { } t ? Guid.Parse((string)t!) : null;
            return user is null ? null : (user, tenant);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    // ── Mail ────────────────────────────────────────────────────────────────

    /// <summary>Writes the mail as a text file into the mail folder (the stand-in for sending it).</summary>
    public void Mail(string to, string subject, string body)
    {
        Directory.CreateDirectory(MailFolder);
        var name = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.eml";
        File.WriteAllText(Path.Combine(MailFolder, name), $"To: {to}\nSubject: {subject}\n\n{body}\n");
    }
}

/// <summary>Reads a timestamp without an offset as UTC and always writes UTC with a Z.</summary>
public sealed class UtcDateTimeConverter : JsonConverter<DateTime>
{
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var value = reader.GetDateTime();
        return value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc));
}
