namespace DatasetCompare
{
    /// <summary>
    /// Signature for handlers that receive PropertySpecEventArgs.
    /// </summary>
    public delegate void PropertySpecEventHandler(object sender, PropertySpecEventArgs e);
}

namespace DatasetCompare
{
    /// <summary>
    /// The event data of PropertySpecEventHandler.
    /// </summary>
    public class PropertySpecEventArgs : System.EventArgs
    {
    }
}

namespace DatasetCompare.DataQuality
{
}
