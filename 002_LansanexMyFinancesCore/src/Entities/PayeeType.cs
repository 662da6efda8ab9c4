/*
 * Categories of payee, numbered 0 to 5 in declaration order.
 */
namespace Lansanex.MyFinances.Core.Entities;

public enum PayeeType
{
    Person,
    Business,
    Government,
    Employer,
    Financial,
    Other
}
