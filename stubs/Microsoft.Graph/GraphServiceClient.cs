// Stand-in for the Microsoft Graph v4 client: the request builders and requests that the
// connector calls. Each request is built on the base URL given, signed by the
// IAuthenticationProvider and sent with HttpClient; Graph's JSON goes both ways.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    public class GraphServiceClient
    {
        internal readonly HttpClient HttpClient = new HttpClient();
        internal IAuthenticationProvider AuthenticationProvider { get; }
        private readonly string _baseUrl;

        public GraphServiceClient(string baseUrl, IAuthenticationProvider authenticationProvider)
        {
            _baseUrl = baseUrl.TrimEnd('/');
            AuthenticationProvider = authenticationProvider;
        }

        public UsersRequestBuilder Users => new UsersRequestBuilder(this, _baseUrl + "/users");
    }

    public class QueryOption(string name, string value)
    {
        public string Name { get; } = name;
        public string Value { get; } = value;
    }

    public class Error
    {
        public string Code { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Thrown for a non-success answer; Error holds the code and message of Graph's error body.
    /// </summary>
    public class ServiceException(Error error) : Exception(error.Message)
    {
        /// <summary>
        /// Only the Error is kept in this stub. The Graph SDK's ServiceException also carries the
        /// HTTP status code and response headers. Here the status survives only as the Error code,
        /// and only when the answer's body holds no error that can be read.
        /// </summary>
        public Error Error { get; } = error;
    }

    internal class ErrorResponse
    {
        public Error Error { get; set; }
    }

    public class RequestBuilder(GraphServiceClient client, string url)
    {
        protected GraphServiceClient Client { get; } = client;
        protected string Url { get; } = url;
    }

    public class UsersRequestBuilder(GraphServiceClient client, string url) : RequestBuilder(client, url)
    {
        public UserRequestBuilder this[string id] => new UserRequestBuilder(Client, Url + "/" + Uri.EscapeDataString(id));
    }

    public class UserRequestBuilder(GraphServiceClient client, string url) : RequestBuilder(client, url)
    {
        public MessagesRequestBuilder Messages => new MessagesRequestBuilder(Client, Url + "/messages");
        public MailFoldersRequestBuilder MailFolders => new MailFoldersRequestBuilder(Client, Url + "/mailFolders");
        public EntityRequestBuilder<Event> Events => new EntityRequestBuilder<Event>(Client, Url + "/events");

        public SendMailRequestBuilder SendMail(Message message, bool? saveToSentItems)
        {
            return new SendMailRequestBuilder(Client, Url + "/sendMail", new { message, saveToSentItems });
        }
    }

    public class EntityRequestBuilder<T>(GraphServiceClient client, string url) : RequestBuilder(client, url)
    {
        public EntityRequest<T> Request() => new EntityRequest<T>(Client, Url);
    }

    public class MessagesRequestBuilder(GraphServiceClient client, string url) : RequestBuilder(client, url)
    {
        public MessageRequestBuilder this[string id] => new MessageRequestBuilder(Client, Url + "/" + Uri.EscapeDataString(id));

        public IMailFolderMessagesCollectionRequest Request(IEnumerable<QueryOption> options = null) => new MessagesCollectionRequest(Client, Url, options);
    }

    public class MessageRequestBuilder(GraphServiceClient client, string url) : EntityRequestBuilder<Message>(client, url)
    {
        public ContentRequestBuilder Content => new ContentRequestBuilder(Client, Url + "/$value");
    }

    public class ContentRequestBuilder(GraphServiceClient client, string url) : RequestBuilder(client, url)
    {
        public ContentRequest Request() => new ContentRequest(Client, Url);
    }

    public class MailFoldersRequestBuilder(GraphServiceClient client, string url) : RequestBuilder(client, url)
    {
        public MailFolderRequestBuilder this[string id] => new MailFolderRequestBuilder(Client, Url + "/" + Uri.EscapeDataString(id));
        public MailFolderRequestBuilder Drafts => this["drafts"];
        public MailFolderRequestBuilder SentItems => this["sentitems"];
        public MailFolderRequestBuilder Inbox => this["inbox"];
        public MailFolderRequestBuilder DeletedItems => this["deleteditems"];

        public CollectionRequest<MailFolder> Request() => new CollectionRequest<MailFolder>(Client, Url);
    }

    public class MailFolderRequestBuilder(GraphServiceClient client, string url) : EntityRequestBuilder<MailFolder>(client, url)
    {
        public MessagesRequestBuilder Messages => new MessagesRequestBuilder(Client, Url + "/messages");
    }

    public class SendMailRequestBuilder(GraphServiceClient client, string url, object body) : RequestBuilder(client, url)
    {
        public SendMailRequest Request() => new SendMailRequest(Client, Url, body);
    }

    /// <summary>
    /// One request: its query options and headers are set on it and sent with it.
    /// </summary>
    public class BaseRequest(GraphServiceClient client, string url, IEnumerable<QueryOption> options = null)
    {
        protected GraphServiceClient Client { get; } = client;
        protected readonly List<QueryOption> Options = options?.ToList() ?? new List<QueryOption>();
        protected readonly List<QueryOption> Headers = new List<QueryOption>();

        /// <summary>
        /// Query values go into the URL as given; a non-success answer throws ServiceException.
        /// </summary>
        protected async Task<HttpResponseMessage> SendAsync(HttpMethod method, object body = null, HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead, CancellationToken cancellationToken = default)
        {
            string query = string.Join("&", Options.Select(option => option.Name + "=" + option.Value));
            var request = new HttpRequestMessage(method, query.Length == 0 ? url : url + "?" + query);
            foreach (var header in Headers)
                request.Headers.Add(header.Name, header.Value);
            if (body != null)
                request.Content = JsonContent.Create(body, body.GetType(), options: GraphJson.Options);
            await Client.AuthenticationProvider.AuthenticateRequestAsync(request);
            var response = await Client.HttpClient.SendAsync(request, completionOption, cancellationToken);
            if (response.IsSuccessStatusCode)
                return response;
            Error error = null;
            try
            {
                error = JsonSerializer.Deserialize<ErrorResponse>(await response.Content.ReadAsStringAsync(), GraphJson.Options)?.Error;
            }
            catch (JsonException)
            {
            }
            throw new ServiceException(error ?? new Error { Code = response.StatusCode.ToString(), Message = response.ReasonPhrase });
        }

        protected async Task<T> SendAsync<T>(HttpMethod method, object body = null)
        {
            var response = await SendAsync(method, body);
            return JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync(), GraphJson.Options);
        }
    }

    public class EntityRequest<T>(GraphServiceClient client, string url) : BaseRequest(client, url)
    {
        public EntityRequest<T> Expand(string value)
        {
            Options.Add(new QueryOption("$expand", value));
            return this;
        }

        public Task<T> GetAsync() => SendAsync<T>(HttpMethod.Get);
        public Task<T> UpdateAsync(T item) => SendAsync<T>(HttpMethod.Patch, item);
        public Task<T> AddAsync(T item) => SendAsync<T>(HttpMethod.Post, item);
    }

    /// <summary>
    /// One page of a collection; AdditionalData holds the answer's other top-level values.
    /// </summary>
    public class CollectionPage<T> : List<T>
    {
        public IDictionary<string, object> AdditionalData { get; } = new Dictionary<string, object>();
        public CollectionRequest<T> NextPageRequest { get; internal set; }
    }

    public class CollectionRequest<T>(GraphServiceClient client, string url, IEnumerable<QueryOption> options = null) : BaseRequest(client, url, options)
    {
        public async Task<CollectionPage<T>> GetAsync()
        {
            var page = new CollectionPage<T>();
            foreach (var (name, value) in await SendAsync<Dictionary<string, JsonElement>>(HttpMethod.Get))
            {
                if (name == "value")
                    page.AddRange(value.Deserialize<List<T>>(GraphJson.Options));
                else
                    page.AdditionalData[name] = value;
            }
            if (page.AdditionalData.TryGetValue("@odata.nextLink", out object nextLink))
                page.NextPageRequest = new CollectionRequest<T>(Client, ((JsonElement)nextLink).GetString());
            return page;
        }
    }

    public interface IMailFolderMessagesCollectionRequest
    {
        IMailFolderMessagesCollectionRequest Filter(string value);
        IMailFolderMessagesCollectionRequest Select(Expression<Func<Message, object>> selectExpression);
        IMailFolderMessagesCollectionRequest Expand(string value);
        IMailFolderMessagesCollectionRequest Top(int value);
        IMailFolderMessagesCollectionRequest Skip(int value);
        IMailFolderMessagesCollectionRequest Header(string name, string value);
        Task<CollectionPage<Message>> GetAsync();
    }

    public class MessagesCollectionRequest(GraphServiceClient client, string url, IEnumerable<QueryOption> options) : CollectionRequest<Message>(client, url, options), IMailFolderMessagesCollectionRequest
    {
        public IMailFolderMessagesCollectionRequest Filter(string value) => With("$filter", value);
        public IMailFolderMessagesCollectionRequest Expand(string value) => With("$expand", value);
        public IMailFolderMessagesCollectionRequest Top(int value) => With("$top", value.ToString());
        public IMailFolderMessagesCollectionRequest Skip(int value) => With("$skip", value.ToString());

        /// <summary>
        /// Selects the Message properties that the lambda's new expression reads.
        /// </summary>
        public IMailFolderMessagesCollectionRequest Select(Expression<Func<Message, object>> selectExpression)
        {
            var properties = ((NewExpression)selectExpression.Body).Arguments.Select(argument => JsonNamingPolicy.CamelCase.ConvertName(((MemberExpression)argument).Member.Name));
            return With("$select", string.Join(",", properties));
        }

        public IMailFolderMessagesCollectionRequest Header(string name, string value)
        {
            Headers.Add(new QueryOption(name, value));
            return this;
        }

        private IMailFolderMessagesCollectionRequest With(string name, string value)
        {
            Options.Add(new QueryOption(name, value));
            return this;
        }
    }

    public class ContentRequest(GraphServiceClient client, string url) : BaseRequest(client, url)
    {
        public async Task<Stream> GetAsync(CancellationToken cancellationToken, HttpCompletionOption completionOption)
        {
            var response = await SendAsync(HttpMethod.Get, null, completionOption, cancellationToken);
            return await response.Content.ReadAsStreamAsync(cancellationToken);
        }
    }

    public class SendMailRequest(GraphServiceClient client, string url, object body) : BaseRequest(client, url)
    {
        public Task PostAsync() => SendAsync(HttpMethod.Post, body);
    }
}
