/*
 * Stores a coach's plan for one track and car as annotations over lap-distance ranges. Brake and
 * throttle annotations also carry a piecewise-linear force curve over a local 0..1 axis. ValueAt
 * maps a lap position onto that axis and ValueAtT interpolates the curve. Both expect the nodes
 * sorted by T, which NormalizeForce ensures.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace IracingTelemetry.Models;

public sealed class ForceNode
{
    public float T { get; set; }
    public float V { get; set; }
    public ForceNode() { }
    public ForceNode(float t, float v) { T = t; V = v; }
}

/// <summary>Вид пометки тренера.</summary>
public enum CoachAnnKind { Brake, Coast, Throttle, Segment }

public sealed class CoachAnnotation
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public CoachAnnKind Kind { get; set; }
    public float StartPct { get; set; }
    public float EndPct { get; set; }
    public List<ForceNode> Force { get; set; } = new() { new ForceNode(0f, 1f), new ForceNode(1f, 1f) };
    public string Note { get; set; } = "";

    public bool HasForce => Kind is CoachAnnKind.Brake or CoachAnnKind.Throttle;

    /// <summary>
    /// Maps pct onto the annotation's own span. For example, with StartPct 0.2, EndPct 0.4 and pct
    /// 0.25, t is 0.05 / 0.2 = 0.25. Positions outside the range clamp to 0 or 1, and a span of
    /// 0.0001 or less always reads at t = 0.
    /// </summary>
    public float ValueAt(float pct)
    {
        var span = EndPct - StartPct;
        float t = span > 0.0001f ? Math.Clamp((pct - StartPct) / span, 0f, 1f) : 0f;
        return ValueAtT(t);
    }

    /// <summary>
    /// Before the first node this returns that node's V, and past the last node the last V; in
    /// between it is linear. For example, nodes (0,1) and (1,0.5) at t = 0.5 give 0.75. Unsorted
    /// nodes give wrong segments.
    /// </summary>
    public float ValueAtT(float t)
    {
        var f = Force;
        if (f.Count == 0) return 0f;
        if (t <= f[0].T) return f[0].V;
        for (int i = 1; i < f.Count; i++)
        {
            if (t <= f[i].T)
            {
                float span = f[i].T - f[i - 1].T;
                // Two nodes with the same T give k = 0, so the earlier node's value is used.
                float k = span > 1e-5f ? (t - f[i - 1].T) / span : 0f;
                return f[i - 1].V + (f[i].V - f[i - 1].V) * k;
            }
        }
        return f[^1].V;
    }

    public void NormalizeForce()
    {
        Force.Sort((a, b) => a.T.CompareTo(b.T));
        // Leaves at least two nodes. A single node becomes a flat line out to T = 1 at its own V.
        if (Force.Count == 0) { Force.Add(new ForceNode(0, 1)); Force.Add(new ForceNode(1, 1)); }
        else if (Force.Count == 1) { Force.Add(new ForceNode(1, Force[0].V)); }
    }

    /// <summary>
    /// Kept out of JSON, so it is never saved with the plan.
    /// </summary>
    [JsonIgnore] public bool EditingEnd { get; set; }
}

public sealed class CoachPlan
{
    public string Track { get; set; } = "";
    public string Car { get; set; } = "";
    public List<CoachAnnotation> Items { get; set; } = new();
}
