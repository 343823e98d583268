/*
 * Measures lap time gained or lost against a reference NormalizedLap by comparing elapsed time at
 * the same lap fraction. An instance keeps the reference and the start time of the live lap, which
 * it finds by watching LapDistPct wrap past the line. SetReference must be called first, or
 * ComputeLiveDelta returns null. The static helpers compare two complete normalized laps, either
 * per segment or per bin.
 */
using IracingTelemetry.Models;

namespace IracingTelemetry.Services;

/// <summary>
/// StartPct and EndPct are lap fractions; a positive DeltaSeconds means the lap was slower than the
/// reference in that segment.
/// </summary>
public readonly record struct SegmentDelta(int Index, float StartPct, float EndPct, double DeltaSeconds);

public sealed class DeltaCalculator
{
    private NormalizedLap? _reference;
    /// <summary>
    /// Session time at which the current live lap began; NaN until the first sample arrives.
    /// </summary>
    private double _liveLapStartSession = double.NaN;
    /// <summary>
    /// LapDistPct of the previous sample, kept to detect the wrap to a new lap.
    /// </summary>
    private float _lastLapDistPct = float.NaN;

    public void SetReference(NormalizedLap reference)
    {
        _reference = reference;
        if (reference != null)
        {
            int nonZeroTimes = 0; double thrSum = 0;
            for (int i = 0; i < NormalizedLap.BinCount; i++)
            {
                if (reference.TimeAtPct[i] != 0) nonZeroTimes++;
                thrSum += reference.Throttle[i];
            }
            // The log reads bins 500 and 999, so it relies on BinCount being at least 1000.
            Log.Info($"Эталон установлен: LapTime={reference.LapTime:0.000} " +
                     $"TimeAtPct[0]={reference.TimeAtPct[0]:0.00} [500]={reference.TimeAtPct[500]:0.00} " +
                     $"[999]={reference.TimeAtPct[999]:0.00} газAvg={thrSum/NormalizedLap.BinCount:0.00} " +
                     $"ненулевыхВремён={nonZeroTimes}/{NormalizedLap.BinCount}");
        }
        else Log.Info("Эталон сброшен (null).");
    }

    public bool HasReference => _reference != null;
    public NormalizedLap? Reference => _reference;

    public double ReferenceLapTime => _reference?.LapTime ?? 0;

    /// <summary>Current-lap delta at this sample position vs reference interpolated time at the same LapDistPct.</summary>
    public double? ComputeLiveDelta(TelemetrySample sample)
    {
        if (_reference == null) return null;

        // Only a drop of more than half a lap counts as a new lap, e.g. 0.98 to 0.01 (0.51 <
        // 0.98), so small backward jitter never resets the clock.
        bool newLap = !float.IsNaN(_lastLapDistPct) && sample.LapDistPct + 0.5f < _lastLapDistPct;
        // The very first sample also starts the clock, so before the first wrap the elapsed time
        // is counted from that sample.
        if (double.IsNaN(_liveLapStartSession) || newLap) _liveLapStartSession = sample.SessionTime;
        _lastLapDistPct = sample.LapDistPct;

        double lapElapsed = sample.SessionTime - _liveLapStartSession;
        int bin = NormalizedLap.BinFor(sample.LapDistPct);
        double refTime = _reference.TimeAtPct[bin];
        // A positive result means behind the reference: 42.0 s elapsed against 41.5 s gives +0.5.
        return lapElapsed - refTime;
    }

    public static List<SegmentDelta> SegmentBreakdown(NormalizedLap lap, NormalizedLap reference, int segmentCount = 20)
    {
        var list = new List<SegmentDelta>(segmentCount);
        int binsPerSeg = NormalizedLap.BinCount / segmentCount;
        for (int s = 0; s < segmentCount; s++)
        {
            int i0 = s * binsPerSeg;
            // Integer division can leave bins over, so the last segment ends at the final bin and
            // absorbs them.
            int i1 = s == segmentCount - 1 ? NormalizedLap.BinCount - 1 : (s + 1) * binsPerSeg;
            // Each segment time is the difference of cumulative times; neighbouring segments share
            // a boundary bin, so their times add up without gaps.
            double lapSegTime = lap.TimeAtPct[i1] - lap.TimeAtPct[i0];
            double refSegTime = reference.TimeAtPct[i1] - reference.TimeAtPct[i0];
            // Dividing by BinCount turns bin indices into lap fractions.
            list.Add(new SegmentDelta(s, i0 / (float)NormalizedLap.BinCount, i1 / (float)NormalizedLap.BinCount, lapSegTime - refSegTime));
        }
        // The list is sorted with the biggest loss first, and Index still holds each segment's
        // position on the lap.
        return list.OrderByDescending(s => s.DeltaSeconds).ToList();
    }

    /// <summary>
    /// Each entry is the cumulative gap at that bin, positive where the lap is behind the
    /// reference.
    /// </summary>
    public static double[] DeltaCurve(NormalizedLap lap, NormalizedLap reference)
    {
        double[] curve = new double[NormalizedLap.BinCount];
        for (int i = 0; i < NormalizedLap.BinCount; i++)
            curve[i] = lap.TimeAtPct[i] - reference.TimeAtPct[i];
        return curve;
    }
}
