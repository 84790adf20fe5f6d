namespace JalmeTia
{
    /// <summary>
    /// A client-side proxy for a remote object, made by an IProxyMgr.
    /// </summary>
    public interface IProxy
    {
    }
}
