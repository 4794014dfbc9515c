/*
 * Snapshots hold their own acquired reference to a displayed frame plus an optional mask of the
 * same size, and hand out further references until disposed. A session keeps the current frozen
 * set of one or two snapshots under a lock and bumps a generation on every change. Edits commit
 * only against the generation they were read at. Superseded snapshots are released outside the
 * lock, with disposal failures gathered into one AggregateException.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace BroadcastMonitor.Core;

/// <summary>Stable, immutable filter input. Its reference cannot be changed while filtering.</summary>
public sealed class VideoAnalysisSnapshot : IDisposable
{
	readonly Lock sync = new();
	VideoFrame? frame;
	public long FrameIdentity { get; }
	public VideoSampleMask? Mask { get; }

	public VideoAnalysisSnapshot(VideoFrame displayedFrame, VideoSampleMask? mask = null)
	{
		ArgumentNullException.ThrowIfNull(displayedFrame);
		if (mask is not null && (mask.Width != displayedFrame.Width || mask.Height != displayedFrame.Height))
			throw new ArgumentException("Mask dimensions must match the retained frame.", nameof(mask));
		// The snapshot owns this acquired reference and gives it up in Dispose; the caller keeps
		// its own.
		frame = displayedFrame.Acquire();
		FrameIdentity = frame.Identity;
		Mask = mask;
	}

	public VideoFrame AcquireFrame()
	{
		using var _ = sync.EnterScope();
		// Taken under the lock so a concurrent Dispose cannot release the frame between the null
		// check and Acquire.
		return (frame ?? throw new ObjectDisposedException(nameof(VideoAnalysisSnapshot))).Acquire();
	}

	public VideoFrame AcquireAnalysisFrame(long revision, bool frozen = true)
	{
		// Zero is rejected as a revision.
		if (revision == 0) throw new ArgumentOutOfRangeException(nameof(revision));
		using var scope = sync.EnterScope();
		return VideoFrame.RetainForAnalysis(frame ?? throw new ObjectDisposedException(nameof(VideoAnalysisSnapshot)),
			Mask, revision, frozen);
	}

	public VideoAnalysisSnapshot Acquire()
	{
		using var _ = sync.EnterScope();
		return new VideoAnalysisSnapshot(frame ?? throw new ObjectDisposedException(nameof(VideoAnalysisSnapshot)), Mask);
	}
	public VideoAnalysisSnapshot WithMask(VideoSampleMask? mask)
	{
		using var _ = sync.EnterScope();
		return new VideoAnalysisSnapshot(frame ?? throw new ObjectDisposedException(nameof(VideoAnalysisSnapshot)), mask);
	}
	public void Dispose()
	{
		VideoFrame? released;
		// The frame is detached under the lock and disposed outside it; a second Dispose finds
		// null and does nothing.
		using (sync.EnterScope()) { released = frame; frame = null; }
		released?.Dispose();
	}
}

/// <summary>Groups one live frame with a frozen comparison frame and commits edits independently of UI dispatch.</summary>
public sealed class VideoSelectionSession : IDisposable
{
	readonly Lock sync = new();
	VideoAnalysisSnapshot[] snapshots = [];
	long generation;
	bool disposed;

	public long Generation
	{
		get { using var _ = sync.EnterScope(); return generation; }
	}

	/// <summary>Copies a displayed live frame or exact frozen pair; the caller's frames remain owned by it.</summary>
	public long Freeze(params VideoFrame[] displayedFrames)
	{
		ArgumentNullException.ThrowIfNull(displayedFrames);
		if (displayedFrames.Length is < 1 or > 2)
			throw new ArgumentException("Supply one displayed frame or a comparison pair.", nameof(displayedFrames));
		// Snapshots are built outside the lock. If anything fails, the finally disposes those
		// already made.
		var copy = new VideoAnalysisSnapshot[displayedFrames.Length];
		try
		{
			for (int i = 0; i < copy.Length; i++) copy[i] = new(displayedFrames[i]);
			VideoAnalysisSnapshot[] retired;
			long version;
			using (sync.EnterScope())
			{
				ObjectDisposedException.ThrowIf(disposed, this);
				var previous = snapshots;
				retired = previous;
				version = ++generation;
				snapshots = copy;
				// Emptied so that the finally leaves the installed snapshots alone.
				copy = [];
			}
			Release(retired);
			return version;
		}
		finally { foreach (var snapshot in copy) snapshot?.Dispose(); }
	}

	public VideoAnalysisSnapshot[] Acquire() => Acquire(out _);
	public VideoAnalysisSnapshot[] Acquire(out long version)
	{
		using var _ = sync.EnterScope();
		ObjectDisposedException.ThrowIf(disposed, this);
		version = generation;
		// Each returned snapshot is an independent reference that the caller must dispose.
		return snapshots.Select(snapshot => snapshot.Acquire()).ToArray();
	}

	public bool TryCommit(long expectedGeneration, IReadOnlyList<VideoAnalysisSnapshot> results)
	{
		ArgumentNullException.ThrowIfNull(results);
		VideoAnalysisSnapshot[] retired;
		using (sync.EnterScope())
		{
			ObjectDisposedException.ThrowIf(disposed, this);
			// A mismatch means a freeze, commit, clear, resume or dispose happened since the
			// edit's Acquire. In that case it returns false without taking the results.
			if (generation != expectedGeneration) return false;
			if (snapshots.Length == 0 || results.Count != snapshots.Length)
				throw new ArgumentException("Edit must contain the complete frozen selection.", nameof(results));
			var copy = new VideoAnalysisSnapshot[results.Count];
			try
			{
				for (int i = 0; i < copy.Length; i++)
				{
					// Position by position, each result must refer to the same frame as the
					// current snapshot.
					if (results[i] is null || results[i].FrameIdentity != snapshots[i].FrameIdentity)
						throw new ArgumentException("Edit belongs to a different frozen frame.", nameof(results));
					// The session takes its own references; the caller still owns the results.
					copy[i] = results[i].Acquire();
				}
				retired = snapshots;
				snapshots = copy;
				copy = [];
				generation++;
			}
			finally { foreach (var snapshot in copy) snapshot?.Dispose(); }
		}
		Release(retired);
		return true;
	}

	public void ClearMasks()
	{
		VideoAnalysisSnapshot[] retired;
		using (sync.EnterScope())
		{
			ObjectDisposedException.ThrowIf(disposed, this);
			// Keeps each frame and drops its mask; the generation bump invalidates pending edits.
			var edited = snapshots.Select(snapshot => snapshot.WithMask(null)).ToArray();
			retired = snapshots;
			snapshots = edited;
			generation++;
		}
		Release(retired);
	}

	public void Resume()
	{
		VideoAnalysisSnapshot[] retired;
		using (sync.EnterScope())
		{
			ObjectDisposedException.ThrowIf(disposed, this);
			retired = snapshots;
			// Clears the frozen selection; outstanding edits fail on the bumped generation.
			snapshots = [];
			generation++;
		}
		Release(retired);
	}

	static void Release(VideoAnalysisSnapshot[] retired)
	{
		// Each snapshot owns an independent frame reference; retain none of them after cleanup.
		List<Exception>? errors = null;
		foreach (var snapshot in retired)
		{
			// Keeps disposing the rest when one snapshot throws.
			try { snapshot.Dispose(); }
			catch (Exception ex) { (errors ??= []).Add(ex); }
		}
		if (errors is not null) throw new AggregateException("Frozen selection cleanup failed.", errors);
	}

	public void Dispose()
	{
		VideoAnalysisSnapshot[] retired;
		using (sync.EnterScope())
		{
			// Repeated calls return early.
			if (disposed) return;
			disposed = true;
			retired = snapshots;
			snapshots = [];
			generation++;
		}
		Release(retired);
	}
}
