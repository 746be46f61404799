/*
 * Appends each item of a sequence to a Collection<T>, in enumeration order, through the
 * collection's own Add method.
 */
using System.Collections.Generic;
using JetBrains.Annotations;

namespace Unity.Licensing.EntitlementResolver.Xml;

[PublicAPI]
public static class CollectionExtensions
{
    public static void AddRange<T>(this System.Collections.ObjectModel.Collection<T> collection, IEnumerable<T> items)
    {
        foreach (var item in items)
        {
            // There is no rollback, so items added before a failing Add stay in the collection.
            collection.Add(item);
        }
    }
}
