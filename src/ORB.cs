namespace JalmeTia
{
    /// <summary>
    /// The broker that servants are activated with and proxies are created for.
    /// </summary>
    public class ORB
    {
    }
}
