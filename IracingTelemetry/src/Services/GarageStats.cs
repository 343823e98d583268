using IracingTelemetry.Models;

namespace IracingTelemetry.Services;

/// <summary>
/// Карман гистограммы распределения времени круга: интервал от FromDelta до ToDelta
/// (секунд выше лучшего круга), шириной 0.25с.
/// </summary>
public readonly record struct HistogramBucket(double FromDelta, double ToDelta, int Count);

/// <summary>Итог сессии в таблице «Сессии».</summary>
public enum SessionResultKind { None, Record, Progress, Invalid }

/// <summary>Строка списка сессий: таблица «Сессии» страницы «Гараж».</summary>
public sealed record SessionRow(
    DateTime When, string Track, string Car,
    int Laps, double Best, double Avg, double Stability,
    string Result, SessionResultKind ResultKind);

/// <summary>
/// Агрегаты страницы «Гараж» по всему сохранённому архиву кругов. Только чтение данных по уже
/// посчитанным кругам — никакого состояния, кроме результата пересчёта. Пересчёт синхронный.
/// </summary>
public sealed class GarageStats
{
    /// <summary>Количество равных участков круга (для теоретического круга и потерь по участкам).</summary>
    public const int SegmentCount = 20;

    /// <summary>
    /// Окно стабильности: доля кругов, отличающихся от PB не больше чем на 1.0с.
    /// </summary>
    private const double StabilityWindow = 1.0;

    /// <summary>Нет ни одного круга — пустое состояние.</summary>
    public static readonly GarageStats Empty = new() { HasData = false };

    public bool HasData { get; init; }
    public int LapCount { get; init; }
    /// <summary>Персональный рекорд — минимальное время круга среди всех валидных.</summary>
    public double BestLap { get; init; }
    /// <summary>Теоретический круг — сумма лучших участков по всем валидным кругам.</summary>
    public double TheoreticalLap { get; init; }
    /// <summary>Запас в секундах = Best − Theoretical.</summary>
    public double Potential { get; init; }
    public double Stability { get; init; }
    /// <summary>
    /// Изменение за месяц: разница между рекордом и лучшим кругом из записанных более 30 дней назад.
    /// Отрицательное число = есть улучшение. 0, если кругов старше месяца нет.
    /// </summary>
    public double MonthDelta { get; init; }
    /// <summary>До 5 участков лучшего круга с наибольшей потерей относительно теоретического круга.</summary>
    public IReadOnlyList<CornerLoss> CornerLosses { get; init; } = Array.Empty<CornerLoss>();
    /// <summary>Валидные круги по дате — накопительная кривая рекорда.</summary>
    public IReadOnlyList<ProgressPoint> Progress { get; init; } = Array.Empty<ProgressPoint>();
    /// <summary>
    /// 10 карманов с шагом 0.25с выше лучшего круга; сумма = количество валидных кругов.
    /// </summary>
    public IReadOnlyList<HistogramBucket> Histogram { get; init; } = Array.Empty<HistogramBucket>();

    /// <summary>
    /// Круги дальше 2.5с от лучшего попадают в последний карман: Clamp гарантированно
    /// не выходит за 10 карманов независимо от распределения.
    /// </summary>
    private static List<HistogramBucket> BuildHistogram(List<LapData> valid, double best)
    {
        var counts = new int[10];
        foreach (var lap in valid)
        {
            // The cast truncates toward zero: with best 90.0, a 90.6s lap gives 0.6 / 0.25 = 2.4,
            // bucket 2 (0.50–0.75s).
            var idx = (int)((lap.LapTime - best) / 0.25);
            // Laps 2.5s or more above best land in bucket 9, so the last bucket also counts
            // everything slower.
            idx = Math.Clamp(idx, 0, 9);
            counts[idx]++;
        }

        var buckets = new List<HistogramBucket>(10);
        for (var i = 0; i < 10; i++)
            buckets.Add(new HistogramBucket(i * 0.25, (i + 1) * 0.25, counts[i]));
        return buckets;
    }

