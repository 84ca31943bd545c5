// Stand-in for GALREVAN.SearchService, the maker's search library (not served by any registry):
// search documents, their converters, and the service that writes them to the application's index through NEST.
using GALREVAN.Framework.Common;
using GALREVAN.Framework.ElasticSearch;
using GALREVAN.Framework.Entities.Interfaces;
using GALREVAN.Framework.Models;
using GALREVAN.SearchService.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nest;

namespace GALREVAN.SearchService.Entities
{
    public class SearchDocument
    {
        public string Id { get; set; }
        public string ApplicationId { get; set; }
        public string ObjectType { get; set; }
        public string OriginalType { get; set; }
        public string ObjectGetterService { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string SearchKeyword { get; set; }
        public List<string> AdditionInfo { get; set; }
        public Dictionary<string, object> AdditionProperties { get; set; }
        public List<ObjectRefModel> LabelsObjs { get; set; }
        public Dictionary<string, string> Metadata { get; set; }
        public object Original { get; set; }
    }

    public class SearchDocumentResponseModel : SearchDocument
    {
    }
}

namespace GALREVAN.SearchService.Common
{
    public static class SearchDocumentExtensions
    {
        public static T ConvertOriginal<T>(this SearchDocument searchDocument)
        {
            var json = System.Text.Json.JsonSerializer.Serialize(searchDocument.Original);
            var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            return System.Text.Json.JsonSerializer.Deserialize<T>(json, options);
        }

        // one page of hits, from/size taken from the query model; each document carries its hit's id
        public static async Task<Pagination<SearchDocument>> GetPagedAsync(this IElasticClient client,
            SearchRequest<SearchDocument> request, BaseQueryModel query)
        {
            var currentPage = query.CurrentPage ?? 1;
            var pageSize = query.PageSize ?? 20;
            request.From = (currentPage - 1) * pageSize;
            request.Size = pageSize;
            var response = await client.SearchAsync<SearchDocument>(request);
            var documents = response.Hits.Select(x =>
            {
                x.Source.Id = x.Id;
                return x.Source;
            });
            return new Pagination<SearchDocument>(documents.AsQueryable(), (int)response.Total, currentPage, pageSize);
        }
    }
}

namespace GALREVAN.SearchService.Business
{
    public interface ISearchDocumentBuilder<T>
    {
    }

    public class DefaultSearchDocumentBuilder<T> : ISearchDocumentBuilder<T>
    {
    }

    public interface ISearchObjectGetterService<T>
    {
        Task<T> FindSearchObjectAsync(string applicationId, string id);
    }

    public interface ISearchDocumentConverter<T>
    {
        Task<SearchDocumentResponseModel> ConvertFromObject(T item);
    }

    public class DefaultSearchDocumentConverter<T> : ISearchDocumentConverter<T>
    {
        protected readonly ISearchDocumentBuilder<T> _searchDocumentBuilder;
        protected readonly ISearchObjectGetterService<T> _searchObjectGetterService;

        public DefaultSearchDocumentConverter(ISearchDocumentBuilder<T> searchDocumentBuilder = null,
            ISearchObjectGetterService<T> searchObjectGetterService = null)
        {
            _searchDocumentBuilder = searchDocumentBuilder;
            _searchObjectGetterService = searchObjectGetterService;
        }

        // the document of an item, or null when nothing in it can be searched
        public virtual async Task<SearchDocumentResponseModel> ConvertFromObject(T item)
        {
            var doc = item.AutoMap<T, SearchDocumentResponseModel>();
            doc.OriginalType = typeof(T).Name;
            doc.ApplicationId = item is IApplicationEntity entity ? entity.ApplicationId.ToString() : doc.ApplicationId;
            doc.ObjectType = item is ITypeEntity { Type: { Length: > 0 } type } ? type : typeof(T).Name;
            doc.ObjectGetterService = typeof(T).FullName;
            doc.AdditionProperties = new Dictionary<string, object>();

            await BuildOriginal(doc, item);
            await AddDocumentInfo(doc, item);
            await AddAclInfo(doc, item);
            await BuildAdditionProperties(doc, item);
            await BuildMetadataContent(doc, item);
            doc.SearchKeyword = await BuildSearchKeyword(doc, item);
            await AddMoreKeywordInfo(doc, item);
            return string.IsNullOrWhiteSpace(doc.SearchKeyword) ? null : doc;
        }

        protected virtual Task BuildOriginal(SearchDocumentResponseModel doc, T item)
        {
            doc.Original = item;
            return Task.CompletedTask;
        }

        protected virtual Task AddDocumentInfo(SearchDocumentResponseModel doc, T item)
        {
            doc.Title ??= doc.Name;
            return Task.CompletedTask;
        }

        // everyone may see every document here: no access list is kept
        protected virtual Task AddAclInfo(SearchDocumentResponseModel doc, T item)
        {
            return Task.CompletedTask;
        }

        protected virtual Task BuildAdditionProperties(SearchDocumentResponseModel doc, T item)
        {
            TryAddProps(doc.AdditionProperties, "originalType", doc.OriginalType);
            TryAddProps(doc.AdditionProperties, "ParentId", typeof(T).GetProperty("ParentId")?.GetValue(item) ?? Guid.Empty);
            return Task.CompletedTask;
        }

        // the metadata is copied with the item's own fields; nothing more to build
        protected virtual Task BuildMetadataContent(SearchDocumentResponseModel doc, T item)
        {
            return Task.CompletedTask;
        }

