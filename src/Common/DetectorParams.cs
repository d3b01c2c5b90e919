namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Data collection rates of a detector, in Hz. DataCollectionRates are the legal values offered
    /// when the rates are fixed; ModuleDataCollectionRate is the rate at which the module delivers
    /// points.
    /// </summary>
    public class DetectorParams
    {
        public double[] DataCollectionRates { get; set; }

        public double DefaultDataCollectionRate { get; set; }

        public double ModuleDataCollectionRate { get; set; }

        public DetectorParams(double[] dataCollectionRates, double defaultDataCollectionRate, double moduleDataCollectionRate)
        {
            DataCollectionRates = dataCollectionRates;
            DefaultDataCollectionRate = defaultDataCollectionRate;
            ModuleDataCollectionRate = moduleDataCollectionRate;
        }
    }
}
