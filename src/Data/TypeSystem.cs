using System;
using System.Collections.Generic;

namespace CDDataService.Data
{
    
    /// <summary>
    /// Helper class for retrieving the proper type in member access expressions.
    /// </summary>
    internal static class TypeSystem
    {
        /// <summary>
        /// Given the sequence type (type inside brackets), look for interfaces and find the
        /// actual element type of the passed in type. 
        /// </summary>
        /// <param name="seqType">The type of collection.</param>
        /// <returns>The element type, or the passed in type if it is not a sequence.</returns>
        internal static Type GetElementType(Type seqType)
        {
            // string is skipped on purpose, so it counts as a scalar and not as a sequence of
            // char.
            Type ienum = FindIEnumerable(seqType);
            if (ienum == null)
            {
                return seqType;
            }
            // The element type is the single generic argument of the IEnumerable found.
            return ienum.GetGenericArguments()[0];
        }

        /// <summary>
        /// Looks for interfaces containg the IEnumerable interfaces and
        /// returns that type.
        /// </summary>
        /// <param name="seqType">Sequence type to look for IEnumerable on and in the interfaces.</param>
        /// <returns>The IEnumerable interfaces type, whether on the passed in Type or on the interfaces.</returns>
        private static Type FindIEnumerable(Type seqType)
        {
            if (seqType == null || seqType == typeof(string))
            {
                return null;
            }

            if (seqType.IsArray)
            {
                // Arrays map to IEnumerable of their element type, so int[] gives int.
                return typeof(IEnumerable<>).MakeGenericType(seqType.GetElementType());
            }

            if (seqType.IsGenericType)
            {
                // Returns the first generic argument T for which the type implements IEnumerable
                // of T.
                foreach (Type arg in seqType.GetGenericArguments())
                {
                    Type ienum = typeof(IEnumerable<>).MakeGenericType(arg);
                    if (ienum.IsAssignableFrom(seqType))
                    {
                        return ienum;
                    }
                }
            }

            // Interfaces are searched in the order reflection returns them, and the first match
            // wins.
            Type[] ifaces = seqType.GetInterfaces();
            if (ifaces != null && ifaces.Length > 0)
            {
                foreach (Type iface in ifaces)
                {
                    Type ienum = FindIEnumerable(iface);
                    if (ienum != null)
                    {
                        return ienum;
                    }
                }
            }

            // object is not searched, because it implements nothing.
            if (seqType.BaseType != null &&
                seqType.BaseType != typeof(object))
            {
                return FindIEnumerable(seqType.BaseType);
            }
            return null;
        }
    }
}
