namespace FendaVia.Em2s
{
	/// <summary>
	/// The user a repository works for. Undefined has an empty, never null, id.
	/// </summary>
	public class ConfigurationUser(string userId, bool accessConfigurationInEdition = false, ConfigurationUserContext context = ConfigurationUserContext.Interactive)
	{
		public static ConfigurationUser Undefined { get; } = new(string.Empty);

		public string UserId { get; } = userId;
		public bool IsDefined => !string.IsNullOrEmpty(UserId);
		public bool AccessConfigurationInEdition { get; } = accessConfigurationInEdition;
		public ConfigurationUserContext Context { get; } = context;
	}
}
