using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Linq;

namespace CDDataService.Data
{
    /// <summary>
    /// The base abstract class for query providers based on IQueryable.  This layer 
    /// takes care of translating typed query provider functions, executing the
    /// query as an enumerable or as a single value depending on the context.  
    /// </summary>
    public abstract class QueryProvider : IQueryProvider
    {
        /// <summary>
        /// Execute non-enumerable and non-loosely typed queries.
        /// 
        /// T represents the value type expected by the query; this can be
        /// any enumerable type, including IQueryable{T}.
        /// </summary>
        /// <typeparam name="T">The type of the expression.</typeparam>
        /// <param name="expression">The expression tree.</param>
        /// <returns>Result of the query.</returns>
        T IQueryProvider.Execute<T>(Expression expression)
        {
            // Compares type names, so only IEnumerable and IEnumerable`1 take the enumerable path;
            // IQueryable of T and other sequence types go through the single-value path.
            bool isEnumerable = (typeof(T).Name == "IEnumerable`1" || typeof(T).Name == "IEnumerable");
            // The provider's result is cast to T without checking, so a mismatch throws
            // InvalidCastException here.
            return (T)this.Execute(expression, isEnumerable);
        }

        /// <summary>
        /// Execution for loosely typed queries.
        /// This ultimate form of the query doesn't have to be <see cref="IQueryable{T}"/>.
        /// </summary>
        /// <param name="expression">The expression tree.</param>
        /// <returns>Result of the query.</returns>
        object IQueryProvider.Execute(Expression expression)
        {
            // Loosely typed execution always takes the single-value path.
            return this.Execute(expression, false);
        }

        /// <summary>
        /// Create a generic IQueryable to represent the proper query. This takes 
        /// the passed in <see cref="System.Linq.Expressions.Expression"/> and wraps
        /// the query properly so it preserves the type of the actual query data
        /// being queried.
        /// </summary>
        /// <param name="expression">The Expression tree representing the query.</param>
        /// <returns>The new generic IQueryable object.</returns>
        public IQueryable CreateQuery(Expression expression)
        {
            // For an expression typed IQueryable of Row, the element type is Row; a non-sequence
            // type is used as is.
            Type elementType = TypeSystem.GetElementType(expression.Type);

            try
            {
                Type queryType = typeof(Query<>).MakeGenericType(elementType);
                // Reflection wraps constructor errors in TargetInvocationException; the catch
                // rethrows the inner exception so callers see the argument error itself.
                return (IQueryable)Activator.CreateInstance(queryType, 
                    new object[] { this, expression });
            }
            catch (TargetInvocationException tie)
            {
                // Rethrowing this way resets the inner exception's stack trace.
                throw tie.InnerException;
            }
        }

        /// <summary>
        /// Create a TResult to represent the proper query.  This wraps the provided
        /// Expression in a new TResult (of type string) and passes it back to the caller
        /// as an IQueryable object.
        /// </summary>
        /// <typeparam name="TResult">The specific type to use for the query.</typeparam>
        /// <param name="expression">The Expression tree to wrap in a new query.</param>
        /// <returns>The IQueryable object.</returns>
        IQueryable<TResult> IQueryProvider.CreateQuery<TResult>(Expression expression)
        {
            // Unlike the non-generic overload, errors here come straight from the Query
            // constructor.
            return new Query<TResult>(this, expression);
        }

        /// <summary>
        /// When every CDNetWrapper query provider is built in CDDataService, it will be 
        /// passed an IQueryable with a query in the query tree.  The following command 
        /// will execute that query and give it to all of the subsequent queryable
        /// operators that are a part of this instance of the Query Provider created for
        /// CDDataService.
        /// </summary>
        /// <param name="expression">Expression tree to investigate.</param>
        /// <param name="isEnumerable">Flag that indicates if the query should be Enumerated.</param>
        /// <returns>The result of the provider's Execute operation.</returns>
        public abstract object Execute(Expression expression, bool isEnumerable);
    }
}
