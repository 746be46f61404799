/*
 * Wraps one page of items with its index, page size and total count, so callers can tell whether
 * further pages exist.
 */
using System;
using System.Collections.Generic;

namespace Unity.Licensing.Server.Shared.Paging;

public class PagedResult<T>
{
     public PagedResult(int pageIndex, IEnumerable<T> items)
     {
          PageIndex = pageIndex;
          Items = items;
     }

     public int Total { get; set; }

     public int PageSize { get; set; }

     public int PageIndex { get; }

     public IEnumerable<T> Items { get; }

     /// <summary>
     /// For example, index 1, size 10 and total 25 give 20 &lt; 25, so there is more.
     /// </summary>
     public bool HasMore => (PageIndex + 1) * PageSize < Total;

     public static PagedResult<T> Empty { get; } = new PagedResult<T>(0, Array.Empty<T>());
}
