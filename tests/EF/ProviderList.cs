using System.Data.Common;
using System.Runtime.CompilerServices;

namespace BackEnd.Tests.EF
{
    /// <summary>
    /// Reads the provider list of App.config (Effort's) into DbProviderFactories as the test assembly loads. DbProviderFactories
    /// reads it once, on first use; under Mono, System.Web takes over the process's configuration on its first use (HTML
    /// encoding in the MVC helper tests) and from then on reads machine.config only, so a later first use missed Effort.
    /// </summary>
    internal static class ProviderList
    {
        [ModuleInitializer]
        internal static void Load()
        {
            DbProviderFactories.GetFactoryClasses();
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>Stands in for the attribute of .NET 5, which net48 lacks; the compiler needs only its name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}
