/*
 * Plain data holder pairing a display title with a navigation name and a permission key.
 */
namespace RalveDor.AppClasses.AI;

public sealed class AiChatNavAction
{
    public string Title { get; set; }
    public string NavName { get; set; }
    public string PermissionKey { get; set; }
}
