/*
 * Extension methods on object for comparing dataset values. arrayToString joins values into one
 * string. trueIfNotEqual and trueIfEqual compare values by their ToString text.
 * compareViaRatioSettings forwards to contractCompareViaRatioSettings, which uses tolerance
 * settings passed as strings to decide whether two values count as different. All three
 * comparisons treat nulls the same way: exactly one null counts as different and two nulls count
 * as equal. Setting strings are matched exactly, so a mode text with different spacing or case is
 * not recognised.
 */
using System;

namespace DatasetCompare
{
    public static class Extensions
    {

        // for arrays
        public static string arrayToString(this object[] arr)
        {
            // The separator is added only between elements, so {1, "a"} gives "1|&*$!/a" and an
            // empty array gives an empty string; a null element throws a NullReferenceException
            // when ToString is called on it.
            string toRet = "";
            for (int i = 0; i < arr.Length; i++)
            {
                toRet += arr[i].ToString();
                if (i != arr.Length - 1)
                    toRet += "|&*$!/";
            }   
                
            return toRet;

        }

        /// <summary>
        /// Comparing text rather than values means an int 1 and the string "1" count as equal here.
        /// </summary>
        public static bool trueIfNotEqual(this object v1, object v2)
        {
            if (v1 == null && v2 != null)
                return true;

            if (v1 != null && v2 == null)
                return true;

            if (v1 == null && v2 == null)
                return false;

            if (v1.ToString() != v2.ToString())
                return true;

            return false;
        }

        /// <summary>
        /// Returns the exact negation of trueIfNotEqual for every pair of inputs.
        /// </summary>
        public static bool trueIfEqual(this object v1, object v2)
        {
            if (v1 == null && v2 != null)
                return false;

            if (v1 != null && v2 == null)
                return false;

            if (v1 == null && v2 == null)
                return true;

            if (v1.ToString() != v2.ToString())
                return false;

            return true;
        }

        public static bool compareViaRatioSettings(this object v1, object v2, string ratioGreaterLowerEqual, string fixOrPercentRatio, string enableCompareRatio, string ratioBetweenFieldsValue)
        {
            return contractCompareViaRatioSettings(v1, v2, ratioGreaterLowerEqual, fixOrPercentRatio, enableCompareRatio, ratioBetweenFieldsValue);
        }




            // Calculate if the values are greater or lower than the contract settings
            public static bool contractCompareViaRatioSettings(this object v1, object v2, string ratioGreaterLowerEqual, string fixOrPercentRatio, string enableCompareRatio, string ratioBetweenFieldsValue)
        {
            // double.TryParse sets the threshold to 0 whenever the text is empty or not a number,
            // and it parses with the current culture, so a decimal separator that differs from the
            // culture's fails to parse; a null setting throws on ToString.
            double ratioBetweenFieldsValueDouble = 0.0;
            if (ratioBetweenFieldsValue == "")
                ratioBetweenFieldsValueDouble = 0.0;

            bool result = double.TryParse(ratioBetweenFieldsValue.ToString(), out ratioBetweenFieldsValueDouble);

            if(v1 == null && v2 != null)
                return true;

            if (v1 != null && v2 == null)
                return true;

            if (v1 == null && v2 == null)
                return false;

            // If the ratio comparison is off or unset, this is a plain text comparison; any value
            // other than these and "true" skips both branches and is reported as different.
            if (enableCompareRatio == "false" || enableCompareRatio == "" || enableCompareRatio == "undefined")
            {
                if (v1.ToString() != v2.ToString())
                    return true;
                else
                    return false;
            }


            else if (enableCompareRatio == "true")
            {
                double v1double;
                // If either side is not numeric, the code falls back to the text comparison, so
                // "abc" against "abd" is still reported as different.
                bool resultV1double = double.TryParse(v1.ToString(), out v1double);
                if(!resultV1double)
                {
                    if (v1.ToString() != v2.ToString())
                        return true;
                    else
                        return false;
                }

                double v2double;
                bool resultV2double = double.TryParse(v2.ToString(), out v2double);
                if (!resultV2double)
                {
                    if (v1.ToString() != v2.ToString())
                        return true;
                    else
                        return false;
                }

                // Fixed mode uses the signed difference v1 - v2. With v1=10, v2=7 and a threshold
                // of 2 the difference is 3: Greater returns true, Lower returns false, Between
                // returns false because 3 >= 2, and Not Between returns true.
                if (fixOrPercentRatio == "Fixed" || fixOrPercentRatio =="")
                {
                    if (ratioGreaterLowerEqual == "Greater (>)")
                    {
                        if ((v1double - v2double) <= ratioBetweenFieldsValueDouble)
                            return false;
                        else
                            return true;
                    }
                    else if (ratioGreaterLowerEqual == "Lower(<)")
                    {
                        if ((v1double - v2double) >= ratioBetweenFieldsValueDouble)
                            return false;
                        else
                            return true;
                    }

                    else if (ratioGreaterLowerEqual == "Between (< >)")
                    {
                        if (Math.Abs(v1double - v2double) >= ratioBetweenFieldsValueDouble)
                            return false;
                        else
                            return true;
                    }

                    else if (ratioGreaterLowerEqual == "Not Between (> <)")
                    {
                        if (Math.Abs(v1double - v2double) <= ratioBetweenFieldsValueDouble)
                            return false;
                        else
                            return true;
                    }
                }

                else if (fixOrPercentRatio == "Percent")
                {
                    // Percent mode divides by v2, so v2 = 0 is handled first: two zeros are equal
                    // and any other v1 is different. The threshold is a fraction, not a
                    // percentage: v1=110 and v2=100 give 0.1, which exceeds a threshold of 0.05
                    // under Greater.
                    if(v2double == 0)
                    {
                        if (v1double == 0) return false;
                        else return true;
                    }

                        if (ratioGreaterLowerEqual == "Greater (>)")
                    {
                        if ((v1double - v2double) / v2double <= ratioBetweenFieldsValueDouble)
                            return false;
                        else
                            return true;
                    }
                    else if (ratioGreaterLowerEqual == "Lower(<)")
                    {
                        if ((v1double - v2double) / v2double >= ratioBetweenFieldsValueDouble)
                            return false;
                        else
                            return true;
                    }

                    else if (ratioGreaterLowerEqual == "Between (< >)")
                    {
                        if (Math.Abs((v1double - v2double) / v2double) >= ratioBetweenFieldsValueDouble)
                            return false;
                        else
                            return true;
                    }

                    else if (ratioGreaterLowerEqual == "Not Between (> <)")
                    {
                        if (Math.Abs((v1double - v2double) / v2double) <= ratioBetweenFieldsValueDouble)
                            return false;
                        else
                            return true;
                    }
                }
            }

            // Reached when the ratio mode or comparison text matches none of the branches, so
            // unrecognised settings report the values as different.
            return true;
        }


        /// <summary>
        /// A null value and the actual string "null" produce the same text.
        /// </summary>
        public static string nullToString(this object v)
        {
            if(v == null)
                return "null";

            else return v.ToString();

        }

        public static bool isNotNull(this object v1)
        {
            if (v1 != null)
                return true;
            else return false;
        }
    }
}
