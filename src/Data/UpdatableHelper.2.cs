using System;
using System.Collections.Generic;
using System.Collections;
using System.Data.Services;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace CDDataService.Data
{
    /// <summary>
    /// Base updatable helper for WCF Data Services that helps with object creation and
    /// modification methods already implemented.. These methods include:
    /// 
    /// CreateResource
    /// SetValue
    /// 
    /// Implementers must read the templated information on how to implement this class for the
    /// specific service and implement the next methods.
    /// 
    /// DeleteResource
    /// 
    /// If the service allows object/table/etc deletions.  The client very likely will
    /// not like calling this method unless the object is actually deleted out of the 
    /// data store for that specific type.
    /// 
    /// GetResource
    /// 
    /// This is the method where query information can be filled in via the Query Provider and Query<T>
    /// IQueryable object as long as a switch is done between the results of the providers query results 
    /// and the GetResource override in the actual service.
    /// 
    /// GetValue
    /// 
    /// This method simply gets the current value based on the resource object and property name.
    /// </summary>
    public abstract class UpdatableHelper : IUpdatable
    {
        #region IUpdatable implementations

        /// <summary>
        /// Implements the IUpdatable interface method. For now, throw 
        /// a NotSupportedException.  
        /// </summary>
        /// <param name="targetResource">The instance of the resource being
        /// referenced.</param>
        /// <param name="propertyName">The name of the key reference template instance.</param>
        /// <param name="resourceToBeAdded">The other object being referenced in the 
        /// template.</param>
        void IUpdatable.AddReferenceToCollection(object targetResource, string propertyName, object resourceToBeAdded)
        {
            // Not supported
            throw new NotSupportedException();
        }

        /// <summary>
        /// Implements the IUpdatable interface method. Clears the changes
        /// made to the context.  For now, this method does nothing.
        /// </summary>
        void IUpdatable.ClearChanges()
        {
        }

        /// <summary>
        /// Implements the IUpdatable interface method. Creates a new class that contains
        /// the container name and type to create.  The class is PendingCreateOperation
        /// and allows for all specific details of the changes to be committed inside the
        /// SaveChanges management method.
        /// </summary>
        /// <param name="containerName">The container name to create, generally the RowsTable, Columns,
        /// Cells, Files, etc.</param>
        /// <param name="fullTypeName">The Assembly Qualified type to create.</param>
        /// <returns>An object of type PendingCreateOperation</returns>
        object IUpdatable.CreateResource(string containerName, string fullTypeName)
        {
            // The list is made on first use and cleared, but kept, after each SaveChanges.
            if (this.pendingCreateOperations == null)
            {
                this.pendingCreateOperations = new List<PendingCreateOperation>();
            }

            // A placeholder is returned at once; the real object exists only after SaveChanges
            // calls the abstract CreateResource.
            PendingCreateOperation pco = new PendingCreateOperation(containerName, fullTypeName);
            this.pendingCreateOperations.Add(pco);
            return pco;
        }
        
        /// <summary>
        /// Implementes the IUpdatable interface method.  At this time it is suggested
        /// that derived classes provide a no-op functioning for this method, there is no telling
        /// from the client on behalf of which calls it will be placed but it likely is intended
        /// to act as a transaction rollback.  For now, do nothing.
        /// </summary>
        /// <param name="targetResource">Target resource to delete.</param>
        public virtual void DeleteResource(object targetResource)
        {
        }

        /// <summary>
        /// Implements the IUpdatable interface method. Returns the first non-null item of the query
        /// and throws a DataServiceException if there is none or its type does not match the
        /// requested type.
        /// </summary>
        /// <param name="query">The query parses earilier in the query service.
        /// This queries the underlying data store for whatever the query contains.</param>
        /// <param name="fullTypeName">The full name type that the result should contain.</param>
        /// <returns>The object resulting from the query.</returns>
        object IUpdatable.GetResource(IQueryable query, string fullTypeName)
        {
            object result = null;
            // Scans for the first non-null element; any later elements are ignored.
            IEnumerator ienList = query.GetEnumerator();
            while(ienList.MoveNext())
            {
                if(ienList.Current != null)
                {
                    result = ienList.Current;
                    break;
                }
            }

            // A query with no non-null element finds no resource.
            if (result == null)
            {
                throw new DataServiceException(404, "Resource not found");
            }

            // The name is compared with the result's FullName, not its assembly-qualified name.
            if (fullTypeName != null && !fullTypeName.Equals(result.GetType().FullName))
            {
                // Throw an exception if the identifier is not proper
                throw new DataServiceException();
            }
            return result;
        }

        /// <summary>
        /// Implements the IUpdatable interface method.  This method simply Gets the
        /// value based on the target resource and the proeprty name.
        /// </summary>
        /// <param name="targetResource">Target column, field, cell, qualified row, etc from
        /// the query service, and from the database query.</param>
        /// <param name="propertyName">The property name in Column, Rows, Field
        /// type derivitive. Typically one of: Id, Name, Value</param>
        /// <returns>The value from the target resource.</returns>
        object IUpdatable.GetValue(object targetResource, string propertyName)
        {
            // Reflection finds only public properties by exact name; an unknown name makes pi null
            // and throws here.
            Type t = targetResource.GetType();
            PropertyInfo pi = t.GetProperty(propertyName);
            return pi.GetValue(targetResource, null);
        }

        /// <summary>
        /// Implements the IUpdatable interface method. For now, throw 
        /// a NotSupportedException.  
        /// </summary>
        /// <param name="targetResource">The instance of the resource being
        /// referenced.</param>
        /// <param name="propertyName">The name of the key reference template instance.</param>
        /// <param name="resourceToBeRemoved">The other object being referenced in the 
        /// template.</param>
        void IUpdatable.RemoveReferenceFromCollection(object targetResource, string propertyName, object resourceToBeRemoved)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Implements the IUpdatable interface method. For now, throw 
        /// a NotSupportedException.  
        /// </summary>
        /// <param name="resource">The resource to reset.</param>
        /// <returns>Nothing.</returns>
        object IUpdatable.ResetResource(object resource)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Implements the IUpdatable interface method. If the resource type is
        /// PendingCreateOperation, validate and possibly throw or attempt to return
        /// the actual resource. If it is not, simply return the passed in resource.
        /// </summary>
        /// <param name="resource">Resource to resolve.</param>
        /// <returns>Resolved resource.</returns>
        object IUpdatable.ResolveResource(object resource)
        {
            // A placeholder resolves only after SaveChanges has filled CreatedObject.
            if(resource is PendingCreateOperation)
            {
                if (((PendingCreateOperation)resource).CreatedObject == null)
                {
                    throw new DataServiceException("Cannot resolve resource");
                }

                return ((PendingCreateOperation)resource).CreatedObject;
            }

            return resource;
        }

        /// <summary>
        /// Implements the IUpdatable interface method.
        /// 
        /// This method is the meat of the implementation.  If any pending create operations or pending
        /// set operations are present, those operations will begin processing after this method is called.
        /// </summary>
        void IUpdatable.SaveChanges()
        {
            try
            {
                if (this.pendingCreateOperations != null)
                {
                    // Creates run before property sets, so sets recorded in the same batch see the
                    // new objects.
                    foreach (PendingCreateOperation pco in this.pendingCreateOperations)
                    {
                        pco.CreatedObject = CreateResource(pco.ContainerName,
                            pco.FullTypeName, pco.InitValues);
                    }
                }

                if (this.pendingSetOperations != null)
                {
                    foreach (KeyValuePair<object, Dictionary<string, object>> operation in this.pendingSetOperations)
                    {
                        // Each target gets one call with all its changed properties; the target's
                        // runtime type is passed so derived classes can dispatch.
                        SetValue(operation.Key.GetType(), operation.Key, operation.Value);
                    }
                }
            }
            finally
            {
                // Pending work is cleared even when a create or set throws, so a failed batch is
                // dropped and not retried.
                if (this.pendingCreateOperations != null)
                {
                    this.pendingCreateOperations.Clear();
                }

                if (this.pendingSetOperations != null)
                {
                    this.pendingSetOperations.Clear();
                }
            }
        }

        /// <summary>
        /// Implements the IUpdatable interface method. For now, throw 
        /// a NotSupportedException.  
        /// </summary>
        /// <param name="targetResource">The instance of the resource being
        /// referenced.</param>
        /// <param name="propertyName">The name of the key reference template instance.</param>
        /// <param name="propertyValue">The other object being referenced in the 
        /// template.</param>
        void IUpdatable.SetReference(object targetResource, string propertyName, object propertyValue)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Implements the IUpdatable interface method.  This method detects
        /// whether or not to call the SetValue for a PendingCreateOperation
        /// type, otherwise it places the new value in the pendingSetOperations
        /// collection where the target resource and the property name are the keys and
        /// the new value is the data to set the value of on save.
        /// </summary>
        /// <param name="targetResource">The resource to set the value of.</param>
        /// <param name="propertyName">The property to set value on.</param>
        /// <param name="propertyValue">The new value.</param>
        void IUpdatable.SetValue(object targetResource, string propertyName, object propertyValue)
        {
            Type t = targetResource.GetType();
            // Only an exact PendingCreateOperation type goes to initial values; everything else is
            // queued as an update.
            if (t == typeof(PendingCreateOperation))
            {
                PendingCreateOperation pco = (PendingCreateOperation)targetResource;
                pco.AddValue(propertyName, propertyValue);
            }
            else
            {
                if (this.pendingSetOperations == null)
                {
                    this.pendingSetOperations = new Dictionary<object, Dictionary<string, object>>();
                }

                Dictionary<string, object> changes;
                // Resources are keyed by their own Equals and GetHashCode, so equal objects share
                // one change set.
                if (!(this.pendingSetOperations.TryGetValue(targetResource, out changes)))
                {
                    changes = new Dictionary<string, object>();
                    this.pendingSetOperations.Add(targetResource, changes);
                }

                // A later set of the same property replaces the earlier value, so the last write
                // wins.
                changes[propertyName] = propertyValue;
            }
        }

        #endregion

        /// <summary>
        /// Creates the resource in the data store. This has specific details on the typing, the updatable
        /// helper already has this information because we can hit the server and check table columns
        /// for desired changes set, and get back up the types and all in the data store. Pending Create
        /// operations must be batched and performed in here, so the updatable helper helps not much
        /// with this one, at least for now.
        /// </summary>
        /// <param name="containerName">The container name, Rows, Column, Field, Cell, etc.</param>
        /// <param name="fullTypeName">The assembly qualified type name to create.</param>
        /// <param name="initValues">The initialization parameters.</param>
        /// <returns>Specific object instance type.</returns>
        protected abstract object CreateResource(string containerName, string fullTypeName,
            Dictionary<string, object> initValues); 

        /// <summary>
        /// Sets the value in the persistent data store based on the type of object passed in as the 
        /// target resource. This cannot be generically handled here simply because of the amount of
        /// specific parameters each sub-class of this abstract class contains. The main method however
        /// in here gathers one of the target resource, the property to set, and the value to set and can
        /// call here, whereas the heavyweight commit should go.
        /// </summary>
        /// <param name="targetType">The type of the target resource.</param>
        /// <param name="targetResource">The target resource.</param>
        /// <param name="setPropertyValues">The properties and values to set.</param>
        protected abstract void SetValue(Type targetType, object targetResource,
            Dictionary<string, object> setPropertyValues);

#region Private Class PendingCreateOperation

        /// <summary>
        /// Private class inside this class that is holder for create operations that will only happen
        /// during the SaveChanges method.
        /// </summary>
        private class PendingCreateOperation
        {
            /// <summary>
            /// Initialized the container name, type, and list of initial values.
            /// </summary>
            /// <param name="containerName">Container of the object: Cells, Rows, Columns, Files,
            /// Names, etc.</param>
            /// <param name="fullTypeName">Assembly Qualified type name of the object.</param>
            public PendingCreateOperation(string containerName, string fullTypeName)
            {
                this.ContainerName = containerName;
                this.FullTypeName = fullTypeName;
                this.InitValues = new Dictionary<string, object>();
            }

            /// <summary>
            /// Gets the container name.
            /// </summary>
            /// <value>The name of the container of the resource operation.</value>
            public string ContainerName { get; private set; }

            /// <summary>
            /// Gets the full type name, an assembly qualified name of the object created.
            /// </summary>
            /// <value>The assembly qualified type name to create.</value>
            public string FullTypeName { get; private set; }

            /// <summary>
            /// Gets the initialization parameters of the create operation.
            /// </summary>
            /// <value>The initialization parameters passed in as a dictionary.</value>
            public Dictionary<string, object> InitValues { get; private set; }

            /// <summary>
            /// The actual created object, this is set on SaveChanges.
            /// </summary>
            public object CreatedObject;

            /// <summary>
            /// Adds the value to the initialization parameters.
            /// </summary>
            /// <param name="propertyName">The property name to associate with the value.</param>
            /// <param name="value">The value to add to the initialization parameters.</param>
            public void AddValue(string propertyName, object value)
            {
                // Dictionary.Add throws if the same property is set twice on one pending create.
                this.InitValues.Add(propertyName, value);
            }
        }

#endregion

#region Data Structures/Objects/Types

        /// <summary>
        /// List of pending create operations, cleared in SaveChanges.
        /// </summary>
        private List<PendingCreateOperation> pendingCreateOperations;

        /// <summary>
        /// Dictionary of pending set operations. The dictionary is keyed by the target
        /// resource and each of those has a dictionary of the property names and the
        /// wanted set values.
        /// </summary>
        private Dictionary<object, Dictionary<string, object>> pendingSetOperations;

#endregion
    }
}
