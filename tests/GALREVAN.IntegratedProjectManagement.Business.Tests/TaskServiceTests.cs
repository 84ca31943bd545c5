/*
 * Tests for the task service, which writes tasks to the repository at once and updates the search
 * index in the background. SearchAsync always lists through the search engine. SaveIndexedAsync
 * saves tasks and waits until the index has caught up, so later assertions do not race the
 * background indexing. Each test checks the repository directly for an immediate result and polls
 * the search engine with HostFixture.Eventually.
 */
using GALREVAN.IntegratedProjectManagement.Business;
using GALREVAN.ProjectManagement.Business;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;
using Xunit;

namespace GALREVAN.IntegratedProjectManagement.Business.Tests
{
    [Collection("host")]
    public class TaskServiceTests
    {
        private readonly HostFixture _fixture;

        public TaskServiceTests(HostFixture fixture)
        {
            _fixture = fixture;
        }

        private ITaskService Service => _fixture.Get<ITaskService>();

        private async Task<List<TaskViewModel>> SearchAsync(Guid app, TaskQueryModel query)
        {
            // Assigned, not defaulted, so every query in this class goes through the index even if
            // the caller set the flag to false.
            query.UseSearchEngine = true;
            query.Sort ??= "code";
            return (await Service.GetAllAsync(app, query, HostFixture.Actor)).Content;
        }

        private async Task<List<PmTask>> SaveIndexedAsync(Guid app, params PmTask[] tasks)
        {
            await Service.SaveAsync(app, tasks, HostFixture.Actor);
            // Waits until the search returns at least as many tasks as were saved, since indexing
            // happens after SaveAsync returns.
            await HostFixture.Eventually(async () => (await SearchAsync(app, new TaskQueryModel())).Count >= tasks.Length);
            // Returns the caller's own instances, not the save result; tests later delete and
            // patch by their Ids.
            return tasks.ToList();
        }

        [Fact]
        public async Task SavedTasksAreStoredThenIndexedInTheBackground()
        {
            var app = _fixture.NewApp();
            var tasks = new[] { new PmTask { Code = "T1", Name = "Viết báo cáo" }, new PmTask { Code = "T2", Name = "Họp nhóm" } };

            var saved = (await Service.SaveAsync(app, tasks, HostFixture.Actor)).ToList();

            // The repository sees the second task's name as soon as the save returns.
            Assert.Equal("Họp nhóm", (await _fixture.Get<ITaskRepository>().FindAsync(app, saved[1].Id)).Name);
            // The Vietnamese word "báo" must match with its diacritics, and only T1's name
            // contains it.
            await HostFixture.Eventually(async () =>
                (await SearchAsync(app, new TaskQueryModel { FullTextSearch = "báo" })).Select(x => x.Code).SequenceEqual(new[] { "T1" }));
        }

        [Fact]
        public async Task DeletedTasksLeaveTheStoreAndTheIndex()
        {
            var app = _fixture.NewApp();
            var tasks = await SaveIndexedAsync(app, new PmTask { Code = "D1" }, new PmTask { Code = "D2" }, new PmTask { Code = "D3" },
                new PmTask { Code = "KEEP" });

            Assert.Equal("D1", (await Service.DeleteAsync(app, tasks[0].Id, HostFixture.Actor)).Code);
            // DeleteManyAsync returns the removed tasks, counted here as two.
            Assert.Equal(2, (await Service.DeleteManyAsync(app, new[] { tasks[1].Id, tasks[2].Id }, HostFixture.Actor)).Count());

            // The repository listing shows only KEEP right away, while the index is polled below.
            var stored = await _fixture.Get<ITaskRepository>().GetAllAsync(app, new TaskQueryModel());
            Assert.Equal(new[] { "KEEP" }, stored.Content.Select(x => x.Code));
            await HostFixture.Eventually(async () => (await SearchAsync(app, new TaskQueryModel())).Select(x => x.Code).SequenceEqual(new[] { "KEEP" }));
        }

        [Fact]
        public async Task PatchUpdatesTheStoreAndTheIndexButRefusesATypeChange()
        {
            var app = _fixture.NewApp();
            var typeId = Guid.NewGuid();
            var task = (await SaveIndexedAsync(app, new PmTask { Code = "P1", Name = "Cũ", TypeId = typeId }))[0];

            // The second request has no Id and yields nothing, so exactly one patched task comes
            // back. The first keeps the stored TypeId, which the service accepts.
            var patched = await Service.PatchUpdateAsync(app, new[] { new TaskPatchRequestModel { Id = task.Id, TypeId = typeId, Name = "Mới" },
                new TaskPatchRequestModel { Name = "Không" } }, false, HostFixture.Actor);

            Assert.Equal("Mới", Assert.Single(patched).Name);
            Assert.Equal("Mới", (await _fixture.Get<ITaskRepository>().FindAsync(app, task.Id)).Name);
            await HostFixture.Eventually(async () => (await SearchAsync(app, new TaskQueryModel { FullTextSearch = "mới" })).Count == 1);

            // Patching with a different TypeId throws a plain Exception whose message starts with
            // "Error type change!". The stored name stays "Mới", so the refused patch wrote
            // nothing.
            var error = await Assert.ThrowsAsync<Exception>(() => Service.PatchUpdateAsync(app,
                new[] { new TaskPatchRequestModel { Id = task.Id, TypeId = Guid.NewGuid(), Name = "Khác" } }, false, HostFixture.Actor));
            Assert.StartsWith("Error type change!", error.Message);
            Assert.Equal("Mới", (await _fixture.Get<ITaskRepository>().FindAsync(app, task.Id)).Name);
        }

        [Fact]
        public async Task ListingThroughTheSearchEngineByProjectsAndTypes()
        {
            var app = _fixture.NewApp();
            var (p1, p2) = (Guid.NewGuid(), Guid.NewGuid());
            await SaveIndexedAsync(app,
                new PmTask { Code = "A", ProjectId = p1, Type = "Bug", Description = "<p>mô tả</p>" },
                new PmTask { Code = "B", ProjectId = p2, Type = "Feature" },
                new PmTask { Code = "C", ProjectId = p2, Type = "Bug" });

            // ProjectIds keeps tasks from any listed project, and Types keeps tasks of any listed
            // type: B and C share p2, and A and C are both Bug.
            Assert.Equal("BC", string.Concat((await SearchAsync(app, new TaskQueryModel { ProjectIds = new() { p2 } })).Select(x => x.Code)));
            Assert.Equal("AC", string.Concat((await SearchAsync(app, new TaskQueryModel { Types = new() { "Bug" } })).Select(x => x.Code)));

            var withoutDescription = await SearchAsync(app, new TaskQueryModel { ProjectIds = new() { p1 } });
            // Listings leave Description null unless GetDescription is set; once set, the stored
            // HTML comes back unchanged.
            Assert.Null(Assert.Single(withoutDescription).Description);
            var withDescription = await SearchAsync(app, new TaskQueryModel { ProjectIds = new() { p1 }, GetDescription = true });
            Assert.Equal("<p>mô tả</p>", Assert.Single(withDescription).Description);
        }
    }
}
