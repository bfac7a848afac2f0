using System.Collections.Generic;

namespace Olap_Manager
{
    //Sometimes Strings are used to represent numbers and these must be compared numerically when used as keys 
    //e.g "007 = 00007
    public class MyStringifiedNumberComparer : IEqualityComparer<string>
    {
        public bool Equals(string x, string y)
        {
            // A null key equals "-99" and also "-099".
            if (x == null)
                x = "-99";
            if (y == null)
                y = "-99";

            int xNumber;
            int yNumber;
            // Text falls back to ordinal comparison only when either side isn't an int.
            if (int.TryParse(x, out xNumber) && int.TryParse(y, out yNumber))
                return xNumber == yNumber;

            return x == y;
        }

        public int GetHashCode(string obj)
        {
                // Hashing the reparsed value makes "007" and "7" both hash as "7", matching
                // Equals; null hashes as "-99" and other text as itself.
                if (obj == null)
                    obj = "-99";
                int number;
                if (int.TryParse(obj, out number))
                    return number.ToString().GetHashCode();
                return obj.GetHashCode();
        }
    }
}
