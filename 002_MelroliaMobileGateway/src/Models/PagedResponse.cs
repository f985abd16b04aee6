/*
 * Holds one page of items, its number and size, and whether more items follow.
 */
namespace Melrolia.MobileGateway.Models;

public sealed record PagedResponse<T>(
    IReadOnlyList<T> Items,
    int              Page,
    int              PageSize,
    bool             HasMore);
