/*
 * Immutable record carrying a cash box's account id, code and name.
 */
namespace Melrolia.MobileGateway.Models;

public sealed record CashBoxLookupDto(int AccountId, string Code, string Name);
