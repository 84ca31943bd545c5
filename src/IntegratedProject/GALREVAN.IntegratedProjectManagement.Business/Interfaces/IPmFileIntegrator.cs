/*
 * Declares asynchronous operations that set up file-service folders for an application's projects
 * and tasks.
 */
using GALREVAN.ProjectManagement.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Configuration;
using GALREVAN.Framework.Models;
using System;
using System.Threading.Tasks;

namespace GALREVAN.IntegratedProjectManagement.Business
{
    public interface IPmFileIntegrator
    {
        Task GenerateFoldersForProjects(Guid applicationId);
        Task GenerateFoldersForTasks(Guid applicationId);
        /// <summary>
        /// The nullable Guid result lets an implementation return no folder identifier for the
        /// item.
        /// </summary>
        Task<Guid?> CreateOrUpdateFolderInFileServiceAsync(Guid applicationId, PmBaseViewModel pmbase, RequestUser actor);
    }
}
