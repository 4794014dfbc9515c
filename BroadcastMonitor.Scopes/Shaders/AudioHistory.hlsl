// AudioHistory.hlsl - audio level history (GpuAudioHistoryProcessor.Draw; FilterCS cs_5_0 in
// groups of 64 columns, one group row per trace; LineVS vs_5_0 and LinePS ps_5_0 drawing
// DrawInstanced(6, (columns - 1) * traces): one quad per segment between adjacent columns).
//   t0  (compute) history ring, R32_Float, 69 columns x 3001 rows: time since the epoch, gap flag,
//       64 channel RMS powers, momentary, short-term and integrated loudness as powers; -1 = none.
//       Sample j of the current snapshot is row (first + j) % 3001.
//   u0  (compute) / t1 (vertex) filtered levels, R32_Float, one column per device pixel of the plot
//       (plus one) and one row per trace: channels 0..n-1, then the three loudness traces.
//   b0  64 bytes: plot x, y, width, height (DIPs) | dpi x, dpi y, target width, height (pixels) |
//       now, first row, sample count, columns | channel count, trace width, 0, 0
//   b1  (vertex) 67 colours: rgb and line weight (1 for channels, 2.5 for loudness)
// Mirrors AudioScopeView.DrawHistory: x from HistoryPosition (recent 30 s linear over the right
// three quarters, 30..300 s logarithmic over the left quarter), y from 0 dBFS at the plot top to
// -60 dBFS at the bottom, clipped to the plot, gaps breaking the line. Each column averages the
// power of the samples that fall in it; a column between two samples takes the straight line
// joining them.

Texture2D<float> History : register(t0);
RWTexture2D<float> Filtered : register(u0);
Texture2D<float> Levels : register(t1);

cbuffer Plot : register(b0)
{
    float4 Area;      // plot x, y, width, height in DIPs
    float4 Target;    // dpi x, dpi y, target width, target height
    float4 Ring;      // now, first row, sample count, columns
    float4 Traces;    // channel count, trace width, 0, 0
};

cbuffer Colors : register(b1) { float4 TraceColors[67]; };

static const int Capacity = 3001;

// Inverse of AudioScopeView.HistoryPosition (AudioReferencePlanes.Age).
float Age(float x)
{
    x = saturate(x);
    return x >= .25 ? (1 - x) * 40 : 30 + (pow(100, 1 - x / .25) - 1) / 99 * 270;
}

int Row(int entry) { return ((int)Ring.y + entry) % Capacity; }
float Time(int entry) { return History.Load(int3(0, Row(entry), 0)); }
float Level(int column, int entry) { return History.Load(int3(column, Row(entry), 0)); }
int HistoryColumn(int trace) { int channels = (int)Traces.x; return trace < channels ? trace + 2 : 66 + trace - channels; }

[numthreads(64, 1, 1)]
void FilterCS(uint3 id : SV_DispatchThreadID)
{
    int column = id.x, trace = id.y, count = (int)Ring.z;
    if (column >= (int)Ring.w || trace >= (int)Traces.x + 3) return;
    int source = HistoryColumn(trace);
    float pixels = max(Area.z * Target.x, 1);
    // The column covers half a pixel either side; the first also takes everything older.
    float older = column == 0 ? 1e30 : Age((column - .5) / pixels);
    float newer = Age((column + .5) / pixels);
    float start = Ring.x - older, end = Ring.x - newer;
    // First sample at or after the window start (times rise through the ring).
    int low = 0, high = count;
    while (low < high)
    {
        int middle = (low + high) / 2;
        if (Time(middle) < start) low = middle + 1; else high = middle;
    }
    float sum = 0;
    int used = 0;
    int next = low;
    for (; next < count && Time(next) < end; next++)
    {
        float level = Level(source, next);
        if (level >= 0) { sum += level; used++; }
    }
    float result = -1;
    if (used > 0) result = sum / used;
    else if (low > 0 && low < count)
    {
        // No sample inside: the line from the previous sample to the next one, in dB.
        float before = Level(source, low - 1), after = Level(source, low);
        if (before > 0 && after > 0)
        {
            float t0 = Time(low - 1), t1 = Time(low), centre = Ring.x - Age(column / pixels);
            float w = saturate((centre - t0) / max(t1 - t0, 1e-6));
            result = pow(10, lerp(log10(before), log10(after), w));
        }
    }
    Filtered[int2(column, trace)] = result;
}

struct Line
{
    float4 Position : SV_Position;
    float4 Color : COLOR0;
    float Across : ACROSS;
    float HalfWidth : HALFWIDTH;
};

float2 Point(int column, int trace, out bool valid)
{
    float power = Levels.Load(int3(column, trace, 0));
    valid = power > 0;
    float db = 10 * log10(max(power, 1e-12));
    float y = Area.y + clamp(db, -60, 0) * Area.w / -60;
    return float2(Area.x * Target.x + column, y * Target.y);
}

Line LineVS(uint vertex : SV_VertexID, uint instance : SV_InstanceID)
{
    int segments = max((int)Ring.w - 1, 1);
    int trace = instance / segments, column = instance % segments;
    int colour = trace < (int)Traces.x ? trace : 64 + trace - (int)Traces.x;
    bool validA, validB;
    float2 a = Point(column, trace, validA), b = Point(column + 1, trace, validB);
    float halfWidth = .5 * Traces.y * TraceColors[colour].w * Target.y;
    float2 along = b - a;
    float span = max(sqrt(dot(along, along)), 1e-4);
    along /= span;
    float2 across = float2(-along.y, along.x);
    uint corner = vertex % 6;
    float u = corner == 1 || corner == 3 || corner == 4 ? 1 : 0, v = corner == 2 || corner >= 4 ? 1 : -1;
    // One pixel of margin for the edge antialiasing; a segment touching "no data" collapses.
    float reach = halfWidth + 1;
    float2 pixel = lerp(a - along * halfWidth, b + along * halfWidth, u) + across * reach * v;
    if (!validA || !validB) pixel = a;
    Line output;
    output.Position = float4(pixel.x / Target.z * 2 - 1, 1 - pixel.y / Target.w * 2, 0, 1);
    output.Color = float4(TraceColors[colour].rgb, 1);
    output.Across = reach * v;
    output.HalfWidth = halfWidth;
    return output;
}

float4 LinePS(Line input) : SV_Target
{
    // Clipped to the plot, as DrawHistory pushes the plot as a clip.
    float2 low = Area.xy * Target.xy, high = (Area.xy + Area.zw) * Target.xy;
    if (any(input.Position.xy < low) || any(input.Position.xy > high)) discard;
    float coverage = saturate(input.HalfWidth + .5 - abs(input.Across));
    return float4(input.Color.rgb, coverage);
}
