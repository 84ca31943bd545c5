// Stand-in for GALREVAN.Framework, the maker's shared library (not served by any registry):
// the members this project calls, written from their callers.
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using AutoMapper;
using GALREVAN.Metadata.Models.Query;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.Framework.Business
{
    public class RequestUser
    {
        public Guid UserId { get; set; }
        public string UserName { get; set; }
    }
}

namespace GALREVAN.Framework.Models
{
    public class BaseQueryModel
    {
        public int? PageSize { get; set; }
        public int? CurrentPage { get; set; }
        public string Sort { get; set; }
        public List<MetadataQuery> MetaDataQueries { get; set; }
        public int? MinimumShouldMatch { get; set; }
    }

    public class ObjectRefModel
    {
        public string ObjectId { get; set; }
        public string ObjectCode { get; set; }
        public string ObjectName { get; set; }
    }
}

namespace GALREVAN.Metadata.Models.Query
{
    public class MetadataQuery
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}

namespace GALREVAN.Framework.Entities.Interfaces
{
    public interface IApplicationEntity
    {
        Guid ApplicationId { get; set; }
    }

    public interface ITypeEntity
    {
        string Type { get; set; }
    }
}

namespace GALREVAN.Framework.Common
{
    public class Pagination<T>
    {
        public Pagination(IQueryable<T> content, int totalRecords, int currentPage, int pageSize)
        {
            Content = content.ToList();
            TotalRecords = totalRecords;
            CurrentPage = currentPage;
            PageSize = pageSize;
            TotalPages = pageSize > 0 ? (totalRecords + pageSize - 1) / pageSize : 0;
        }

        public List<T> Content { get; }
        public int TotalRecords { get; }
        public int CurrentPage { get; }
        public int PageSize { get; }
        public int TotalPages { get; }
    }

    public static class Utils
    {
        public static string StripHTML(string input)
        {
            return System.Net.WebUtility.HtmlDecode(Regex.Replace(input, "<[^>]*>", string.Empty));
        }

        // the same string always gives the same Guid
        public static Guid GenerateGuidFromString(this string input)
        {
            return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(input)));
        }
    }

    public static class AutoMapperUtils
    {
        public static TDestination AutoMap<TSource, TDestination>(this TSource source)
        {
            return MapperOf<TSource, TDestination>.Mapper.Map<TDestination>(source);
        }

        private static class MapperOf<TSource, TDestination>
        {
            public static readonly IMapper Mapper =
                new MapperConfiguration(cfg => cfg.CreateMap<TSource, TDestination>()).CreateMapper();
        }
    }

    public static class QueryUtils
    {
        // "name, +code,-title" => "name,code,-title"
        public static string FormatSortInput(string sort)
        {
            if (string.IsNullOrWhiteSpace(sort))
            {
                return null;
            }
            var parts = sort.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return string.Join(",", parts.Select(x => x.TrimStart('+')));
        }
    }
}

namespace GALREVAN.Framework.Constants
{
    public static class Constants
    {
        public static class UserConstants
        {
            public static readonly Guid AdministratorId = new Guid("00000000-0000-0000-0000-000000000001");
        }
    }
}

namespace GALREVAN.Framework.Configuration
{
    public static class ConfigurationExtensions
    {
        // section named after T, one child per application id; null when absent
        public static T GetSetting<T>(this IConfiguration configuration, string applicationId)
        {
            return configuration.GetSection(typeof(T).Name).GetSection(applicationId).Get<T>();
        }
    }
}

namespace GALREVAN.Framework.Services.Cache
{
    public static class CacheServiceCollectionExtensions
    {
        public static IServiceCollection RegisterCacheComponents(this IServiceCollection services, IConfiguration configuration)
        {
            return services.AddMemoryCache();
        }
    }
}

namespace GALREVAN.Framework.ApiUtils.Responses
{
    public class ResponseObject<T>
    {
        public T Data { get; set; }
    }
}
