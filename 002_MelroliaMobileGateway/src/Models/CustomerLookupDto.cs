/*
 * Immutable customer lookup record; when CategoryLabel and IsSystem are omitted, they default to a
 * fixed Arabic label and false.
 */
namespace Melrolia.MobileGateway.Models;

public sealed record CustomerLookupDto(
    int AccountId,
    string Code,
    string Name,
    string Phone,
    string Address,
    decimal Balance,
    decimal CreditLimit,
    string CategoryLabel = "زبون",
    bool IsSystem = false);
