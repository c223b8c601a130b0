using System;

namespace Microsoft.HomeServer.HomeServerConsoleTab.AutoExit
{
	/// <summary>
	/// Shut down method enumerator
	/// </summary>
	[ Serializable ]
	public enum ShutdownMethod
	{
		/// <summary>
		/// LogOff method
		/// </summary>
		LogOff,
		/// <summary>
		/// LogOffForce method
		/// </summary>
		LogOffForce,
		/// <summary>
		/// Shutdown method
		/// </summary>
		Shutdown,
		/// <summary>
		/// ShutdownForce method
		/// </summary>
		ShutdownForce,
		/// <summary>
		/// Reboot method
		/// </summary>
		Reboot,
		/// <summary>
		/// RebootForce method
		/// </summary>
		RebootForce,
		/// <summary>
		/// PowerOff method
		/// </summary>
		PowerOff,
		/// <summary>
		/// PowerOffForce method
		/// </summary>
		PowerOffForce,
		/// <summary>
		/// Hibernate method
		/// </summary>
		Hibernate,
		/// <summary>
		/// LockWorkstation method
		/// </summary>
		LockWorkstation,
		/// <summary>
		/// RunScreensaver method
		/// </summary>
		RunScreensaver,
		/// <summary>
		/// Suspend method
		/// </summary>
		Suspend,
		/// <summary>
		/// SavePower method
		/// </summary>
		SavePower,
		/// <summary>
		/// CancelShutdown method
		/// </summary>
		CancelShutdown,
		/// <summary>
		/// Message dialog with text specified method
		/// </summary>
		Message,
		/// <summary>
		/// Custom command line method
		/// </summary>
		Custom,
		/// <summary>
		/// HibernateForce method
		/// </summary>
		HibernateForce,
		/// <summary>
		/// SuspendForce method
		/// </summary>
		SuspendForce,
	}
}
