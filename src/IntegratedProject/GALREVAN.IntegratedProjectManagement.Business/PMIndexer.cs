using Microsoft.Extensions.Logging;
using Nest;
using GALREVAN.BaseService.Business;
using GALREVAN.ProjectManagement.Business;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Hangfire;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.IntegratedProjectManagement.Business
{
    /// <summary>
    /// Rebuilds the search index for one application by reading projects or tasks from the
    /// repositories in pages of 100 and passing each page to the matching search service.
    /// </summary>
    public class PMIndexer : IPMIndexer
    {
        private readonly IProjectRepository _projectRepository;
        private readonly ITaskRepository _taskRepository;
        private readonly ISearchObjectService<PMProject> _projectSearchService;
        private readonly ISearchObjectService<PMTask> _taskSearchService;
        private readonly ILogger<PMIndexer> _logger;
        public PMIndexer(ISearchObjectService<PMProject> projectSearchService, ISearchObjectService<PMTask> taskSearchService,IProjectRepository projectRepository, ITaskRepository taskRepository, ILogger<PMIndexer> logger)
        {
            _projectSearchService = projectSearchService;
            _taskSearchService = taskSearchService;
            _projectRepository = projectRepository;
            _taskRepository = taskRepository;
            _logger = logger;
        }
        /// <summary>
        /// Page 1 is fetched first to learn TotalPages, then pages 2 through TotalPages follow.
        /// With 250 projects there are 3 pages, so the loop runs for pages 2 and 3.
        /// </summary>
        [DisableMultipleQueuedItemsFilter]
        public async Task IndexProjects(Guid applicationId)
        {
            _logger.LogInformation("Indexing the project...");
            // A failure on any page is logged and not rethrown. Earlier pages stay indexed, later
            // pages are skipped, and the finish message is still logged.
            try
            {
                int currentPage = 1;
                int pageSize = 100;
                var q = new ProjectQueryModel()
                {
                    PageSize = pageSize,
                    CurrentPage = currentPage,
                };
                var x = await _projectRepository.GetAllAsync(applicationId, q);
                int totalPages = x.TotalPages;
                _logger.LogInformation($"-- Found {totalPages} pages.");

                _logger.LogInformation($"-- Indexing project page {currentPage}");
                // Page 1 is indexed whatever TotalPages says. When TotalPages is 0 or 1 the loop
                // below never runs.
                await _projectSearchService.IndexAsync(applicationId, x.Content.ToList());
                _logger.LogInformation($"-- Finish indexing project page {currentPage}");
                currentPage = 2;
                while (currentPage <= totalPages)
                {
                    // A new query model is built for each page, so only the page number differs
                    // from page 1.
                    q = new ProjectQueryModel()
                    {
                        PageSize = pageSize,
                        CurrentPage = currentPage,
                    };
                    _logger.LogInformation($"-- Getting project page {currentPage}");
                    x = await _projectRepository.GetAllAsync(applicationId, q);
                    var items = x.Content.ToList();
                    _logger.LogInformation($"-- Indexing project page {currentPage}");
                    await _projectSearchService.IndexAsync(applicationId, items);
                    _logger.LogInformation($"-- Finish indexing project page {currentPage}");
                    currentPage++;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to index the project.");
            }
            _logger.LogInformation("Finish indexing projects.");
        }

        /// <summary>
        /// Same paging and error handling as IndexProjects, applied to tasks.
        /// </summary>
        [DisableMultipleQueuedItemsFilter]
        public async Task IndexTasks(Guid applicationId)
        {
            _logger.LogInformation("Indexing the tasks...");
            try
            {
                int currentPage = 1;
                int pageSize = 100;

                // The Get flags ask the repository to include description, label objects, root
                // cause and solution, which the task documents are built from.
                var queryModel = new TaskQueryModel()
                {
                    PageSize = pageSize,
                    CurrentPage = currentPage,
                    GetDescription = true,
                    GetLabelsObjs = true,
                    GetRootCause = true,
                    GetSolution = true
                };
                var q = await _taskRepository.GetAllAsync(applicationId, queryModel);
                int totalPages = q.TotalPages;
                _logger.LogInformation($"-- Found {totalPages} pages.");

                _logger.LogInformation($"-- Indexing task page {currentPage}");
                await _taskSearchService.IndexAsync(applicationId, q.Content.ToList());
                _logger.LogInformation($"-- Finish indexing task page {currentPage}");
                currentPage = 2;
                while (currentPage <= totalPages)
                {
                    // The same query model is reused across pages, so the Get flags set above stay
                    // on for every page and only CurrentPage changes.
                    queryModel.PageSize = pageSize;
                    queryModel.CurrentPage = currentPage;
                   
                    _logger.LogInformation($"-- Getting task page {currentPage}");
                    q = await _taskRepository.GetAllAsync(applicationId, queryModel);
                    var items = q.Content.ToList();
                    _logger.LogInformation($"-- Indexing task page {currentPage}");
                    await _taskSearchService.IndexAsync(applicationId, items);
                    _logger.LogInformation($"-- Finish indexing task page {currentPage}");
                    currentPage++;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to index the tasks.");
            }
            _logger.LogInformation("Finish indexing tasks.");
        }
    }
}
