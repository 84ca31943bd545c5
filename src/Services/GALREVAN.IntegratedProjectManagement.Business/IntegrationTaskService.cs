/*
 * Extends the base task service so that each save, delete, bulk delete and patch first runs the
 * base logic and then enqueues a Hangfire background job that mirrors the change into the task
 * search index. GetAllAsync can answer list queries from Elasticsearch instead: it builds a query
 * from the TaskQueryModel, reads one page of matching search documents, loads the tasks with those
 * ids from the repository, and wraps them in a Pagination that keeps the search engine's paging
 * figures. It uses the base query path when the caller does not opt in, or when the application
 * has no search settings.
 */
using Hangfire;
using LinqKit;
using Microsoft.Extensions.Logging;
using Nest;
using GALREVAN.Framework.Business;
using GALREVAN.IntegratedProjectManagement.Business.SearchServices;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.ElasticSearch;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.ProjectManagement.Business;
using GALREVAN.ProjectManagement.Business.MapperProfiles;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Common;
using GALREVAN.SearchService.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;

namespace GALREVAN.IntegratedProjectManagement.Business
{
    public class IntegrationTaskService : TaskService
    {
        private readonly INotificationIntegrator _notificationIntegrator;
        private readonly IPmFileIntegrator _pmFileIntegrator;
        /// <summary>
        /// Target of the background sync jobs; it is only called from jobs enqueued after the base
        /// operation has returned.
        /// </summary>
        private readonly ISearchObjectService<PmTask> _searchService;
        /// <summary>
        /// Resolves Elasticsearch settings per application id string; a null result makes
        /// GetAllAsync use the base query path.
        /// </summary>
        private readonly IElasticSearchSettingResolver _searchSettingResolver;
        private readonly ITaskRepository _taskRepository;
        private readonly IEsQueryHelper _esQueryHelper;
        
        /// <summary>
        /// Most dependencies go straight to the base service; only those the overrides use directly
        /// are also kept in fields here.
        /// </summary>
        public IntegrationTaskService(INotificationIntegrator notificationIntegrator, IPmFileIntegrator pmFileIntegrator,
            ISearchObjectService<PmTask> searchService, IElasticSearchSettingResolver searchSettingResolver,
            IProjectRepository projectRepository,
            ITaskRepository taskRepository, ITaskRelationRepository taskRelationRepository,
            IEnumerable<ITaskBeforeSaveInterceptor> taskBeforeSaveInterceptors,
            IEnumerable<ITaskAfterSavedInterceptor> taskAfterSavedInterceptors,
            IEnumerable<ITaskAfterDeletedInterceptor> taskAfterDeleteInterceptors, IPermissionValidator permissionValidation,
            ITaskModelFactory taskModelFactory, ITaskRelationModelFactory taskRelationModelFactory, IEsQueryHelper esQueryHelper, ILogger<IntegrationTaskService> logger) : 
            base(projectRepository, taskRepository, taskRelationRepository, taskBeforeSaveInterceptors, taskAfterSavedInterceptors, taskAfterDeleteInterceptors, permissionValidation, taskModelFactory, taskRelationModelFactory, logger)
        {
            _notificationIntegrator = notificationIntegrator;
            _pmFileIntegrator = pmFileIntegrator;
            _searchService = searchService;
            _searchSettingResolver = searchSettingResolver;
            _taskRepository = taskRepository;
            _esQueryHelper = esQueryHelper;
        }
        
        public override async Task<IEnumerable<TaskViewModel>> SaveAsync(Guid applicationId, IEnumerable<PmTask> tasks, RequestUser actor)
        {
            // Materialized once so that the same instances are passed to ClearRelationItems and
            // captured by the background job.
            var entities = tasks.ToList();

            // If the base save throws, no search sync job is enqueued.
            var result = await base.SaveAsync(applicationId, tasks, actor);
            // Runs before Enqueue because Hangfire serializes the job arguments at enqueue time,
            // so the job receives the list in its state at that point.
            _taskRepository.ClearRelationItems(entities);
            // sync search service
            BackgroundJob.Enqueue(() => _searchService.SaveAsync(applicationId, entities));

            return result;
        }

        public override async Task<PmTask> DeleteAsync(Guid applicationId, Guid taskId, RequestUser actor)
        {
            // The delete job is enqueued only after the base delete returns.
            var entity = await base.DeleteAsync(applicationId, taskId, actor);
            BackgroundJob.Enqueue(() => _searchService.DeleteAsync(applicationId, taskId));
             
            return entity;
        }