    public static GarageStats Compute(IReadOnlyList<LapData> laps)
    {
        // Only laps that are valid, positive, cover the full lap and have more than SegmentCount
        // samples take part; all later indices assume this same list and order.
        var valid = laps.Where(l => l.IsValid && l.LapTime > 0 && l.Samples.Count > SegmentCount && l.CoversFullLap).ToList();
        // LapCount still reports every saved lap, so the page can show a count with no statistics.
        if (valid.Count == 0) return new GarageStats { HasData = false, LapCount = laps.Count };

        var best = valid.Min(l => l.LapTime);
        // normalized keeps the order of valid, so row i of lapSegment belongs to valid[i].
        var normalized = valid.Select(NormalizedLap.FromLap).ToList();

        var samplesPerSegment = 50;

        // per lap x segment duration in seconds
        var lapSegment = new double[normalized.Count][];
        for (var i = 0; i < normalized.Count; i++)
        {
            lapSegment[i] = new double[SegmentCount];
            for (var s = 0; s < SegmentCount; s++)
            {
                var from = s * samplesPerSegment;
                // The last segment ends at index 999 rather than at (s + 1) * 50, so with 20
                // segments the spans are 0–50, 50–100, …, 950–999.
                var to = s == SegmentCount - 1 ? 999 : (s + 1) * samplesPerSegment;
                lapSegment[i][s] = normalized[i].TimeAtPct[to] - normalized[i].TimeAtPct[from];
            }
        }

        // theoretical best — best segment across all laps
        var theoSeg = new double[SegmentCount];
        for (var s = 0; s < SegmentCount; s++)
        {
            var m = double.MaxValue;
            for (var i = 0; i < normalized.Count; i++)
                if (lapSegment[i][s] > 0.01 && lapSegment[i][s] < m) m = lapSegment[i][s];
            theoSeg[s] = m == double.MaxValue ? 0.0 : m;
        }
        var theoretical = theoSeg.Sum();

        // worst-case losses within the best lap (historical) — first lap with minimum time
        var bestIdx = valid.IndexOf(valid.OrderBy(l => l.LapTime).First());
        var losses = new List<CornerLoss>();
        for (var s = 0; s < SegmentCount; s++)
        {
            var loss = lapSegment[bestIdx][s] - theoSeg[s];
            // Segments where the best lap is within 0.001s of the best segment are not listed as
            // losses.
            if (loss > 0.001)
            {
                var fromPct = s / (double)SegmentCount * 100.0;
                var toPct = (s + 1) / (double)SegmentCount * 100.0;
                losses.Add(new CornerLoss($"Участок {s + 1} · {fromPct:0}–{toPct:0}%", loss, 0.0));
            }
        }

        // Every listed loss carries the largest loss so the bars can be scaled against it.
        var maxLoss = losses.Count > 0 ? losses.Max(l => l.LossSeconds) : 0.0;
        var worst = losses
            .OrderByDescending(l => l.LossSeconds)
            .Take(5)
            .Select(l => l with { MaxLoss = maxLoss })
            .ToList();

        // стабильность — доля кругов, отличающихся от PB ≤ StabilityWindow (1.0с)
        var stability = (double)valid.Count(l => l.LapTime <= best + StabilityWindow) / valid.Count;

        // прогресс — накопительный рекорд по дате
        var sorted = valid.OrderBy(l => l.RecordedAt).ToList();
        var progress = new List<ProgressPoint>();
        // One point per valid lap; the value never increases along the date order.
        var cumBest = double.MaxValue;
        foreach (var l in sorted)
        {
            cumBest = Math.Min(cumBest, l.LapTime);
            progress.Add(new ProgressPoint(l.RecordedAt, cumBest));
        }

        // изменение за месяц: рекорд против лучшего круга старше 30 дней
        var monthAgo = DateTime.Now.AddDays(-30);
        var monthLaps = sorted.Where(l => l.RecordedAt < monthAgo).ToList();
        var monthDelta = 0.0;
        if (monthLaps.Count > 0)
            monthDelta = best - monthLaps.Min(l => l.LapTime);

        // Гистограмма строится по всем валидным кругам, независимо от monthAgo.
        var histogram = BuildHistogram(valid, best);

        return new GarageStats
        {
            HasData = true,
            LapCount = laps.Count,
            BestLap = best,
            TheoreticalLap = theoretical,
            Potential = best - theoretical,
            Stability = stability,
            MonthDelta = monthDelta,
            CornerLosses = worst,
            Progress = progress,
            Histogram = histogram,
        };
    }

