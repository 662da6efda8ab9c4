/*
 * Carries the single new name for renaming a tenant.
 */
namespace Lansanex.MyFinances.Core.Contracts;

public sealed record RenameTenantRequest(string Name);
