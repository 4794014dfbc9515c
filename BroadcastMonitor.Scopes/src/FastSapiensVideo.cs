/*
 * Builds two rewritten ONNX models from a Sapiens2 graph and reads their results. SapiensFastGraph
 * accepts only one exact model file and wraps it so the network runs at 512x384: a bilinear
 * downscale comes before it and a nearest upscale of its 29-channel scores back to 1024x768 comes
 * after it, with several shape and position initializers swapped to match. SapiensLabelGraph
 * replaces a graph's single output with per-pixel int32 argmax labels plus a scalar nonfinite
 * flag, and ReadLabels checks both outputs. Both Prepare methods cache their result beside the
 * source file and rewrite it only when its bytes differ.
 */
using System.Buffers;
using System.IO;
using System.Runtime.InteropServices;
using BroadcastMonitor.Core;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;

namespace BroadcastMonitor.Scopes;

static class SapiensFastGraph
{
    internal const string FileName = "broadcast-monitor-sapiens-fast-v1.onnx";
    const string Prefix = "BroadcastMonitor_SapiensFast_v1_";
    static readonly Lock Gate = new();
    /// <summary>
    /// Matches by file-name prefix, so any file whose name begins with the fast prefix counts, not
    /// only FileName.
    /// </summary>
    internal static bool IsFastPath(string path) => Path.GetFileName(path)?.StartsWith("broadcast-monitor-sapiens-fast-", StringComparison.Ordinal) == true;

