// 当前登录会话信息
internal static class AuthSession
{
    /// <summary>
    /// Process-wide fields, null or zero until assigned.
    /// </summary>
    public static string Id;
    public static string Account;
    public static string Key;
    public static long ExpTs;
}
