/*
 * Sorts a sequence by a property chosen at run time by name, ascending unless descending is true,
 * using each element's reflected property value as the sort key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Unity.Licensing.Infrastructure
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<T> OrderBy<T>(this IEnumerable<T> source, string columnName, bool descending = false)
        {
            var getOrderFunc = GetOrderFunc<T>(columnName);

            return descending == false
                ? source.OrderBy(getOrderFunc)
                : source.OrderByDescending(getOrderFunc);
        }

        private static Func<T, object> GetOrderFunc<T>(string columnName)
        {
            return obj =>
            {
                // The property is looked up again for every key; an unknown name gives null keys
                // for all elements, so the stable sort keeps the input order.
                PropertyInfo propertyInfo = typeof (T).GetProperty(columnName);
                return propertyInfo?.GetValue(obj);
            };
        }
    }
}
