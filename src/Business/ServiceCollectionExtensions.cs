/*
 * Wires the integrated project management layer into dependency injection. The cache, file, search
 * and project management helper registrations run first, then a pooled SQL Server context for the
 * base service. After that comes the search pipeline for PmTask, PmProject, TaskViewModel and
 * ProjectViewModel, each of which gets a document builder, a document converter, a search object
 * service and a getter service. The same collection is returned so the call can be chained.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.BaseService.Business.Sequence;
using GALREVAN.BaseService.DB;
using GALREVAN.BaseService.DB.Configs;
using GALREVAN.FileManagementService.Client;
using GALREVAN.NotificationService.Client;
using GALREVAN.ProjectManagement.Business;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;
using GALREVAN.SearchService.Business;
using GALREVAN.Framework.Services.Cache;
using Task = System.Threading.Tasks.Task;

namespace GALREVAN.IntegratedProjectManagement.Business
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection RegisterIntegrationProjectManagementServiceComponents(
        this IServiceCollection services,
        IConfiguration configuration)
        {
            // Register Cache Component
            services.RegisterCacheComponents(configuration);

            // Register File Management Service
            services.RegisterFileServiceComponents(configuration);

            // Register Search
            services.RegisterSearchComponents(configuration);

            // Register Project Management service
            services.RegisterProjectManagementServiceComponents(configuration);

            // Requires a BaseServiceDBSettings section. If it is absent, Get returns null, and
            // reading ConnectionString inside the pool options lambda below throws when the first
            // context is built, not here.
            var baseServiceDbSettings = configuration
                .GetSection("BaseServiceDBSettings")
                .Get<BaseServiceDBSettings>();

            // A pooled context is reused across scopes, so it must not carry per-request state
            // beyond what EF Core resets when an instance goes back to the pool.
            services.AddDbContextPool<BaseServiceDbContext>(x => x.UseSqlServer(baseServiceDbSettings.ConnectionString));

            services.AddScoped<ISequenceService, SequenceService>();

            // A request for the non-generic ILogger resolves to the logger typed for
            // PmFileIntegrator, so every consumer of plain ILogger writes under that category.
            services.AddSingleton<Microsoft.Extensions.Logging.ILogger>(provider => provider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<PmFileIntegrator>>());

            // The builders are singletons, while the converters and services below are scoped. A
            // builder therefore must not take a scoped dependency, or it would hold one scope's
            // instance for the whole application lifetime.
            services.AddSingleton<ISearchDocumentBuilder<PmTask>, DefaultSearchDocumentBuilder<PmTask>>();
            services.AddSingleton<ISearchDocumentBuilder<PmProject>, DefaultSearchDocumentBuilder<PmProject>>();
            services.AddSingleton<ISearchDocumentBuilder<TaskViewModel>, DefaultSearchDocumentBuilder<TaskViewModel>>();
            services.AddSingleton<ISearchDocumentBuilder<ProjectViewModel>, DefaultSearchDocumentBuilder<ProjectViewModel>>();

            services.AddScoped<ISearchDocumentConverter<PmTask>, PmTaskSearchDocumentConverter>();
            services.AddScoped<ISearchDocumentConverter<PmProject>, PmProjectSearchDocumentConverter>();
            services.AddScoped<ISearchDocumentConverter<TaskViewModel>, PmTaskViewModelSearchDocumentConverter>();
            services.AddScoped<ISearchDocumentConverter<ProjectViewModel>, PmProjectViewModelSearchDocumentConverter>();
            // Used only when a consumer asks for ISearchDocumentConverter<object> itself. The
            // container matches exact service types, so this does not stand in for the four typed
            // converters above.
            services.AddScoped<ISearchDocumentConverter<object>, DefaultSearchDocumentConverter<object>>();

            services.AddScoped<ISearchObjectService<PmTask>, DefaultSearchObjectService<PmTask>>();
            services.AddScoped<ISearchObjectService<PmProject>, DefaultSearchObjectService<PmProject>>();
            services.AddScoped<ISearchObjectService<TaskViewModel>, DefaultSearchObjectService<TaskViewModel>>();
            services.AddScoped<ISearchObjectService<ProjectViewModel>, DefaultSearchObjectService<ProjectViewModel>>();

            // Each getter maps a stored hit, given as application id and object id strings, back
            // to an object of its type.
            services.AddScoped<ISearchObjectGetterService<TaskViewModel>, TaskGetterService>();
            services.AddScoped<ISearchObjectGetterService<ProjectViewModel>, ProjectGetterService>();
            services.AddScoped<ISearchObjectGetterService<PmProject>, PmProjectGetterService>();
            services.AddScoped<ISearchObjectGetterService<PmTask>, PmTaskGetterService>();


            services.AddScoped<IPmFileIntegrator, PmFileIntegrator>();

            // If the helper registrations above also registered these interfaces, resolving a
            // single instance returns these later registrations, because the container uses the
            // last one added for a type.
            services.AddScoped<IProjectService, IntegrationProjectService>();
            services.AddScoped<ITaskService, IntegrationTaskService>();

            services.AddScoped<INotificationClient, NotificationClient>();
            services.AddScoped<INotificationIntegrator, NotificationIntegrator>();

            services.AddScoped<IPmIndexer, PmIndexer>();
            return services;
        }
    }
}
