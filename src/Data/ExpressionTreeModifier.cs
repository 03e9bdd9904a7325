/*
 * Rewrites a query's expression tree so that its root, the Query<T> constant, becomes a real data
 * collection. ExpressionVisitor passes every other node through unchanged, so the same operators
 * can then run on that collection's own provider.
 */
using System;

using System.Linq.Expressions;

namespace CDDataService.Data
{
    //[For a description of iQueryable please see http://msdn.microsoft.com/en-us/library/bb763047.aspx and
    // http://msdn.microsoft.com/en-us/library/bb907638.aspx]

    internal class ExpressionTreeModifier : ExpressionVisitor
    {
        private object collection;
        private Type elementType;

        internal ExpressionTreeModifier(object collection, Type elementType)
        {
            this.collection = collection;
            this.elementType = elementType;
        }

        internal Expression CopyAndModify(Expression expression)
        {
            return this.Visit(expression);
        }

        protected override Expression VisitConstant(ConstantExpression c)
        {
            // Compares against the exact constructed type, so only a Query<elementType> root is
            // swapped and other constants stay as they are.
            if (c.Type == typeof(Query<>).MakeGenericType(this.elementType))
            {
                return Expression.Constant(collection);
            }

            return c;
        }
    }

}
