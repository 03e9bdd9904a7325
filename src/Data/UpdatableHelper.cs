/*
 * Implements the data service update interface by queuing work. Each create becomes a placeholder
 * that collects property values, and property changes on existing objects are grouped per object.
 * SaveChanges then calls the subclass's CreateResource for each queued create and its SetValue
 * once per changed object. ResolveResource maps a placeholder to the object that was built from
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Data.Services;
using System.Data.Services.Common;

namespace CDDataService.Data
{
    public abstract class UpdatableHelper : IUpdatable
    {
        #region IUpdatable implementation

        void IUpdatable.AddReferenceToCollection(object targetResource, string propertyName, object resourceToBeAdded)
        {
            throw new NotImplementedException();
        }

        void IUpdatable.ClearChanges()
        {
        }

        /// <summary>
        /// Returns the placeholder itself as the resource handle; later SetValue calls on it fill
        /// InitValues, and no real object exists until SaveChanges.
        /// </summary>
        object IUpdatable.CreateResource(string containerName, string fullTypeName)
        {
            if (pendingCreateOperations == null)
            {
                pendingCreateOperations = new List<PendingCreateOperation>();
            }
            PendingCreateOperation op = new PendingCreateOperation(containerName, fullTypeName);
            pendingCreateOperations.Add(op);
            return op;
        }

        public virtual void DeleteResource(object targetResource)
        {
            return;
        }

        /// <summary>
        /// One queued create: the container and type name, the property values gathered before
        /// saving, and CreatedObject, which SaveChanges fills in.
        /// </summary>
        private class PendingCreateOperation
        {
            public string ContainerName { get; private set; }
            public string FullTypeName { get; private set; }
            public object CreatedObject;
            public Dictionary<string, object> InitValues { get; private set; }

            public PendingCreateOperation(string containerName, string fullTypeName)
            {
                this.ContainerName = containerName;
                this.FullTypeName = fullTypeName;
                this.InitValues = new Dictionary<string, object>();
            }

            public void AddValue(string propertyName, object value)
            {
                // Dictionary.Add throws ArgumentException if one property is set twice on the same
                // placeholder, unlike the update path, which keeps the last value.
                this.InitValues.Add(propertyName, value);
            }
        }

        object IUpdatable.GetResource(IQueryable query, string fullTypeName)
        {
            object result = null;
            // Takes the first non-null element of the query and reads no further elements.
            System.Collections.IEnumerator ienList = query.GetEnumerator();
            while (ienList.MoveNext())
            {
                if (ienList.Current != null)
                {
                    result = ienList.Current;
                    break;
                }
            }

            if (result == null)
            {
                throw (new DataServiceException(404, "Resource not found"));
            }

            // A null fullTypeName skips the check; otherwise the exact runtime type name must
            // match, so an object of a derived type is also rejected.
            if ((fullTypeName != null) && (!fullTypeName.Equals(result.GetType().FullName)))
            {
                throw (new DataServiceException());
            }
            return result;
        }

        object IUpdatable.GetValue(object targetResource, string propertyName)
        {
            return targetResource.GetType().GetProperty(propertyName).GetValue(targetResource, null);
        }

        void IUpdatable.RemoveReferenceFromCollection(object targetResource, string propertyName, object resourceToBeRemoved)
        {
            throw new NotImplementedException();
        }

        abstract protected object CreateResource(string containerName, string fullTypeName, Dictionary<string, object> initValues);

        object IUpdatable.ResetResource(object resource)
        {
            throw new NotImplementedException();
        }

        object IUpdatable.ResolveResource(object resource)
        {
            // A placeholder resolves only after SaveChanges has built its object; any other
            // resource is returned as it is.
            if (resource is PendingCreateOperation)
            {
                if (((PendingCreateOperation)resource).CreatedObject == null)
                {
                    throw new DataServiceException("Cannot resolve resource");
                }
                return ((PendingCreateOperation)resource).CreatedObject;
            }

            return resource;
        }

        void IUpdatable.SaveChanges()
        {
            try
            {
                // Creates run before updates, each in queue order, and an exception from one skips
                // all the rest.
                if (pendingCreateOperations != null)
                {
                    foreach (PendingCreateOperation op in pendingCreateOperations)
                    {
                        op.CreatedObject = this.CreateResource(op.ContainerName, op.FullTypeName, op.InitValues);
                    }
                }
                if (pendingSetOperations != null)
                {
                    foreach (var operation in pendingSetOperations)
                    {
                        // The subclass receives every changed property of one object in a single
                        // call, keyed by property name.
                        this.SetValue(operation.Key.GetType(), operation.Key, operation.Value);
                    }
                }
            }
            finally
            {
                // Both queues are emptied even when saving throws, so a failed batch is not
                // repeated by the next SaveChanges.
                if (pendingCreateOperations != null)
                {
                    pendingCreateOperations.Clear();
                }
                if (pendingSetOperations != null)
                {
                    pendingSetOperations.Clear();
                }
            }
        }

        void IUpdatable.SetReference(object targetResource, string propertyName, object propertyValue)
        {
            throw new NotImplementedException();
        }

        private List<PendingCreateOperation> pendingCreateOperations;
        /// <summary>
        /// Keyed by the target object itself through its Equals and GetHashCode, so repeated
        /// changes to one object merge into one entry.
        /// </summary>
        Dictionary<object, Dictionary<string, object>> pendingSetOperations;

        protected abstract void SetValue(System.Type targetType, object targetResource, Dictionary<string, object> setPropertyValues);

        void IUpdatable.SetValue(object targetResource, string propertyName, object propertyValue)
        {
            // Exact type test; values for a placeholder go into its InitValues and not into the
            // update queue.
            if (targetResource.GetType() == typeof(PendingCreateOperation))
            {
                ((PendingCreateOperation)targetResource).AddValue(propertyName, propertyValue);
            }
            else
            {
                if (pendingSetOperations == null)
                {
                    pendingSetOperations = new Dictionary<object, Dictionary<string, object>>();
                }
                Dictionary<string, object> setPropertyValues;
                if (!pendingSetOperations.TryGetValue(targetResource, out setPropertyValues))
                {
                    setPropertyValues = new Dictionary<string, object>();
                    pendingSetOperations.Add(targetResource, setPropertyValues);
                }
                // Assigning through the indexer keeps the later value, so setting Name to 'a' and
                // then to 'b' saves 'b'.
                setPropertyValues[propertyName] = propertyValue;
            }
        }

        #endregion
    }
}
