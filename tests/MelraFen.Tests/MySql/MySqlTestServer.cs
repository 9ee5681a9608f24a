using MelraFen.Abstractions;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;
using MelraFen.Providers.MySql;
using MySqlConnector;

namespace MelraFen.Tests.MySql;

/// <summary>
/// The MariaDB server that <c>.ci/run</c> starts, reached only through <c>MELRAFEN_TEST_MYSQL</c>.
/// Sessions are opened the way MainViewModel opens them: a ConnectionInfo with Provider MySql,
/// through ConnectionManager over RegistrySessionFactory.FromDefaultRegistrations().
/// </summary>
internal static class MySqlTestServer
{
    public const string EnvironmentVariable = "MELRAFEN_TEST_MYSQL";

    /// <summary>Fails (does not skip) when the variable is unset.</summary>
    public static MySqlConnectionStringBuilder ConnectionString()
    {
        var raw = Environment.GetEnvironmentVariable(EnvironmentVariable);
        if (string.IsNullOrWhiteSpace(raw))
        {
            throw new InvalidOperationException(
                $"{EnvironmentVariable} is not set. Run the MariaDB part of .ci/run and export it "
                + "(e.g. Server=127.0.0.1;Port=3307;Database=melrafen_test;User ID=melrafen;Password=melrafen-pw).");
        }

        return new MySqlConnectionStringBuilder(raw);
    }

    /// <summary>The connection as the connect dialog hands it to MainViewModel.ConnectAsync.</summary>
    public static ConnectionInfo Info(string? password = null)
    {
        var cs = ConnectionString();
        return new ConnectionInfo
        {
            Name = "MariaDB (tests)",
            Provider = DbProviderId.MySql,
            Host = cs.Server,
            Port = (int)cs.Port,
            ServiceName = cs.Database,
            UserId = cs.UserID,
            Password = password ?? cs.Password,
            Mode = ConnectionMode.Normal,
        };
    }

    /// <summary>What App.OnStartup does, then the manager MainViewModel builds.</summary>
    public static ConnectionManager NewConnectionManager()
    {
        MySqlProviderBootstrap.Register();
        return new ConnectionManager(RegistrySessionFactory.FromDefaultRegistrations());
    }

    /// <summary>The neutral session under the legacy facade the program hands around.</summary>
    public static IDbSession Neutral(IOracleSession session) =>
        Assert.IsType<LegacySessionFacade>(session).Inner;
}

/// <summary>
/// A schema of its own for the test run: two tables with a foreign key between them. Dropped at
/// the end.
/// </summary>
public sealed class MySqlSchemaFixture : IAsyncLifetime
{
    public string Schema { get; } = "melrafen_t_" + Guid.NewGuid().ToString("N")[..10];

    public ConnectionManager Manager { get; private set; } = null!;

    public IOracleSession Session { get; private set; } = null!;

    public IDbSession Neutral => MySqlTestServer.Neutral(Session);

    public async Task InitializeAsync()
    {
        Manager = MySqlTestServer.NewConnectionManager();
        Session = await Manager.CreateSessionAsync(MySqlTestServer.Info());
        string[] ddl =
        [
            $"CREATE DATABASE `{Schema}`",
            $"""
            CREATE TABLE `{Schema}`.parent (
                id    INT NOT NULL AUTO_INCREMENT,
                code  VARCHAR(20) NOT NULL,
                name  VARCHAR(100) NULL DEFAULT 'none',
                PRIMARY KEY (id),
                UNIQUE KEY uq_parent_code (code)
            ) ENGINE=InnoDB COMMENT='parent rows'
            """,
            $"""
            CREATE TABLE `{Schema}`.child (
                id         INT NOT NULL,
                parent_id  INT NOT NULL,
                note       TEXT NULL,
                PRIMARY KEY (id),
                KEY ix_child_parent (parent_id),
                CONSTRAINT fk_child_parent FOREIGN KEY (parent_id) REFERENCES `{Schema}`.parent (id)
                    ON DELETE CASCADE ON UPDATE RESTRICT
            ) ENGINE=InnoDB
            """,
            $"INSERT INTO `{Schema}`.parent (code, name) VALUES ('A', 'alpha'), ('B', 'beta')",
            $"INSERT INTO `{Schema}`.child (id, parent_id, note) VALUES (10, 1, 'first'), (11, 1, 'second'), (12, 2, 'third')",
        ];
        foreach (var sql in ddl)
        {
            var done = await Neutral.ExecuteNonQueryAsync(sql);
            Assert.True(done.IsSuccess, $"{sql}\n→ {done}");
        }
    }

    public async Task DisposeAsync()
    {
        if (Session is not null)
        {
            await Neutral.ExecuteNonQueryAsync($"DROP DATABASE IF EXISTS `{Schema}`");
        }

        Manager?.Dispose();
    }
}

[CollectionDefinition(Name)]
public sealed class MySqlServerCollection : ICollectionFixture<MySqlSchemaFixture>
{
    public const string Name = "MariaDB server";
}
