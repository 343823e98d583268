/*
 * Declares the records for per-corner time loss and for lap time over time.
 */
using IracingTelemetry.Models;

namespace IracingTelemetry.Services;

public readonly record struct CornerLoss(string Label, double LossSeconds, double MaxLoss);

public readonly record struct ProgressPoint(DateTime When, double LapTimeSeconds);
