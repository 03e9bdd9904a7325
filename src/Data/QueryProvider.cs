/*
 * Executes a Query<ObjType> in two steps. First it collects the simple comparisons in the tree and
 * hands them to GetData, so a subclass can fetch only the matching rows from its source. The
 * returned IQueryable then replaces the Query root, and that data's own provider runs the whole
 * tree, so every filter is applied again in memory.
 */
using System.Collections.Generic;
using System.Linq;

using System.Linq.Expressions;

namespace CDDataService.Data
{
    //[For a description of iQueryable please see http://msdn.microsoft.com/en-us/library/bb763047.aspx and
    // http://msdn.microsoft.com/en-us/library/bb907638.aspx]

    internal class BinaryExpressionFinder : ExpressionVisitor
    {
        private List<BinaryExpression> whereExpressions = new List<BinaryExpression>();

        internal List<BinaryExpression> GetEquals(Expression expression)
        {
            this.Visit(expression);
            return whereExpressions;
        }

        /// <summary>
        /// Comparisons are recorded without visiting their operands. An OrElse subtree is skipped
        /// entirely, so comparisons under || never reach GetData, while those under &amp;&amp; are
        /// reached through base.VisitBinary.
        /// </summary>
        protected override Expression VisitBinary(BinaryExpression be)
        {
            switch (be.NodeType)
            {
                case ExpressionType.Equal:
                case ExpressionType.GreaterThan:
                case ExpressionType.GreaterThanOrEqual:
                case ExpressionType.LessThan:
                case ExpressionType.LessThanOrEqual:
                    {
                        whereExpressions.Add(be);
                        return be;
                    }
                case ExpressionType.OrElse:
                    return be;
            }
            return base.VisitBinary(be);
        }
    }

    public abstract class BinaryExpressionFinderQueryProvider<ObjType> : Data.QueryProvider
    {
        protected abstract IQueryable GetData(List<BinaryExpression> expressions);

        public override object Execute(Expression expression, bool isEnumerable)
        {
            BinaryExpressionFinder finder = new BinaryExpressionFinder();
            List<BinaryExpression> expressions = finder.GetEquals(expression);

            IQueryable data = this.GetData(expressions);
            ExpressionTreeModifier treeCopier =
              new ExpressionTreeModifier(data, typeof(ObjType));
            Expression newExpressionTree = treeCopier.CopyAndModify(expression);

            // A sequence request gets a lazy query over the data, while a scalar operator such as
            // Count or First runs at once.
            if (isEnumerable)
            {
                return data.Provider.CreateQuery(newExpressionTree);
            }
            else
            {
                return data.Provider.Execute(newExpressionTree);
            }
        }
    }
}
