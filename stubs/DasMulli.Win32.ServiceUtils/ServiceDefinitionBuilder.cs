// Stand-in for DasMulli.Win32.ServiceUtils.ServiceDefinitionBuilder / ServiceDefinition (Windows service host,
// not served): collects the service's settings for Win32ServiceManager.
namespace DasMulli.Win32.ServiceUtils
{
	public class ServiceDefinition
	{
		public string ServiceName { get; set; }
		public string DisplayName { get; set; }
		public string Description { get; set; }
		public string BinaryPath { get; set; }
		public bool AutoStart { get; set; }
	}

	public class ServiceDefinitionBuilder
	{
		private readonly ServiceDefinition definition;

		public ServiceDefinitionBuilder(string serviceName)
		{
			definition = new ServiceDefinition { ServiceName = serviceName };
		}

		public ServiceDefinitionBuilder WithDisplayName(string displayName)
		{
			definition.DisplayName = displayName;
			return this;
		}

		public ServiceDefinitionBuilder WithDescription(string description)
		{
			definition.Description = description;
			return this;
		}

		public ServiceDefinitionBuilder WithBinaryPath(string binaryPath)
		{
			definition.BinaryPath = binaryPath;
			return this;
		}

		public ServiceDefinitionBuilder WithAutoStart(bool autoStart)
		{
			definition.AutoStart = autoStart;
			return this;
		}

		public ServiceDefinition Build()
		{
			return new ServiceDefinition
			{
				ServiceName = definition.ServiceName,
				DisplayName = definition.DisplayName,
				Description = definition.Description,
				BinaryPath = definition.BinaryPath,
				AutoStart = definition.AutoStart
			};
		}
	}
}