        public override async Task<IEnumerable<PmTask>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds,
            RequestUser actor)
        {
            var entities = await base.DeleteManyAsync(applicationId, deleteIds, actor);
            // The search service takes string ids here, so both the application id and each
            // deleted id are converted with ToString.
            BackgroundJob.Enqueue(() => _searchService.DeleteManyAsync(applicationId.ToString(), deleteIds.Select(id => id.ToString())));

            return entities;
        }

        private TaskViewModel ConvertFromSearchDoc(SearchDocument searchDocument, RequestUser actor)
        {
            // Builds the view model from the document's stored original, then applies the actor's
            // permissions to it.
            var model = searchDocument.ConvertOriginal<TaskViewModel>();
            _permissionValidator.SetModelPermission(model, actor);
            return model;
        }
        
        public override async Task<Pagination<TaskViewModel>> GetAllAsync(Guid applicationId, TaskQueryModel q, RequestUser actor)
        {
            // UseSearchEngine is nullable; only an explicit true takes the search path, so null
            // and false both query through the base service.
            if (q.UseSearchEngine == null || q.UseSearchEngine == false)
                return await base.GetAllAsync(applicationId, q, actor);
            
            // in this service we always get data; this function will be a Search DSL userd from search service.
            Guid? actAppId = null;
            if (q.ApplicationId != null)
            {
                actAppId = q.ApplicationId != Guid.Empty ? q.ApplicationId : null; // even Guid.Empty or null, they mean the same
            }
                
            
            var settings = _searchSettingResolver.GetSetting(applicationId.ToString());
            if (settings == null)
                return await base.GetAllAsync(applicationId, q, actor);

            // Runs before the search request is built, so the query passed on is the one it has
            // processed.
            SetDefaultQuery(applicationId, q, actor);

            // first, get indices by using search engine
            var res = await GetAllSearchDocumentAsync(applicationId, q, settings);
            
            // second, get actual entities by ids get from first step
            var indices = res.Content.Where(x => Guid.TryParse(x.Id, out _)).Select(x => Guid.Parse(x.Id))
                .ToList();
            
            // Only hits whose Id parses as a Guid are looked up; for example, hits "a1…", "b2…"
            // and "x" give two ids to load.
            var items = await _taskRepository.ListByIdsAsync(applicationId, indices);
            
            // exclude unnecessary info if need
            items.ForEach(x =>
            {
                // Each optional field is kept only when its Get flag is set; otherwise it is
                // nulled on the loaded entity before mapping.
                x.Description = q.GetDescription ? x.Description : null;
                x.Labels = q.GetLabelsObjs ? x.Labels: null;
                x.RootCause = q.GetRootCause ? x.RootCause : null;
                x.Solution = q.GetSolution ? x.Solution : null;
            });

            // Paging figures come from the search result, not from items; if 20 hits include one
            // non-Guid id, the page holds 19 items while TotalRecords still counts the search
            // hits.
            var resp = new Pagination<PmTask>(items.AsQueryable(), res.TotalRecords, res.CurrentPage, res.PageSize);
            
            return await _taskModelFactory.Create(resp, true, actor);
        }

        public virtual async Task<Pagination<SearchDocument>> GetAllSearchDocumentAsync(
            Guid applicationId,
            TaskQueryModel query,                                                  
            ElasticSearchSettings settings)
        {
            // A client is built from the resolved settings on every call.
            var elasticClient = ElasticUtils.BuildClient(settings);
            var filterQuery = BuildSimpleTaskQuery(applicationId, query);

            var simpleSorts = _esQueryHelper.BuildSimpleBaseSorts(query.Sort);
            
            var request = new SearchRequest<SearchDocument>(ElasticUtils.BuildIndexName(settings))
            {
                Query = filterQuery,
                Sort = simpleSorts
            };
            // Paging is applied from the query model by GetPagedAsync, using the sort built above.
            return await elasticClient.GetPagedAsync(request, query);
        }

