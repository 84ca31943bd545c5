/*
 * Sends one notification per changed task to that task's assignees, but only when notification
 * settings exist for the application. SendNotificationAsync matches each updated task to its
 * previous version by Id, and CreateTaskNotification picks a title from what changed or returns
 * null when there is nothing worth reporting. CreateTaskBaseNotification supplies the fixed state,
 * icon and module. Each notification is saved through the notification client one at a time, in
 * the order of the updated tasks.
 */
#nullable disable

using Microsoft.Extensions.Configuration;
using GALREVAN.ProjectManagement.Business;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Configuration;
using GALREVAN.NotificationService.Client;
using GALREVAN.NotificationService.Enums;
using GALREVAN.NotificationService.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.IntegratedProjectManagement.Business
{
    /// <summary>
    /// Holds no per-call state beyond the injected configuration and client, so one instance can
    /// serve any number of applications.
    /// </summary>
    public class NotificationIntegrator : INotificationIntegrator
    {
        private readonly IConfiguration _configuration;
        private readonly INotificationClient _notificationClient;
        public NotificationIntegrator(IConfiguration configuration, INotificationClient notificationClient)
        {
            _configuration = configuration;
            _notificationClient = notificationClient;
        }
        /// <summary>
        /// Works through the tasks in order, and a failed save propagates out of the loop, so tasks
        /// after the failing one get no notification on that call.
        /// </summary>
        public async Task SendNotificationAsync(Guid applicationId, IEnumerable<PmBaseEntity> oldTasks,
            IEnumerable<PmBaseEntity> updatedTasks, RequestUser actor)
        {
            // The settings object is only checked for presence, so an application with no
            // configured section gets no notifications at all.
            var settings = GetNotificationSettings(applicationId);
            if (settings == null)
            {
                return;
            }

            foreach (var task in updatedTasks)
            {
                if (task == null) continue;
                // Each lookup rescans oldTasks, and a task missing there counts as newly created
                // rather than changed.
                var oldTask = oldTasks.FirstOrDefault(x => x.Id == task.Id);

                var notification = CreateTaskNotification(oldTask, task, actor);

                // A null result means nothing relevant changed, and an empty receiver list means
                // no one is assigned, so neither is saved.
                if (notification != null && notification.Receivers.Any())
                {
                    try
                    {
                        await _notificationClient.SaveAsync(applicationId, notification);
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
            }
        }

        /// <summary>
        /// Status changes take precedence over assignee changes, and an existing task with neither
        /// change yields null; Message is always left empty.
        /// </summary>
        private NotificationsRequestModel CreateTaskNotification(PmBaseEntity oldTask, PmBaseEntity updated,
            RequestUser actor)
        {
            var notification = CreateTaskBaseNotification();
            // Recipients are the assignees after the update, and each entry must parse as a Guid
            // or Guid.Parse throws FormatException.
            notification.Receivers = updated.AssigneeObj.Select(Guid.Parse).ToList();
            var title = actor.UserName + " đã cập nhật công việc.";
            var message = "";
            if (oldTask != null)
            {
                if (oldTask.StatusObj != updated.StatusObj)
                {
                    title = $"{actor.UserName} đã thay đổi trạng thái từ {oldTask.StatusObj} sang {updated.StatusObj}.";
                }
                else if (!oldTask.AssigneeObj.SequenceEqual(updated.AssigneeObj))
                {
                    // SequenceEqual is order-sensitive, so a reordering of the same assignees also
                    // produces this title.
                    title = actor.UserName + " đã thay đổi người thực hiện.";
                }
                else
                {
                    return null;
                }
            }
            else
            {
                // A new task with no assignees keeps the generic title, but its empty receiver
                // list means the caller never sends it.
                if (updated.AssigneeObj.Any())
                {
                    title = actor.UserName + " đã thay đổi người thực hiện.";
                }
            }

            notification.ApplicationId = updated.ApplicationId;
            // Each notification gets a fresh Id, while ObjectId points back at the task so the
            // notification can be traced to it.
            notification.Id = Guid.NewGuid().ToString();
            notification.Title = title;
            notification.Message = message;
            notification.ObjectId = updated.Id;

            return notification;
        }

        private NotificationsRequestModel CreateTaskBaseNotification()
        {
            var baseNotification = new NotificationsRequestModel
            {
                State = NotificationState.Active,
                Icon = "fas fa-tasks",
                Module = nameof(TaskService),
            };

            return baseNotification;
        }
        private NotificationServiceSettings GetNotificationSettings(Guid applicationId)
        {
            // The setting is looked up under the application id's string form.
            return _configuration.GetSetting<NotificationServiceSettings>(applicationId.ToString());
        }
    }
}
