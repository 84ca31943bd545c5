/*
 * Tests for service registration and for the search-object getters. The first test registers the
 * integrated project management components into a fresh service collection. It then checks that
 * every service type the registration added resolves, and that the project and task services
 * resolve to their integration implementations. The second test saves a project and a task, then
 * looks them up through ISearchObjectGetterService using string ids, including malformed and
 * unknown ones.
 */
using GALREVAN.Framework.Business;
using GALREVAN.IntegratedProjectManagement.Business;
using GALREVAN.ProjectManagement.Business;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;
using GALREVAN.SearchService.Business;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GALREVAN.IntegratedProjectManagement.Business.Tests
{
    [Collection("host")]
    public class RegistrationTests
    {
        private readonly HostFixture _fixture;

        public RegistrationTests(HostFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void EveryRegisteredServiceResolves()
        {
            // The registration gets only this one setting plus logging, so every added service
            // must be constructible from that alone.
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["BaseServiceDBSettings:ConnectionString"] = "Server=localhost;Database=BaseService"
            }).Build();
            var services = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(configuration);
            // The count before registering lets the test check only the descriptors that the
            // registration itself added.
            var before = services.Count;

            services.RegisterIntegrationProjectManagementServiceComponents(configuration);

            // Passing true turns on scope validation, and resolving from a scope lets scoped
            // services be created without that validation failing.
            using var scope = services.BuildServiceProvider(true).CreateScope();
            // Open generic definitions are skipped because GetService cannot build them without
            // type arguments. Distinct removes types registered more than once.
            var types = services.Skip(before).Select(x => x.ServiceType).Where(x => !x.IsGenericTypeDefinition).Distinct().ToList();
            Assert.Contains(typeof(IPmIndexer), types);
            Assert.All(types, x => Assert.NotNull(scope.ServiceProvider.GetService(x)));
            Assert.IsType<IntegrationProjectService>(scope.ServiceProvider.GetService<IProjectService>());
            Assert.IsType<IntegrationTaskService>(scope.ServiceProvider.GetService<ITaskService>());
        }

        [Fact]
        public async Task GettersFindTheSavedItemsByStringIds()
        {
            var app = Guid.NewGuid();
            var project = new PmProject { Code = "P1", Name = "Alpha" };
            await _fixture.Get<IProjectService>().SaveAsync(app, project, HostFixture.Actor);
            var task = new PmTask { Code = "T1", Name = "Beta", ProjectId = project.Id };
            await _fixture.Get<ITaskService>().SaveAsync(app, new[] { task }, HostFixture.Actor);

            await Check<ProjectViewModel>(app, project.Id, "Alpha", x => x.Name);
            await Check<PmProject>(app, project.Id, "Alpha", x => x.Name);
            await Check<TaskViewModel>(app, task.Id, "Beta", x => x.Name);
            await Check<PmTask>(app, task.Id, "Beta", x => x.Name);
        }

        /// <summary>
        /// Checks both the view model and the entity getter for one saved item. Ids are passed as
        /// strings, the way a search result would supply them.
        /// </summary>
        private async Task Check<T>(Guid app, Guid id, string name, Func<T, string> nameOf)
        {
            var getter = _fixture.Get<ISearchObjectGetterService<T>>();
            Assert.Equal(name, nameOf(await getter.FindSearchObjectAsync(app.ToString(), id.ToString())));
            // A malformed id in either position must give null rather than throw, and so must a
            // well-formed id that matches nothing.
            Assert.Null(await getter.FindSearchObjectAsync(app.ToString(), "not-a-guid"));
            Assert.Null(await getter.FindSearchObjectAsync("not-a-guid", id.ToString()));
            Assert.Null(await getter.FindSearchObjectAsync(app.ToString(), Guid.NewGuid().ToString()));
        }
    }
}