    internal static string Prepare(string original)
    {
        // Gate serializes Prepare calls within this process, so two threads never write the cache
        // at once.
        using var allow = Gate.EnterScope();
        var source = File.ReadAllBytes(original);
        // Rejects any file that is not byte-for-byte the expected model, checked by fixed length
        // and then SHA-256, because Transform patches initializers and nodes by exact name.
        if (source.Length != 3765586L || Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(source)) != "D5BAE216592093F7AADBB6D922F16C3B9CD0EBC396747D93EBFC0D02C0118B64") throw new InvalidDataException("Unrecognized Sapiens2 graph for Fast mode.");
        var transformed = Transform(source);
        var candidate = Path.Combine(Path.GetDirectoryName(original)!, FileName);
        // Reuses an existing cache only when its bytes equal a freshly computed transform, so a
        // stale or truncated file gets replaced.
        if (File.Exists(candidate) && File.ReadAllBytes(candidate).AsSpan().SequenceEqual(transformed)) return candidate;
        // A unique .partial name lets each writer finish a complete file before an overwriting
        // move, so the cache path never holds a half-written model.
        var temp = candidate + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            File.WriteAllBytes(temp, transformed);
            // An IOException from the move is ignored only when candidate already holds identical
            // bytes; any other failure propagates, and the finally block removes the temp file
            // either way.
            try { File.Move(temp, candidate, true); } catch (IOException) when (File.Exists(candidate) && File.ReadAllBytes(candidate).AsSpan().SequenceEqual(transformed)) { }
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        return candidate;
    }

    internal static byte[] Transform(byte[] model)
    {
        // 7 is the ModelProto field holding the graph; the lambda receives the serialized
        // GraphProto and returns its replacement.
        return FaceOnnxGraph.Rewrite(model, 7, graph =>
        {
            var fields = FaceOnnxGraph.Read(graph);
            var tensors = new Dictionary<string, long[]>
            {
                ["val_9"] = [768], ["val_76"] = [777], ["val_65"] = [768, 32], ["val_207"] = [-1, 777, 64],
                ["val_210"] = [1, 16, 64, 777], ["val_1437"] = [777, 64]
            };
            var converted = new HashSet<string>();
            // The input Resize goes first so it precedes every consumer of its output, which keeps
            // the node list topologically ordered.
            List<FaceOnnxGraph.Field> output = [Node("Resize", ["input", "", "", Prefix + "input_size"], Prefix + "input", "linear")];
            foreach (var field in fields)
            {
                // Field 13 (value_info) is dropped from the rewritten graph.
                if (field is { Number: 13 }) continue;
                // Field 5 is an initializer, and its field 8 is the tensor name.
                if (field is { Number: 5 })
                {
                    var name = FaceOnnxGraph.Name(field.Value, 8);
                    if (tensors.TryGetValue(name, out var dims)) { converted.Add(name); output.Add(IntTensor(name, dims)); continue; }
                    // div_2 becomes a float16 [768, 2, 16] table: one row per cell of the 32x24
                    // grid, with two groups of 16 phases.
                    if (name == "div_2") { converted.Add(name); output.Add(Tensor(name, (ulong)TensorElementType.Float16, [768, 2, 16], RotaryPhases())); continue; }
                }
                if (field is { Number: 1 })
                {
                    // For each node (field 1), inputs (field 1) and outputs (field 2) may be
                    // renamed, and node is its name (field 3); all other node fields pass through.
                    var nested = FaceOnnxGraph.Read(field.Value); var node = FaceOnnxGraph.Name(field.Value, 3);
                    var rewritten = field;
                    rewritten.Value = FaceOnnxGraph.Write(nested.Select(value =>
                    {
                        if (value.Number is not (1 or 2)) return value;
                        var text = System.Text.Encoding.UTF8.GetString(value.Value.Span);
                        // Renaming the internal uses of input and out lets the two added Resize
                        // nodes own those names as the graph's external interface.
                        if (value.Number == 1 && text == "input") return Text(1, Prefix + "input");
                        if (value.Number == 2 && text == "out") return Text(2, Prefix + "scores");
                        // Only in this Concat are these two inputs pointed at the prefixed int64
                        // constants added after the loop.
                        if (value.Number == 1 && node == "node_Concat_4177" && text is "val_4175" or "val_78") return Text(1, Prefix + text);
                        return value;
                    }));
                    output.Add(rewritten);
                }
                else output.Add(field);
            }
            // converted holds distinct names, so this requires all six listed tensors plus div_2;
            // a partial match throws instead of producing a mixed graph.
            if (converted.Count != tensors.Count + 1) throw new InvalidDataException("The Sapiens2 fast adaptation did not match the installed graph.");
            output.Add(IntTensor(Prefix + "val_4175", [24]));
            output.Add(IntTensor(Prefix + "val_78", [32]));
            output.Add(IntTensor(Prefix + "input_size", [1, 3, 512, 384]));
            output.Add(IntTensor(Prefix + "output_size", [1, 29, 1024, 768]));
            // Restores the scores to [1, 29, 1024, 768] under the name out, using asymmetric
            // nearest sampling with floor, so each output pixel copies one low-resolution score.
            output.Add(Node("Resize", [Prefix + "scores", "", "", Prefix + "output_size"], "out", "nearest"));
            return FaceOnnxGraph.Write(output);
        });
    }

    /// <summary>
    /// Writes in [768, 2, 16] order, element ((y * 24 + x) * 2 + h) * 16 + i; h = 0 uses row y over
    /// 32 and h = 1 uses column x over 24.
    /// </summary>
    static byte[] RotaryPhases()
    {
        using var stream = new MemoryStream(); using var writer = new BinaryWriter(stream);
        for (var y = 0; y < 32; y++) for (var x = 0; x < 24; x++)
        for (var h = 0; h < 2; h++) for (var i = 0; i < 16; i++)
        {
            // Maps the cell centre to [-1, 1]: for y = 0, (0 + .5) / 32 = 0.015625 and 2 *
            // 0.015625 - 1 = -0.96875, both exact in bfloat16; each step rounds to bfloat16 before
            // the final Half conversion.
            var coord = Bf16(2 * Bf16(((h == 0 ? y : x) + .5f) / (h == 0 ? 32 : 24)) - 1);
            // freq grows from 1 at i = 0 to 100^(15/16) at i = 15, so the phase shrinks as i
            // rises.
            var freq = Bf16(MathF.Pow(100, i / 16f));
            var phase = Bf16(Bf16(2 * MathF.PI * coord) / freq);
            writer.Write(BitConverter.HalfToUInt16Bits((Half)phase));
        }
        return stream.ToArray();
    }
    /// <summary>
    /// Rounds to the nearest bfloat16 value, ties to even, returned as a float whose low 16 bits
    /// are zero.
    /// </summary>
    static float Bf16(float value)
    {
        var bits = BitConverter.SingleToUInt32Bits(value);
        // Adding 0x7fff plus the lowest kept bit carries upward only when rounding up is due:
        // 0x3F808000 becomes 0x3F800000, while 0x3F818000 becomes 0x3F820000.
        bits = (bits + 0x7fffu + ((bits >> 16) & 1)) & 0xffff0000;
        return BitConverter.UInt32BitsToSingle(bits);
    }
    /// <summary>
    /// BinaryWriter writes little-endian int64s, the byte order ONNX raw_data uses.
    /// </summary>
    static FaceOnnxGraph.Field IntTensor(string name, long[] values)
    {
        using var stream = new MemoryStream(); using var writer = new BinaryWriter(stream);
        foreach (var value in values) writer.Write(value);
        return Tensor(name, (ulong)TensorElementType.Int64, [values.Length], stream.ToArray());
    }
    /// <summary>
    /// Serializes a TensorProto (dims 1, data_type 2, name 8, raw_data 9) and wraps it as graph
    /// field 5, an initializer.
    /// </summary>
    static FaceOnnxGraph.Field Tensor(string name, ulong type, int[] shape, byte[] data)
    {
        const int dataType = 2, requiredName = 8, raw = 9;
        var fields = shape.Select(d => Integer(1, (ulong)d)).ToList();
        fields.Add(Integer(dataType, type)); fields.Add(Text(requiredName, name)); fields.Add(new(raw, 2, data));
        return new(5, 2, FaceOnnxGraph.Write(fields));
    }
    /// <summary>
    /// Resize inputs are X, empty roi and scales, then sizes, so only sizes sets the target shape;
    /// the node's name is Prefix + output.
    /// </summary>
    static FaceOnnxGraph.Field Node(string operation, string[] inputs, string output, string mode)
    {
        var fields = inputs.Select(input => Text(1, input)).ToList();
        fields.Add(Text(2, output)); fields.Add(Text(3, Prefix + output)); fields.Add(Text(4, operation)); fields.Add(Attribute("mode", mode));
        fields.Add(Attribute("coordinate_transformation_mode", mode == "linear" ? "half_pixel" : "asymmetric"));
        if (mode == "nearest") fields.Add(Attribute("nearest_mode", "floor"));
        return new(1, 2, FaceOnnxGraph.Write(fields));
    }
    /// <summary>
    /// AttributeProto with name (1) and string value (4); type (20) is 3, meaning STRING.
    /// </summary>
    static FaceOnnxGraph.Field Attribute(string name, string value) => new(5, 2, FaceOnnxGraph.Write([Text(1, name), Text(4, value), Integer(20, 3)]));
    static FaceOnnxGraph.Field Text(int number, string value) => new(number, 2, System.Text.Encoding.UTF8.GetBytes(value));
    static FaceOnnxGraph.Field Integer(int number, ulong value) => new(number, 0, default, value);
}

