// Stand-in for the clients of the maker's cloud API client (MeldaRix.Api.Client): every call is
// answered by the stand-in service in CloudData.cs.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Entities;
using MeldaRix.Api.Client.Events;

namespace MeldaRix.Api.Client
{
    public class Configuration
    {
        public int HttpTimeout { get; set; } = 100000;
        public IWebProxy ProxyConfiguration { get; set; }
        public bool LogFullResponse { get; set; }

        public static Configuration Default()
        {
            return new Configuration();
        }
    }

    public interface IMeldaRixClient
    {
        Uri BaseUri { get; }
        Configuration Configuration { get; }
        object CustomAuthentication { get; set; }
        string AccessToken { get; }
        AccountsEntity Accounts { get; }
        ItemsEntity Items { get; }
        UsersEntity Users { get; }
        ZonesEntity Zones { get; }
        void AddOAuthCredentials(Uri uri, string accessToken);
        void AddChangeDomainHandler(ChangeDomainCallback callback);
    }

    public interface IInternalMeldaRixClient : IMeldaRixClient
    {
        EventPipelineEntity EventPipeline { get; }
    }

    public class MeldaRixClient : IMeldaRixClient
    {
        public MeldaRixClient(string baseUri, Configuration configuration)
        {
            BaseUri = new Uri(baseUri);
            Configuration = configuration ?? Configuration.Default();
            Accounts = new AccountsEntity(this);
            Items = new ItemsEntity(this);
            Users = new UsersEntity(this);
            Zones = new ZonesEntity(this);
        }

        public Uri BaseUri { get; }
        public Configuration Configuration { get; }
        public object CustomAuthentication { get; set; }
        public string AccessToken { get; private set; }
        public AccountsEntity Accounts { get; }
        public ItemsEntity Items { get; }
        public UsersEntity Users { get; }
        public ZonesEntity Zones { get; }

        public void AddOAuthCredentials(Uri uri, string accessToken)
        {
            AccessToken = accessToken;
        }

        /// <summary>Called on a redirect to another domain, which the stand-in service never sends.</summary>
        public void AddChangeDomainHandler(ChangeDomainCallback callback)
        {
        }
    }

    public class InternalMeldaRixClient : MeldaRixClient, IInternalMeldaRixClient
    {
        public InternalMeldaRixClient(string baseUri, Configuration configuration) : base(baseUri, configuration)
        {
            EventPipeline = new EventPipelineEntity(this);
        }

        public EventPipelineEntity EventPipeline { get; }
    }

    /// <summary>
    /// A request: options set by the caller, answered by the stand-in service on ExecuteAsync.
    /// </summary>
    public class Query<T>
    {
        private readonly IMeldaRixClient _client;
        private readonly bool _writes;
        private readonly Func<Query<T>, CloudData, Caller, T> _answer;

        internal Query(IMeldaRixClient client, bool writes, Func<Query<T>, CloudData, Caller, T> answer)
        {
            _client = client;
            _writes = writes;
            _answer = answer;
        }

        internal List<string> Expands { get; } = new List<string>();
        internal int? TopCount { get; private set; }
        internal Dictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Query<T> Expand(string expand)
        {
            Expands.Add(expand);
            return this;
        }

        public Query<T> Top(int count)
        {
            TopCount = count;
            return this;
        }

        public Query<T> AddHeader(string name, string value)
        {
            Headers[name] = value;
            return this;
        }

        public Task<T> ExecuteAsync()
        {
            return Task.Run(() =>
            {
                Func<CloudData, T> answer = data => _answer(this, data, data.Authorize(_client));
                var result = _writes ? CloudData.Update(answer) : CloudData.Read(answer);
                Logging.ResponseLog.Write(_client.Configuration, result);
                return result;
            });
        }
    }
}
