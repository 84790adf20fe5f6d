/*
 * Contract that creates and deletes proxies per ORB, returning integer status codes.
 */
namespace JalmeTia
{
	public interface IProxyMgr
	{
		int CreateProxy(ORB orb, uint h, string objectName, out IProxy proxy);

		int DeleteProxy(ORB orb, IProxy proxy);
	}
}
