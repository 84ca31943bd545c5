/*
 * Turns a task search hit into a TaskViewModel. It parses the application id and task id as GUIDs,
 * loads the task from the repository and passes it to the model factory.
 */
using GALREVAN.ProjectManagement.Business;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;
using GALREVAN.SearchService.Business;

namespace GALREVAN.IntegratedProjectManagement.Business
{
    public class TaskGetterService : ISearchObjectGetterService<TaskViewModel>
    {
        private readonly ITaskRepository _taskRepository;
        private readonly ITaskModelFactory _taskModelFactory;

        public TaskGetterService(ITaskRepository taskRepository, ITaskModelFactory taskModelFactory)
        {
            _taskRepository = taskRepository;
            _taskModelFactory = taskModelFactory;
        }

        public async Task<TaskViewModel> FindSearchObjectAsync(string applicationId, string id)
        {
            var applicationIdGuid = Guid.TryParse(applicationId, out Guid appId);
            var idGuid = Guid.TryParse(id, out Guid guidId);
            // If either string fails to parse, including null, the method returns null before the
            // repository is queried.
            if (applicationIdGuid && idGuid)
            {
                var task = await _taskRepository.FindAsync(appId, guidId);
                return await _taskModelFactory.Create(task, true, true);
            }
            return null;
        }
    }
}
