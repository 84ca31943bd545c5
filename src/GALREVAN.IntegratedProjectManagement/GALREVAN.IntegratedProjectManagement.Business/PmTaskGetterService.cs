/*
 * Loads a single task by its application id and task id, both given as strings, for the search
 * service's object-getter contract.
 */
#nullable disable
using GALREVAN.ProjectManagement.Business;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.SearchService.Business;
using System;
using System.Threading.Tasks;

namespace GALREVAN.IntegratedProjectManagement.Business
{
    public class PmTaskGetterService : ISearchObjectGetterService<PmTask>
    {
        private readonly ITaskRepository _taskRepository;

        public PmTaskGetterService(ITaskRepository taskRepository)
        {
            _taskRepository = taskRepository;
        }
        public async Task<PmTask> FindSearchObjectAsync(string applicationId, string id)
        {
            // If either id fails to parse as a Guid, null comes back without any repository call.
            if (Guid.TryParse(applicationId, out Guid tenId) && Guid.TryParse(id, out Guid docId))
            {
                return await _taskRepository.FindAsync(tenId, docId);
            }
            return null;
        }
    }
}
