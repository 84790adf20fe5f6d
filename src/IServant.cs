/*
 * Disposable servant contract that activates under an object name and deactivates per ORB,
 * returning integer statuses.
 */
using System;

namespace JalmeTia
{
	public interface IServant : IDisposable
	{
		int ActivateServant(ORB orb, string objectName);

		int DeactivateServant(ORB orb);
	}
}
