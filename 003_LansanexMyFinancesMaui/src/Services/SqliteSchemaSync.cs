using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Lansanex.MyFinances.Core.Interfaces;
using Lansanex.MyFinances.Infrastructure.Data;

namespace Lansanex.MyFinances.Maui.Services;

/// <summary>
/// Brings an application-owned local SQLite database up to the current model, in place.
/// <para>
/// The trap this exists to avoid: <c>Database.EnsureCreated()</c> only inspects whether the database has
/// <i>zero</i> user tables — if any exist it returns <c>false</c> and does nothing, and it never alters or drops
/// a pre-existing table. So once a device has any local database at all, adding an entity, column, index or foreign
/// key to the model is silently ignored on that device and the known failure mode is a crash the first time a
/// request touches the missing schema.
/// </para>
/// <para>
/// This uses the same schema and SQL that <c>EnsureCreated</c> produces, but applied selectively:
/// <list type="bullet">
///   <item>Tables absent from the database are created wholesale, including their indexes and foreign keys.</item>
///   <item>For tables that already exist, only the columns the model has that the table does not are added
///   (<c>ALTER TABLE … ADD COLUMN</c>) together with the model's default, so the added columns are populated the
///   same way a fresh create would populate them.</item>
/// </list>
/// That is deliberately forward-only: it never drops, renames or rebuilds, and does not reconcile type or
/// nullability drift.
/// </para>
/// </summary>
public static class SqliteSchemaSync
{
    /// <summary>
    /// Applies any pending model changes to <paramref name="db"/>'s database, opening its connection if needed and
    /// closing it again afterwards.
    /// </summary>
    public static void Run(AppDbContext db)
    {
        var connection = (SqliteConnection)db.Database.GetDbConnection();
        // The connection is closed afterwards only if it was closed on entry, so a connection the
        // caller already had open is left open.
        var wasClosed = connection.State != ConnectionState.Open;
        if (wasClosed)
        {
            connection.Open();
        }

        try
        {
            var existingTables = GetExistingTables(connection);

            // The model's tables missing from the database, compared case-insensitively, as SQLite itself treats
            // 'Person' and 'PERSON' as the same table.
            var missingTables = db.Model.GetEntityTypes()
                .Select(e => e.GetTableName())
                .Where(t => t is not null && !existingTables.Contains(t))
                .Select(t => t!)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (missingTables.Count > 0)
            {
                CreateMissingTables(connection, missingTables);
            }

            // Columns added to tables that already exist. Tables that were just created above already carry every
            // column, so only the pre-existing tables need ADD COLUMN.
            foreach (var entityType in db.Model.GetEntityTypes())
            {
                var tableName = entityType.GetTableName();
                // Tables created just above already have every column. Entities without a table
                // are skipped.
                if (tableName is null || missingTables.Contains(tableName))
                {
                    continue;
                }

                var existingColumns = GetExistingColumns(connection, tableName);
                foreach (var property in entityType.GetProperties())
                {
                    var columnName = property.GetColumnName();
                    if (existingColumns.Contains(columnName))
                    {
                        continue;
                    }

                    var columnType = property.GetColumnType();
                    var defaultClause = BuildDefaultClause(property);
                    // Nullability follows the model, but SQLite cannot add NOT NULL without a
                    // default, so BuildDefaultClause must supply one in that case.
                    var nullability = property.IsNullable ? "" : " NOT NULL";

                    using var alter = connection.CreateCommand();
                    // SQLite's ADD COLUMN rejects a NOT NULL column without a non-null default, so
                    // the non-nullable branch of BuildDefaultClause always supplies one; that
                    // default also fills every row already in the table.
                    alter.CommandText = $"ALTER TABLE \"{tableName}\" ADD COLUMN \"{columnName}\" {columnType}{nullability}{defaultClause}";
                    alter.ExecuteNonQuery();
                }
            }
        }
        finally
        {
            if (wasClosed)
            {
                connection.Close();
            }
        }
    }

