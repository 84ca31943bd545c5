// Stand-in for GALREVAN.NotificationService.Client, the client of the maker's notification service.
// No notification service runs here: what is sent lands in NotificationOutbox, shared by every client.
using System.Collections.Concurrent;
using GALREVAN.NotificationService.Enums;
using GALREVAN.NotificationService.Models;
using Microsoft.Extensions.Logging;

namespace GALREVAN.NotificationService.Enums
{
    public enum NotificationState
    {
        Active
    }
}

namespace GALREVAN.NotificationService.Models
{
    public class NotificationsRequestModel
    {
        public string Id { get; set; }
        public Guid ApplicationId { get; set; }
        public Guid ObjectId { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string Icon { get; set; }
        public string Module { get; set; }
        public NotificationState State { get; set; }
        public List<Guid> Receivers { get; set; }
    }
}

namespace GALREVAN.NotificationService.Client
{
    public class NotificationServiceSettings
    {
        public string Url { get; set; }
    }

    public static class NotificationOutbox
    {
        public static readonly ConcurrentQueue<NotificationsRequestModel> Sent = new();
    }

    public interface INotificationClient
    {
        Task SaveAsync(Guid applicationId, NotificationsRequestModel notification);
    }

    public class NotificationClient : INotificationClient
    {
        private readonly ILogger<NotificationClient> _logger;

        public NotificationClient(ILogger<NotificationClient> logger)
        {
            _logger = logger;
        }

        public Task SaveAsync(Guid applicationId, NotificationsRequestModel notification)
        {
            NotificationOutbox.Sent.Enqueue(notification);
            _logger.LogInformation("Notification '{Title}' sent to {Count} receivers.", notification.Title, notification.Receivers.Count);
            return Task.CompletedTask;
        }
    }
}
