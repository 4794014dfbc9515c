/*
 * A WPF card that turns per-channel audio readings into a status icon, short advice, a tooltip, an
 * accessible name and detail strings for a larger view. The constructor builds either a fixed
 * three-row grid or an evaluator layout, then calls Present with no readings so the card starts in
 * its waiting state. Each later Present call rebuilds measurements, detail lines and concerns from
 * scratch. It then decides between collecting, within guides and concern states, updates the
 * public detail properties and raises DetailsChanged. The card runs in three modes: level checks
 * only, signal diagnostics, or evaluator diagnostics that also check levels.
 */
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;

namespace BroadcastMonitor.Scopes;

sealed class AudioQualityCard : Border
{
    /// <summary>
    /// These two text blocks are created once and only have their text and brush changed by
    /// Present. In evaluator mode they are handed to the evaluator layout instead of the grid.
    /// </summary>
    readonly TextBlock icon = Label("", 38);
    readonly TextBlock advice = Label("", 12);
    readonly bool compact;
    readonly bool levels;
    /// <summary>
    /// Set only when the evaluator flag is also given, so a plain diagnostics card never runs level
    /// checks.
    /// </summary>
    readonly bool includeLevels;
    readonly EvaluatorCardLayout? evaluatorLayout;
    internal event Action? DetailsChanged;
    internal string DetailTitle => Title;
    /// <summary>
    /// Kept empty while evidence is still collecting; otherwise holds one "Channel N. action"
    /// string per concern, in the order the concerns were found.
    /// </summary>
    internal IReadOnlyList<string> SpeechConcerns { get; private set; } = Array.Empty<string>();
    internal string DetailSummary { get; private set; } = "Waiting for audio";
    internal string DetailMeasurements { get; private set; } = "";
    /// <summary>
    /// includeLevels is tested before levels, so the evaluator diagnostics text wins when both
    /// could apply.
    /// </summary>
    internal string DetailGuide => includeLevels
        ? "400 ms LUFS per channel; target ±2 LU; dBFS sample peaks and clipping, plus signal diagnostics. Not true peak or integrated loudness. Pauses are needed for noise; music/effects can resemble hum, rumble, feedback or phase problems. Check mono before changing polarity."
        : levels
            ? "400 ms LUFS per channel; target ±2 LU. Peaks are dBFS sample peaks, not true peak or integrated loudness."
            : "Signal estimates, not intelligibility scores. Pauses are needed for noise; music can resemble hum, rumble or feedback. Phase advice may reflect effects/delay: check mono before changing polarity.";
    string Title => levels ? "Audio level" : "Audio diagnostics";

