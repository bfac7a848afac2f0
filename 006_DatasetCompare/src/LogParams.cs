/*
 * Carries six values together: query text, connection string, provider, outobjectkey, testtype and
 * issamedbAnddbSQL, each filled once by the constructor and still publicly settable afterwards.
 */
namespace DatasetCompare
{
    class LogParams
    {
        public string query { get; set; }
        public string ConnString { get; set; }
        public string provider { get; set; }
        public int outobjectkey { get; set; }
        public string testtype { get; set; }
        public string issamedbAnddbSQL { get; set; }

        /// <summary>
        /// Each argument is copied to its same-named property without checks, so nulls pass
        /// straight through.
        /// </summary>
        public LogParams(string query, string ConnString, string provider, int outobjectkey, string testtype, string issamedbAnddbSQL)
        {
            this.query = query;
            this.ConnString = ConnString;
            this.provider = provider;
            this.outobjectkey = outobjectkey;
            this.testtype = testtype;
            this.issamedbAnddbSQL = issamedbAnddbSQL;
        }
    }//end class
}//end namespace