        public virtual QueryContainer BuildSimpleTaskQuery(Guid applicationId, TaskQueryModel query)
        {
            // Each filter below is combined with &=, which in NEST joins queries into a bool query
            // where every part must match.
            var baseQuery = PmSearchHelper.BuildBaseQueryContainer(typeof(PmTask), query);
            
            // other condition          
            // add metadata filter
            if (query.MetaDataQueries != null && query.MetaDataQueries.Any())
            { 
                // The metadata filter is added only when at least one metadata query is present.
                baseQuery &= _esQueryHelper.BuildMetadataSearch(query, query.MinimumShouldMatch);
            }            
            
            if (query.ProjectIds != null && query.ProjectIds.Any())
            { 
                // TermsQuery takes its terms as objects, so the ids are cast.
                var filterKeyTypeProjectIds = query.ProjectIds.Cast<object>().ToList();
                var projectIdQuery = new TermsQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("ProjectId").Suffix("keyword")), // using keyword due to the field inherit type from index mapping
                    Terms = filterKeyTypeProjectIds
                };
                // A bool query with only a should clause still needs at least one should clause to
                // match, so this works as a required project filter.
                baseQuery &= new BoolQuery()
                {
                    Should = new List<QueryContainer>{projectIdQuery}
                };

            }

            // ignore Deadline cause we don't have this in task list view, we have duedate instead.
            
            if (query.Types != null && query.Types.Any())
            { 
                var filterKeyTypeIds = query.Types.Cast<object>().ToList();
                var typeQuery = new TermsQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("Type").Suffix("keyword")), // using keyword due to the field inherit type from index mapping
                    Terms = filterKeyTypeIds
                };
                // Added directly, unlike the project filter, so a document must have one of the
                // listed types.
                baseQuery &= typeQuery;
            }

            // Always added, so only documents whose originalType keyword equals the simple class
            // name of PmTask match, even with no other filters.
            var filterTypeQuery = new TermQuery()
            {
                Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("originalType").Suffix("keyword")),
                Value = typeof(PmTask).Name //"ProjectManagement.ProjectManagement.Entities.PmTask" doesn't work, and why Task and Program can both be seen using "ProjectManagement.ProjectManagement.Entities"?
            };
            baseQuery &= filterTypeQuery;
            
            return baseQuery;
        }

        public override async Task<IEnumerable<TaskViewModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<TaskPatchRequestModel> tasks, bool reorder, RequestUser actor)
        {
            // sync fields
            var entities = tasks.Where(x => x.Id.HasValue && x.Id != Guid.Empty).ToList();
            // Only entries with a non-empty Id are checked and mirrored; base.PatchUpdateAsync
            // still receives the full input.
            var ids = entities.Select(x => x.Id.Value);
            var existedIds = await _taskRepository.ListByIdsAsync(applicationId, ids);

            // A new mapper is built on every call; AllowNullCollections set to false makes null
            // source collections map as empty ones.
            var mapper = new MapperConfiguration(cfg =>
            {
                cfg.CreateMap<TaskPatchRequestModel, PmTask>();
                cfg.AllowNullCollections = false;
                cfg.AllowNullDestinationValues = false;
                cfg.AddProfile<MetadataAutoMapperProfile>();
            }).CreateMapper();
            
            var comparedEntities = new List<PmTask>();
            foreach (var task in entities)
            {
                // Entries whose id is not found for this application are skipped here and are not
                // mirrored to search.
                var target = existedIds.FirstOrDefault(x => x.Id == task.Id);
                if (target == null) continue;

                // Interceptors run in ascending Order, and each checks the loaded entity against
                // its parent.
                foreach (var interceptor in _taskBeforeSaveInterceptors.OrderBy(x => x.Order))
                {
                    if(target != null) interceptor.CheckAction(target, parentEntity: target.Parent);
                }
                
                // A TypeId mismatch on any entry throws before base.PatchUpdateAsync runs, so
                // nothing in the batch is patched and no sync job is enqueued.
                if (target.TypeId != task.TypeId)
                {
                    var type = target.IsGroup ? "Group" : "Task";
                    throw new Exception($"Error type change! object type is '{type}', if you want to change the task to group " +
                                        $"or vice versa, you should createa new '{type}' and delete the current '{type}'");
                }
                
                // Copies the patch values onto the loaded entity in place, and that entity is the
                // one collected for the search sync.
                mapper.Map(task, target);
                
                comparedEntities.Add(target);
            }
            // Receives the original patch list, including entries without ids and entries skipped
            // above.
            var result = await base.PatchUpdateAsync(applicationId, tasks, reorder, actor);

            // sync search service
            BackgroundJob.Enqueue(() => _searchService.PatchUpdateAsync(applicationId, comparedEntities));
            // The search job receives only the entities that were loaded and mapped above.
            return result;
        }

    }
}
