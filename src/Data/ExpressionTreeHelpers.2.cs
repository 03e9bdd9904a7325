using System;
using System.Linq.Expressions;

namespace CDDataService.Data
{
    /// <summary>
    /// Helper methods for traversing a simple expression tree to find hard-coded assertions that
    /// can then be used to build a more appropriate, optimized query; in place of the original
    /// expression tree.
    /// 
    /// Use these methods within a QueryProvider derived class to "peek through" an expressino tree
    /// and find things like the special CheckUUIDRange method to know what product the query is
    /// querying and optimize the query when it is sent to the end data source.
    /// </summary>
    public class ExpressionTreeHelpers
    {
        private ExpressionTreeHelpers() { }

        /// <summary>
        /// Returns the constant when exp1 reads the named member of the given type and exp2 is a
        /// constant; otherwise returns null.
        /// </summary>
        private static object GetValueFromBinaryExpression(Expression exp1, Expression exp2, Type type,
            string memberName)
        {
            if (exp1.NodeType == ExpressionType.MemberAccess && exp2.NodeType == ExpressionType.Constant &&
                ((MemberExpression)exp1).Member.DeclaringType == type &&
                ((MemberExpression)exp1).Member.Name == memberName)
            {
                // A constant that is itself null looks the same as no match to the callers.
                return ((ConstantExpression)exp2).Value;
            }
            return null;
        }

        /// <summary>
        /// Tries member-on-left and then member-on-right, so both "x.Id == 5" and "5 == x.Id" are
        /// matched.
        /// </summary>
        private static object GetValueFromBinaryExpression(BinaryExpression be, Type declaringType,
            string memberName)
        {
            object value = GetValueFromBinaryExpression(be.Left, be.Right, declaringType, memberName);
            // The operands are swapped only when the first order found nothing.
            if (value == null)
                value = GetValueFromBinaryExpression(be.Right, be.Left, declaringType, memberName);
            return value;
        }

        /// <summary>
        /// Given an Expression, search for a Member Accessor expression that
        /// is part of a binary expression, where the accessor is for a specific
        /// data type and the accessor is for a specific member name and value are the values
        /// of the right/left operand of the binary expression. We do not search for type T directly
        /// because we want to be able to find type T disregarding whether it is wrapped in an Object Array.
        /// </summary>
        /// <typeparam name="T">The data type the value must be.</typeparam>
        /// <param name="be">The binary expression to search.</param>
        /// <param name="declaringType">The declaring type of the member accessed..</param>
        /// <param name="memberName">The member being accessed.</param>
        /// <param name="value">The value of the other binary operand.</param>
        /// <returns>True if the member name, declaring type, and resulting value match
        /// the passed in criteria.  False otherwise.</returns>
        public static bool GetValueFromBinaryExpression<T>(BinaryExpression be,
            Type declaringType, string memberName, ref T value)
        {
            // The value is cast to T without a type check, so a constant of another type throws
            // InvalidCastException.
            object val = GetValueFromBinaryExpression(be, declaringType, memberName);
            if (val != null)
            {
                // value is assigned only on a match; otherwise the caller's value stays as it was.
                value = (T)val;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Given an Expression, search for a Member Accessor expression that is part of a binary expression,
        /// where the accessor is for a specific data type and the accessor is for a specific
        /// member name and value are the values of the right operand of the binary expression.
        /// We do not search for type T directly
        /// because we want to be able to find type T disregarding whether it is wrapped in an Object Array.
        /// </summary>
        /// <typeparam name="T">The data type the value must be.</typeparam>
        /// <param name="be">The binary expression to search.</param>
        /// <param name="declaringType">The declaring type of the member accessed..</param>
        /// <param name="memberName">The member being accessed.</param>
        /// <param name="value">The value of the other binary operand.</param>
        /// <returns>True if the member name, declaring type, and resulting value match
        /// the passed in criteria.  False otherwise.</returns>
        public static bool GetRightValueFromBinaryExpression<T>(BinaryExpression be,
            Type declaringType, string memberName, ref T value)
        {
            // Only the member-on-left, constant-on-right order is matched here.
            object val = GetValueFromBinaryExpression(be.Left, be.Right, declaringType, memberName);
            if (val != null)
            {
                // The constant is cast straight to T, and an incompatible constant throws.
                value = (T)val;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Given an Expression, search for a Member Accessor expression that is part of a binary expression,
        /// where the accessor is for a specific data type and the accessor is for a specific
        /// member name and value are the values of the left operand of the binary expression.
        /// We do not search for type T directly
        /// because we want to be able to find type T disregarding whether it is wrapped in an Object Array.
        /// </summary>
        /// <typeparam name="T">The data type the value must be.</typeparam>
        /// <param name="be">The binary expression to search.</param>
        /// <param name="declaringType">The declaring type of the member accessed..</param>
        /// <param name="memberName">The member being accessed.</param>
        /// <param name="value">The value of the other binary operand.</param>
        /// <returns>True if the member name, declaring type, and resulting value match
        /// the passed in criteria.  False otherwise.</returns>
        public static bool GetLeftValueFromBinaryExpression<T>(BinaryExpression be,
            Type declaringType, string memberName, ref T value)
        {
            // Only the constant-on-left, member-on-right order is matched here.
            object val = GetValueFromBinaryExpression(be.Right, be.Left, declaringType, memberName);
            if (val != null)
            {
                // value changes only on a match; a null constant counts as no match.
                value = (T)val;
                return true;
            }

            return false;
        }
    }
}
