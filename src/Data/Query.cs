/*
 * Provides a custom LINQ source in which Query<TData> holds only an expression tree and a
 * provider. Each operator such as Where builds a new Query around a larger tree through the
 * provider's CreateQuery. Nothing runs until the query is enumerated or a scalar is requested. At
 * that point the tree goes to QueryProvider.Execute with a flag saying whether a sequence is
 * wanted. TypeSystem finds the element type needed to build the right Query<> at run time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Linq.Expressions;

namespace CDDataService.Data
{
    //[For a description of iQueryable please see http://msdn.microsoft.com/en-us/library/bb763047.aspx and
    // http://msdn.microsoft.com/en-us/library/bb907638.aspx]

    public class Query<TData> : IQueryable<TData>, IOrderedQueryable<TData>
    {
        #region constructors

        /// <summary>
        /// Root query: its expression is a constant holding this instance, which a provider later
        /// finds and replaces with the real data.
        /// </summary>
        public Query(QueryProvider provider)
        {
            this.Provider = provider;
            this.Expression = Expression.Constant(this);
        }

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

            // The tree must produce a sequence of TData, for example an IQueryable<TData>; a tree
            // that yields a scalar is rejected.
            if (!typeof(IQueryable<TData>).IsAssignableFrom(expression.Type))
            {
                throw new ArgumentOutOfRangeException("expression");
            }

            this.Provider = provider;
            this.Expression = expression;
        }

        #endregion

        #region IQueryable Members

        public IQueryProvider Provider { get; private set; }

        public Expression Expression { get; private set; }

        public Type ElementType
        {
            get { return typeof(TData); }
        }

        public IEnumerator<TData> GetEnumerator()
        {
            return this.Provider.Execute<IEnumerable<TData>>(this.Expression).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.Provider.Execute<System.Collections.IEnumerable>(this.Expression).GetEnumerator();
        }
        #endregion
    }

    public abstract class QueryProvider : IQueryProvider
    {
        #region IQueryProvider Members
        public abstract object Execute(Expression expression, bool isEnumerable);

        public IQueryable CreateQuery(Expression expression)
        {
            // Non-generic path used when the element type is known only at run time; for a tree of
            // type IQueryable<int>, the element type is int, which gives a Query<int>.
            Type elementType = TypeSystem.GetElementType(expression.Type);
            try
            {
                return (IQueryable)Activator.CreateInstance(typeof(Query<>).MakeGenericType(elementType),
                  this, expression);
            }
            catch (System.Reflection.TargetInvocationException tie)
            {
                // Rethrows the constructor's own exception, such as ArgumentOutOfRangeException,
                // in place of the reflection wrapper.
                throw tie.InnerException;
            }
        }

        IQueryable<TResult> IQueryProvider.CreateQuery<TResult>(Expression expression)
        {
            return new Query<TResult>(this, expression);
        }

        object IQueryProvider.Execute(Expression expression)
        {
            return this.Execute(expression, false);
        }

        TResult IQueryProvider.Execute<TResult>(Expression expression)
        {
            // Decided by the type's name, so only IEnumerable<T> or the non-generic IEnumerable
            // set the flag; a TResult of List<T> or IQueryable<T> gives false.
            bool isEnumerable = (typeof(TResult).Name == "IEnumerable`1" ||
                           typeof(TResult).Name == "IEnumerable");

            return (TResult)this.Execute(expression, isEnumerable);
        }
        #endregion
    }

    internal static class TypeSystem
    {
        internal static Type GetElementType(Type seqType)
        {
            Type ienum = FindIEnumerable(seqType);
            if (ienum == null) return seqType;
            return ienum.GetGenericArguments()[0];
        }

        private static Type FindIEnumerable(Type seqType)
        {
            // A string is excluded so that it counts as a single value, not as a sequence of char.
            if (seqType == null || seqType == typeof(string))
                return null;
            if (seqType.IsArray)
                return typeof(IEnumerable<>).MakeGenericType(seqType.GetElementType());
            // For List<int>, the argument int gives IEnumerable<int>, which List<int> implements,
            // so that interface is returned.
            if (seqType.IsGenericType)
            {
                foreach (Type arg in seqType.GetGenericArguments())
                {
                    Type ienum = typeof(IEnumerable<>).MakeGenericType(arg);
                    if (ienum.IsAssignableFrom(seqType))
                    {
                        return ienum;
                    }
                }
            }
            // Otherwise searches the implemented interfaces and then the base class, recursively.
            // A type with no match yields null, and GetElementType then returns the type itself.
            Type[] ifaces = seqType.GetInterfaces();
            if (ifaces != null && ifaces.Length > 0)
            {
                foreach (Type iface in ifaces)
                {
                    Type ienum = FindIEnumerable(iface);
                    if (ienum != null) return ienum;
                }
            }
            if (seqType.BaseType != null && seqType.BaseType != typeof(object))
            {
                return FindIEnumerable(seqType.BaseType);
            }
            return null;
        }
    }
}
