// Stand-in for the SafeNet.Sentinel licence manager's admin API, a licence server that these machines lack.
// There is no licence manager here: every call refuses and leaves its result as it was.
namespace SafeNet.Sentinel
{
    public enum AdminStatus { StatusOk, NoLicenseManager }

    public class AdminApi
    {
        public AdminApi(string host, int port, string password)
        {
        }

        public AdminStatus connect()
        {
            return AdminStatus.NoLicenseManager;
        }

        public AdminStatus adminGet(string scope, string action, ref string result)
        {
            return AdminStatus.NoLicenseManager;
        }
    }
}
