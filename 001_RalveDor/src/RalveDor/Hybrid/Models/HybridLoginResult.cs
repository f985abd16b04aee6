/*
 * Login outcome whose properties can only be set through its factories. Ok marks success, carries
 * the user and an optional verified password hash, and sets an empty message. Fail leaves User and
 * the hash null.
 */
namespace RalveDor.Hybrid.Models
{
    public sealed class HybridLoginResult
    {
        public bool Succeeded { get; private set; }
        public string UserMessage { get; private set; }
        public HybridUserDto User { get; private set; }

        public string VerifiedPasswordHash { get; private set; }

        public static HybridLoginResult Ok(HybridUserDto user)
        {
            return Ok(user, null);
        }

        public static HybridLoginResult Ok(HybridUserDto user, string verifiedPasswordHash)
        {
            return new HybridLoginResult { Succeeded = true, User = user, UserMessage = string.Empty, VerifiedPasswordHash = verifiedPasswordHash };
        }

        public static HybridLoginResult Fail(string message)
        {
            // A null, empty or whitespace message is replaced by the localized generic
            // login-failure text.
            return new HybridLoginResult { Succeeded = false, UserMessage = string.IsNullOrWhiteSpace(message) ? RalveDor.Classes.DaqiqStrings.Msg("Hybrid.LoginFailGeneric", "تعذر تسجيل الدخول") : message };
        }
    }
}
