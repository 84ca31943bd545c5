/*
 * Checks the search side of the project library against the running test host. The registered
 * converters must turn projects, tasks and their view models into search documents. The indexer
 * must write every stored project and task of an application to its index, so that a search-engine
 * query finds them all. Every service comes from the shared host fixture, and the indexing test
 * works in an application of its own.
 */
using GALREVAN.Framework.Common;
using GALREVAN.IntegratedProjectManagement.Business;
using GALREVAN.ProjectManagement.Business;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using Xunit;

namespace GALREVAN.IntegratedProjectManagement.Business.Tests
{
    [Collection("host")]
    public class ConverterAndIndexerTests
    {
        /// <summary>
        /// One label as a JSON array. The project's document keeps this text whole in AdditionInfo,
        /// while the task view model's document turns it into "7,bug,Lỗi".
        /// </summary>
        private const string Labels = "[{\"objectId\":\"7\",\"objectCode\":\"bug\",\"objectName\":\"Lỗi\"}]";
        private readonly HostFixture _fixture;

        public ConverterAndIndexerTests(HostFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Resolves the converter registered for the static type T, so a PmProject and a
        /// ProjectViewModel go through different registrations.
        /// </summary>
        private Task<SearchDocumentResponseModel> ConvertAsync<T>(T item)
        {
            return _fixture.Get<ISearchDocumentConverter<T>>().ConvertFromObject(item);
        }

        [Fact]
        public async Task ConvertersBuildTheSearchDocuments()
        {
            var project = new PmProject { Code = "P1", Name = "Kho", Description = "<p>Mô <b>tả</b></p>", Labels = Labels };
            var task = new PmTask { Code = "T1", Name = "Việc", Description = "<p>Mô <b>tả</b></p>", Labels = Labels, Type = "Bug" };
            var docs = new[]
            {
                await ConvertAsync(project), await ConvertAsync(task),
                await ConvertAsync(project.AutoMap<PmProject, ProjectViewModel>()), await ConvertAsync(task.AutoMap<PmTask, TaskViewModel>())
            };

            // The title is the code and the name joined by a space, for entities and view models
            // alike, and the description loses its HTML tags.
            Assert.Equal(new[] { "P1 Kho", "T1 Việc", "P1 Kho", "T1 Việc" }, docs.Select(x => x.Title));
            Assert.All(docs, x => Assert.Equal("Mô tả", x.Description));
            Assert.Equal(Labels, Assert.Single(docs[0].AdditionInfo));
            Assert.Equal("7,bug,Lỗi", Assert.Single(docs[3].AdditionInfo));
            // The task's own Type is kept in AdditionProperties, while the object type stays the
            // class name.
            Assert.Equal(("PmTask", "Bug"), (docs[1].ObjectType, docs[1].AdditionProperties["Type"]));
            // A task with neither code nor name gives no document, even though its description has
            // text.
            Assert.Null(await ConvertAsync(new PmTask { Description = "chỉ mô tả" }));
        }

        [Fact]
        public async Task IndexerIndexesEveryProjectAndTaskPageByPage()
        {
            var app = _fixture.NewApp();
            // Codes are zero-padded, P000 to P149, so the distinct count below counts each stored
            // item once.
            for (var i = 0; i < 150; i++)
            {
                await _fixture.Get<IProjectRepository>().SaveAsync(app, new PmProject { Code = $"P{i:D3}" });
                await _fixture.Get<ITaskRepository>().SaveAsync(app, new PmTask { Code = $"T{i:D3}" });
            }

            await _fixture.Get<IPmIndexer>().IndexProjects(app);
            await _fixture.Get<IPmIndexer>().IndexTasks(app);

            // A page size of 200 fits all 150 items in one page, so a missing code means the
            // indexer skipped an item rather than the query paging it away.
            var projects = await _fixture.Get<IProjectService>().GetAllAsync(app,
                new ProjectQueryModel { UseSearchEngine = true, PageSize = 200 }, HostFixture.Actor);
            var tasks = await _fixture.Get<ITaskService>().GetAllAsync(app,
                new TaskQueryModel { UseSearchEngine = true, PageSize = 200 }, HostFixture.Actor);
            Assert.Equal(150, projects.Content.Select(x => x.Code).Distinct().Count());
            Assert.Equal(150, tasks.Content.Select(x => x.Code).Distinct().Count());
        }
    }
}
