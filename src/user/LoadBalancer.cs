using System.Configuration;

namespace user
{
    public static class LoadBalancer
    {
        /// <summary>
        /// The node this process runs on; its user-management root is the setting
        /// UserManagementRoot, null when unset.
        /// </summary>
        public static LoadbalanceInfo GetCurrentNode()
        {
            LoadbalanceInfo info = new LoadbalanceInfo();
            info.m_UserManagementRoot = ConfigurationManager.AppSettings["UserManagementRoot"];
            return info;
        }

        /// <summary>
        /// The default node, whose local storage endpoint serves the directory calls.
        /// </summary>
        public static LoadbalanceInfo GetDefaultLBNode()
        {
            LoadbalanceInfo info = new LoadbalanceInfo();
            info.m_LocalStorageEndPoint = ConfigurationManager.AppSettings["LocalStorageEndPoint"] ?? "http://localhost:8080/rest/";
            return info;
        }
    }
}
