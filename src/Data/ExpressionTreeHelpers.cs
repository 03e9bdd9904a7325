/*
 * Pulls out the constant that a single comparison node tests against a named member, so a query
 * provider can read filter values such as x.Id == 5 from a LINQ expression tree. The private
 * overloads try one operand order and then the reverse. The public generic wrappers cast the found
 * value into a ref parameter and report whether one was found.
 */
using System;

using System.Linq.Expressions;

namespace CDDataService.Data
{
    //[For a description of iQueryable please see http://msdn.microsoft.com/en-us/library/bb763047.aspx and
    // http://msdn.microsoft.com/en-us/library/bb907638.aspx]
    public class ExpressionTreeHelpers
    {
        private ExpressionTreeHelpers()
        {
        }

        /// <summary>
        /// Matches only when exp1 accesses a member declared directly on type with that name and
        /// exp2 is a literal constant. A captured local variable, or a member inherited from a base
        /// type, therefore yields null.
        /// </summary>
        private static object GetValueFromBinaryExpression(Expression exp1, Expression exp2,
            Type type, string memberName)
        {
            if (exp1.NodeType == ExpressionType.MemberAccess &&
              exp2.NodeType == ExpressionType.Constant &&
              ((MemberExpression)exp1).Member.DeclaringType == type &&
              ((MemberExpression)exp1).Member.Name == memberName)
            {
                return ((ConstantExpression)exp2).Value;
            }
            return null;
        }

        private static object GetValueFromBinaryExpression(BinaryExpression be, Type declaringType,
            string memberName)
        {
            object ret = GetValueFromBinaryExpression(be.Left, be.Right, declaringType, memberName);
            // Tries the mirrored order so that both x.Id == 5 and 5 == x.Id match; a constant
            // whose value is null also falls through here and counts as not found.
            if (ret == null)
            {
                ret = GetValueFromBinaryExpression(be.Right, be.Left,
                  declaringType, memberName);
            }
            return ret;
        }

        public static bool GetValueFromBinaryExpression<T>(BinaryExpression be, Type declaringType,
          string memberName, ref T value)
        {
            object val = GetValueFromBinaryExpression(be, declaringType, memberName);
            if (val != null)
            {
                value = (T)val;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Accepts only the member on the left and the constant on the right: x.Id &gt; 5 yields 5,
        /// while 5 &lt; x.Id returns false.
        /// </summary>
        public static bool GetRightValueFromBinaryExpression<T>(BinaryExpression be, Type declaringType,
            string memberName, ref T value)
        {
            object val = GetValueFromBinaryExpression(be.Left, be.Right, declaringType, memberName);
            if (val != null)
            {
                value = (T)val;
                return true;
            }
            return false;
        }

        public static bool GetLeftValueFromBinaryExpression<T>(BinaryExpression be, Type declaringType,
            string memberName, ref T value)
        {
            object val = GetValueFromBinaryExpression(be.Right, be.Left, declaringType, memberName);
            if (val != null)
            {
                value = (T)val;
                return true;
            }
            return false;
        }
    }
}
