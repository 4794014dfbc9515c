/*
 * Decides whether a subject picked in one set of comparison subjects can be identified in another
 * set, then computes a view rectangle that frames it. Subjects are compared through their
 * appearance vectors. Match accepts the closest candidate only if it scores high enough and
 * clearly beats every competing pairing. Align and Smooth produce and ease the framing rectangle
 * between frames.
 */
using System;
using System.Linq;
using System.Windows;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

static class ComparisonSubjectMatching
{
    /// <summary>
    /// Compares every appearance vector of one subject with every vector of the other and keeps the
    /// best score; -2 when either subject has none.
    /// </summary>
    internal static double Similarity(ComparisonSubject first, ComparisonSubject second) =>
        first.Appearance.SelectMany(a => second.Appearance.Select(b => Similarity(a, b))).DefaultIfEmpty(-2).Max();

    static double Similarity(float[] first, float[] second)
    {
        // Scores as a dot product; mismatched or empty vectors get -2, below any accepted score.
        if (first.Length != second.Length || first.Length == 0) return -2;
        var score = 0d;
        for (var index = 0; index < first.Length; index++) score += (double)first[index] * second[index];
        return score;
    }

    internal static ComparisonSubject? Match(ComparisonSubject? selected, ComparisonSubject[] first, ComparisonSubject[] second)
    {
        if (selected == null || second.Length == 0) return null;
        var best = second.MaxBy(candidate => Similarity(selected, candidate));
        var bestSimilarity = Similarity(selected, best!);
        // The runner-up also counts other subjects of the first set that resemble the best
        // candidate, so an ambiguous pairing is refused.
        var runnerUp = second.Where(candidate => candidate != best).Select(candidate => Similarity(selected, candidate))
            .Concat(first.Where(candidate => candidate.Id != selected.Id).Select(candidate => Similarity(candidate, best!)))
            .DefaultIfEmpty(-2).Max();
        // Negated comparisons also reject NaN scores; e.g. best 0.70 against runner-up 0.65 fails
        // the 0.08 margin.
        if (!(bestSimilarity >= 0.55) || !(bestSimilarity - runnerUp >= 0.08)) return null;
        return best;
    }

    internal static Rect Align(ComparisonSubject subject, VideoFrame frame, Rect image)
    {
        // A subject 200 of 1000 frame rows tall in an image of height 1 gives 0.38 / 0.2 = 1.9.
        var scale = Math.Clamp(0.38 / Math.Max(0.001, subject.Size / frame.Height * image.Height), 0.05, 8);
        // Offsets so the anchor lands at 0.5 across and 0.42 down.
        return new(
            0.5 - (image.X + subject.Anchor.X / frame.Width * image.Width) * scale,
            0.42 - (image.Y + subject.Anchor.Y / frame.Height * image.Height) * scale,
            scale, scale);
    }

    internal static Rect Smooth(Rect previous, Rect next, double weight = 0.35)
    {
        // Height is not part of this settle test.
        if (Math.Abs(previous.X - next.X) + Math.Abs(previous.Y - next.Y) + Math.Abs(previous.Width - next.Width) < 0.001) return previous;
        // With weight 0.35, X moving from 0 to 1 becomes 0.35.
        return new(
            previous.X * (1 - weight) + next.X * weight, previous.Y * (1 - weight) + next.Y * weight,
            previous.Width * (1 - weight) + next.Width * weight, previous.Height * (1 - weight) + next.Height * weight);
    }
}
