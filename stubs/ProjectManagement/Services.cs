// Stand-in for GALREVAN.ProjectManagement's services (the maker's project-management module): the project and
// task services that this project extends, their model factories, interceptors and registration.
using AutoMapper;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GALREVAN.ProjectManagement.Business.MapperProfiles
{
    // the metadata maps of the module; the models here keep metadata in the entities' own form, so it holds none
    public class MetadataAutoMapperProfile : Profile
    {
    }
}

namespace GALREVAN.ProjectManagement.Business
{
    public interface IProjectBeforeSaveInterceptor
    {
    }

    public interface IProjectAfterSavedInterceptor
    {
    }

    public interface IProjectAfterDeleteInterceptor
    {
    }

    public interface ITaskBeforeSaveInterceptor
    {
        int Order { get; }
        void CheckAction(PmTask entity, PmTask parentEntity);
    }

    public interface ITaskAfterSavedInterceptor
    {
    }

    public interface ITaskAfterDeletedInterceptor
    {
    }

    // stand-in: everyone sees everything
    public interface IPermissionValidator
    {
        void SetModelPermission(PmBaseViewModel model, RequestUser actor);
        T BuildQueryModel<T>(T query, RequestUser actor) where T : PmBaseQueryModel;
    }

    public class PermissionValidator : IPermissionValidator
    {
        public void SetModelPermission(PmBaseViewModel model, RequestUser actor)
        {
        }

        public T BuildQueryModel<T>(T query, RequestUser actor) where T : PmBaseQueryModel
        {
            return query;
        }
    }

    public static class AclObjectBuilder
    {
        // everyone named on the item or on its parent
        public static List<string> BuildAcl(PmBaseViewModel item, PmBaseViewModel parent)
        {
            return new[] { item, parent }
                .SelectMany(x => new[] { x.OwnerObj, x.ManagementObj, x.SupervisorObj, x.AssigneeObj, x.CoordinatorObj })
                .Where(x => x != null).SelectMany(x => x).Distinct().ToList();
        }
    }

    public class PmModelFactory<TEntity, TModel> where TModel : PmBaseViewModel
    {
        private readonly IPermissionValidator _permissionValidator;

        public PmModelFactory(IPermissionValidator permissionValidator)
        {
            _permissionValidator = permissionValidator;
        }

        protected Task<TModel> CreateModel(TEntity entity)
        {
            return Task.FromResult(entity == null ? null : entity.AutoMap<TEntity, TModel>());
        }

        public Task<Pagination<TModel>> Create(Pagination<TEntity> page, bool getDetail, RequestUser actor)
        {
            var models = page.Content.Select(x => x.AutoMap<TEntity, TModel>()).ToList();
            models.ForEach(x => _permissionValidator.SetModelPermission(x, actor));
            return Task.FromResult(new Pagination<TModel>(models.AsQueryable(), page.TotalRecords, page.CurrentPage, page.PageSize));
        }
    }

    public interface IProjectModelFactory
    {
        Task<ProjectViewModel> Create(PmProject entity, bool getDetail);
        Task<Pagination<ProjectViewModel>> Create(Pagination<PmProject> page, bool getDetail, RequestUser actor);
    }

    public class ProjectModelFactory : PmModelFactory<PmProject, ProjectViewModel>, IProjectModelFactory
    {
        public ProjectModelFactory(IPermissionValidator permissionValidator) : base(permissionValidator)
        {
        }

        public Task<ProjectViewModel> Create(PmProject entity, bool getDetail)
        {
            return CreateModel(entity);
        }
    }

    public interface ITaskModelFactory
    {
        Task<TaskViewModel> Create(PmTask entity, bool getDetail, bool getRelations);
        Task<Pagination<TaskViewModel>> Create(Pagination<PmTask> page, bool getDetail, RequestUser actor);
    }

    public class TaskModelFactory : PmModelFactory<PmTask, TaskViewModel>, ITaskModelFactory
    {
        public TaskModelFactory(IPermissionValidator permissionValidator) : base(permissionValidator)
        {
        }

