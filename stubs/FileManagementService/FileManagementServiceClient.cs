// Stand-in for GALREVAN.FileManagementService.Client, the client of the maker's file-management service.
// No file service runs here: NodeStore keeps each application's nodes in memory, shared by every client.
using System.Collections.Concurrent;
using GALREVAN.FileManagementService.Client.Configs;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.Common;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.FileManagementService.Entities.Enums
{
    public enum NodeTypeEnum
    {
        SFOLDER
    }
}

namespace GALREVAN.FileManagementService.Client.Configs
{
    public class FileManagementServiceSettings
    {
        public string Url { get; set; }
    }
}

namespace GALREVAN.FileManagementService.Models
{
    public class NodeBasePatchUpdateRequestModel
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Description { get; set; }
        public Guid? ObjectId { get; set; }
        public string ObjectType { get; set; }
        public List<string> ACLObject { get; set; }
        public Guid? ParentId { get; set; }
        public Guid OwnerId { get; set; }
        public Guid? RelatedTaskId { get; set; }
        public Guid? RelatedProjectId { get; set; }
    }

    public class CreateNodeRequestModel : NodeBasePatchUpdateRequestModel
    {
        public Guid? Id { get; set; }
        public Guid ApplicationId { get; set; }
        public Guid CreatedByUserId { get; set; }
        public NodeTypeEnum NodeTypeObj { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsPublish { get; set; }
        public bool IsSearchable { get; set; }
    }

    public class NodeViewModel : NodeBasePatchUpdateRequestModel
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
    }
}

namespace GALREVAN.FileManagementService.Client
{
    public class NodeStore : ConcurrentDictionary<Guid, NodeViewModel>
    {
    }

    public interface INodeManagementClient
    {
        Task<ResponseObject<Pagination<NodeViewModel>>> GetRelatedFolders(Guid applicationId, Guid relatedId,
            FileManagementServiceSettings settings);
        Task<NodeViewModel> FindAsync(Guid applicationId, Guid id);
        Task<NodeViewModel> CreateAsync(Guid applicationId, CreateNodeRequestModel model);
        Task<NodeViewModel> CreateAsync(Guid applicationId, CreateNodeRequestModel model, FileManagementServiceSettings settings);
        Task<NodeViewModel> PatchUpdateAsync(Guid applicationId, Guid id, NodeBasePatchUpdateRequestModel model,
            FileManagementServiceSettings settings);
    }

    public class NodeManagementClient : INodeManagementClient
    {
        private readonly NodeStore _nodes;

        public NodeManagementClient(NodeStore nodes)
        {
            _nodes = nodes;
        }

        // the folders related to a project or a task
        public Task<ResponseObject<Pagination<NodeViewModel>>> GetRelatedFolders(Guid applicationId, Guid relatedId,
            FileManagementServiceSettings settings)
        {
            var folders = _nodes.Values.Where(x => x.ApplicationId == applicationId
                                                   && (x.RelatedProjectId == relatedId || x.RelatedTaskId == relatedId)).ToList();
            var page = new Pagination<NodeViewModel>(folders.AsQueryable(), folders.Count, 1, Math.Max(folders.Count, 1));
            return Task.FromResult(new ResponseObject<Pagination<NodeViewModel>> { Data = page });
        }

        public Task<NodeViewModel> FindAsync(Guid applicationId, Guid id)
        {
            return Task.FromResult(_nodes.TryGetValue(id, out var node) && node.ApplicationId == applicationId ? node : null);
        }

        public Task<NodeViewModel> CreateAsync(Guid applicationId, CreateNodeRequestModel model)
        {
            var node = new NodeViewModel { Id = model.Id ?? Guid.NewGuid(), ApplicationId = applicationId };
            return PatchUpdateAsync(applicationId, node.Id, model, _nodes.GetOrAdd(node.Id, node));
        }

        public Task<NodeViewModel> CreateAsync(Guid applicationId, CreateNodeRequestModel model, FileManagementServiceSettings settings)
        {
            return CreateAsync(applicationId, model);
        }

        public Task<NodeViewModel> PatchUpdateAsync(Guid applicationId, Guid id, NodeBasePatchUpdateRequestModel model,
            FileManagementServiceSettings settings)
        {
            return PatchUpdateAsync(applicationId, id, model, _nodes.TryGetValue(id, out var node) ? node : null);
        }

        private static Task<NodeViewModel> PatchUpdateAsync(Guid applicationId, Guid id, NodeBasePatchUpdateRequestModel model,
            NodeViewModel node)
        {
            if (node == null || node.ApplicationId != applicationId)
            {
                throw new KeyNotFoundException($"Node {id} not found.");
            }
            foreach (var property in typeof(NodeBasePatchUpdateRequestModel).GetProperties())
            {
                property.SetValue(node, property.GetValue(model));
            }
            return Task.FromResult(node);
        }
    }

    public static class FileServiceCollectionExtensions
    {
        public static IServiceCollection RegisterFileServiceComponents(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddSingleton<NodeStore>();
            services.AddScoped<INodeManagementClient, NodeManagementClient>();
            return services;
        }
    }
}
