/*
 * Stand-in for the types of System.Data.Services that the program uses: the request contract that
 * the host exposes, the update interface that a data context implements, the error that a
 * service throws and the attribute that names an entity's key.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace System.Data.Services
{
    /// <summary>
    /// One operation for every URI and method: it takes the raw request body and returns the raw
    /// response body.
    /// </summary>
    [ServiceContract]
    public interface IRequestHandler
    {
        [OperationContract]
        [WebInvoke(UriTemplate = "*", Method = "*")]
        Stream ProcessRequestForMessage(Stream messageBody);
    }

    public interface IUpdatable
    {
        void AddReferenceToCollection(object targetResource, string propertyName, object resourceToBeAdded);
        void ClearChanges();
        object CreateResource(string containerName, string fullTypeName);
        void DeleteResource(object targetResource);
        object GetResource(IQueryable query, string fullTypeName);
        object GetValue(object targetResource, string propertyName);
        void RemoveReferenceFromCollection(object targetResource, string propertyName, object resourceToBeRemoved);
        object ResetResource(object resource);
        object ResolveResource(object resource);
        void SaveChanges();
        void SetReference(object targetResource, string propertyName, object propertyValue);
        void SetValue(object targetResource, string propertyName, object propertyValue);
    }

    public class DataServiceException : InvalidOperationException
    {
        public DataServiceException() : this(400, "Bad request.")
        {
        }

        public DataServiceException(string message) : this(400, message)
        {
        }

        public DataServiceException(int statusCode, string message) : base(message)
        {
            this.StatusCode = statusCode;
        }

        public int StatusCode { get; private set; }
    }
}

namespace System.Data.Services.Common
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DataServiceKeyAttribute : Attribute
    {
        public DataServiceKeyAttribute(string keyName)
        {
            this.KeyName = keyName;
        }

        public string KeyName { get; private set; }
    }
}
