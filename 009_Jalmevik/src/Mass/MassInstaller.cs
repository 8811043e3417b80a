using System.Configuration.Install;
using System.ServiceProcess;

namespace Jalmevik.Mass
{
	/// <summary>
	/// Installs a server as a Windows service (installutil); subclasses name it in
	/// SetServiceProperty.
	/// </summary>
	public class MassInstaller : Installer
	{
		public MassInstaller()
		{
			var process = new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem };
			var service = new ServiceInstaller { StartType = ServiceStartMode.Automatic };
			SetServiceProperty(service);
			Installers.Add(process);
			Installers.Add(service);
		}

		protected virtual void SetServiceProperty(ServiceInstaller si)
		{
		}
	}
}