    public AudioQualityCard(bool compact = false, bool levels = false,
        bool evaluator = false, bool includeLevels = false)
    {
        this.compact = compact;
        this.levels = levels;
        this.includeLevels = evaluator && includeLevels;
        // Match the square video monitor proportions while retaining space for text.
        Width = compact ? 128 : 190;
        Height = compact ? 116 : 180;
        Padding = new Thickness(compact ? 8 : 16);
        Margin = new Thickness(4);
        CornerRadius = new(10);
        ClipToBounds = true;
        Background = new SolidColorBrush(Color.FromRgb(30, 35, 44));
        BorderBrush = new SolidColorBrush(Color.FromRgb(53, 61, 73));
        BorderThickness = new(1);
        // The grid height equals the sum of its rows: 28 + 58 + 60 = 146, or 20 + 32 + 46 = 98
        // when compact.
        var grid = new Grid { Height = compact ? 98 : 146, ClipToBounds = true };
        grid.RowDefinitions.Add(new() { Height = new(compact ? 20 : 28) });
        grid.RowDefinitions.Add(new() { Height = new(compact ? 32 : 58) });
        grid.RowDefinitions.Add(new() { Height = new(compact ? 46 : 60) });
        // The title block has no row set, so it sits in row 0.
        grid.Children.Add(Label(Title, compact ? 11 : 14));
        // The compact sizes keep the Label rule of line height equal to font size plus 2 (26 to
        // 28, 10 to 12).
        if (compact) { icon.FontSize = 26; icon.LineHeight = 28; advice.FontSize = 10; advice.LineHeight = 12; }
        grid.Children.Add(icon); Grid.SetRow(icon, 1);
        grid.Children.Add(advice); Grid.SetRow(advice, 2);
        if (evaluator)
        {
            // The icon and advice blocks were just added to the grid. A WPF element can have only
            // one logical parent, so they must be removed before the evaluator layout takes them.
            grid.Children.Clear();
            evaluatorLayout = new EvaluatorCardLayout(Title, levels ? "Audio level" : "Audio QC",
                icon, advice);
            Child = evaluatorLayout.Element;
            evaluatorLayout.Resize(this, 190, 108);
        }
        else Child = grid;
        // Evaluator cards show no tooltip, and Present also sets ToolTip to null for them. The
        // guidance text is exposed through the automation help text instead.
        if (evaluator) ToolTipService.SetIsEnabled(this, false);
        if (evaluator) AutomationProperties.SetHelpText(this,
            "Phase/polarity advice compares related speaker pairs (front L/R, matching surrounds/heights and Center against fronts), or " +
            "adjacent pairs when speaker positions are unspecified; LFE is excluded. Both channels must exceed −60 dBFS AC RMS. It requires correlation below −0.3 for at " +
            "least 80% of eligible 200 ms windows over ten seconds, including at least eight seconds of active audio. It clears after two seconds without qualifying " +
            "negative correlation or when the proportion falls below 65%. Correlation is DC-independent and zero-lag: intentional stereo widening, effects and delays can also trigger " +
            "advice; it cannot identify which channel is reversed. Check polarity and mono compatibility before changing wiring. " +
            "High-pass advice requires speech-like spectral variation and relative pauses over ten seconds, plus persistent 5–40 Hz energy above −50 dBFS and within 10 dB of " +
            "speech-band energy. Predominantly tonal material and LFE channels are excluded. Speech-band, noise-in-pauses and high-pass assessments share channel selection. " +
            "Surround assessment prefers Center, falling back to front left/right after Center stays below −60 dBFS RMS for two seconds. Advice takes approximately eleven seconds to appear and two seconds to clear; music can still resemble speech. Audio is unchanged and no optimal cutoff or slope is inferred. Signal heuristics, not a speech recognition or intelligibility score. " +
            "Quiet estimate is the lowest tenth of observed 200 ms levels over up to 10 seconds; requires pauses to approximate a noise floor. Music and bass tones can resemble mains hum. Feedback detection flags prominent stationary tones " +
            "from 200 Hz to 12 kHz after at least 0.5 seconds (three 200 ms windows), with other spectral energy at least −60 dBFS and each tone at least 6 dB above that remaining energy; test tones and sustained musical notes can also trigger it. " +
            "Tone amplitude must stay within 1 dB of its recent peak or increase across the evidence window; falling tones reset evidence. Frequencies are approximate. Levels are dBFS, not LUFS or true peak. " +
            "Level assessment uses per-channel K-weighted momentary loudness (400 ms LUFS), not integrated programme loudness. Peak, noise and hum measurements remain dBFS; peaks are sample peaks, not true peak.");
        // With an empty array, active stays 0, so the icon reads "—" and the advice reads "Waiting
        // for audio".
        Present(Array.Empty<AudioQualityReading>());
    }

    internal void ResizeEvaluator(double width, double height, bool large) =>
        evaluatorLayout?.Resize(this, width, height, large);
    /// <summary>
    /// The fixed BlockLineHeight at size + 2 keeps the spacing between wrapped lines the same
    /// regardless of glyphs, so the rows fit their fixed heights.
    /// </summary>
    static TextBlock Label(string text, double size) => new()
    { Text = text, FontSize = size, Foreground = Brushes.LightGray,
      TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Stretch,
      TextTrimming = TextTrimming.CharacterEllipsis,
      LineHeight = size + 2, LineStackingStrategy = LineStackingStrategy.BlockLineHeight };

    /// <summary>
    /// Removes duplicates, sorts, and collapses runs of consecutive numbers into ranges. For
    /// example, {5, 1, 2, 3, 7, 2} becomes 1, 2, 3, 5, 7 and then "1–3, 5, 7".
    /// </summary>
    static string ChannelList(IEnumerable<int> channels)
    {
        int[] ordered = channels.Distinct().Order().ToArray();
        var groups = new List<string>();
        for (int index = 0; index < ordered.Length; index++)
        {
            int first = ordered[index]; int end = first;
            while (index + 1 < ordered.Length && ordered[index + 1] == end + 1) end = ordered[++index];
            groups.Add(first == end ? first.ToString() : $"{first}–{end}");
        }
        return string.Join(", ", groups);
    }

