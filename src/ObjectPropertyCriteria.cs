/*
 * One property filter. Operator defaults to Equal, the first value of the enum.
 */
namespace FendaVia.Em2s
{
	public class ObjectPropertyCriteria
	{
		public string Name { get; set; }
		public object Value { get; set; }
		public ObjectPropertyOperatorCriteria Operator { get; set; }
	}
}
