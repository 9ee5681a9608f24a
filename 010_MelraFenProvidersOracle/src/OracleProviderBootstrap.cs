using System;
using MelraFen.Abstractions;
using MelraFen.Core.Providers;

namespace MelraFen.Providers.Oracle
{
    /// <summary>
    /// Both registration paths hand over the one shared OracleDbProvider.Instance, so every
    /// registry holds the same provider object.
    /// </summary>
    public static class OracleProviderBootstrap
    {
        /// <summary>
        /// Registers the Oracle provider with the global <see cref="DbProviderRegistry.Default"/>.
        /// Returns the result reported by the registry.
        /// </summary>
        public static bool Register()
        {
            return DbProviderRegistry.RegisterDefault(OracleDbProvider.Instance);
        }

        /// <summary>
        /// Registers the Oracle provider into a specific registry instance.
        /// </summary>
        public static void RegisterInto(IDbProviderRegistry registry)
        {
            // Throws ArgumentNullException before anything is registered.
            ArgumentNullException.ThrowIfNull(registry);
            registry.Register(OracleDbProvider.Instance);
        }
    }
}