    /// <summary>
    /// The channel is zero-based and shown as channel + 1. A non-finite loudness is shown as "—".
    /// In diagnostics mode, the first likely out-of-phase pair takes precedence, then mains hum,
    /// then the quiet and rumble levels.
    /// </summary>
    string ShortMeasurement(AudioQualityReading reading, int channel)
    {
        string level = $"CH {channel + 1}: " +
            $"{(double.IsFinite(reading.MomentaryLufs) ? reading.MomentaryLufs.ToString("0.0") : "—")} LUFS; " +
            $"peak {reading.PeakDb:0.0} dBFS";
        if (levels) return level;
        AudioPhaseDiagnosticReading? phase = reading.PhaseComparisons.FirstOrDefault(pair => pair.LikelyOutOfPhase);
        string detail = phase is not null
            ? $"CH {phase.FirstChannel + 1}/{phase.SecondChannel + 1}: corr {phase.Correlation:0.00}; negative {phase.NegativeFraction:P0}"
            : reading.MainsHumHz != 0
            ? $"CH {channel + 1}: {reading.MainsHumHz} Hz hum; quiet {reading.QuietDb:0} dBFS"
            : $"CH {channel + 1}: quiet {reading.QuietDb:0} dBFS; rumble {reading.LowFrequencyDb:0} dBFS";
        return includeLevels ? $"{level}; {detail}" : detail;
    }

