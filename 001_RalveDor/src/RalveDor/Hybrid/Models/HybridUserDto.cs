/*
 * Carries a user's identity, role, active flag and image bytes, and builds a display name from the
 * trimmed full and user names.
 */
using RalveDor.Classes;

namespace RalveDor.Hybrid.Models
{
    public sealed class HybridUserDto
    {
        public int UserID { get; set; }
        public string UserName { get; set; }
        public string FullName { get; set; }
        public bool IsActive { get; set; }
        public string RoleName { get; set; }
        public byte[] ImageBytes { get; set; }

        public string DisplayName
        {
            get
            {
                var full = (FullName ?? string.Empty).Trim();
                var user = (UserName ?? string.Empty).Trim();
                // If one name is blank, only the other is used, and both blank gives an empty
                // string. For example, FullName " Admin User " and UserName "admin" give "Admin
                // User - admin" with the default separator.
                if (string.IsNullOrWhiteSpace(full)) return user;
                if (string.IsNullOrWhiteSpace(user)) return full;
                return full + DaqiqStrings.Msg("Hybrid.DisplayName.Separator", " - ") + user;
            }
        }
    }
}
