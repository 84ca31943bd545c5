/*
 * Extends the base project service so that project writes are mirrored into an Elasticsearch
 * index, and listings can optionally be answered through that index. Saves run the base
 * implementation first and then index the returned view models before returning, while deletes run
 * the base first and then queue index removals as Hangfire background jobs. GetAllAsync uses the
 * index only to find matching ids and paging totals, then reloads the projects from the repository
 * and builds view models through the model factory. It falls back to the base listing when the
 * search engine is not requested or no setting is resolved for the application.
 */
using AutoMapper;
using Hangfire;
using Nest;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Constants;
using GALREVAN.Framework.ElasticSearch;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.Framework.Entities;
using GALREVAN.IntegratedProjectManagement.Business.SearchServices;
using GALREVAN.ProjectManagement.Business;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Common;
using GALREVAN.SearchService.Entities;
using System.Linq.Expressions;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Models;

namespace GALREVAN.IntegratedProjectManagement.Business
{
    public class IntegrationProjectService : ProjectService, IProjectService
    {
        private readonly INotificationIntegrator _notificationIntegrator;

        private readonly IPmFileIntegrator _pmFileIntegrator;
        private readonly ISearchObjectService<PmProject> _searchService;
        private readonly IElasticSearchSettingResolver _searchSettingResolver;
        private readonly IProjectRepository _projectRepository;
        private readonly IEsQueryHelper _esQueryHelper;

        public IntegrationProjectService(INotificationIntegrator notificationIntegrator,
            IPmFileIntegrator pmFileIntegrator,
            ISearchObjectService<PmProject> searchService,
            IElasticSearchSettingResolver searchSettingResolver,
            IProjectRepository projectRepository,
            ITaskService taskService,
            IProjectTemplateRepository projectTemplateRepository,
            IProjectModelFactory projectModelFactory,
            IEnumerable<IProjectBeforeSaveInterceptor> projectBeforeSaveInterceptors,
            IEnumerable<IProjectAfterSavedInterceptor> projectAfterSavedInterceptors,
            IEnumerable<IProjectAfterDeleteInterceptor> projectAfterDeleteInterceptors,
            IPermissionValidator permissionValidation,
            IEsQueryHelper esQueryHelper,
            ILogger<IntegrationProjectService> logger
        ) : base(projectRepository, taskService,
            projectTemplateRepository, projectModelFactory, projectBeforeSaveInterceptors,
            projectAfterSavedInterceptors,
            projectAfterDeleteInterceptors, permissionValidation,logger)
        {
            _notificationIntegrator = notificationIntegrator;
            _pmFileIntegrator = pmFileIntegrator;
            _searchService = searchService;
            _searchSettingResolver = searchSettingResolver;
            // Kept here as well as passed to the base so GetAllAsync can reload the projects whose
            // ids the search returned.
            _projectRepository = projectRepository;
            _esQueryHelper = esQueryHelper;
        }

        public override async Task<ProjectViewModel> SaveAsync(Guid applicationId, PmProject project,
            RequestUser actor)
        {
            // The base save completes before indexing, so if indexing throws, the project is
            // already stored and the exception still reaches the caller.
            var updated = await base.SaveAsync(applicationId, project, actor);
            await _searchService.IndexAsync(applicationId, updated.ToEntity());
            return updated;
        }

        public override async Task<IEnumerable<ProjectViewModel>> SaveAsync(
            Guid applicationId, IEnumerable<PmProject> projects, RequestUser actor)
        {
            var entities = await base.SaveAsync(applicationId, projects, actor);
            await _searchService.IndexManyAsync(applicationId, entities.Select(x => x.ToEntity()).ToList());
            return entities;
        }

        public override async Task<PmProject> DeleteAsync(Guid applicationId, Guid projectId, RequestUser actor)
        {
            var entity = await base.DeleteAsync(applicationId, projectId, actor);
            // Removal from the index is queued, not awaited, so the method returns before the
            // document is gone and searches may briefly still return the project.
            BackgroundJob.Enqueue(() => _searchService.DeleteAsync(applicationId, projectId));
            return entity;
        }

