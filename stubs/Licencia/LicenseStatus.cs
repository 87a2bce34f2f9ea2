// Stand-in for the licence server behind ILicenseStatus (not available here): it always refuses.
namespace ApiObjects
{
    public class LicenseStatus : ILicenseStatus
    {
        public object GetValue(string key, out string error)
        {
            error = "(servidor de licencias no disponible)";
            return key == "IsLicensed" || key == "IsValid" ? false : null;
        }
    }
}
