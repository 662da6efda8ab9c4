/*
 * Kinds of alternate name, numbered 0 to 3 in declaration order.
 */
namespace Lansanex.MyFinances.Core.Entities;

public enum AliasType
{
    LegalName,
    TradeName,
    StatementName,
    Other
}
