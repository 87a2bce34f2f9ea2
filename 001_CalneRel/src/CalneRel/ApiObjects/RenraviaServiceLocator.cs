namespace ApiObjects
{
    /// <summary>
    /// Proveedor de servicios de la aplicación, para las clases que no se crean por inyección.
    /// </summary>
    public static class RenraviaServiceLocator
    {
        /// <summary>
        /// Null until something assigns it. Classes not created by injection read the provider from
        /// here.
        /// </summary>
        public static IServiceProvider Current { get; set; }
    }
}
