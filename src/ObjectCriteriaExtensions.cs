namespace FendaVia.Em2s
{
	public static class ObjectCriteriaExtensions
	{
		/// <summary>
		/// True for null criteria or criteria that set no filter.
		/// </summary>
		public static bool IsNotFilled(this ObjectCriteria criteria)
		{
			return criteria is null
				|| (criteria.ObjectIds.Count == 0 && criteria.Types.Count == 0 && criteria.Properties.Count == 0
				&& criteria.ReferenceId is null && criteria.References.IsNotFilled() && criteria.Conflicted is not true);
		}
	}
}
