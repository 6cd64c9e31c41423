// Stand-in for the resources that Mono's System.Data.Entity ships without: empty schemas (EF only
// warns), a provider manifest schema that skips its content, and a SqlServer provider manifest
// with the store types that the example uses. Not needed on a runtime that has them.
using System;

namespace EntityResources
{
    /// <summary>
    /// Hands this assembly's resources to System.Data.Entity when it cannot find its own.
    /// </summary>
    public static class EntityResources
    {
        public static void Register()
        {
            AppDomain.CurrentDomain.ResourceResolve += delegate(object sender, ResolveEventArgs args)
            {
                return args.Name.StartsWith("System.Data.Resources.") ? typeof(EntityResources).Assembly : null;
            };
        }
    }
}
