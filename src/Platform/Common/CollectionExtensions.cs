using System.Collections.Generic;

namespace Brimerel.MIP.Platform.Common
{
  public static class CollectionExtensions
  {
    /// <summary>
    /// Appends the items to the end of the list, in order.
    /// </summary>
    public static void AddLast<T>(this LinkedList<T> list, IEnumerable<T> items)
    {
      foreach (T item in items)
      {
        list.AddLast(item);
      }
    }
  }
}
