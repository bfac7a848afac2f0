/*
 * Holds three text settings that describe a test alert.
 */
namespace Olap_Manager.Platform.QualityGates
{
    using Olap_Manager;

    internal class TestAlert
    {
        public string FailWhen;
        public string FailThan;
        public string OnFailure;
    }
}
