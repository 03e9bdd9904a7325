using System.Collections.Generic;
using System.Linq.Expressions;

namespace CDDataService.Data
{
    /// <summary>
    /// Helper class that simply find the BinaryExpression nodes of the provided Expression.
    /// To use this class, create an instance, and pass in the Expression to search to the GetEquals
    /// method.
    /// </summary>
    internal class BinaryExpressionFinder : ExpressionVisitor
    {
        /// <summary>
        /// Collected across Visit calls, so a finder should be used for one expression only.
        /// </summary>
        private List<BinaryExpression> whereExpressions = new List<BinaryExpression>();

        /// <summary>
        /// Gets all Equal BinaryExpressions found within the provided Expression.
        /// </summary>
        /// <param name="expression">The Expression to search.</param>
        /// <returns>A List containing all the Equal BinaryExpressions found in the provided
        /// expression.</returns>
        internal List<BinaryExpression> GetEquals(Expression expression)
        {
            this.Visit(expression);
            return whereExpressions;
        }

        /// <summary>
        /// Visits each Expression, for this implementation visit only
        /// inspects Binary Expressions and adds them to the internal list of
        /// BinaryExpression objects.
        /// </summary>
        /// <param name="be">The BinaryExpression to visit.</param>
        /// <returns>Base class implemenation.</returns>
        protected override Expression VisitBinary(BinaryExpression be)
        {
            // Comparison nodes are collected but their operands are not visited, so comparisons
            // nested inside them are not gathered.
            switch (be.NodeType)
            {
                case ExpressionType.Equal:
                case ExpressionType.GreaterThan:
                case ExpressionType.GreaterThanOrEqual:
                case ExpressionType.LessThan:
                case ExpressionType.LessThanOrEqual:
                    this.whereExpressions.Add(be);
                    return be;
                case ExpressionType.OrElse:
                    // OrElse is returned without visiting, so comparisons under an OR are never
                    // collected and never narrow the data.
                    return be;
            }
            return base.VisitBinary(be);
        }
    }
}
