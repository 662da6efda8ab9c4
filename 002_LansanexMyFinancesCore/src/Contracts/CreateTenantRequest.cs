/*
 * Immutable record holding only the name used to create a tenant.
 */
namespace Lansanex.MyFinances.Core.Contracts;

public sealed record CreateTenantRequest(string Name);
