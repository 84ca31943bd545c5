/*
 * Builds and starts one generic host with the library's services, configuration and Hangfire, and
 * every test class in the host collection shares it. Tests resolve services through Get, make
 * applications with settings of their own through NewApp, and can wait for background work through
 * Eventually.
 */
using GALREVAN.Framework.Business;
using GALREVAN.IntegratedProjectManagement.Business;
using Hangfire;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Xunit;

namespace GALREVAN.IntegratedProjectManagement.Business.Tests
{
    // The host's part: configuration, Hangfire (in-memory storage and a server) and the library's registration.
    public class HostFixture : IAsyncLifetime
    {
        /// <summary>
        /// The acting user in every test. Its name, Lan, shows up in the notification titles the
        /// tests expect.
        /// </summary>
        public static readonly RequestUser Actor = new() { UserId = Guid.NewGuid(), UserName = "Lan" };

        public IHost Host { get; private set; }

        public async Task InitializeAsync()
        {
            var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder();
            builder.Logging.ClearProviders();
            builder.Configuration["BaseServiceDBSettings:ConnectionString"] = "Server=localhost;Database=BaseService";
            // In-memory storage and a running server let jobs the library queues run inside the
            // test process.
            builder.Services.AddHangfire(x => x.UseInMemoryStorage());
            builder.Services.AddHangfireServer();
            builder.Services.RegisterIntegrationProjectManagementServiceComponents(builder.Configuration);
            Host = builder.Build();
            // Started, not only built, so the Hangfire server processes jobs.
            await Host.StartAsync();
        }

        public async Task DisposeAsync()
        {
            await Host.StopAsync();
            Host.Dispose();
        }

        // a new application with search, file and notification settings (an index of its own)
        public Guid NewApp()
        {
            var app = Guid.NewGuid();
            var configuration = Host.Services.GetRequiredService<IConfiguration>();
            // Written into the live configuration after the host is built. The own index name
            // keeps each test's documents apart from those of other tests.
            configuration[$"ElasticSearchSettings:{app}:Url"] = "http://localhost:9200";
            configuration[$"ElasticSearchSettings:{app}:IndexName"] = $"PM-{app}";
            configuration[$"FileManagementServiceSettings:{app}:Url"] = "http://localhost:5001";
            configuration[$"NotificationServiceSettings:{app}:Url"] = "http://localhost:5002";
            return app;
        }

        public T Get<T>()
        {
            // Each call opens a new scope that is never disposed, so scoped services are not
            // shared between two Get calls.
            return Host.Services.CreateScope().ServiceProvider.GetRequiredService<T>();
        }

        public static async Task Eventually(Func<Task<bool>> condition)
        {
            // Polls every 50 ms for up to 20 seconds, about 400 tries. The test fails with the
            // message once the deadline has passed while the condition is still false.
            var until = DateTime.UtcNow.AddSeconds(20);
            while (!await condition())
            {
                Assert.True(DateTime.UtcNow < until, "the background job did not run in time");
                await Task.Delay(50);
            }
        }
    }

    /// <summary>
    /// Every test class marked Collection("host") shares this one fixture, and xUnit runs the tests
    /// of one collection one after another.
    /// </summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }
}
