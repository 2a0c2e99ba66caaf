/*
 * Builds leave-one-specimen-out cross-validation folds, where each distinct specimen ID becomes
 * one testing subset holding the row positions that carry that ID. The constructor computes and
 * caches every fold, and the matrix overload of GetTestingSubsets returns that cache.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using CenterSpace.NMath.Stats;
using CenterSpace.NMath.Core;

namespace ModelBuilder
{
    [Serializable]
    public class TrainingSetCrossValidationSubsetGenerator : ICrossValidationSubsets, ICloneable
    {
        private Subset[] TestingSet;
        public TrainingSetCrossValidationSubsetGenerator(int[] aIncludedSpecimenIDs)
        {
            // Distinct keeps first-appearance order, so fold i belongs to the i-th new ID seen;
            // for example, IDs {7,3,7} give folds {0,2} and {1}.
            int[] uniqueSpecimenIDs = aIncludedSpecimenIDs.Distinct().ToArray();
            List<int[] > uniqueSpecimenIndices = new List<int[]>();

            foreach (int uniqueSpecimenID in uniqueSpecimenIDs)
            {
                List<int> specimenIndices = new List<int>();
                for(int j = 0;j<aIncludedSpecimenIDs.Length;j++)
                {
                    if (aIncludedSpecimenIDs[j] == uniqueSpecimenID)
                        specimenIndices.Add(j);
                }
                uniqueSpecimenIndices.Add(specimenIndices.ToArray());
            }
            TestingSet = new Subset[uniqueSpecimenIDs.Length];

            for (int i = 0; i < uniqueSpecimenIDs.Length; i++)
            {
                for (int j = 0; j < aIncludedSpecimenIDs.Length; j++)
                {
                    // Scanning j upward keeps each fold's indices ascending. The first match
                    // creates the Subset and later matches extend it with Append. Every unique ID
                    // occurs at least once, so no fold stays null.
                    if (uniqueSpecimenIndices[i].Contains(j))
                    {
                        if (TestingSet[i] == null)
                            TestingSet[i] = new Subset(new int[] { j });
                        else
                            TestingSet[i] = TestingSet[i].Append(j);
                    }
                }
            }
        }
        #region ICrossValidationSubsets Members

        /// <summary>
        /// The copy is shallow, so the clone shares the same TestingSet array and Subset objects.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
     
        public Subset[] GetTestingSubsets(DataFrame responseData, DataFrame predictorData)
        {
          return null;
        }

        /// <summary>
        /// Neither argument is read, so the folds depend only on the constructor's IDs.
        /// </summary>
        public Subset[] GetTestingSubsets(DoubleMatrix predictorData, DoubleMatrix responseData)
        {
            return TestingSet;
        }

        #endregion
    }


}
