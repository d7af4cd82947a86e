namespace BririRo
{
    /// <summary>
    /// Amount of data transferred and the seconds it took.
    /// </summary>
    public class TransferTimes
    {
        public double dAmountTransered;
        public double dTranferSeconds;

        /// <summary>
        /// Both values are stored as given, and zero or negative seconds are not rejected.
        /// </summary>
        public TransferTimes(double dAmount, double dSeconds)
        {
            dAmountTransered = dAmount;
            dTranferSeconds = dSeconds;
        }
    }
}
