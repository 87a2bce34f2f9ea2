/*
 * Declares a provider class whose only member is an empty constructor.
 */
namespace CalneRel.Provider
{
    public class LoadExternalAssembliesProvider
    {
        public LoadExternalAssembliesProvider()
        {
           
        }
    }
}
