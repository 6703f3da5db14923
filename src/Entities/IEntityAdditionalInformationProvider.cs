using FendaVia.Em2s.Configuration;

namespace FendaVia.Em2s.Entities
{
	/// <summary>
	/// Optional host service that completes the entities a repository returns.
	/// </summary>
	public interface IEntityAdditionalInformationProvider
	{
		void CompleteAdditionalInformation(IConfigurationRepository configurationRepository, ObjectCriteria criteria, IEntityBase[] entities);
	}
}