        public override async Task<List<PmProject>> DeleteManyAsync(
            Guid applicationId, Guid[] deleteIds, RequestUser actor)
        {
            var entities = await base.DeleteManyAsync(applicationId, deleteIds, actor);
            // Loops over the requested ids rather than the returned entities, so one job is queued
            // for each id passed in, duplicates included.
            foreach (var projectId in deleteIds)
            {
                BackgroundJob.Enqueue(() => _searchService.DeleteAsync(applicationId, projectId));
            }

            return entities;
        }

        private ProjectViewModel ConvertFromSearchDoc(SearchDocument searchDocument, RequestUser actor)
        {
            // Rebuilds the view model from the document's stored original payload, then applies
            // the actor's permission flags to it.
            var projectViewModel = searchDocument.ConvertOriginal<ProjectViewModel>();
            _permissionValidator.SetModelPermission(projectViewModel, actor);
            return projectViewModel;
        }

        public override async Task<Pagination<ProjectViewModel>> GetAllAsync(Guid applicationId,
            ProjectQueryModel q,
            RequestUser actor)
        {
            // A null flag counts as not true, so only an explicit true reaches the search path.
            if (q.UseSearchEngine != true)
            {
                return await base.GetAllAsync(applicationId, q, actor);
            }

            var setting = _searchSettingResolver.GetSetting(applicationId.ToString());
            if (setting == null)
            {
                return await base.GetAllAsync(applicationId, q, actor);
            }

            // Defaults apply only to unset values and are what the paged search uses, e.g. page 1
            // of 20 when the caller gives neither.
            q.PageSize ??= 20;
            q.CurrentPage ??= 1;
            // The permission validator rewrites the query for this actor before the sort is
            // formatted and the search is built.
            q = _permissionValidator.BuildQueryModel(q, actor);
            q.Sort = QueryUtils.FormatSortInput(q.Sort);

            var result =
                await GetAllSearchDocumentAsync(applicationId, q, setting);

            // Document ids that are not GUIDs are skipped, so a page can hold fewer projects than
            // the search reported.
            var projectIDs = result.Content.Where(x => Guid.TryParse(x.Id, out _)).Select(x => Guid.Parse(x.Id))
                .ToList();
            var projects = await _projectRepository.ListByIdsAsync(applicationId, projectIDs);


            // Paging numbers come from the search result, not from the loaded list, e.g. 45 total
            // records, page 3, size 20 even if only 4 rows were loaded.
            var pagination =
                new Pagination<PmProject>(projects.AsQueryable(), result.TotalRecords, result.CurrentPage,
                    result.PageSize);


            return await _projectModelFactory.Create(pagination, true, actor);
        }

        public virtual async Task<Pagination<SearchDocument>> GetAllSearchDocumentAsync(
            Guid applicationId,
            ProjectQueryModel query,
            ElasticSearchSettings settings)
        {
            // A client is built from the resolved settings on every call.
            var client = ElasticUtils.BuildClient(settings);

            var esQuery = BuildSimpleProjectQuery(applicationId, query);
            var sorts = _esQueryHelper.BuildSimpleBaseSorts(query.Sort);

            var searchRequest = new SearchRequest<SearchDocument>(ElasticUtils.BuildIndexName(settings))
            {
                Query = esQuery,
                Sort = sorts,
            };

            return await client.GetPagedAsync(searchRequest, query);
        }

        /// <summary>
        /// Each part is joined with &amp;=, which NEST turns into a bool query in which every part
        /// must match.
        /// </summary>
        public virtual QueryContainer BuildSimpleProjectQuery(Guid applicationId, ProjectQueryModel query)
        {
            var esQuery = PmSearchHelper.BuildBaseQueryContainer(typeof(PmProject), query);

            if (query.MetaDataQueries != null && query.MetaDataQueries.Any())
            {
                // Metadata clauses are added only when at least one metadata query is present, and
                // they take the caller's MinimumShouldMatch.
                esQuery &= _esQueryHelper.BuildMetadataSearch(query, query.MinimumShouldMatch);
            }

            // Exact match on the keyword subfield of originalType keeps only documents stored for
            // PmProject, so other types in the same index are excluded.
            esQuery &= new TermQuery
            {
                Field = Infer.Field<SearchDocument>(x => x.Suffix("originalType").Suffix("keyword")),
                Value = nameof(PmProject)
            };
            
            return esQuery;
        }
    }
}