        protected virtual Task<string> BuildSearchKeyword(SearchDocumentResponseModel doc, T item)
        {
            var words = new[] { doc.Title }.Concat(doc.AdditionInfo ?? new List<string>());
            return Task.FromResult(string.Join(" ", words.Where(x => !string.IsNullOrWhiteSpace(x))).Trim());
        }

        protected virtual Task AddMoreKeywordInfo(SearchDocumentResponseModel doc, T item)
        {
            return Task.CompletedTask;
        }

        protected void TryAddProps(Dictionary<string, object> props, string key, object value)
        {
            if (value != null)
            {
                props.TryAdd(key, value);
            }
        }
    }

    public interface ISearchObjectService<T>
    {
        Task IndexAsync(Guid applicationId, T item);
        Task IndexAsync(Guid applicationId, List<T> items);
        Task IndexManyAsync(Guid applicationId, List<T> items);
        Task SaveAsync(Guid applicationId, List<T> items);
        Task PatchUpdateAsync(Guid applicationId, List<T> items);
        Task DeleteAsync(Guid applicationId, Guid id);
        Task DeleteManyAsync(string applicationId, IEnumerable<string> ids);
    }

    // writes documents to the application's index; an application without search settings: nothing happens
    public class DefaultSearchObjectService<T> : ISearchObjectService<T>
    {
        private readonly ISearchDocumentConverter<T> _converter;
        private readonly IElasticSearchSettingResolver _settingResolver;

        public DefaultSearchObjectService(ISearchDocumentConverter<T> converter, IElasticSearchSettingResolver settingResolver)
        {
            _converter = converter;
            _settingResolver = settingResolver;
        }

        public Task IndexAsync(Guid applicationId, T item)
        {
            return IndexAsync(applicationId, new List<T> { item });
        }

        public Task IndexAsync(Guid applicationId, List<T> items)
        {
            return BulkAsync(applicationId.ToString(), items, (b, index, docs) => b.IndexMany(docs, (d, x) => d.Index(index)));
        }

        public Task IndexManyAsync(Guid applicationId, List<T> items)
        {
            return IndexAsync(applicationId, items);
        }

        public Task SaveAsync(Guid applicationId, List<T> items)
        {
            return IndexAsync(applicationId, items);
        }

        public Task PatchUpdateAsync(Guid applicationId, List<T> items)
        {
            return BulkAsync(applicationId.ToString(), items,
                (b, index, docs) => b.UpdateMany(docs, (d, x) => d.Index(index).Id(x.Id).Doc(x)));
        }

        public Task DeleteAsync(Guid applicationId, Guid id)
        {
            return DeleteManyAsync(applicationId.ToString(), new[] { id.ToString() });
        }

        public Task DeleteManyAsync(string applicationId, IEnumerable<string> ids)
        {
            return BulkAsync(applicationId, new List<T>(),
                (b, index, docs) => b.DeleteMany(ids, (d, x) => d.Index(index).Id(x)));
        }

        private async Task BulkAsync(string applicationId, List<T> items,
            Func<BulkDescriptor, string, List<SearchDocumentResponseModel>, BulkDescriptor> operations)
        {
            var settings = _settingResolver.GetSetting(applicationId);
            if (settings == null)
            {
                return;
            }
            var docs = new List<SearchDocumentResponseModel>();
            foreach (var item in items)
            {
                var doc = await _converter.ConvertFromObject(item);
                if (doc != null)
                {
                    docs.Add(doc);
                }
            }
            var response = await ElasticUtils.BuildClient(settings)
                .BulkAsync(b => operations(b, ElasticUtils.BuildIndexName(settings), docs));
            if (!response.IsValid)
            {
                throw new InvalidOperationException(response.DebugInformation);
            }
        }
    }

    public interface IEsQueryHelper
    {
        IList<ISort> BuildSimpleBaseSorts(string sort);
        QueryContainer BuildMetadataSearch(BaseQueryModel query, int? minimumShouldMatch);
    }

    public class EsQueryHelper : IEsQueryHelper
    {
        // "code,-title": ascending by code, then descending by title
        public IList<ISort> BuildSimpleBaseSorts(string sort)
        {
            return (sort ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => (ISort)new FieldSort
                {
                    Field = char.ToLowerInvariant(x.TrimStart('-')[0]) + x.TrimStart('-')[1..],
                    Order = x.StartsWith('-') ? SortOrder.Descending : SortOrder.Ascending
                }).ToList();
        }

        // each metadata query is a key and the exact value it must have; minimumShouldMatch of them must hold (all by default)
        public QueryContainer BuildMetadataSearch(BaseQueryModel query, int? minimumShouldMatch)
        {
            return new BoolQuery
            {
                Should = query.MetaDataQueries.Select(x => (QueryContainer)new TermQuery
                {
                    Field = $"metadata.{x.Key}.keyword",
                    Value = x.Value
                }).ToList(),
                MinimumShouldMatch = minimumShouldMatch ?? query.MetaDataQueries.Count
            };
        }
    }

    public static class SearchServiceCollectionExtensions
    {
        public static IServiceCollection RegisterSearchComponents(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddSingleton<IElasticSearchSettingResolver, ElasticSearchSettingResolver>();
            services.AddSingleton<IEsQueryHelper, EsQueryHelper>();
            return services;
        }
    }
}
