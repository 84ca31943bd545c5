/*
 * Declares asynchronous indexing of an application's projects and tasks, each scoped by
 * application id.
 */
using System;
using System.Threading.Tasks;

namespace GALREVAN.IntegratedProjectManagement.Business
{
    public interface IPmIndexer
    {
        Task IndexProjects(Guid applicationId);
        Task IndexTasks(Guid applicationId);
    }
}
