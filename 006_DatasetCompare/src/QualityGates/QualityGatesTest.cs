/*
 * Pairs two Datasource objects for a quality gate test and fills them on request. LoadTest and
 * FillSources do the same thing: they always fill DatasourceA and fill DatasourceB only when
 * CompareToSecondDataset is true. Otherwise B's Result keeps its empty table and default values.
 */
using System;

namespace DatasetCompare.QualityGates
{
    class QualityGatesTest
    {
        private int Key;
        private string Name;
        private string ObjectType;
        private DateTime StartTime;

        public Datasource DatasourceA = new Datasource();
        public Datasource DatasourceB = new Datasource();
        private bool CompareToSecondDataset;        

        public void LoadTest()
        {
            DatasourceA.Fill();

            if (CompareToSecondDataset == true)
            {
                DatasourceB.Fill();
            }
        }


        public void FillSources()
        {
            DatasourceA.Fill();
            if (CompareToSecondDataset == true)
            {
                DatasourceB.Fill();
            }
        }

        
        public void ExecuteCompare()
        {
        }

    }
}
