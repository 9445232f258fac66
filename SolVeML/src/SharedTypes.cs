namespace SolVeML
{
    public class SharedTypes
    {
        #region ENUMS

        /// <summary>
        /// Members get implicit values 0 to 5; reordering or inserting renumbers them.
        /// </summary>
        public enum ActiveRuleType
        {
            CCA5,
            SolVeEngineTest,
            SolVeEngineTestB,
            SolVeEngineTraining,
            SolVeEngineProd,
            External
        }


        #endregion
    }
}
