/*
 * Checks which task changes make the notification integrator send a notification, to whom and with
 * what title. Each test compares an old and an updated copy of a task and reads what reached
 * NotificationOutbox. A status change goes to the assignees and an assignee change to the new
 * assignee. A new task is notified too, while an unchanged task or an application without
 * notification settings gets nothing.
 */
using GALREVAN.IntegratedProjectManagement.Business;
using GALREVAN.NotificationService.Client;
using GALREVAN.NotificationService.Models;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Entities.Enums;
using Xunit;

namespace GALREVAN.IntegratedProjectManagement.Business.Tests
{
    [Collection("host")]
    public class NotificationTests
    {
        /// <summary>
        /// One assignee id shared by every test, kept as a string the way AssigneeObj holds it.
        /// </summary>
        private static readonly string Assignee = Guid.NewGuid().ToString();
        private readonly HostFixture _fixture;

        public NotificationTests(HostFixture fixture)
        {
            _fixture = fixture;
        }

        private async Task<List<NotificationsRequestModel>> SendAsync(Guid app, PmTask old, PmTask updated)
        {
            // A null old task is passed as an empty list, so the integrator sees the task as new.
            await _fixture.Get<INotificationIntegrator>().SendNotificationAsync(app, old == null ? new PmTask[0] : new[] { old },
                new[] { updated }, HostFixture.Actor);
            // The outbox is read right after the awaited call and filtered by the task's id, since
            // notifications from other tests collect in the same static list.
            return NotificationOutbox.Sent.Where(x => x.ObjectId == updated.Id).ToList();
        }

        private static PmTask Task(Guid id, PmStatusEnum status, params string[] assignees)
        {
            return new PmTask { Id = id, StatusObj = status, AssigneeObj = assignees.ToList() };
        }

        [Fact]
        public async Task StatusChangeIsSentToTheAssignees()
        {
            var id = Guid.NewGuid();
            var sent = await SendAsync(_fixture.NewApp(), Task(id, PmStatusEnum.New, Assignee), Task(id, PmStatusEnum.InProgress, Assignee));

            var notification = Assert.Single(sent);
            // The title names the actor from the fixture and the old and new status by their enum
            // names.
            Assert.Equal("Lan đã thay đổi trạng thái từ New sang InProgress.", notification.Title);
            Assert.Equal(new[] { Guid.Parse(Assignee) }, notification.Receivers);
        }

        [Fact]
        public async Task AssigneeChangesAndNewTasksAreSentButNotUnchangedOnes()
        {
            var app = _fixture.NewApp();
            var (changed, unchanged, created) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
            var newAssignee = Guid.NewGuid().ToString();

            var sent = await SendAsync(app, Task(changed, PmStatusEnum.New, Assignee), Task(changed, PmStatusEnum.New, newAssignee));
            // Only the new assignee receives this one, not the assignee who was replaced.
            Assert.Equal("Lan đã thay đổi người thực hiện.", Assert.Single(sent).Title);
            Assert.Equal(new[] { Guid.Parse(newAssignee) }, sent[0].Receivers);

            Assert.Empty(await SendAsync(app, Task(unchanged, PmStatusEnum.Done, Assignee), Task(unchanged, PmStatusEnum.Done, Assignee)));
            Assert.Single(await SendAsync(app, null, Task(created, PmStatusEnum.New, Assignee)));
            // A fresh application id has no notification settings, so nothing is sent.
            Assert.Empty(await SendAsync(Guid.NewGuid(), null, Task(Guid.NewGuid(), PmStatusEnum.New, Assignee)));
        }
    }
}
