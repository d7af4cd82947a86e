/*
 * Pairs an interval count with its unit, hours or minutes.
 */
namespace Dalvonia.Versioning
{
    public enum IntervalDescription
    {
        Hours = 0,
        Minutes
    }

    public struct BackupInterval
    {
        public int nInterval;

        public IntervalDescription enumIntervalDesc;
    }
}
