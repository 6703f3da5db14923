/*
 * Extension that adds the items one at a time through ICollection.Add, in enumeration order.
 */
namespace FendaVia.Em2s
{
	public static class CollectionHelper
	{
		public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
		{
			foreach (var item in items)
				collection.Add(item);
		}
	}
}