    /// <summary>
    /// Runs <c>EnsureCreated</c> into a throwaway file, then copies just the requested tables' schema (the
    /// <c>CREATE TABLE</c> plus its <c>CREATE INDEX</c>es) from that scratch database into
    /// <paramref name="realConnection"/>.
    /// </summary>
    private static void CreateMissingTables(SqliteConnection realConnection, HashSet<string> missingTables)
    {
        // A fresh GUID-named file for each run means a stale scratch file from an earlier run is
        // never reused.
        var scratchPath = Path.Combine(Path.GetTempPath(), $"mf-schema-{Guid.NewGuid():N}.db");
        try
        {
            using (var scratch = new AppDbContext(
                       new DbContextOptionsBuilder<AppDbContext>().UseSqlite($"Data Source={scratchPath}").Options,
                       new NullTenantContext(),
                       new NullSyncTrigger()))
            {
                // Creates the full current schema. Only the statements for tables that are missing
                // are taken from it.
                scratch.Database.EnsureCreated();
            }

            // Each name is single-quoted with embedded quotes doubled, e.g. O'Brien becomes
            // 'O''Brien', so it is taken as a literal inside the IN list.
            var missingList = string.Join(",", missingTables.Select(t => "'" + t.Replace("'", "''") + "'"));
            using var define = new SqliteConnection($"Data Source={scratchPath}");
            define.Open();

            using var definitions = define.CreateCommand();
            definitions.CommandText =
                "SELECT sql FROM sqlite_master WHERE type IN ('table','index') AND sql IS NOT NULL " +
                $"AND (name IN ({missingList}) OR tbl_name IN ({missingList})) " +
                "ORDER BY rowid";

            using var reader = definitions.ExecuteReader();
            // The statements are read in full first and applied afterwards, so the scratch reader
            // is done before anything is written to the real database.
            var statements = new List<string>();
            while (reader.Read())
            {
                statements.Add(reader.GetString(0));
            }

            foreach (var statement in statements)
            {
                using var apply = realConnection.CreateCommand();
                apply.CommandText = statement; // e.g. CREATE TABLE "Household" (...) / CREATE INDEX "IX_Household_Name" ON ...
                apply.ExecuteNonQuery();
            }
        }
        finally
        {
            // Release the scratch file's pooled connection before deleting — with pooling enabled (SQLite's default)
            // the scratch file would otherwise stay referenced after the context/reader are disposed and
            // File.Delete would throw an IOException.
            SqliteConnection.ClearAllPools();
            if (File.Exists(scratchPath))
            {
                File.Delete(scratchPath);
            }
        }
    }

    private static HashSet<string> GetExistingTables(SqliteConnection connection)
    {
        var tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var command = connection.CreateCommand();
        // Table names come back case-insensitively so they match the model's names the way SQLite
        // matches them.
        command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table'";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            tables.Add(reader.GetString(0));
        }

        return tables;
    }

    private static HashSet<string> GetExistingColumns(SqliteConnection connection, string tableName)
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var command = connection.CreateCommand();
        // Double quotes make this an identifier, so names that clash with keywords or use mixed
        // case still resolve.
        command.CommandText = $"PRAGMA table_info(\"{tableName}\")"; // built from the model's own table name, not user input
        using var reader = command.ExecuteReader();
        var nameOrdinal = reader.GetOrdinal("name");
        while (reader.Read())
        {
            columns.Add(reader.GetString(nameOrdinal));
        }

        return columns;
    }

    /// <summary>
    /// The <c>DEFAULT</c> clause for an <c>ALTER TABLE ADD COLUMN</c>: an explicit model default when there is one,
    /// else the type's zero/empty value for a non-nullable column so existing rows backfill to something valid,
    /// else nothing.
    /// </summary>
    private static string BuildDefaultClause(IProperty property)
    {
        var clrType = Nullable.GetUnderlyingType(property.ClrType) ?? property.ClrType;
        var defaultValue = property.GetDefaultValue();
        if (defaultValue is null)
        {
            if (property.IsNullable)
            {
                return "";
            }

            // Falls back to the CLR zero value for value types (0, false, Guid.Empty,
            // DateTime.MinValue) and to an empty string for reference types, so a NOT NULL column
            // can still be added to a table that has rows.
            defaultValue = clrType.IsValueType ? Activator.CreateInstance(clrType) : string.Empty;
        }

        string literal;
        switch (defaultValue)
        {
            case bool b:
                literal = b ? "1" : "0";
                break;
            case string s:
                literal = $"'{s.Replace("'", "''")}'"; // escape embedded quotes
                break;
            case DateTime dt:
                // Written as text in the same shape as other stored dates, e.g. 2024 noon becomes
                // '2024-01-01 12:00:00.0000000', so string comparisons and reads treat backfilled
                // rows like any others.
                literal = $"'{dt.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture)}'";
                break;
            case Guid g:
                literal = $"'{g}'";
                break;
            case Enum e:
                // Enums go in as their underlying number, e.g. a member with value 2 becomes
                // DEFAULT 2, and not as the member's name.
                literal = Convert.ToInt64(e, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                break;
            case null:
                literal = "NULL";
                break;
            default:
                literal = Convert.ToString(defaultValue, CultureInfo.InvariantCulture) ?? "0"; // numerics, etc.
                break;
        }

        return $" DEFAULT {literal}";
    }
}
