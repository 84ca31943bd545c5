// Stand-in for GALREVAN.Framework.ElasticSearch: search settings per application and the NEST client.
// No Elasticsearch server runs here, so the client talks to InMemoryElasticConnection.
using System.Collections.Concurrent;
using Elasticsearch.Net;
using GALREVAN.Framework.Configuration;
using GALREVAN.Framework.ElasticSearch.Configs;
using Microsoft.Extensions.Configuration;
using Nest;

namespace GALREVAN.Framework.ElasticSearch.Configs
{
    public class ElasticSearchSettings
    {
        public string Url { get; set; }
        public string IndexName { get; set; }
    }
}

namespace GALREVAN.Framework.ElasticSearch
{
    public interface IElasticSearchSettingResolver
    {
        ElasticSearchSettings GetSetting(string applicationId);
    }

    public class ElasticSearchSettingResolver : IElasticSearchSettingResolver
    {
        private readonly IConfiguration _configuration;

        public ElasticSearchSettingResolver(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public ElasticSearchSettings GetSetting(string applicationId)
        {
            return _configuration.GetSetting<ElasticSearchSettings>(applicationId);
        }
    }

    public static class ElasticUtils
    {
        private static readonly ConcurrentDictionary<string, IElasticClient> _clients = new();

        // one client, and so one in-memory server, per URL
        public static IElasticClient BuildClient(ElasticSearchSettings settings)
        {
            return _clients.GetOrAdd(settings.Url, url => new ElasticClient(
                new ConnectionSettings(new SingleNodeConnectionPool(new Uri(url)), new InMemoryElasticConnection())));
        }

        public static string BuildIndexName(ElasticSearchSettings settings)
        {
            return settings.IndexName.ToLowerInvariant();
        }
    }
}
