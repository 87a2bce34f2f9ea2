namespace ApiObjects
{
    /// <summary>
    /// Estado de la licencia: TypeId, users, IsLicensed, IsValid, Modules.
    /// </summary>
    public interface ILicenseStatus
    {
        /// <summary>
        /// Returns object, so callers must cast. Every implementation has to assign error before
        /// returning.
        /// </summary>
        object GetValue(string key, out string error);
    }
}
