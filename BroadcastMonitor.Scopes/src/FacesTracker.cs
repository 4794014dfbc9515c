/*
 * Keeps face tracks in a fixed array of indexed slots from frame to frame. Each frame's detections
 * are matched to tracks by embedding similarity or, when no embedding comparison is possible, by
 * predicted position and size. Update runs in stages that share sets of matched slots and used
 * faces: it places the pinned tracks, expires stale vectors, matches existing tracks greedily,
 * re-identifies unmatched faces against remembered tracks, and starts new tracks from the faces
 * left over. A track pushed out of a slot is copied into a bounded memory, so it can return later
 * to the same slot with the same id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace BroadcastMonitor.Scopes;

internal sealed class FacesTracker
{
    /// <summary>
    /// Incremented before each new track takes its id, so ids start at 1; Reset does not rewind it.
    /// </summary>
    private int nextId;
    /// <summary>
    /// Snapshots of tracks that were pushed out of a slot, at most one per id, used to re-identify
    /// returning faces.
    /// </summary>
    private readonly List<Remembered> remembered;

    public FacesTracker(int maximumSlots = 4)
    {
        Slots = new Track[maximumSlots];
        remembered = [];
    }

    /// <summary>
    /// The array itself is exposed: a null entry is an empty slot, and the index is the slot number
    /// that pinning and activeSlots refer to.
    /// </summary>
    public Track?[] Slots { get; }

    /// <summary>
    /// Clears tracks and memories but keeps nextId, so ids from before a reset are never reused.
    /// </summary>
    public void Reset()
    {
        Array.Clear(Slots);
        remembered.Clear();
    }

    /// <summary>
    /// Stores only tracks that still have vectors and replaces any earlier entry for the same id.
    /// Past 256 entries it drops the one with the oldest LastUsed. The queue is copied into a new
    /// array, so later changes to the track's queue do not alter the memory.
    /// </summary>
    private void Remember(Track? track, int slot)
    {
        if (track == null || track.Appearance.Count == 0) return;
        remembered.RemoveAll(item => item.Id == track.Id);
        remembered.Add(new Remembered(slot, track.Id, track.AppearanceLastUsed, [.. track.Appearance]));
        if (remembered.Count > 256)
            remembered.Remove(remembered.OrderBy(item => item.LastUsed).First());
    }

    // The pinned tracks (one per slot index, or null) are assigned into
    // their slots at the start of every update, taking precedence over
    // identity matching. activeSlots limits only the newly appearing
    // tracks; pinned slots are kept regardless of it.
    public void Update(IReadOnlyList<FaceDetection> faces, double now,
        IReadOnlyList<Track?>? pinnedTracks = null, int activeSlots = -1)
    {
        // A negative value means every slot; any other value is clamped, e.g. with 4 slots 0
        // becomes 1 and 9 becomes 4.
        activeSlots = activeSlots < 0 ? Slots.Length : Math.Clamp(activeSlots, 1, Slots.Length);
        // When pinnedTracks is given, it is indexed by slot up to Slots.Length, so it needs at
        // least that many entries.
        bool PinnedSlot(int slot) => pinnedTracks != null && pinnedTracks[slot] != null;
        if (pinnedTracks != null)
        {
            for (int slot = 0; slot < Slots.Length; slot++)
            {
                var owner = pinnedTracks[slot];
                if (owner == null || ReferenceEquals(Slots[slot], owner)) continue;
                // The track being displaced is remembered before the pinned owner overwrites its
                // slot.
                Remember(Slots[slot], slot);
                // A pinned track may currently be remembered; assigning it
                // here must not leave a stale second copy.
                remembered.RemoveAll(item => item.Id == owner.Id);
                Slots[slot] = owner;
            }
        }
        // Expiry runs before matching so vectors older than the limit cannot win a match in this
        // frame.
        ExpireAppearance(now);
        // Every slot starts the frame hidden; only a match, a re-identification or a new track
        // marks it visible again.
        foreach (var track in Slots.OfType<Track>()) track.Visible = false;
        var used = new HashSet<int>();
        var matched = new HashSet<int>();
        var candidates = new List<(double Distance, int Slot, int Index)>();
        for (int slot = 0; slot < Slots.Length; slot++)
        {
            var track = Slots[slot];
            if (track == null) continue;
            // In a pinned slot only the pinned identity itself may be matched.
            if (PinnedSlot(slot) && pinnedTracks![slot]!.Id != track.Id) continue;
            var previous = track.Face.Bounds;
            // Extrapolation is capped at half a time unit, e.g. velocity (100, 0) after a gap of
            // 1.2 predicts a shift of only 50.
            var predicted = Center(previous) + track.Velocity * Math.Min(0.5, now - track.LastSeen);
            for (int index = 0; index < faces.Count; index++)
            {
                var candidate = faces[index].Bounds;
                var sizeRatio = candidate.Width * candidate.Height / (previous.Width * previous.Height);
                var centerDistance = (Center(candidate) - predicted).Length / Math.Max(previous.Width, previous.Height);
                var similarity = Similarity(track, faces[index].Embedding);
                // This track's best similarity to any other face in the frame, or -1 when this is
                // the only face.
                var rivalTrack = Enumerable.Range(0, faces.Count)
                    .Where(other => other != index)
                    .Select(other => Similarity(track, faces[other].Embedding))
                    .DefaultIfEmpty(-1).Max();
                // The best similarity of this face to any other slotted track, hidden ones
                // included, or to a remembered entry with another id.
                var rivalRemembered = Slots.OfType<Track>()
                    .Where(track2 => !ReferenceEquals(track2, track))
                    .Select(track2 => Similarity(track2, faces[index].Embedding))
                    .Concat(remembered.Where(item => item.Id != track.Id)
                        .Select(item => Similarity(item.Vectors, faces[index].Embedding)))
                    .DefaultIfEmpty(-1).Max();
                // A pinned slot needs a lower similarity and a smaller margin
                // over the other faces, and may trail a rival identity only
                // slightly.
                bool appearanceMatch = PinnedSlot(slot)
                    ? similarity >= 0.4 && similarity - rivalTrack >= 0.06 && similarity >= rivalRemembered - 0.03
                    : similarity >= 0.45 &&
                      similarity - Math.Max(rivalTrack, rivalRemembered) >= 0.08;
                // The motion fallback applies only when similarity is the -2 sentinel, meaning the
                // track has no vectors or the face has no comparable embedding. Size, recency and
                // predicted distance must then all agree.
                if (appearanceMatch ||
                    (sizeRatio > 0.3 && sizeRatio < 3.3 && track.MotionValid &&
                     now - track.LastSeen < 2 && centerDistance < 1.5 &&
                     similarity == -2))
                    candidates.Add((appearanceMatch
                        ? -similarity - (PinnedSlot(slot) ? 0.1 : 0)
                        : centerDistance + 0.3 * Math.Abs(Math.Log(sizeRatio)), slot, index));
            }
        }
        // Greedy assignment in ascending score order; each slot and each face can be taken only
        // once.
        foreach (var (_, slot, index) in candidates.OrderBy(item => item.Distance))
        {
            if (matched.Contains(slot) || used.Contains(index)) continue;
            var track = Slots[slot]!;
            var delta = now - track.LastSeen;
            // Taken before MotionValid is set below, so the crop latch sees whether the track was
            // already moving.
            bool hadMotion = track.MotionValid && delta > 0 && delta < 2;
            // Smoothed velocity, e.g. an old velocity of 100 and a 30-unit move over 0.1 give
            // 0.4*100 + 0.6*300 = 220.
            if (delta > 0 && delta < 2 && track.MotionValid)
                track.Velocity = track.Velocity * 0.4 + (Center(faces[index].Bounds) - Center(track.Face.Bounds)) / delta * 0.6;
            else track.Velocity = default;
            track.MotionValid = true;
            // A matched face always updates position. A competitor's
            // identity guards whether this face may teach the slot's
            // vectors.
            var similarity = Similarity(track, faces[index].Embedding);
            // The rival combines other tracks, other remembered ids and this track's similarity to
            // the other faces, or is -2 if there are none.
            var rival = Slots.OfType<Track>().Where(other => !ReferenceEquals(other, track))
                .Select(other => Similarity(other, faces[index].Embedding))
                .Concat(remembered.Where(item => item.Id != track.Id)
                    .Select(item => Similarity(item.Vectors, faces[index].Embedding)))
                .Concat(Enumerable.Range(0, faces.Count).Where(other => other != index)
                    .Select(other => Similarity(track, faces[other].Embedding))).DefaultIfEmpty(-2).Max();
            bool teachAppearance = similarity >= 0.55 && similarity - rival >= 0.08;
            var embedding = faces[index].Embedding;
            // Only trusted detections teach the identity; an empty vector
            // set admits any of them, so a track whose remembered identity
            // expired can still seed one.
            if (embedding != null && faces[index].AppearanceTrusted &&
                track.Appearance.Count == 0 | teachAppearance)
                track.AddAppearance(embedding, now);
            // The embedding is dropped from the stored face, so identity is held only in the
            // Appearance queue.
            track.Face = faces[index] with { Embedding = null };
            track.LastSeen = now;
            track.Visible = true;
            // A face that was already moving keeps a crop no smaller than
            // the detection, blended towards its previous crop; otherwise
            // the crop is the detection itself.
            var previousCrop = track.CropBounds;
            var target = faces[index].Bounds;
            if (!hadMotion) track.CropBounds = target;
            else
            {
                // A growing face gets the detection size at once, while a shrinking one narrows
                // gradually, e.g. previous width 200 and target 100 give max(100, 70 + 65) = 135.
                double latchedWidth = Math.Max(target.Width, previousCrop.Width * 0.35 + target.Width * 0.65);
                double latchedHeight = Math.Max(target.Height, previousCrop.Height * 0.35 + target.Height * 0.65);
                // These are the crop's left and top edges; each is clamped so the latched crop
                // still contains the detection.
                double left = latchedWidth == target.Width ? target.Left : Math.Clamp(previousCrop.X * 0.35 + target.X * 0.65, Math.Min(target.Left, target.Right - latchedWidth), target.Left);
                double top = latchedHeight == target.Height ? target.Top : Math.Clamp(previousCrop.Y * 0.35 + target.Y * 0.65, Math.Min(target.Top, target.Bottom - latchedHeight), target.Top);
                track.CropBounds = new Rect(left, top, latchedWidth, latchedHeight);
            }
            matched.Add(slot);
            used.Add(index);
        }
        // Only faces that no existing track took are offered to remembered identities, and only
        // when the slot they left has no visible occupant.
        var rememberedCandidates = new List<(double Distance, Remembered Memory, int Index)>();
        foreach (var memory in remembered)
        {
            for (int index = 0; index < faces.Count; index++)
            {
                if (used.Contains(index)) continue;
                if (Slots[memory.Slot]?.Visible == true) continue;
                if (PinnedSlot(memory.Slot) && pinnedTracks![memory.Slot]!.Id != memory.Id) continue;
                var similarity = Similarity(memory.Vectors, faces[index].Embedding);
                // Must also beat the other faces and the best visible or other
                // remembered track, otherwise a shifted identity could steal
                // its returning slot.
                var rivalFace = Enumerable.Range(0, faces.Count)
                    .Where(other => other != index)
                    .Select(other => Similarity(memory.Vectors, faces[other].Embedding))
                    .DefaultIfEmpty(-2).Max();
                var competitor = remembered.Where(other => other != memory)
                    .Select(other => Similarity(other.Vectors, faces[index].Embedding))
                    .Concat(Slots.OfType<Track>()
                        .Select(track => Similarity(track, faces[index].Embedding)))
                    .DefaultIfEmpty(-2).Max();
                // Same threshold and margin as an unpinned appearance match, but the rivals are
                // this memory's similarity to the other faces and every other memory and slotted
                // track.
                if (similarity >= 0.45 && similarity - Math.Max(rivalFace, competitor) >= 0.08)
                    rememberedCandidates.Add((similarity, memory, index));
            }
        }
        // Highest similarity first; the checks are repeated because an earlier pass may have used
        // the face or filled the slot.
        foreach (var (similarity, memory, index) in rememberedCandidates.OrderByDescending(item => item.Distance))
        {
            if (used.Contains(index) || Slots[memory.Slot]?.Visible == true) continue;
            if (PinnedSlot(memory.Slot) && pinnedTracks![memory.Slot]!.Id != memory.Id) continue;
            // The current hidden occupant is saved before it is overwritten, and the memory is
            // removed so that id is not kept twice.
            Remember(Slots[memory.Slot], memory.Slot);
            remembered.Remove(memory);
            // The track is rebuilt with its old id and old last-used time, so its expiry clock
            // carries on instead of restarting.
            Slots[memory.Slot] = new Track(faces[index] with { Embedding = null }, now, memory.Id)
            {
                Visible = true,
                AppearanceLastUsed = memory.LastUsed
            };
            Slots[memory.Slot]!.Appearance.Clear();
            foreach (var vector in memory.Vectors) Slots[memory.Slot]!.Appearance.Enqueue(vector);
            // The returning face adds a vector only on a strong, trusted match; AddAppearance then
            // also refreshes the last-used time.
            if (similarity >= 0.55 && faces[index].AppearanceTrusted)
                Slots[memory.Slot]!.AddAppearance(faces[index].Embedding!, now);
            used.Add(index);
        }
        // New faces may fill only unpinned slots among the first activeSlots that are empty or
        // hidden, so pinned and visible slots are never taken.
        int appearingLimit = Enumerable.Range(0, activeSlots).Count(slot => !PinnedSlot(slot) && (Slots[slot] == null || !Slots[slot]!.Visible));
        // The largest unused faces are taken up to the limit and then placed left to right, e.g.
        // with a limit of 2 and areas 900, 400 and 2500, the 2500 and 900 faces are kept.
        foreach (int index in Enumerable.Range(0, faces.Count).Where(index => !used.Contains(index))
            .OrderByDescending(index => faces[index].Bounds.Width * faces[index].Bounds.Height)
            .Take(appearingLimit).OrderBy(index => faces[index].Bounds.Left))
        {
            int slot = Enumerable.Range(0, activeSlots).FirstOrDefault(slot => !PinnedSlot(slot) && Slots[slot] == null, -1);
            // With no empty slot, the hidden slot seen longest ago is reused, ties going to the
            // lower index. The limit above ensures such a slot exists for every face in the loop.
            if (slot < 0)
                slot = Enumerable.Range(0, activeSlots)
                    .Where(index => !PinnedSlot(index) && !Slots[index]!.Visible)
                    .OrderBy(index => Slots[index]!.LastSeen)
                    .ThenBy(index => index).First();
            Remember(Slots[slot], slot);
            Slots[slot] = new Track(faces[index], now, ++nextId) { Visible = true };
        }
    }

    public void ExpireAppearance(double now)
    {
        // Memories and slot vectors older than 300 units of now are dropped; the slotted track
        // keeps its position but loses its identity vectors.
        remembered.RemoveAll(item => now - item.LastUsed >= 300);
        foreach (var track in Slots.OfType<Track>())
            if (now - track.AppearanceLastUsed >= 300 &&
                (track.Appearance.Count != 0 || track.Face.Embedding != null))
            {
                track.Appearance.Clear();
                track.Face = track.Face with { Embedding = null };
            }
    }

    // The caller stopped feeding detections for a while: the next match
    // must not extrapolate from a stale position and velocity.
    public void InvalidateMotion()
    {
        foreach (var track in Slots.OfType<Track>())
        {
            track.MotionValid = false;
            track.Velocity = default;
        }
    }

    // Dot-product similarity of embedding vectors (cosine for unit vectors);
    // -2 when either is missing or the lengths differ.
    internal static double Similarity(Track track, float[]? vector) => Similarity(track.Appearance, vector);

    // Best similarity against a whole appearance set.
    private static double Similarity(IEnumerable<float[]> references, float[]? vector)
    {
        // Returns the best score over the set, or -2 for a missing vector or an empty set. A NaN
        // from the first reference is replaced by any later score.
        if (vector == null) return -2;
        double best = double.NaN;
        bool any = false;
        foreach (var reference in references)
        {
            double score = Similarity(reference, vector);
            if (!any || score > best || double.IsNaN(best)) best = score;
            any = true;
        }
        return any ? best : -2;
    }

    /// <summary>
    /// Plain dot product with no normalisation. -2 lies below any cosine of unit vectors, which is
    /// why callers can test for it as meaning "not comparable".
    /// </summary>
    internal static double Similarity(float[] reference, float[]? vector)
    {
        if (vector == null || reference.Length != vector.Length) return -2;
        double dot = 0;
        for (int i = 0; i < vector.Length; i++) dot += (double)reference[i] * vector[i];
        return dot;
    }

    private static Point Center(Rect bounds) => new(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);

    /// <summary>
    /// Constructed with the detection time as both LastSeen and AppearanceLastUsed. It starts with
    /// zero velocity, MotionValid true and Visible false.
    /// </summary>
    internal sealed class Track(FaceDetection face, double now, int id)
    {
        public FaceDetection Face = face with { Embedding = null };
        public double LastSeen = now;
        public double AppearanceLastUsed = now;
        public Vector Velocity;
        public Rect CropBounds = face.Bounds;
        public int Id = id;
        public bool Visible;
        public bool MotionValid = true;
        /// <summary>
        /// The first vector is taken only from a trusted detection that has an embedding; otherwise
        /// the queue starts empty.
        /// </summary>
        public readonly Queue<float[]> Appearance = new(
            face.Embedding == null || !face.AppearanceTrusted ? [] : [face.Embedding]);

        // Keeps a small bounded set of distinct appearances: a near
        // duplicate only refreshes the last-used time, and once the set is
        // full a new vector replaces one of the closest pair when it is
        // more distinct than that pair.
        internal void AddAppearance(float[] vector, double now)
        {
            // Refreshed even when the vector is then discarded, which keeps the set from expiring.
            AppearanceLastUsed = now;
            double similarity = Similarity(Appearance, vector);
            if (similarity >= 0.97) return;
            if (Appearance.Count < 6)
            {
                Appearance.Enqueue(vector);
                return;
            }
            // Finds the most similar pair among the stored vectors and marks the later one of the
            // pair for replacement.
            var bounded = Appearance.ToArray();
            double closest = -2;
            int replaced = -1;
            for (int i = 0; i < bounded.Length; i++)
                for (int j = i + 1; j < bounded.Length; j++)
                {
                    double score = Similarity(bounded[i], bounded[j]);
                    if (score > closest) { closest = score; replaced = j; }
                }
            // Replaces only if the new vector sits below that pair's similarity minus 0.01, e.g.
            // with the pair at 0.92, a new best of 0.90 replaces it but 0.915 does not.
            if (replaced < 0 || similarity >= closest - 0.01) return;
            bounded[replaced] = vector;
            // The queue is rebuilt from the array so the other vectors keep their order.
            Appearance.Clear();
            foreach (var item in bounded) Appearance.Enqueue(item);
        }
    }

    /// <summary>
    /// Slot is the index the track was pushed out of, and re-identification returns the track only
    /// to that slot.
    /// </summary>
    private sealed record Remembered(int Slot, int Id, double LastUsed, float[][] Vectors);
}
