using System.Collections;

namespace FendaVia.Em2s
{
	/// <summary>
	/// A property holding entities; each item counts as an embedded reference.
	/// </summary>
	public interface IEntityCollection
	{
		IList Collection { get; }
	}
}
