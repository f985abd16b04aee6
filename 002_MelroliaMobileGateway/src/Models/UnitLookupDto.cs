/*
 * Immutable id and name of one unit, as listed in the quick-item lookup data.
 */
namespace Melrolia.MobileGateway.Models;

public sealed record UnitLookupDto(int Id, string Name);
