/*
 * Exposes the backend and web portal URLs taken from EnvironmentConfig.
 */
using BriveVo.Classes;

namespace BriveVo.Classes
{
    internal static class Auth
    {
        public static string BaseUrl => EnvironmentConfig.BaseUrl;
        public static string WebPortalUrl => EnvironmentConfig.WebPortalUrl;
    }
}
