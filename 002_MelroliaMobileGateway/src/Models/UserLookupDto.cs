/*
 * Immutable record pairing a user's numeric Id with the user name and full name.
 */
namespace Melrolia.MobileGateway.Models;

public sealed record UserLookupDto(
    int Id,
    string UserName,
    string FullName);
