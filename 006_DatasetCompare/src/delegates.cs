namespace DatasetCompare
{
    /// <summary>
    /// Signature for handlers that receive PropertySpecEventArgs.
    /// </summary>
    public delegate void PropertySpecEventHandler(object sender, PropertySpecEventArgs e);
}