static class SapiensLabelGraph
{
    internal const string Method = "sapiens-device-labels-v1", Labels = "BroadcastMonitor_SapiensLabels_v1", Invalid = "BroadcastMonitor_SapiensInvalid_v1";
    static readonly Lock Gate = new();
    internal static string Prepare(string original)
    {
        using var allow = Gate.EnterScope();
        var transformed = Transform(File.ReadAllBytes(original), 1024, 768);
        // The cache name depends on whether the source is the fast graph, so both label models can
        // coexist.
        var candidate = Path.Combine(Path.GetDirectoryName(original)!, Path.GetFileName(original) == SapiensFastGraph.FileName ? "broadcast-monitor-sapiens-fast-labels-v1.onnx" : "broadcast-monitor-sapiens-labels-v1.onnx");
        if (File.Exists(candidate) && File.ReadAllBytes(candidate).AsSpan().SequenceEqual(transformed)) return candidate;
        var temp = candidate + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            File.WriteAllBytes(temp, transformed);
            try { File.Move(temp, candidate, true); } catch (IOException) when (File.Exists(candidate) && File.ReadAllBytes(candidate).AsSpan().SequenceEqual(transformed)) { }
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        return candidate;
    }
    internal static byte[] Transform(byte[] model, int height, int width)
    {
        return FaceOnnxGraph.Rewrite(model, 7, graph =>
        {
            const int graphField = 12;
            var fields = FaceOnnxGraph.Read(graph);
            // Single requires exactly one graph output; its name is used as the logits tensor
            // feeding the new nodes.
            var output = fields.Single(field => field.Number == graphField);
            var logits = FaceOnnxGraph.Name(output.Value, 1);
            const string prefix = "BroadcastMonitor_SapiensReduction_v1_";
            // A node output that already carries prefix means this graph was transformed before,
            // and a second pass would duplicate those outputs.
            if (fields.Where(field => field.Number == 1).Any(field => FaceOnnxGraph.Read(field.Value).Any(part => part.Number == 2 && System.Text.Encoding.UTF8.GetString(part.Value.Span).StartsWith(prefix, StringComparison.Ordinal)))) throw new InvalidDataException("The compact-label graph has already been transformed.");
            // Dropping the old output leaves the logits as an intermediate only.
            var result = fields.Where(field => field.Number != graphField).ToList();
            result.Add(Node("ArgMax", [logits], prefix + "indices", IntegerAttribute("axis", 1), IntegerAttribute("keepdims", 0), IntegerAttribute("select_last_index", 0)));
            result.Add(Node("Cast", [prefix + "indices"], Labels, IntegerAttribute("to", (ulong)TensorElementType.Int32)));
            // The invalid flag runs IsNaN or IsInf per element, casts the result to 0/1 float,
            // then ReduceMax with no axes reduces it to a scalar that is 1 when any logit is
            // nonfinite.
            result.Add(Node("IsNaN", [logits], prefix + "nan"));
            result.Add(Node("IsInf", [logits], prefix + "infinite"));
            result.Add(Node("Or", [prefix + "nan", prefix + "infinite"], prefix + "invalid"));
            result.Add(Node("Cast", [prefix + "invalid"], prefix + "invalid_float", IntegerAttribute("to", (ulong)TensorElementType.Float)));
            result.Add(Node("ReduceMax", [prefix + "invalid_float"], Invalid, IntegerAttribute("keepdims", 0)));
            result.Add(Output(Labels, (ulong)TensorElementType.Int32, [1, height, width]));
            result.Add(Output(Invalid, (ulong)TensorElementType.Float, []));
            return FaceOnnxGraph.Write(result);
        });
    }
    static FaceOnnxGraph.Field Text(int number, string value) => new(number, 2, System.Text.Encoding.UTF8.GetBytes(value));
    /// <summary>
    /// Reads an ONNX Runtime profiling trace. DirectML node entries are counted; a CPU entry is
    /// allowed only as a Concat over tiny int64 vectors, and any other placed entry throws, as does
    /// a trace with no DirectML entry.
    /// </summary>
    internal static (int FastDirectMl, int FastCpuElementwise) VerifyDirectMlPlacement(System.Text.Json.JsonElement trace)
    {
        static bool SmallShape(System.Text.Json.JsonElement tensor)
        {
            // A shape passes only as {"int64": [n]} with 1 <= n <= 4, e.g. {"int64": [4]}; any
            // other element type, rank or size fails.
            if (tensor.EnumerateObject().Count() != 1 || !tensor.TryGetProperty("int64", out var values) || values.GetArrayLength() != 1) return false;
            var dimension = values[0].GetInt32(); return dimension is > 0 and <= 4;
        }
        int dml = 0, fastCpu = 0;
        foreach (var entry in trace.EnumerateArray())
        {
            // Entries without args.provider carry no placement and are skipped.
            if (!entry.TryGetProperty("args", out var args) || !args.TryGetProperty("provider", out var provider)) continue;
            if (provider.GetString() == "DmlExecutionProvider") { dml++; continue; }
            if (provider.GetString() != "CPUExecutionProvider" || args.GetProperty("op_name").GetString() != "Concat"
                || !args.GetProperty("input_type_shape").EnumerateArray().All(SmallShape)
                || !args.GetProperty("output_type_shape").EnumerateArray().All(SmallShape))
                throw new InvalidDataException("Compact DirectML inference moved tensor computation or reductions to CPU: " + entry.GetProperty("name").GetString());
            fastCpu++;
        }
        if (dml == 0) throw new InvalidDataException("Compact inference did not execute on DirectML.");
        return (dml, fastCpu);
    }
    static FaceOnnxGraph.Field Integer(int number, ulong value) => new(number, 0, default, value);
    /// <summary>
    /// INT attribute: the value goes in field 3, and type (20) is 2.
    /// </summary>
    static FaceOnnxGraph.Field IntegerAttribute(string name, ulong value) => new(5, 2, FaceOnnxGraph.Write([Text(1, name), Integer(3, value), Integer(20, 2)]));
    static FaceOnnxGraph.Field Node(string operation, string[] inputs, string output, params FaceOnnxGraph.Field[] attributes)
    {
        var fields = inputs.Select(input => Text(1, input)).ToList();
        fields.Add(Text(2, output)); fields.Add(Text(3, output + "_node")); fields.Add(Text(4, operation)); fields.AddRange(attributes);
        return new(1, 2, FaceOnnxGraph.Write(fields));
    }
    /// <summary>
    /// Builds a ValueInfoProto: name, then type.tensor_type with elem_type and one dim_value per
    /// dimension; an empty array declares a scalar.
    /// </summary>
    static FaceOnnxGraph.Field Output(string name, ulong type, int[] dimensions) =>
        new(12, 2, FaceOnnxGraph.Write([Text(1, name), new(2, 2, FaceOnnxGraph.Write([new(1, 2, FaceOnnxGraph.Write([Integer(1, type), new(2, 2, FaceOnnxGraph.Write(dimensions.Select(dimension => new FaceOnnxGraph.Field(1, 2, FaceOnnxGraph.Write([Integer(1, (ulong)dimension)])))))]))])) ]));

    /// <summary>
    /// Checks the invalid flag first, then the label shape and range, and returns the labels
    /// flattened row-major.
    /// </summary>
    internal static ReadOnlySpan<int> ReadLabels(IDisposableReadOnlyCollection<DisposableNamedOnnxValue> outputs, int height, int width)
    {
        // The availability flag covers the continuous original logits. The
        // compact graph itself emits no finite-value branch that could mask NaN.
        var availability = outputs.Single(value => value.Name == Invalid).AsTensor<float>();
        if (availability.Length != 1 || availability.GetValue(0) != 0) throw new InvalidDataException("Sapiens2 returned a nonfinite score.");
        var tensor = outputs.Single(value => value.Name == Labels).AsTensor<int>();
        if (!tensor.Dimensions.SequenceEqual([1, height, width])) throw new InvalidDataException("Unexpected compact Sapiens2 output shape.");
        // A DenseTensor yields a span over its own buffer; other tensor types are copied into an
        // array.
        ReadOnlySpan<int> flat = tensor is DenseTensor<int> dense ? dense.Buffer.Span : tensor.ToArray();
        foreach (var value in flat)
            if ((uint)value >= 29) throw new InvalidDataException("Sapiens2 returned an invalid label.");
        return flat;
    }
}
