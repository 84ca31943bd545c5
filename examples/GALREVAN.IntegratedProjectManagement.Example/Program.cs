// The host's part (configuration, console logging, Hangfire), then the library in use for one application.
using GALREVAN.FileManagementService.Client;
using GALREVAN.Framework.Business;
using GALREVAN.IntegratedProjectManagement.Business;
using GALREVAN.NotificationService.Client;
using GALREVAN.ProjectManagement.Business;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Entities.Enums;
using GALREVAN.ProjectManagement.Models;
using Hangfire;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// Builds a host with in-memory Hangfire storage, a Hangfire server and the integrated project
// management services, then starts it. Inside one scope and for one application id, it saves two
// projects and three tasks, waits until a full-text task search returns results, patches a task
// and deletes a project. It then re-indexes, generates folders and sends a status-change
// notification, printing each result to the console.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = AppContext.BaseDirectory });
builder.Services.AddHangfire(x => x.UseInMemoryStorage());
builder.Services.AddHangfireServer();
builder.Services.RegisterIntegrationProjectManagementServiceComponents(builder.Configuration);
using var host = builder.Build();
// The host must be started before the services are used, because starting it runs the Hangfire
// server, and the search polling below waits on a background job.
await host.StartAsync();

// Every call below receives this same application id, so all saved, searched and indexed data
// belongs to one application.
var app = Guid.Parse("3f2504e0-4f89-11d3-9a0c-0305e82c3301");
var actor = new RequestUser { UserId = Guid.NewGuid(), UserName = "Lan" };
using var scope = host.Services.CreateScope();
var projects = scope.ServiceProvider.GetRequiredService<IProjectService>();
var tasks = scope.ServiceProvider.GetRequiredService<ITaskService>();

var saved = (await projects.SaveAsync(app, new[]
{
    new PmProject { Code = "KHO", Name = "Kho hàng" },
    new PmProject { Code = "WEB", Name = "Trang web" }
}, actor)).ToList();
Console.WriteLine($"Saved projects: {string.Join(", ", saved.Select(x => $"{x.Code} {x.Name}"))}");

// The tasks read saved[0] and saved[1], so they rely on SaveAsync returning the projects in the
// order they were given: KHO first, WEB second.
var savedTasks = (await tasks.SaveAsync(app, new[]
{
    new PmTask { Code = "T1", Name = "Kiểm kê kho", ProjectId = saved[0].Id, AssigneeObj = new() { actor.UserId.ToString() } },
    new PmTask { Code = "T2", Name = "Nhập kho", ProjectId = saved[0].Id },
    new PmTask { Code = "T3", Name = "Thiết kế giao diện", ProjectId = saved[1].Id }
}, actor)).ToList();
Console.WriteLine($"Saved tasks: {string.Join(", ", savedTasks.Select(x => $"{x.Code} {x.Name}"))}");

// the tasks reach the search engine through a background job
var found = await tasks.GetAllAsync(app, new TaskQueryModel { UseSearchEngine = true, FullTextSearch = "kho" }, actor);
// Polls up to 100 times with 100 ms between tries, so it waits about 10 seconds at most. If
// nothing is found by then, the loop ends and the line below prints an empty list.
for (var i = 0; i < 100 && found.TotalRecords == 0; i++)
{
    await Task.Delay(100);
    found = await tasks.GetAllAsync(app, new TaskQueryModel { UseSearchEngine = true, FullTextSearch = "kho" }, actor);
}
Console.WriteLine($"Tasks found by \"kho\": {string.Join(", ", found.Content.Select(x => x.Name))}");

var patched = await tasks.PatchUpdateAsync(app, new[] { new TaskPatchRequestModel { Id = savedTasks[2].Id, Name = "Thiết kế giao diện mới" } },
    false, actor);
Console.WriteLine($"Patched task: {patched.Single().Name}");

// Deletes WEB, the second saved project. T3, patched above, belongs to that project.
var deleted = await projects.DeleteAsync(app, saved[1].Id, actor);
Console.WriteLine($"Deleted project: {deleted.Code}");

var indexer = scope.ServiceProvider.GetRequiredService<IPmIndexer>();
await indexer.IndexProjects(app);
await indexer.IndexTasks(app);
var indexed = await projects.GetAllAsync(app, new ProjectQueryModel { UseSearchEngine = true }, actor);
Console.WriteLine($"Projects found through the search engine after re-indexing: {string.Join(", ", indexed.Content.Select(x => x.Code))}");

var fileIntegrator = scope.ServiceProvider.GetRequiredService<IPmFileIntegrator>();
await fileIntegrator.GenerateFoldersForProjects(app);
await fileIntegrator.GenerateFoldersForTasks(app);
var folders = await scope.ServiceProvider.GetRequiredService<INodeManagementClient>().GetRelatedFolders(app, saved[0].Id, null);
// Single() throws unless exactly one folder is returned for the project.
Console.WriteLine($"Folder of project {saved[0].Code}: {folders.Data.Content.Single().Id}");

// The two entities share an id and assignees and differ only in status, so the integrator is given
// a change from New to InProgress for task T1.
var before = new PmTask { Id = savedTasks[0].Id, ApplicationId = app, StatusObj = PmStatusEnum.New, AssigneeObj = savedTasks[0].AssigneeObj };
var after = new PmTask { Id = savedTasks[0].Id, ApplicationId = app, StatusObj = PmStatusEnum.InProgress, AssigneeObj = savedTasks[0].AssigneeObj };
await scope.ServiceProvider.GetRequiredService<INotificationIntegrator>().SendNotificationAsync(app, new[] { before }, new[] { after }, actor);
// Single() throws unless the outbox holds exactly one sent notification.
Console.WriteLine($"Notification sent: {NotificationOutbox.Sent.Single().Title}");

await host.StopAsync();
