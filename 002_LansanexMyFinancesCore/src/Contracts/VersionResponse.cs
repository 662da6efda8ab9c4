/*
 * Carries one version string each for Windows, Android and API.
 */
namespace Lansanex.MyFinances.Core.Contracts;

public sealed record VersionResponse(string Windows, string Android, string Api);
