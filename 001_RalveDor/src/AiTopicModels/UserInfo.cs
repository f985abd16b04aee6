/*
 * A user's id, user name and full name, role, and the names of the assigned cash box and cost
 * center.
 */
namespace AiTopicModels
{
    internal sealed class UserInfo
    {
        public int UserID { get; set; }
        public string UserName { get; set; }
        public string FullName { get; set; }
        public string RoleName { get; set; }
        public string CashBoxName { get; set; }
        public string CostCenterName { get; set; }
    }
}
