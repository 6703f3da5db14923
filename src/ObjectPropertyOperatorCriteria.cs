/*
 * How a property filter compares: against the whole value, or against a contained part.
 */
namespace FendaVia.Em2s
{
	public enum ObjectPropertyOperatorCriteria
	{
		Equal,
		Contains
	}
}
