// Stand-in for DasMulli.Win32.ServiceUtils (Windows service host, not served): the service contract that
// Win32ServiceHost runs. Only the members the web service uses.
namespace DasMulli.Win32.ServiceUtils
{
	public delegate void ServiceStoppedCallback();

	public interface IWin32Service
	{
		string ServiceName { get; }

		void Start(string[] startupArguments, ServiceStoppedCallback serviceStoppedCallback);

		void Stop();
	}
}
