namespace FendaVia.Em2s.Entities
{
	/// <summary>
	/// The names from the outermost owner down to the entity, such as Plant / Line / Station.
	/// </summary>
	public class EntityReferenceOwnerPath(IEnumerable<string> names)
	{
		public IReadOnlyList<string> Names { get; } = names.ToArray();

		public override string ToString()
		{
			return string.Join(" / ", Names);
		}
	}
}
