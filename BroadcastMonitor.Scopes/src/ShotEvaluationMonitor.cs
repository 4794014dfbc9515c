/*
 * Defines the public option and result records, an immutable snapshot of one evaluation pass, and
 * a subscription handle over a monitor session. The snapshot keeps internal arrays for in-assembly
 * use but exposes public views. Results pairs each entry in ShotChecks.All with the video result
 * at the same index. The subscription forwards Latest and Completion to its session and releases
 * the session exactly once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace BroadcastMonitor.Scopes
{
	public sealed record ShotEvaluationOptions(
		ShotStyle Style = ShotStyle.General,
		bool AutoGraphics = true,
		bool AutoCamera = true,
		Rect? CameraRegion = null,
		IReadOnlyList<Rect>? ManualExclusions = null);

	public sealed record ShotEvaluationResult(
		string Name,
		string Guide,
		string Icon,
		string Advice,
		bool Good,
		bool Unknown,
		string? Announcement);

	public sealed class ShotEvaluationSnapshot
	{
		public string Status { get; }
		public string Performance { get; }
		public long Sequence { get; }
		public TimeSpan Timestamp { get; }
		public bool SceneChanged { get; }
		public IReadOnlyList<ShotEvaluationResult> Results { get; }
		/// <summary>
		/// Each access builds fresh arrays, including the two per-reading arrays via with, so
		/// callers cannot alter AudioReadings.
		/// </summary>
		public IReadOnlyList<AudioQualityReading> Audio =>
			Array.AsReadOnly(AudioReadings.Select(value => value with
			{
				PhaseComparisons = value.PhaseComparisons.ToArray(),
				FeedbackFrequenciesHz = value.FeedbackFrequenciesHz.ToArray()
			}).ToArray());
		internal ShotResult[]? Video { get; }
		internal AudioQualityReading[] AudioReadings { get; }
		internal Rect AnalysisBounds { get; }
		internal Rect? Camera { get; }
		internal IReadOnlyList<ShotGraphicsRegion> Graphics { get; }
		internal int Revision { get; }

		// The internal arguments intentionally include the source scene revision.
		// SDK callers receive immutable public copies, not the mutable internal arrays.
		internal ShotEvaluationSnapshot(string status, string performance, long sequence, TimeSpan timestamp,
			bool sceneChanged, ShotResult[]? video, AudioQualityReading[] audio, Rect bounds, Rect? camera,
			IReadOnlyList<ShotGraphicsRegion> graphics, int revision)
		{
			Status = status;
			Performance = performance;
			Sequence = sequence;
			Timestamp = timestamp;
			SceneChanged = sceneChanged;
			Video = video;
			AudioReadings = audio;
			AnalysisBounds = bounds;
			Camera = camera;
			Graphics = graphics;
			Revision = revision;
			// When video is present, it must have an entry for each check index; a null video or
			// entry yields an unknown, not-good placeholder.
			Results = Array.AsReadOnly(ShotChecks.All.Select((check, index) =>
			{
				ShotResult result = video?[index] ?? new("—", "Not evaluated", false, true);
				return new ShotEvaluationResult(check.Name, check.Guide, result.Icon, result.Advice,
					result.Good, result.Unknown, result.Announcement);
			}).ToArray());
		}
	}

	/// <summary>
	/// Owns one inspection session. Disposing releases the session once; later calls have no effect.
	/// </summary>
	public sealed class ShotEvaluationSubscription : IDisposable
	{
		/// <summary>
		/// This is 0 while live and 1 after disposal; Interlocked.Exchange lets only the first of
		/// any concurrent Dispose calls reach Release.
		/// </summary>
		private int disposed;
		internal ShotEvaluationMonitor.Session Session { get; }

		internal ShotEvaluationSubscription(ShotEvaluationMonitor.Session session) => Session = session;

		/// <summary>
		/// Latest returns null after disposal, while Completion keeps forwarding to the session.
		/// </summary>
		public ShotEvaluationSnapshot? Latest => Volatile.Read(ref disposed) == 0 ? Session.Latest : null;
		public Task Completion => Session.Completion;

		public void Dispose()
		{
			if (Interlocked.Exchange(ref disposed, 1) == 0)
			{
				Session.Release();
			}
		}
	}
}