        public Task<TaskViewModel> Create(PmTask entity, bool getDetail, bool getRelations)
        {
            return CreateModel(entity);
        }
    }

    public interface ITaskRelationModelFactory
    {
    }

    public class TaskRelationModelFactory : ITaskRelationModelFactory
    {
    }

    public interface IProjectService
    {
        Task<ProjectViewModel> SaveAsync(Guid applicationId, PmProject project, RequestUser actor);
        Task<IEnumerable<ProjectViewModel>> SaveAsync(Guid applicationId, IEnumerable<PmProject> projects, RequestUser actor);
        Task<PmProject> DeleteAsync(Guid applicationId, Guid projectId, RequestUser actor);
        Task<List<PmProject>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds, RequestUser actor);
        Task<Pagination<ProjectViewModel>> GetAllAsync(Guid applicationId, ProjectQueryModel q, RequestUser actor);
    }

    public class ProjectService : IProjectService
    {
        private readonly IProjectRepository _projectRepository;
        protected readonly IProjectModelFactory _projectModelFactory;
        protected readonly IPermissionValidator _permissionValidator;

        public ProjectService(IProjectRepository projectRepository, ITaskService taskService,
            IProjectTemplateRepository projectTemplateRepository, IProjectModelFactory projectModelFactory,
            IEnumerable<IProjectBeforeSaveInterceptor> projectBeforeSaveInterceptors,
            IEnumerable<IProjectAfterSavedInterceptor> projectAfterSavedInterceptors,
            IEnumerable<IProjectAfterDeleteInterceptor> projectAfterDeleteInterceptors,
            IPermissionValidator permissionValidator, ILogger logger)
        {
            _projectRepository = projectRepository;
            _projectModelFactory = projectModelFactory;
            _permissionValidator = permissionValidator;
        }

        public virtual async Task<ProjectViewModel> SaveAsync(Guid applicationId, PmProject project, RequestUser actor)
        {
            await _projectRepository.SaveAsync(applicationId, project);
            return await _projectModelFactory.Create(project, true);
        }

        public virtual async Task<IEnumerable<ProjectViewModel>> SaveAsync(Guid applicationId, IEnumerable<PmProject> projects,
            RequestUser actor)
        {
            var result = new List<ProjectViewModel>();
            foreach (var project in projects)
            {
                await _projectRepository.SaveAsync(applicationId, project);
                result.Add(await _projectModelFactory.Create(project, true));
            }
            return result;
        }

        public virtual Task<PmProject> DeleteAsync(Guid applicationId, Guid projectId, RequestUser actor)
        {
            return _projectRepository.DeleteAsync(applicationId, projectId);
        }

        public virtual Task<List<PmProject>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds, RequestUser actor)
        {
            return _projectRepository.DeleteManyAsync(applicationId, deleteIds);
        }

        public virtual async Task<Pagination<ProjectViewModel>> GetAllAsync(Guid applicationId, ProjectQueryModel q, RequestUser actor)
        {
            q = _permissionValidator.BuildQueryModel(q, actor);
            var page = await _projectRepository.GetAllAsync(applicationId, q);
            return await _projectModelFactory.Create(page, true, actor);
        }
    }

    public interface ITaskService
    {
        Task<IEnumerable<TaskViewModel>> SaveAsync(Guid applicationId, IEnumerable<PmTask> tasks, RequestUser actor);
        Task<PmTask> DeleteAsync(Guid applicationId, Guid taskId, RequestUser actor);
        Task<IEnumerable<PmTask>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds, RequestUser actor);
        Task<Pagination<TaskViewModel>> GetAllAsync(Guid applicationId, TaskQueryModel q, RequestUser actor);
        Task<IEnumerable<TaskViewModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<TaskPatchRequestModel> tasks,
            bool reorder, RequestUser actor);
    }

    public class TaskService : ITaskService
    {
        private readonly ITaskRepository _taskRepository;
        protected readonly IEnumerable<ITaskBeforeSaveInterceptor> _taskBeforeSaveInterceptors;
        protected readonly IPermissionValidator _permissionValidator;
        protected readonly ITaskModelFactory _taskModelFactory;

        public TaskService(IProjectRepository projectRepository, ITaskRepository taskRepository,
            ITaskRelationRepository taskRelationRepository,
            IEnumerable<ITaskBeforeSaveInterceptor> taskBeforeSaveInterceptors,
            IEnumerable<ITaskAfterSavedInterceptor> taskAfterSavedInterceptors,
            IEnumerable<ITaskAfterDeletedInterceptor> taskAfterDeleteInterceptors,
            IPermissionValidator permissionValidator, ITaskModelFactory taskModelFactory,
            ITaskRelationModelFactory taskRelationModelFactory, ILogger logger)
        {
            _taskRepository = taskRepository;
            _taskBeforeSaveInterceptors = taskBeforeSaveInterceptors;
            _permissionValidator = permissionValidator;
            _taskModelFactory = taskModelFactory;
        }

        public virtual async Task<IEnumerable<TaskViewModel>> SaveAsync(Guid applicationId, IEnumerable<PmTask> tasks, RequestUser actor)
        {
            var result = new List<TaskViewModel>();
            foreach (var task in tasks)
            {
                foreach (var interceptor in _taskBeforeSaveInterceptors.OrderBy(x => x.Order))
                {
                    interceptor.CheckAction(task, task.Parent);
                }
                await _taskRepository.SaveAsync(applicationId, task);
                result.Add(await _taskModelFactory.Create(task, true, true));
            }
            return result;
        }

        public virtual Task<PmTask> DeleteAsync(Guid applicationId, Guid taskId, RequestUser actor)
        {
            return _taskRepository.DeleteAsync(applicationId, taskId);
        }

        public virtual async Task<IEnumerable<PmTask>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds, RequestUser actor)
        {
            return await _taskRepository.DeleteManyAsync(applicationId, deleteIds);
        }

        public virtual async Task<Pagination<TaskViewModel>> GetAllAsync(Guid applicationId, TaskQueryModel q, RequestUser actor)
        {
            SetDefaultQuery(applicationId, q, actor);
            var page = await _taskRepository.GetAllAsync(applicationId, q);
            return await _taskModelFactory.Create(page, true, actor);
        }

        // the patch changes the name and the description that it carries
        public virtual async Task<IEnumerable<TaskViewModel>> PatchUpdateAsync(Guid applicationId,
            IEnumerable<TaskPatchRequestModel> tasks, bool reorder, RequestUser actor)
        {
            var result = new List<TaskViewModel>();
            foreach (var patch in tasks)
            {
                var task = await _taskRepository.FindAsync(applicationId, patch.Id ?? Guid.Empty);
                if (task == null)
                {
                    continue;
                }
                task.Name = patch.Name ?? task.Name;
                task.Description = patch.Description ?? task.Description;
                await _taskRepository.SaveAsync(applicationId, task);
                result.Add(await _taskModelFactory.Create(task, true, true));
            }
            return result;
        }

        protected void SetDefaultQuery(Guid applicationId, TaskQueryModel q, RequestUser actor)
        {
            q.PageSize ??= 20;
            q.CurrentPage ??= 1;
            _permissionValidator.BuildQueryModel(q, actor);
            q.Sort = QueryUtils.FormatSortInput(q.Sort);
        }
    }

    public static class ProjectManagementServiceCollectionExtensions
    {
        public static IServiceCollection RegisterProjectManagementServiceComponents(this IServiceCollection services,
            IConfiguration configuration)
        {
            services.AddSingleton<IProjectRepository, ProjectRepository>();
            services.AddSingleton<ITaskRepository, TaskRepository>();
            services.AddSingleton<IProjectTemplateRepository, ProjectTemplateRepository>();
            services.AddSingleton<ITaskRelationRepository, TaskRelationRepository>();
            services.AddScoped<IPermissionValidator, PermissionValidator>();
            services.AddScoped<IProjectModelFactory, ProjectModelFactory>();
            services.AddScoped<ITaskModelFactory, TaskModelFactory>();
            services.AddScoped<ITaskRelationModelFactory, TaskRelationModelFactory>();
            return services;
        }
    }
}
