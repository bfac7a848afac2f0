namespace Olap_Manager.Platform.QualityGates
{
    /// <summary>
    /// A test's outcome: Empty (the default, no alert rule matched), True or False.
    /// </summary>
    internal enum ReturnBoolResult { Empty, True, False }
}
