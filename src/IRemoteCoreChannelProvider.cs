/*
 * Contract exposing a raw unmanaged pointer to a native channel provider, so callers need an
 * unsafe context.
 */
namespace JalmeTia
{
	public interface IRemoteCoreChannelProvider
	{
		unsafe VectorLightRPC2.IRemoteCoreChannelProvider* Native { get; }
	}
}
