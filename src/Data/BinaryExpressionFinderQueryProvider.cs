using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace CDDataService.Data
{
    /// <summary>
    /// Class that provides query execution for the entire query after gathering the equal statements in the
    /// current query tree.
    /// </summary>
    /// <typeparam name="ObjType">The type of the query, this should not be the IEnumerable type.</typeparam>
    public abstract class BinaryExpressionFinderQueryProvider<ObjType> : QueryProvider
    {
        /// <summary>
        /// Execute non-enumerable and non-loosely typed queries.
        /// </summary>
        /// <param name="expression">The Expression tree to execute against.</param>
        /// <param name="isEnumerable">True if the query should be considered IEnumerable</param>
        /// <returns>The evaluated results of the query.</returns>
        public override object Execute(Expression expression, bool isEnumerable)
        {
            //Gathers all equals in the query for use in evaluating the query in the provider
            //implementation.
            BinaryExpressionFinder finder = new BinaryExpressionFinder();
            // Despite the name, the list also holds greater-than and less-than comparisons.
            List<BinaryExpression> expressions = finder.GetEquals(expression);

            //Get data implementation
            IQueryable setToModify = GetData(expressions);

            //Replace the query node with the different queryable that is built based on the equals.
            ExpressionTreeModifier modifier = new ExpressionTreeModifier(setToModify, typeof(ObjType));
            // The whole original query, with every operator, is replayed on the returned data
            // through its own provider.
            Expression copy = modifier.CopyAndModify(expression); 

            if (isEnumerable)
            {
                // CreateQuery returns a deferred queryable; enumerating it runs the rest of the
                // query.
                return setToModify.Provider.CreateQuery(copy);
            }
            else
            {
                // Scalar operators such as Count or First run right away on the replaced source.
                return setToModify.Provider.Execute(copy);
            }
        }

        /// <summary>
        /// Class specific implementation of the method to gather the data from some data store.  This could
        /// be passed to a one of the CDNetWrapper objects or a FilterClass, etc.  The binary expressions provided to this
        /// method are only those Equal binary expressions found in the query, any unused binary expressions
        /// in the query are passed up the IQueryable stack and only operated on at the top of the stack.  This can potentially be
        /// really bad because the client is consuming everything asked of the provider here.  In this case, a Fast enough
        /// networking protocol is almost required for quick query replies over the network or object querying needs to be done in process
        /// so memory references only are passed around (discouraged).
        /// </summary>
        /// <param name="expressions">The list of Binary expressions beneath and up the stack from here in the query tree
        /// that have Equal expression type.</param>
        /// <returns>The query results of the class specific implementation.</returns>
        protected abstract IQueryable GetData(List<BinaryExpression> expressions);
    }
}
