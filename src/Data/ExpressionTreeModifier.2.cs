using System;
using System.Linq;
using System.Linq.Expressions;

namespace CDDataService.Data
{
    /// <summary>
    /// Helper class that simply find the BinaryExpression nodes of the provided Expression.
    /// To use this class, create an instance with the returned IQueryable object, and pass in
    /// the Expression to modify to the CopyAndModify method.
    /// </summary>
    internal class ExpressionTreeModifier : ExpressionVisitor
    {
        /// <summary>
        /// The queryable that replaces the Query placeholder constant in the copied tree.
        /// </summary>
        private object collection;
        private Type elementType;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="collection">The new collection to place in the new expression tree.</param>
        /// <param name="elementType">The element type of the modified expression tree.</param>
        internal ExpressionTreeModifier(object collection, Type elementType)
        {
            this.collection = collection;
            this.elementType = elementType;
        }

        /// <summary>
        /// Copies the provided Expression and modifies it. In this specific case, the ExpressionTree
        /// has any constant value of type Query replaced with a constant Expression
        /// containing the new collection value.
        /// </summary>
        /// <param name="expression">Expression to search and modify..</param>
        /// <returns>Copy of the provided expression but with the new collection inserted.</returns>
        internal Expression CopyAndModify(Expression expression)
        {
            // ExpressionVisitor rebuilds only the nodes that change, so the tree passed in is left
            // as it is.
            return this.Visit(expression);
        }

        /// <summary>
        /// Visits the expressions and places the new collection value in the expression tree.
        /// </summary>
        /// <param name="c">The constant value expression to modify.</param>
        /// <returns>The modified expression.</returns>
        protected override Expression VisitConstant(ConstantExpression c)
        {
            // Matches Query of exactly elementType; Query constants of any other element type are
            // left in place.
            if (c.Type == typeof(Query<>).MakeGenericType(elementType)) 
            {
                // The constant takes collection's runtime type, which must fit where the Query
                // constant was used or the rebuilt tree throws.
                return Expression.Constant(collection);
            }
            return c;
        }
    }
}