    /// <summary>
    /// Группирует круги в сессии: новая сессия после паузы > 30 мин, смены трассы или смены машины.
    /// Возвращает не более maxSessions самых свежих сессий.
    /// </summary>
    public static List<SessionRow> BuildSessions(IReadOnlyList<LapData> allLaps, int maxSessions = 12)
    {
        var sorted = allLaps.OrderByDescending(l => l.RecordedAt).ToList();
        if (sorted.Count == 0) return new List<SessionRow>();

        // Рекорд только по валидным кругам с полным охватом круга.
        var overallBest = sorted.Where(l => l.IsValid && l.LapTime > 0 && l.CoversFullLap).Select(l => l.LapTime).DefaultIfEmpty(0).Min();
        var sessions = new List<SessionRow>();
        var current = new List<LapData> { sorted[0] };
        // круги идут от новых к старым
        for (var i = 1; i < sorted.Count; i++)
        {
            var newer = sorted[i - 1];
            var older = sorted[i];
            // The 30-minute gap is measured between neighbouring laps, so a long run of laps with
            // short gaps stays one session.
            if (newer.Track == older.Track && newer.Car == older.Car && (newer.RecordedAt - older.RecordedAt) <= TimeSpan.FromMinutes(30))
            {
                current.Add(older);
            }
            else
            {
                sessions.Add(MakeSession(current, overallBest));
                current = new List<LapData> { older };
                // Stops once maxSessions rows exist, so older laps are never grouped.
                if (sessions.Count >= maxSessions) return sessions;
            }
        }
        sessions.Add(MakeSession(current, overallBest));
        // Take trims the case where the final add goes past maxSessions.
        return sessions.Take(maxSessions).ToList();
    }

    private static SessionRow MakeSession(List<LapData> laps, double overallBest)
    {
        var valid = laps.Where(l => l.IsValid && l.LapTime > 0 && l.CoversFullLap).ToList();
        var best = valid.Count > 0 ? valid.Min(l => l.LapTime) : 0.0;
        var avg = valid.Count > 0 ? valid.Average(l => l.LapTime) : 0.0;
        var invalid = laps.Count - valid.Count;
        var stability = valid.Count > 0 ? (double)valid.Count(l => l.LapTime <= best + StabilityWindow) / valid.Count : 0.0;

        SessionResultKind resultKind;
        string result;
        // Record wins over the invalid-lap marker; any session whose best is within 0.001s of the
        // overall best gets it, so several sessions can be marked.
        if (best > 0 && Math.Abs(best - overallBest) < 0.001)
        {
            resultKind = SessionResultKind.Record;
            result = "рекорд";
        }
        else if (invalid > 0)
        {
            resultKind = SessionResultKind.Invalid;
            result = $"{invalid} невалид.";
        }
        else
        {
            resultKind = SessionResultKind.None;
            result = "—";
        }

        // Track — отображаемое имя трассы (LapData.TrackDisplayName).
        var r0 = laps[0];
        return new SessionRow(r0.RecordedAt, r0.TrackDisplayName, r0.Car, laps.Count, best, avg, stability, result, resultKind);
    }
}
