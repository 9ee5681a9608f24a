/*
 * Checks how the five provider bootstraps register providers. Register fills the shared default
 * registry and SqlDialects, while RegisterInto fills a registry the caller owns.
 * RegistrySessionFactory then picks a provider by the connection's provider id. Register answers
 * false on a repeat, while RegisterInto throws on a duplicate or a null registry.
 */
using MelraFen.Abstractions;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;
using MelraFen.Core.Providers;
using MelraFen.Providers.Db2;
using MelraFen.Providers.Informix;
using MelraFen.Providers.MSSql;
using MelraFen.Providers.MySql;
using MelraFen.Providers.Oracle;

namespace MelraFen.Tests.Providers;

public class ProviderRegistrationTests
{
    /// <summary>The bootstraps in the order App.OnStartup calls them.</summary>
    private static readonly (DbProviderId Id, Func<bool> Register, IDbProvider Instance)[] Bootstraps =
    [
        (DbProviderId.Oracle, OracleProviderBootstrap.Register, OracleDbProvider.Instance),
        (DbProviderId.MySql, MySqlProviderBootstrap.Register, MySqlDbProvider.Instance),
        (DbProviderId.SqlServer, MsSqlProviderBootstrap.Register, MsSqlDbProvider.Instance),
        (DbProviderId.Db2, Db2ProviderBootstrap.Register, Db2DbProvider.Instance),
        (DbProviderId.Informix, InformixProviderBootstrap.Register, InformixDbProvider.Instance),
    ];

    [Fact]
    public void Bootstraps_put_each_provider_into_the_default_registry_once()
    {
        // Register runs before CreateDefault so that the default registry is built from what the
        // bootstraps put into shared state; earlier tests may already have registered, so these
        // first results are not checked.
        foreach (var (_, register, _) in Bootstraps)
        {
            register();
        }

        var registry = DbProviderRegistry.CreateDefault();
        foreach (var (id, register, instance) in Bootstraps)
        {
            Assert.Same(instance, registry.Get(id));
            // Register also publishes the provider's own dialect, which SqlDialects finds by id.
            Assert.Same(instance.Dialect, SqlDialects.For(id));
            // The same instance again is a no-op that answers false.
            Assert.False(register());
        }
    }

    [Fact]
    public void RegisterInto_fills_a_private_registry_and_refuses_a_second_time()
    {
        var registry = new DbProviderRegistry();
        OracleProviderBootstrap.RegisterInto(registry);
        MsSqlProviderBootstrap.RegisterInto(registry);
        Db2ProviderBootstrap.RegisterInto(registry);
        InformixProviderBootstrap.RegisterInto(registry);

        // Providers are listed in registration order, and MySql is absent because only what was
        // put into this private registry is held there.
        Assert.Equal(new[] { DbProviderId.Oracle, DbProviderId.SqlServer, DbProviderId.Db2, DbProviderId.Informix }, registry.All.Select(p => p.Id));
        // A second RegisterInto of the same provider throws, unlike Register, which answers false.
        Assert.Throws<InvalidOperationException>(() => InformixProviderBootstrap.RegisterInto(registry));
        Assert.Throws<ArgumentNullException>(() => InformixProviderBootstrap.RegisterInto(null!));
    }

    [Fact]
    public void Session_factory_picks_the_provider_by_connection_provider()
    {
        var registry = new DbProviderRegistry();
        Db2ProviderBootstrap.RegisterInto(registry);
        InformixProviderBootstrap.RegisterInto(registry);

        // Db2 and Informix register without error, but creating a session throws with the driver
        // gap reason as the message.
        var db2 = Assert.Throws<NotSupportedException>(() => RegistrySessionFactory.Create(registry,
            new ConnectionInfo { Provider = DbProviderId.Db2, Host = "db1", ServiceName = "SAMPLE" }));
        Assert.Equal(Db2DriverGap.Reason, db2.Message);

        var informix = Assert.Throws<NotSupportedException>(() => RegistrySessionFactory.Create(registry,
            new ConnectionInfo { Provider = DbProviderId.Informix, Host = "ifx1" }));
        Assert.Equal(InformixDriverGap.Reason, informix.Message);

        // A provider that was never added to this registry is refused with the same exception
        // type.
        Assert.Throws<NotSupportedException>(() => RegistrySessionFactory.Create(registry, new ConnectionInfo { Provider = DbProviderId.SqlServer }));
    }
}
