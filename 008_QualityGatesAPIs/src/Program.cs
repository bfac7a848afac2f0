namespace QualityGatesAPIs
{
    static class Program
    {
        /// <summary>
        /// QlikViewAPI runs the action given in args while it is constructed; no window is shown.
        /// </summary>
        [System.STAThread]
        static void Main(string[] args)
        {
            new QlikViewAPI(args);
        }
    }
}
