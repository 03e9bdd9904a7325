/*
 * Stand-in for System.Data.Services.DataService<T>, the server side of WCF Data Services that
 * Mono does not implement. It answers the OData requests the program needs over the entity sets
 * of the context class T: GET of a set, of one entity by key and with $filter (Prop eq|ne|gt|ge|
 * lt|le literal, joined by and/or), applied as a LINQ Where on the set's IQueryable; POST to
 * create and PUT to update through the context's IUpdatable. Bodies are JSON.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Data.Services.Common;

namespace System.Data.Services
{
    /// <summary>
    /// In WCF Data Services a service exposes no entity set until InitializeService grants access
    /// rules; this stub has no such step and serves every IQueryable property of T.
    /// </summary>
    [RawRequestBody]
    public class DataService<T> : IRequestHandler
    {
        private static readonly Regex segmentPattern = new Regex(@"^(\w+)(?:\((.+)\))?$");
        private static readonly Regex tokenPattern = new Regex(@"'(?:[^']|'')*'|\S+");
        private static readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public Stream ProcessRequestForMessage(Stream messageBody)
        {
            IncomingWebRequestContext request = WebOperationContext.Current.IncomingRequest;
            OutgoingWebResponseContext response = WebOperationContext.Current.OutgoingResponse;
            object result;
            try
            {
                result = this.Process(request.Method, request.UriTemplateMatch, messageBody, response);
            }
            catch (Exception e)
            {
                DataServiceException dse = e as DataServiceException;
                response.StatusCode = (HttpStatusCode)(dse != null ? dse.StatusCode : 500);
                result = new Dictionary<string, object> { { "message", e.Message } };
            }
            response.ContentType = "application/json;charset=utf-8";
            if (response.StatusCode == HttpStatusCode.NoContent)
            {
                return new MemoryStream();
            }
            // Every reply here is JSON, while the library answers in Atom XML unless the request
            // asks for JSON.
            string text = json.Serialize(new Dictionary<string, object> { { (int)response.StatusCode < 400 ? "d" : "error", result } });
            return new MemoryStream(Encoding.UTF8.GetBytes(text));
        }

        private object Process(string method, UriTemplateMatch match, Stream body, OutgoingWebResponseContext response)
        {
            string[] segments = match.RequestUri.AbsolutePath.Substring(match.BaseUri.AbsolutePath.Length)
                .Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0)
            {
                return new Dictionary<string, object> { { "EntitySets", typeof(T).GetProperties()
                    .Where(p => typeof(IQueryable).IsAssignableFrom(p.PropertyType)).Select(p => p.Name).ToArray() } };
            }
            Match segment = segmentPattern.Match(Uri.UnescapeDataString(segments[0]));
            // Only a single segment is served; the library also resolves longer paths such as
            // Items(2)/Name, which give 404 here.
            PropertyInfo set = segment.Success && segments.Length == 1 ?
                typeof(T).GetProperty(segment.Groups[1].Value) : null;
            if (set == null || !typeof(IQueryable).IsAssignableFrom(set.PropertyType))
            {
                throw new DataServiceException(404, "Resource not found for the segment '" + segments[0] + "'.");
            }

            object context = Activator.CreateInstance(typeof(T));
            IQueryable query = (IQueryable)set.GetValue(context, null);
            Type type = query.ElementType;
            bool keyed = segment.Groups[2].Success;
            if (keyed)
            {
                DataServiceKeyAttribute key = (DataServiceKeyAttribute)Attribute.GetCustomAttribute(type, typeof(DataServiceKeyAttribute));
                query = Where(query, item => Compare(item, key.KeyName, "eq", segment.Groups[2].Value));
                if (Enumerate(query).Count == 0)
                {
                    throw new DataServiceException(404, "Resource not found for the segment '" + segments[0] + "'.");
                }
            }
            // Only $filter is applied, and only as flat comparisons joined by and/or. The library
            // also honours $orderby, $top, $skip and other options, and accepts parentheses, not
            // and functions inside $filter; here those options are ignored and such filters are
            // refused.
            string filter = match.QueryParameters["$filter"];
            if (filter != null)
            {
                query = Where(query, item => Filter(item, filter));
            }

            IUpdatable updatable = context as IUpdatable;
            switch (method)
            {
                case "GET":
                    List<object> list = Enumerate(query);
                    return keyed ? list.FirstOrDefault() : list;
                case "POST":
                    if (keyed || updatable == null)
                    {
                        throw new DataServiceException(405, "POST is allowed on an entity set only.");
                    }
                    object created = updatable.CreateResource(set.Name, type.FullName);
                    SetValues(updatable, created, type, body);
                    updatable.SaveChanges();
                    response.StatusCode = HttpStatusCode.Created;
                    return updatable.ResolveResource(created);
                case "PUT":
                    if (!keyed || updatable == null)
                    {
                        throw new DataServiceException(405, method + " is allowed on a single entity only.");
                    }
                    SetValues(updatable, updatable.GetResource(query, type.FullName), type, body);
                    updatable.SaveChanges();
                    response.StatusCode = HttpStatusCode.NoContent;
                    return null;
                // The library also handles DELETE and MERGE, which get 405 here.
                default:
                    throw new DataServiceException(405, "Method " + method + " is not supported.");
            }
        }

        private static List<object> Enumerate(IQueryable query)
        {
            List<object> list = new List<object>();
            foreach (object item in query)
            {
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Appends Where(item => predicate) to the query, so its own provider receives the
        /// comparisons. Any error in building the predicate is answered as a bad request.
        /// </summary>
        private static IQueryable Where(IQueryable query, Func<ParameterExpression, Expression> predicate)
        {
            ParameterExpression item = Expression.Parameter(query.ElementType, "it");
            LambdaExpression lambda;
            try
            {
                lambda = Expression.Lambda(predicate(item), item);
            }
            catch (Exception e) when (!(e is DataServiceException))
            {
                throw new DataServiceException(400, e.Message);
            }
            return query.Provider.CreateQuery(Expression.Call(typeof(Queryable), "Where",
                new Type[] { query.ElementType }, query.Expression, Expression.Quote(lambda)));
        }

        /// <summary>
        /// Comparisons joined by 'and' bind tighter than those joined by 'or'.
        /// </summary>
        private static Expression Filter(ParameterExpression item, string filter)
        {
            MatchCollection tokens = tokenPattern.Matches(filter);
            if (tokens.Count % 4 != 3)
            {
                throw new DataServiceException(400, "Syntax error in $filter '" + filter + "'.");
            }
            Expression any = null;
            Expression all = null;
            for (int i = 0; i < tokens.Count; i += 4)
            {
                Expression comparison = Compare(item, tokens[i].Value, tokens[i + 1].Value, tokens[i + 2].Value);
                all = all == null ? comparison : Expression.AndAlso(all, comparison);
                string joint = i + 3 < tokens.Count ? tokens[i + 3].Value : "or";
                if (joint == "or")
                {
                    any = any == null ? all : Expression.OrElse(any, all);
                    all = null;
                }
                else if (joint != "and")
                {
                    throw new DataServiceException(400, "Syntax error at '" + joint + "' in $filter.");
                }
            }
            return any;
        }

        private static Expression Compare(ParameterExpression item, string property, string op, string literal)
        {
            MemberExpression member = Expression.Property(item, property);
            // A string literal is quoted, with '' for a quote inside it.
            string text = literal.Length > 1 && literal[0] == '\'' && literal.EndsWith("'") ?
                literal.Substring(1, literal.Length - 2).Replace("''", "'") : literal;
            ConstantExpression value = Expression.Constant(
                Convert.ChangeType(text, member.Type, CultureInfo.InvariantCulture), member.Type);
            switch (op)
            {
                case "eq": return Expression.Equal(member, value);
                case "ne": return Expression.NotEqual(member, value);
                case "gt": return Expression.GreaterThan(member, value);
                case "ge": return Expression.GreaterThanOrEqual(member, value);
                case "lt": return Expression.LessThan(member, value);
                case "le": return Expression.LessThanOrEqual(member, value);
            }
            throw new DataServiceException(400, "Unknown operator '" + op + "'.");
        }

        private static void SetValues(IUpdatable updatable, object resource, Type type, Stream body)
        {
            // Bodies are read only as JSON; the library also accepts Atom.
            Dictionary<string, object> values = json.DeserializeObject(new StreamReader(body).ReadToEnd()) as Dictionary<string, object>;
            if (values == null)
            {
                throw new DataServiceException(400, "The request body must be a JSON object.");
            }
            foreach (KeyValuePair<string, object> pair in values)
            {
                PropertyInfo property = type.GetProperty(pair.Key);
                if (property == null)
                {
                    throw new DataServiceException(400, "The property '" + pair.Key + "' does not exist on type '" + type.FullName + "'.");
                }
                updatable.SetValue(resource, pair.Key,
                    Convert.ChangeType(pair.Value, property.PropertyType, CultureInfo.InvariantCulture));
            }
        }
    }

    /// <summary>
    /// Makes every request body, JSON included, reach ProcessRequestForMessage as raw bytes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    internal sealed class RawRequestBodyAttribute : Attribute, IServiceBehavior
    {
        private sealed class RawContentTypeMapper : WebContentTypeMapper
        {
            public override WebContentFormat GetMessageFormatForContentType(string contentType)
            {
                return WebContentFormat.Raw;
            }
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase,
            Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
            foreach (ServiceEndpoint endpoint in endpoints)
            {
                WebHttpBinding binding = endpoint.Binding as WebHttpBinding;
                if (binding != null)
                {
                    binding.ContentTypeMapper = new RawContentTypeMapper();
                }
            }
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }
    }
}
