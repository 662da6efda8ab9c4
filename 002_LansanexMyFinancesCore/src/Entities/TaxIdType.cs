/*
 * Kinds of tax or identity number, numbered 0 to 5.
 */
namespace Lansanex.MyFinances.Core.Entities;

public enum TaxIdType
{
    CUIT,
    CUIL,
    DNI,
    Passport,
    ForeignTaxId,
    Other
}
