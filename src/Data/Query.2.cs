using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Linq;
using System.Reflection;

namespace CDDataService.Data
{
    /// <summary>
    /// Generic IQueryable where the element type and query tree are provided.
    /// The provider is an instance of a class derived from BinaryExpressionFinderQueryProvider.
    /// </summary>
    /// <typeparam name="TData">The element type of the query.</typeparam>
    public class Query<TData> : IQueryable<TData>, IOrderedQueryable<TData>
    {
        /// <summary>
        /// Constructor.
        /// 
        /// The following initializes the Expression value so it appears without a value. If the value is blank then
        /// a NullReferenceException is thrown by this class.
        /// </summary>
        /// <param name="provider">The provider for the queryable.</param>
        public Query(QueryProvider provider)
        {
            // The root query is a constant node holding itself; ExpressionTreeModifier later swaps
            // that node for real data.
            this.Provider = provider;

            // This will make the expression tree be
            // of the form  ((value)qcacheQueryInstance).Rows
            this.Expression = Expression.Constant(this);
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="provider">The provider for the queryable.</param>
        /// <param name="expression">The current expression tree.</param>
        public Query(QueryProvider provider, Expression expression)
        {
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }
            if (expression == null)
            {
                throw new ArgumentNullException("expression");
            }
            // The expression must yield IQueryable of TData, so operators that change the element
            // type have to go through CreateQuery of the new type.
            if (!typeof(IQueryable<TData>).IsAssignableFrom(expression.Type))
            {
                throw new ArgumentOutOfRangeException("expression");
            }

            this.Provider = provider;
            this.Expression = expression;
        }

        /// <summary>
        /// Gets the provider for the queryable.
        /// </summary>
        /// <value>IQeuryProvider for the query.</value>
        public IQueryProvider Provider { get; private set; }

        /// <summary>
        /// Gets the expression tree for the queryable.
        /// </summary>
        /// <value>Expression for the query.</value>
        public Expression Expression { get; private set; }

        /// <summary>
        /// Gets the element type for the queryable.
        /// </summary>
        /// <value>The element type of the queryable.</value>
        public Type ElementType
        {
            get
            {
                return typeof(TData);
            }
        }

        /// <summary>
        /// Gets the enumerator for the queryable.
        /// </summary>
        /// <returns>Enumerator for the queryable.</returns>
        public IEnumerator<TData> GetEnumerator()
        {
            // Each enumeration runs the provider again; results are not cached between
            // enumerations.
            return Provider.Execute<IEnumerable<TData>>(this.Expression).GetEnumerator();
        }

        /// <summary>
        /// Gets the enumerator for the queryable.
        /// </summary>
        /// <returns>Enumerator for the query.</returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return Provider.Execute<IEnumerable>(this.Expression).GetEnumerator();
        }
    }
}
