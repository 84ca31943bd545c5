/*
 * Checks how projects and tasks get folders in the file service of their application, reading
 * nodes back through the NodeStore and the node management client of the test host. Project
 * folders hang under a per-application Smart-work node, task folders under their project's folder,
 * and sub-task folders under their parent task's folder. A second call for the same item renames
 * its folder in place. The bulk generators are checked over 110 stored projects and tasks, and an
 * application without file settings must get nothing.
 */
using GALREVAN.FileManagementService.Client;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Common;
using GALREVAN.IntegratedProjectManagement.Business;
using GALREVAN.ProjectManagement.Business;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;
using Xunit;

namespace GALREVAN.IntegratedProjectManagement.Business.Tests
{
    [Collection("host")]
    public class FileIntegratorTests
    {
        private readonly HostFixture _fixture;

        public FileIntegratorTests(HostFixture fixture)
        {
            _fixture = fixture;
        }

        private IPmFileIntegrator Integrator => _fixture.Get<IPmFileIntegrator>();

        /// <summary>
        /// Every node the file service holds for one application, the Smart-work node included.
        /// </summary>
        private List<NodeViewModel> Nodes(Guid app)
        {
            return _fixture.Get<NodeStore>().Values.Where(x => x.ApplicationId == app).ToList();
        }

        /// <summary>
        /// Fails unless exactly one folder is related to the given item.
        /// </summary>
        private async Task<NodeViewModel> FolderAsync(Guid app, Guid relatedId)
        {
            var response = await _fixture.Get<INodeManagementClient>().GetRelatedFolders(app, relatedId, null);
            return Assert.Single(response.Data.Content);
        }

        [Fact]
        public async Task ProjectsAndTasksGetTheirFoldersUnderTheRightParents()
        {
            var app = _fixture.NewApp();
            var owner = Guid.NewGuid();
            var project = new ProjectViewModel { Id = Guid.NewGuid(), Name = "Kho", OwnerObj = new() { owner.ToString() } };
            var other = new ProjectViewModel { Id = Guid.NewGuid(), Name = "Cầu" };
            var task = new TaskViewModel { Id = Guid.NewGuid(), Name = "Việc", ProjectId = project.Id };
            var subTask = new TaskViewModel { Id = Guid.NewGuid(), Name = "Việc con", ProjectId = project.Id, ParentId = task.Id };

            foreach (var item in new PmBaseViewModel[] { project, other, task, subTask })
            {
                // The integrator answers with the item's own id. The asserts below find folder
                // parents equal to project and task ids, so a folder carries the id of its item.
                Assert.Equal(item.Id, await Integrator.CreateOrUpdateFolderInFileServiceAsync(app, item, HostFixture.Actor));
            }

            // The Smart-work node's id is derived from the application id, so the test can find
            // that node without a lookup.
            var workNodeId = $"SWORK-{app}".GenerateGuidFromString();
            Assert.Equal("Smart-work", Nodes(app).Single(x => x.Id == workNodeId).Name);
            var projectFolder = await FolderAsync(app, project.Id);
            // The owner listed in OwnerObj becomes the folder's owner. The other project has no
            // owner and is checked only for its parent.
            Assert.Equal((workNodeId, owner, "project-map"), (projectFolder.ParentId, projectFolder.OwnerId, projectFolder.Type));
            Assert.Equal(workNodeId, (await FolderAsync(app, other.Id)).ParentId);
            var taskFolder = await FolderAsync(app, task.Id);
            Assert.Equal((project.Id, "task-map", task.Id), (taskFolder.ParentId, taskFolder.Type, taskFolder.RelatedTaskId));
            Assert.Equal(task.Id, (await FolderAsync(app, subTask.Id)).ParentId);
            // Five nodes: the Smart-work node and one folder for each of the four items.
            Assert.Equal(5, Nodes(app).Count);

            // A second call for the same project renames its folder rather than adding one, so the
            // count stays at five.
            project.Name = "Kho mới";
            Assert.Equal(project.Id, await Integrator.CreateOrUpdateFolderInFileServiceAsync(app, project, HostFixture.Actor));
            Assert.Equal("Kho mới", (await FolderAsync(app, project.Id)).Name);
            Assert.Equal(5, Nodes(app).Count);
        }

        [Fact]
        public async Task FoldersAreGeneratedForEveryProjectAndTask()
        {
            var app = _fixture.NewApp();
            var tasks = new List<PmTask>();
            for (var i = 0; i < 110; i++)
            {
                var project = new PmProject { Code = $"P{i:D3}" };
                await _fixture.Get<IProjectRepository>().SaveAsync(app, project);
                // Each task gets the id of the project saved just before it, so every task folder
                // must end up under that project's folder.
                var task = new PmTask { Code = $"T{i:D3}", ProjectId = project.Id };
                await _fixture.Get<ITaskRepository>().SaveAsync(app, task);
                tasks.Add(task);
            }

            await Integrator.GenerateFoldersForProjects(app);
            await Integrator.GenerateFoldersForTasks(app);

            foreach (var task in tasks)
            {
                var projectFolder = await FolderAsync(app, task.ProjectId.Value);
                var taskFolder = await FolderAsync(app, task.Id);
                Assert.Equal(("task-map", projectFolder.Id), (taskFolder.Type, taskFolder.ParentId));
            }
        }

        [Fact]
        public async Task AnApplicationWithoutFileSettingsGetsNoFolder()
        {
            // A fresh id, not made by NewApp, has no file settings in the configuration.
            var app = Guid.NewGuid();
            Assert.Null(await Integrator.CreateOrUpdateFolderInFileServiceAsync(app, new ProjectViewModel { Id = Guid.NewGuid() }, HostFixture.Actor));
            Assert.Empty(Nodes(app));
        }
    }
}
