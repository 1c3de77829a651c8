/*
 * Lists six record formats: counts, percentages, metres, seconds, durations and per-minute rates.
 */
namespace HeadPoper.Stats
{
    public enum RecordFormat { Count, Percent, Metres, Seconds, Duration, PerMinute }
}
