/*
 * Lists the cubes reachable through an Analysis Services connection string as one concatenated
 * string of tags. Each tag's element name is the cube's type, and its text is the cube name with a
 * leading "$" stripped.
 */
using System;
using System.Collections.Generic;

using Microsoft.AnalysisServices.AdomdClient;


namespace DatasetCompare
{
    public class OlapMethod
    {
        public string GetCatalogs(string con)
        {
            int i;
            string catalogsList = string.Empty;
            string cubeName=string.Empty;
              
            // An empty connection string skips the connection entirely and returns an empty
            // string.
            if (con != string.Empty)
            {
                using AdomdConnection aConnection = new AdomdConnection(con);
                aConnection.Open();
                Microsoft.AnalysisServices.AdomdClient.CubeCollection sCubes = aConnection.Cubes;

                for (i = 0; i < sCubes.Count; i++)
                {
                    CubeDef nCube = sCubes[i];
                    
                    // Only the first character is checked. For example, "$Sales" becomes "Sales",
                    // while "Sa$les" is kept unchanged.
                    if (nCube.Name.Substring(0,1) == "$")
                    { cubeName = nCube.Name.Remove(0, 1).ToString(); }
                    else
                    { cubeName = nCube.Name.ToString(); }

                    // For example, a dimension cube named "$Sales" is appended as
                    // "<Dimension>Sales</Dimension>", with no separator between tags.
                    catalogsList = catalogsList + "<" + nCube.Type + ">" + cubeName + "</" + nCube.Type + ">";
                }
            }
            return catalogsList;
        }
    }
}
