// Stand-in for GALREVAN.ProjectManagement's repositories. The database is replaced by stores in memory that act
// like EF: saving sets Id and ApplicationId on the instance passed in, reads hand out copies, queries filter by
// application and page.
using System.Collections.Concurrent;
using GALREVAN.Framework.Common;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;

namespace GALREVAN.ProjectManagement.Business
{
    public interface IPmBaseRepository<TEntity, TQuery>
    {
        Task<TEntity> FindAsync(Guid applicationId, Guid id);
        Task<List<TEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> ids);
        Task<Pagination<TEntity>> GetAllAsync(Guid applicationId, TQuery query);
        Task SaveAsync(Guid applicationId, TEntity entity);
        Task<TEntity> DeleteAsync(Guid applicationId, Guid id);
        Task<List<TEntity>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids);
    }

    public interface IProjectRepository : IPmBaseRepository<PmProject, ProjectQueryModel>
    {
    }

    public interface ITaskRepository : IPmBaseRepository<PmTask, TaskQueryModel>
    {
        void ClearRelationItems(IEnumerable<PmTask> tasks);
    }

    public interface IProjectTemplateRepository
    {
    }

    public interface ITaskRelationRepository
    {
    }

    public class PmBaseRepository<TEntity, TQuery> : IPmBaseRepository<TEntity, TQuery>
        where TEntity : PmBaseEntity
        where TQuery : PmBaseQueryModel
    {
        private readonly ConcurrentDictionary<Guid, TEntity> _items = new();

        public Task<TEntity> FindAsync(Guid applicationId, Guid id)
        {
            return Task.FromResult(Find(applicationId, id));
        }

        // in the order of the ids asked for
        public Task<List<TEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            return Task.FromResult(ids.Select(id => Find(applicationId, id)).Where(x => x != null).ToList());
        }

        public Task<Pagination<TEntity>> GetAllAsync(Guid applicationId, TQuery query)
        {
            var currentPage = query.CurrentPage ?? 1;
            var pageSize = query.PageSize ?? 20;
            var items = _items.Values.Where(x => x.ApplicationId == applicationId)
                .OrderBy(x => x.Code).ThenBy(x => x.Id).ToList();
            var page = items.Skip((currentPage - 1) * pageSize).Take(pageSize).Select(x => (TEntity)x.Copy());
            return Task.FromResult(new Pagination<TEntity>(page.AsQueryable(), items.Count, currentPage, pageSize));
        }

        public Task SaveAsync(Guid applicationId, TEntity entity)
        {
            if (entity.Id == Guid.Empty)
            {
                entity.Id = Guid.NewGuid();
            }
            entity.ApplicationId = applicationId;
            _items[entity.Id] = (TEntity)entity.Copy();
            return Task.CompletedTask;
        }

        public Task<TEntity> DeleteAsync(Guid applicationId, Guid id)
        {
            var entity = Find(applicationId, id);
            if (entity != null)
            {
                _items.TryRemove(id, out _);
            }
            return Task.FromResult(entity);
        }

        public async Task<List<TEntity>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            var deleted = new List<TEntity>();
            foreach (var id in ids)
            {
                deleted.Add(await DeleteAsync(applicationId, id));
            }
            return deleted.Where(x => x != null).ToList();
        }

        private TEntity Find(Guid applicationId, Guid id)
        {
            return _items.TryGetValue(id, out var item) && item.ApplicationId == applicationId ? (TEntity)item.Copy() : null;
        }
    }

    public class ProjectRepository : PmBaseRepository<PmProject, ProjectQueryModel>, IProjectRepository
    {
    }

    public class TaskRepository : PmBaseRepository<PmTask, TaskQueryModel>, ITaskRepository
    {
        // navigation items are not kept with the tasks
        public void ClearRelationItems(IEnumerable<PmTask> tasks)
        {
            foreach (var task in tasks)
            {
                task.Parent = null;
            }
        }
    }

    public class ProjectTemplateRepository : IProjectTemplateRepository
    {
    }

    public class TaskRelationRepository : ITaskRelationRepository
    {
    }
}
