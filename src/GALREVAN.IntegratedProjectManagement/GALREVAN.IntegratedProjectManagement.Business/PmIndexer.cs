#nullable disable

using Microsoft.Extensions.Logging;
using GALREVAN.ProjectManagement.Business;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;
using GALREVAN.SearchService.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Hangfire;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.IntegratedProjectManagement.Business
{
    /// <summary>
    /// Reindexes every project or task of one application into the search service, 100 records per
    /// page.
    /// </summary>
    public class PmIndexer : IPmIndexer
    {
        private readonly IProjectRepository _projectRepository;
        private readonly ITaskRepository _taskRepository;
        private readonly ISearchObjectService<PmProject> _projectSearchService;
        private readonly ISearchObjectService<PmTask> _taskSearchService;
        private readonly ILogger<PmIndexer> _logger;
        public PmIndexer(ISearchObjectService<PmProject> projectSearchService, ISearchObjectService<PmTask> taskSearchService, IProjectRepository projectRepository, ITaskRepository taskRepository, ILogger<PmIndexer> logger)
        {
            _projectSearchService = projectSearchService;
            _taskSearchService = taskSearchService;
            _projectRepository = projectRepository;
            _taskRepository = taskRepository;
            _logger = logger;
        }

        [DisableMultipleQueuedItemsFilter]
        public async Task IndexProjects(Guid applicationId)
        {
            _logger.LogInformation("Indexing the project...");
            try
            {
                // The first page is fetched on its own to learn TotalPages. For example, 250
                // projects give 3 pages, and the loop then fetches pages 2 and 3.
                int currentPage = 1;
                int pageSize = 100;
                var queryModel = new ProjectQueryModel
                {
                    PageSize = pageSize,
                    CurrentPage = currentPage
                };
                Pagination<PmProject> projectsF100 = await _projectRepository.GetAllAsync(applicationId, queryModel);
                int totalPages = projectsF100.TotalPages;
                _logger.LogInformation($"-- Found {totalPages} pages.");
                _logger.LogInformation($"-- Indexing project page {currentPage}");
                await _projectSearchService.IndexAsync(applicationId, projectsF100.Content.ToList());
                _logger.LogInformation($"-- Finish indexing project page {currentPage}");

                currentPage = 2;
                while (currentPage <= totalPages)
                {
                    queryModel = new ProjectQueryModel
                    {
                        PageSize = pageSize,
                        CurrentPage = currentPage,
                    };
                    _logger.LogInformation($"-- Getting project page {currentPage}");
                    projectsF100 = await _projectRepository.GetAllAsync(applicationId, queryModel);
                    List<PmProject> projects = projectsF100.Content.ToList();
                    _logger.LogInformation($"-- Indexing project page {currentPage}");
                    await _projectSearchService.IndexAsync(applicationId, projects);
                    _logger.LogInformation($"-- Finish indexing project page {currentPage}");
                    currentPage++;
                }

            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to index the project.");
            }
            // Logged after a failure too.
            _logger.LogInformation("Finish indexing projects.");
        }

        [DisableMultipleQueuedItemsFilter]
        public async Task IndexTasks(Guid applicationId)
        {
            _logger.LogInformation("Indexing the tasks...");
            try
            {
                int currentPage = 1;
                int pageSize = 100;
                // Description, labels, root cause and solution are requested because the task
                // converter writes them into the search document. DateFrom is fixed at 1 Jan 2000.
                var queryModel = new TaskQueryModel
                {
                    PageSize = pageSize,
                    CurrentPage = currentPage,
                    GetDescription = true,
                    GetLabelsObjs = true,
                    GetRootCause = true,
                    GetSolution = true,
                    DateFrom = new DateTime(2000, 1, 1)
                };
                Pagination<PmTask> tasks = await _taskRepository.GetAllAsync(applicationId, queryModel);
                int totalPages = tasks.TotalPages;
                _logger.LogInformation($"-- Found {totalPages} pages.");
                _logger.LogInformation($"-- Indexing task page {currentPage}");
                await _taskSearchService.IndexAsync(applicationId, tasks.Content.ToList());
                _logger.LogInformation($"-- Finish indexing task page {currentPage}");

                currentPage = 2;
                while (currentPage <= totalPages)
                {
                    // The query model is reused here, unlike for projects. The detail flags and
                    // DateFrom carry over, and only the page changes.
                    queryModel.PageSize = pageSize;
                    queryModel.CurrentPage = currentPage;
                    _logger.LogInformation($"-- Getting task page {currentPage}");
                    tasks = await _taskRepository.GetAllAsync(applicationId, queryModel);
                    List<PmTask> taskList = tasks.Content.ToList();
                    _logger.LogInformation($"-- Indexing task page {currentPage}");
                    await _taskSearchService.IndexAsync(applicationId, taskList);
                    _logger.LogInformation($"-- Finish indexing task page {currentPage}");
                    currentPage++;
                }

            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to index the tasks.");
            }
            _logger.LogInformation("Finish indexing tasks.");
        }
    }
}
