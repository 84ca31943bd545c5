/*
 * Loads a single project by its application id and project id, both passed as strings, for the
 * search service's object-getter contract.
 */
#nullable disable
using GALREVAN.ProjectManagement.Business;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.SearchService.Business;
using System;
using System.Threading.Tasks;

namespace GALREVAN.IntegratedProjectManagement.Business
{
    public class PmProjectGetterService : ISearchObjectGetterService<PmProject>
    {
        private readonly IProjectRepository _projectRepository;

        public PmProjectGetterService(IProjectRepository projectRepository)
        {
            _projectRepository = projectRepository;
        }
        public async Task<PmProject> FindSearchObjectAsync(string applicationId, string id)
        {
            // Both ids must parse as Guids; if either fails, null is returned and the repository
            // is never queried.
            if (Guid.TryParse(applicationId, out Guid tenId) && Guid.TryParse(id, out Guid docId))
            {
                return await _projectRepository.FindAsync(tenId, docId);
            }
            return null;
        }
    }
}
