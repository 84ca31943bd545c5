/*
 * Turns a project search hit back into a ProjectViewModel. Both string identifiers are parsed as
 * GUIDs, and the repository is queried by application and project id. The model factory then
 * builds the view model from the found entity.
 */
using GALREVAN.ProjectManagement.Business;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;
using GALREVAN.SearchService.Business;

namespace GALREVAN.IntegratedProjectManagement.Business
{
    public class ProjectGetterService : ISearchObjectGetterService<ProjectViewModel>
    {
        private readonly IProjectRepository _projectRepository;
        private readonly IProjectModelFactory _projectModelFactory;

        public ProjectGetterService(IProjectRepository projectRepository, IProjectModelFactory projectModelFactory)
        {
            _projectRepository = projectRepository;
            _projectModelFactory = projectModelFactory;
        }

        public async Task<ProjectViewModel> FindSearchObjectAsync(string applicationId, string id)
        {
            var applicationIdGuid = Guid.TryParse(applicationId, out Guid appId);
            var idGuid = Guid.TryParse(id, out Guid guidId);
            // Both strings must parse. If either one is malformed or null, the method returns null
            // without querying the repository: for example, applicationId "abc" returns null even
            // when id is a valid GUID.
            if (applicationIdGuid && idGuid)
            {
                var project = await _projectRepository.FindAsync(appId, guidId);
                // A well-formed pair of GUIDs with no matching project also returns null, so
                // callers get the same result for bad input and for a missing record.
                if (project is null)
                {
                    return null;
                }
                return await _projectModelFactory.Create(project, true);
            }
            return null;
        }
    }
}
