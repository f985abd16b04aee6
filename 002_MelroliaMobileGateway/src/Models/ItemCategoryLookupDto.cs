/*
 * Immutable id and name of one item category, as listed in the quick-item lookup data.
 */
namespace Melrolia.MobileGateway.Models;

public sealed record ItemCategoryLookupDto(int Id, string Name);
