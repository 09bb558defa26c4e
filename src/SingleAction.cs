namespace VALMEBEX.Server
{
    /// <summary>
    /// Callback that is handed a single item, such as one created by Pool.CreateAsync.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="item">The item.</param>
    public delegate void SingleAction<T>(T item);
}