    public void Present(AudioQualityReading[] readings, double loudnessTarget = -23)
    {
        // Channel is one-based here. The Center flag keeps Center concerns in a separate group
        // from the same concern on other channels.
        var concerns = new List<(int Channel, string Result, bool Center, string Announcement)>();
        var details = new List<string>();
        var measurements = new List<string>();
        // Picks the first reading with the primary Center role, or -1 if there is none. In
        // diagnostics-only mode it must also be selected for speech assessment, so Center is not
        // treated as primary when speech selection has moved to the fronts.
        int center = Array.FindIndex(readings, reading =>
            reading.Role == AudioQualityRole.PrimaryCenter &&
            (levels || includeLevels || reading.AssessSpeech));
        string centerScope = center < 0 ? "" : $"Center · CH {center + 1}";
        // OrderBy is stable, so Center comes first and the remaining channels keep their index
        // order.
        var visibleMeasurements = Enumerable.Range(0, readings.Length)
            .OrderBy(channel => channel == center ? 0 : 1);
        int active = 0;
        int complete = 0;
        bool invalidLevel = false;
        foreach (int channel in visibleMeasurements)
        {
            AudioQualityReading reading = readings[channel];
            // Silent channels other than Center are left out entirely: they are not counted as
            // active and get no measurement. A silent Center is still shown.
            if (reading.IsSilent && channel != center) continue;
            active++;
            measurements.Add(ShortMeasurement(reading, channel));
            details.Add(levels
                ? $"CH {channel + 1} · Momentary {reading.MomentaryLufs:0.0} LUFS · target {loudnessTarget:0.#} ±2 LU / peak {reading.PeakDb:0.0} dBFS · clipped {reading.ClippedFraction:P2}"
                : $"CH {channel + 1} · quiet estimate {reading.QuietDb:0.0} dBFS · 50 Hz {reading.Hum50Db:0.0} / 60 Hz {reading.Hum60Db:0.0} dBFS · speech assessment {(reading.AssessSpeech ? "selected" : "not selected")} · speech-band energy {reading.SpeechBandFraction:P0} · 5–40 Hz {reading.LowFrequencyDb:0.0} dBFS");
            // In evaluator mode with levels, a second detail line adds loudness for each channel.
            // Any non-finite momentary loudness marks the level data as incomplete.
            if (includeLevels)
            {
                details.Add(
                    $"CH {channel + 1} · Momentary {reading.MomentaryLufs:0.0} LUFS · target {loudnessTarget:0.#} ±2 LU / peak {reading.PeakDb:0.0} dBFS · clipped {reading.ClippedFraction:P2}");
                invalidLevel |= !double.IsFinite(reading.MomentaryLufs);
            }
            if (!levels) foreach (AudioPhaseDiagnosticReading pair in reading.PhaseComparisons)
                details.Add($"CH {pair.FirstChannel + 1}/{pair.SecondChannel + 1} · correlation {(double.IsFinite(pair.Correlation) ? pair.Correlation.ToString("0.00") : "unavailable")} · negative {pair.NegativeFraction:P0} of {pair.ActiveSeconds:0.0}s active in last 10s · check polarity and mono compatibility");
            // Channels with under one second of data, or in levels mode without finite loudness,
            // still count as active but not as complete, and raise no concerns.
            if (reading.Seconds < 1) continue;
            if (levels && !double.IsFinite(reading.MomentaryLufs)) continue;
            complete++;
            if (levels || includeLevels)
            {
                void Flag(string result, string announcement)
                {
                    concerns.Add((channel + 1, result, channel == center, announcement));
                }
                // The else-if chain allows at most one level concern per channel, in the order
                // clipping, headroom, low level, high loudness. For example, with a target of -23,
                // a reading below -25 is low, above -21 is high, and -24 passes. IgnoreLowLevel
                // suppresses only the low-level case.
                if (reading.ClippedFraction > 0) Flag("clipping", "Lower gain to stop clipping");
                else if (reading.PeakDb > -1) Flag("low headroom", "Lower audio gain");
                else if (double.IsFinite(reading.MomentaryLufs) &&
                    reading.MomentaryLufs < loudnessTarget - 2 && !reading.IgnoreLowLevel)
                    Flag("low level", "Raise audio level");
                else if (double.IsFinite(reading.MomentaryLufs) &&
                    reading.MomentaryLufs > loudnessTarget + 2) Flag("high loudness", "Reduce loudness");
            }

            // Levels-only cards stop here; the checks below are diagnostics only.
            if (levels) continue;
            // The first word of the summary is lower-cased so it reads like the other concern
            // phrases when joined after the channel label.
            if (reading.FeedbackFrequenciesHz.Length > 0) concerns.Add((channel + 1,
                reading.FeedbackSummary.Replace("Possible feedback", "possible feedback"),
                channel == center, "Check audio feedback"));
            // The result text includes the partner channel, so phase concerns against different
            // channels never merge into one line.
            foreach (AudioPhaseDiagnosticReading pair in reading.PhaseComparisons.Where(pair => pair.LikelyOutOfPhase))
                concerns.Add((channel + 1, $"possible phase/polarity vs CH {pair.SecondChannel + 1}",
                    channel == center, $"Check polarity with channel {pair.SecondChannel + 1}"));
            if (reading.MainsHumHz != 0) concerns.Add((channel + 1,
                $"possible {reading.MainsHumHz} Hz hum", channel == center, "Check cables for hum"));
            if (reading.RecommendHighPass) concerns.Add((channel + 1,
                "possible rumble · consider high-pass filter", channel == center,
                "Enable high-pass filter"));
            if (reading.AssessSpeech && reading.QuietDb > -45) concerns.Add((channel + 1,
                "check noise in pauses", channel == center, "Reduce mic noise"));
            if (reading.AssessSpeech && reading.RmsDb >= -60 && reading.SpeechBandFraction <= .5)
                concerns.Add((channel + 1, "limited speech band", channel == center,
                    "Check mic response"));
        }
        // The same result on several channels becomes one line. For example, hum on CH 2 and CH 3
        // reads "CH 2–3 · possible 50 Hz hum". Center concerns group separately and get a "Center
        // · " prefix.
        string[] concernText = concerns.GroupBy(item => (item.Result, item.Center))
            .Select(group => $"{(group.Key.Center ? "Center · " : "")}CH {ChannelList(group.Select(item => item.Channel))} · {group.Key.Result}")
            .ToArray();
        // This scans every reading, including skipped silent ones, for a likely out-of-phase pair
        // that involves the Center index. Both sides are zero-based.
        bool centerFault = center >= 0 && readings.SelectMany(reading => reading.PhaseComparisons)
            .Any(pair => pair.LikelyOutOfPhase &&
                (pair.FirstChannel == center || pair.SecondChannel == center));
        // When Center exists, has no concerns of its own and no phase fault, a leading line states
        // that Center is within guides, so the reader knows the listed problems are on other
        // channels.
        IEnumerable<string> displayedDetails =
            center >= 0 && !centerFault && concerns.Count > 0 &&
                concerns.All(item => !item.Center)
                ? [centerScope + " · within guides", .. concernText]
                : concernText;
        // && binds tighter than ||, so a non-finite level only matters with includeLevels. In that
        // mode, any concern found ends collecting at once. For example, 3 active, 2 complete and
        // one clipping concern shows "!". Other modes keep collecting until every active channel
        // is complete.
        bool collecting = active == 0 ||
            ((complete < active || includeLevels && invalidLevel) && (!includeLevels || concerns.Count == 0));
        SpeechConcerns = collecting ? Array.Empty<string>()
            : concerns.Select(item => "Channel " + item.Channel + ". " + item.Announcement).ToArray();
        // The three states are collecting (—), concerns (!) and within guides (☑). The brush
        // follows the same split.
        icon.Text = collecting ? "—" : concerns.Count > 0 ? "!" : "☑";
        icon.Foreground = EvaluationCardStyle.ResultBrush(collecting, concerns.Count == 0);
        // The checks run in priority order: no readings, no active channel, collecting, no
        // concerns, then concern lines. Only the first 2 lines are shown when compact, or 3
        // otherwise; the full list goes to the tooltip and DetailSummary.
        advice.Text = readings.Length == 0 ? "Waiting for audio" :
            active == 0 ? "Silent channels ignored" :
            collecting ? (center < 0 ? "" : centerScope + Environment.NewLine) + "Collecting evidence" :
            concerns.Count == 0 ? (center < 0 ? $"{active} active channel{(active == 1 ? "" : "s")}" : centerScope) +
                Environment.NewLine + "Within signal guides" :
            string.Join(Environment.NewLine, displayedDetails.Take(compact ? 2 : 3));
        ToolTip = evaluatorLayout is not null ? null : Title + Environment.NewLine + advice.Text +
            Environment.NewLine + string.Join(Environment.NewLine, details.Concat(concernText)) +
            Environment.NewLine + Environment.NewLine +
            (center >= 0 ? "Center is primary. Low secondary levels are ignored; speech-related advice follows Center/front channel selection. Other signal concerns remain evaluated." + Environment.NewLine : "") +
            "Phase/polarity advice compares related speaker pairs (front L/R, matching surrounds/heights and Center against fronts), or adjacent pairs when speaker positions are unspecified; LFE is excluded. Both channels must exceed −60 dBFS AC RMS. It requires correlation below −0.3 for at least 80% of eligible 200 ms windows over ten seconds, including at least eight seconds of active audio. It clears after two seconds without qualifying negative correlation or when the proportion falls below 65%. Correlation is DC-independent and zero-lag: intentional stereo widening, effects and delays can also trigger advice; it cannot identify which channel is reversed. Check polarity and mono compatibility before changing wiring. High-pass advice requires speech-like spectral variation and relative pauses over ten seconds, plus persistent 5–40 Hz energy above −50 dBFS and within 10 dB of speech-band energy. Predominantly tonal material and LFE channels are excluded. Speech-band, noise-in-pauses and high-pass assessments share channel selection. Surround assessment prefers Center, falling back to front left/right after Center stays below −60 dBFS RMS for two seconds. Advice takes approximately eleven seconds to appear and two seconds to clear; music can still resemble speech. Audio is unchanged and no optimal cutoff or slope is inferred. Signal heuristics, not a speech recognition or intelligibility score. " +
            "Quiet estimate is the lowest tenth of observed 200 ms levels over up to 10 seconds; requires pauses to approximate a noise floor. Music and bass tones can resemble mains hum. Feedback detection flags prominent stationary tones " +
            "from 200 Hz to 12 kHz after at least 0.5 seconds (three 200 ms windows), with other spectral energy at least −60 dBFS and each tone at least 6 dB above that remaining energy; test tones and sustained musical notes can also trigger it. " +
            "Tone amplitude must stay within 1 dB of its recent peak or increase across the evidence window; falling tones reset evidence. Frequencies are approximate. Levels are dBFS, not LUFS or true peak. " +
            "Level assessment uses per-channel K-weighted momentary loudness (400 ms LUFS), not integrated programme loudness. Peak, noise and hum measurements remain dBFS; peaks are sample peaks, not true peak.";
        // While collecting or clear, the summary reuses the advice text with its line breaks
        // flattened into separators.
        DetailSummary = concerns.Count > 0 && !collecting
            ? string.Join(" · ", displayedDetails)
            : advice.Text.Replace(Environment.NewLine, " · ");
        // The loudness target is shown only when levels are assessed.
        DetailMeasurements = (levels || includeLevels ? $"Target {loudnessTarget:0.#} LUFS · " : "") +
            string.Join(" · ", measurements);
        // The accessible name mirrors the summary. DetailsChanged fires last, so handlers read
        // fully updated properties.
        AutomationProperties.SetName(this, $"{Title}: {DetailSummary}");
        DetailsChanged?.Invoke();
    }
}
