/*
 * Declares one asynchronous operation that takes an application, the acting user, and the entities
 * as they were before and after an update.
 */
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.Framework.Business;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.IntegratedProjectManagement.Business
{
    public interface INotificationIntegrator
    {
        Task SendNotificationAsync(Guid applicationId, IEnumerable<PmBaseEntity> oldTasks,
            IEnumerable<PmBaseEntity> updatedTasks, RequestUser actor);
    }
}
