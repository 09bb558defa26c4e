namespace VALMEBEX.Server
{
    /// <summary>
    /// Base of the argument classes. It holds no members of its own.
    /// </summary>
    public abstract class Dynamic
    {
    }
}
