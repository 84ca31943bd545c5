/*
 * Mirrors projects and tasks as folder nodes in a file management service, one folder per item.
 * CreateOrUpdateFolderInFileServiceAsync first reads per-application file settings. It then picks
 * a parent folder: the parent item's folder, the task's project folder, or a shared root node from
 * CreateWorkNodeIfNeeded. Finally it creates a folder if the service reports none for the item, or
 * patches the first one it finds. GenerateFoldersForTasks and GenerateFoldersForProjects page
 * through the repositories 100 items at a time and send each item through GenerateFolder, which
 * calls the same method with a fixed administrator actor. A failure on one item is caught, logged
 * and returned as null, so a batch carries on past it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.FileManagementService.Client;
using GALREVAN.FileManagementService.Client.Configs;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Configuration;
using GALREVAN.Framework.Constants;
using GALREVAN.Framework.Hangfire;
using GALREVAN.ProjectManagement.Business;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.ApiUtils.Responses;

namespace GALREVAN.IntegratedProjectManagement.Business
{
    /// <summary>
    /// Keeps no state beyond the injected dependencies, so settings and folder lookups are resolved
    /// afresh on each call for the given applicationId.
    /// </summary>
    public class PmFileIntegrator : IPmFileIntegrator
    {
        /// <summary>
        /// Source of the per-application FileManagementServiceSettings, looked up in
        /// GetFileSettings by the application Id as a string.
        /// </summary>
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Every folder lookup, creation and patch goes through this client.
        /// </summary>
        private readonly INodeManagementClient _nodeManagementClient;
        private readonly IProjectRepository _projectRepository;
        private readonly ITaskRepository _taskRepository;
        private readonly ILogger _logger;

        public PmFileIntegrator(IConfiguration configuration,
                                INodeManagementClient nodeManagementClient,
                                IProjectRepository projectRepository,
                                ITaskRepository taskRepository,
                                ILogger logger)
        {
            _configuration = configuration;
            _nodeManagementClient = nodeManagementClient;
            _projectRepository = projectRepository;
            _taskRepository = taskRepository;
            _logger = logger;
        }

        /// <summary>
        /// Create or Update folder in File service
        /// </summary>
        [DisableMultipleQueuedItemsFilter]
        public async Task<Guid?> CreateOrUpdateFolderInFileServiceAsync(Guid applicationId, PmBaseViewModel pmbase, RequestUser actor)
        {
            try
            {
                // An application with no settings section gets null here; no folder is made, and
                // the caller gets null, the same result as a caught failure.
                var settings = GetFileSettings(applicationId);
                if (settings is null)
                {
                    return null;
                }

                var isTask = false;
                Guid? taskProjectId = null;
                // Only a TaskViewModel counts as a task. Any other PmBaseViewModel, including the
                // project mappings from GenerateFoldersForProjects, is handled as a project. This
                // choice decides the node Type, the ObjectType and which related Id gets set.
                if (pmbase is TaskViewModel taskViewModel)
                {
                    taskProjectId = taskViewModel?.ProjectId;
                    isTask = true;
                }

                Guid? newId = null;
                Guid? parentId = null;

                // Find parent folder
                if (pmbase.ParentId.HasValue)
                {
                    var response = await _nodeManagementClient.GetRelatedFolders(applicationId, pmbase.ParentId.Value, settings);
                    // The parent is the first folder the service relates to the parent item's Id.
                    // If there is none, parentId stays null; there is no fallback to the root node
                    // in this branch.
                    parentId = response?.Data?.Content?.Any() == true ? response?.Data?.Content?.FirstOrDefault()?.Id : null;
                }
                else if (isTask && taskProjectId.HasValue && taskProjectId.Value != Guid.Empty)
                {
                    // A task with no ParentId goes under its project's folder. A project Id of
                    // Guid.Empty counts as no project and drops to the root branch below.
                    var response = await _nodeManagementClient.GetRelatedFolders(applicationId, taskProjectId.Value, settings);
                    parentId = response?.Data?.Content?.Any() == true ? response?.Data?.Content?.FirstOrDefault()?.Id : null;
                }
                else
                {
                    // Pick work node create work node if need
                    parentId = await CreateWorkNodeIfNeeded(applicationId);
                }

                // List folder for Id
                var nodeExisted = await _nodeManagementClient.GetRelatedFolders(applicationId, pmbase.Id, settings);

                // Missing Data, or a TotalRecords of zero or less, means no folder exists yet, so
                // one is created; otherwise the existing one is patched.
                if (nodeExisted.Data is null || nodeExisted.Data.TotalRecords <= 0)
                {
                    // Folder not in file management service
                    newId = pmbase.Id;

                    // Type and ObjectType are both "task-map" or both "project-map", and the ACL
                    // is built from the item alone.
                    var node = new CreateNodeRequestModel
                    {
                        Id = newId,
                        Name = pmbase.Name,
                        Type = isTask ? "task-map" : "project-map",
                        Description = pmbase.Description,
                        ObjectId = pmbase.ObjectId,
                        ObjectType = isTask ? "task-map" : "project-map",
                        ACLObject = AclObjectBuilder.BuildAcl(pmbase, pmbase),
                        ParentId = parentId,
                        OwnerId = pmbase.OwnerObj != null && pmbase.OwnerObj.Any() ? Guid.Parse(pmbase.OwnerObj.First()) : actor.UserId,
                        CreatedByUserId = actor.UserId
                    };

                    // Exactly one of RelatedTaskId or RelatedProjectId is set, depending on
                    // isTask.
                    if (isTask)
                    {
                        node.RelatedTaskId = pmbase.Id;
                    }
                    else
                    {
                        node.RelatedProjectId = pmbase.Id;
                    }

                    // The Id returned is the one that was sent, not one read back from the
                    // response.
                    await _nodeManagementClient.CreateAsync(applicationId, node, settings);
                }
                else
                {
                    // When several folders relate to the item, only the first is patched, and its
                    // own Id is returned, which need not equal pmbase.Id.
                    var node = nodeExisted.Data.Content.First();
                    newId = node.Id;

                    // Each run resends name, description, ACL, owner and parent, so running this
                    // again moves the folder under whichever parent was resolved above.
                    var model = new NodeBasePatchUpdateRequestModel
                    {
                        Name = pmbase.Name,
                        Type = isTask ? "task-map" : "project-map",
                        Description = pmbase.Description,
                        ObjectId = pmbase.ObjectId,
                        ObjectType = isTask ? "task-map" : "project-map",
                        ACLObject = AclObjectBuilder.BuildAcl(pmbase, pmbase),
                        ParentId = parentId,
                        OwnerId = pmbase.OwnerObj != null && pmbase.OwnerObj.Any() ? Guid.Parse(pmbase.OwnerObj.First()) : actor.UserId
                    };

                    if (isTask)
                    {
                        model.RelatedTaskId = pmbase.Id;
                    }
                    else
                    {
                        model.RelatedProjectId = pmbase.Id;
                    }

                    // Patches the existing node by its own Id, with the same settings used for the
                    // lookups.
                    await _nodeManagementClient.PatchUpdateAsync(applicationId, node.Id, model, settings);
                }

                return newId;
            }
            catch (Exception e)
            {
                // The log text only tells tasks from projects; the exception itself carries the
                // detail.
                var messageForLog = "Failed to create folder for ";
                if (pmbase is TaskViewModel)
                {
                    messageForLog += "task";
                }
                else
                {
                    messageForLog += "project";
                }
                _logger.LogError(e, messageForLog);
                // Exceptions are not rethrown, so the batch methods keep going after a failed
                // item.
                return null;
            }
        }

        /// <summary>
        /// Generate folders of task
        /// </summary>
        [DisableMultipleQueuedItemsFilter]
        public async Task GenerateFoldersForTasks(Guid applicationId)
        {
            _logger.LogInformation("Generating the folder for tasks...");

            var actor = new RequestUser()
            {
                UserId = Constants.UserConstants.AdministratorId,
                UserName = "CalraNo"
            };

            // Get tasks
            int currentPage = 1;
            // Tasks are processed 100 per page. TotalPages from the first response sets how many
            // pages are fetched.
            int pageSize = 100;

            var queryModel = new TaskQueryModel()
            {
                PageSize = pageSize,
                CurrentPage = currentPage,
                GetDescription = true,
                GetLabelsObjs = true,
                GetRootCause = true,
                GetSolution = true,
            };

            // The first page is fetched outside the loop to learn TotalPages. Description, labels,
            // root cause and solution are requested as well.
            var tasks = await _taskRepository.GetAllAsync(applicationId, queryModel);

            int totalPages = tasks.TotalPages;

            _logger.LogInformation($"-- Found {totalPages} pages.");
            _logger.LogInformation($"-- Creating folders for project - page {currentPage}");

            foreach (var task in tasks.Content)
            {
                // Each task is mapped to TaskViewModel so that
                // CreateOrUpdateFolderInFileServiceAsync treats it as a task. Items are awaited
                // one at a time, in page order.
                await this.GenerateFolder(applicationId, task.AutoMap<PmTask, TaskViewModel>());
            }

            _logger.LogInformation($"-- Finish creating folders for project - page {currentPage}.");

            // Handles pages 2 to totalPages. For example, with totalPages = 3 the loop runs for
            // pages 2 and 3; with 0 or 1 it does not run.
            currentPage = 2;
            while (currentPage <= totalPages)
            {
                // The same query model is reused with only CurrentPage changed, so page size and
                // requested fields stay the same on every page.
                queryModel.CurrentPage = currentPage;

                _logger.LogInformation($"-- Getting project page {currentPage}");
                tasks = await _taskRepository.GetAllAsync(applicationId, queryModel);

                _logger.LogInformation($"-- Creating folders for project - page  {currentPage}");

                foreach (var task in tasks.Content)
                {
                    await this.GenerateFolder(applicationId, task.AutoMap<PmTask, TaskViewModel>());
                }

                _logger.LogInformation($"-- Finish creating folder for project page {currentPage}.");

                currentPage++;
            }
        }

        /// <summary>
        /// Generate folders of projects
        /// </summary>
        [DisableMultipleQueuedItemsFilter]
        public async Task GenerateFoldersForProjects(Guid applicationId)
        {
            _logger.LogInformation("Generating the folder for projects...");

            var actor = new RequestUser()
            {
                UserId = Constants.UserConstants.AdministratorId,
                UserName = "CalraNo"
            };

            // Get projects
            int currentPage = 1;
            int pageSize = 100;

            var queryModel = new ProjectQueryModel()
            {
                PageSize = pageSize,
                CurrentPage = currentPage
            };

            // The first page is read up front to learn TotalPages, with the same 100-item page
            // size as for tasks.
            var projects = await _projectRepository.GetAllAsync(applicationId, queryModel);

            int totalPages = projects.TotalPages;

            _logger.LogInformation($"-- Found {totalPages} pages.");
            _logger.LogInformation($"-- Creating folders for project - page {currentPage}");

            foreach (var project in projects.Content)
            {
                // Projects are mapped to the base view model, not a task model, so each one gets a
                // project folder.
                await this.GenerateFolder(applicationId, project.AutoMap<PmProject, PmBaseViewModel>());
            }

            _logger.LogInformation($"-- Finish creating folders for project - page {currentPage}.");

            currentPage = 2;
            while (currentPage <= totalPages)
            {
                // Only CurrentPage changes between requests; the rest of the query model stays as
                // set for page 1.
                queryModel.CurrentPage = currentPage;

                _logger.LogInformation($"-- Getting project page {currentPage}");
                projects = await _projectRepository.GetAllAsync(applicationId, queryModel);

                _logger.LogInformation($"-- Creating folders for project - page  {currentPage}");

                foreach (var project in projects.Content)
                {
                    await this.GenerateFolder(applicationId, project.AutoMap<PmProject, PmBaseViewModel>());
                }

                _logger.LogInformation($"-- Finish creating folder for project page {currentPage}.");

                currentPage++;
            }
        }

        private FileManagementServiceSettings GetFileSettings(Guid applicationId)
        {
            // Settings are read from configuration under the application Id's string form.
            return this._configuration.GetSetting<FileManagementServiceSettings>(applicationId.ToString());
        }

        private async Task<Guid?> GenerateFolder(Guid applicationId, PmBaseViewModel entity)
        {
            // The fixed administrator actor supplies the fallback owner and the creator Id for any
            // new folder.
            var actor = new RequestUser()
            {
                UserId = Constants.UserConstants.AdministratorId,
                UserName = "CalraNo"
            };

            var folderId = await this.CreateOrUpdateFolderInFileServiceAsync(applicationId, entity, actor);

            // folderId is null when settings were missing or the item failed, and the log line
            // shows that next to the item's Code.
            _logger.LogInformation($"---- Folder {folderId} relates to item {entity.Code}.");

            return folderId;
        }

        /// <summary>
        /// Find Node work, if not exist create node
        /// </summary>
        /// <param name="applicationId"></param>
        /// <returns>Id of node work</returns>
        public virtual async Task<Guid> CreateWorkNodeIfNeeded(Guid applicationId)
        {
            // The root node Id is derived from a string built from the application Id. The same
            // value is used for the lookup and as the Id of any node created.
            var workNodeId = $"SWORK-{applicationId}".GenerateGuidFromString();
            var data = await _nodeManagementClient.FindAsync(applicationId, workNodeId);
            // The node is created only when FindAsync returns null. These two calls are made
            // without file settings, unlike the other client calls.
            if (data == null)
            {
                // Create new node
                var node = CreateDefaultNode(applicationId, workNodeId);
                node.OwnerId = Constants.UserConstants.AdministratorId;
                node.Name = "Smart-work";
                node.Description = "This is node which is used as root of Smart-work.";
                node.CreatedByUserId = Constants.UserConstants.AdministratorId;

                await _nodeManagementClient.CreateAsync(applicationId, node);
            }
            // The derived Id is returned in both branches, so callers use it as a parent Id either
            // way.
            return workNodeId;
        }

        /// <summary>
        /// Create Node request model
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <returns></returns>
        private CreateNodeRequestModel CreateDefaultNode(Guid applicationId, Guid nodeId)
        {
            // Base root node: a folder of type SFOLDER tied to the application, not deleted, not
            // published and not searchable. CreateWorkNodeIfNeeded then fills in owner, name,
            // description and creator.
            var node = new CreateNodeRequestModel
            {
                Id = nodeId,
                ApplicationId = applicationId,
                NodeTypeObj = NodeTypeEnum.SFOLDER,
                IsDeleted = false,
                IsPublish = false,
                IsSearchable = false
            };

            return node;
        }
    }
}
