/*
 * Extension checks that an AccountType or UserRole value lies strictly between its two unknown
 * sentinel members, excluding both sentinels.
 */
using Authentication;

namespace Mailbox
{
    public static class CommonExtension
    {
        public static bool IsValid(this AccountType type)
        {
            return AccountType.Unkonwn < type && AccountType.UnknownNext > type;
        }
        public static bool IsValid(this UserRole role)
        {
            return UserRole.Unknown < role && UserRole.UnknownNext > role;
        }
    }
}
