/*
 * Names a transaction step and which run of row fields, skip then take, it covers.
 */
namespace LogisticsSystem {
	class DataTransactionStep {

		public int SkipFields;
		public int TakeFields;
		public string StepName;

		public DataTransactionStep(string stepName, int skip, int take) {
			StepName = stepName;
			SkipFields = skip;
			TakeFields = take; 
		}
	}
}
