/*
 * Edits ONNX model bytes by decoding the protobuf wire format into flat field lists, rewriting one
 * nested message and re-encoding it. Chained Rewrite calls descend from the graph (field 7)
 * through value info, type, tensor type and shape, and copy every other field through unchanged
 * and in order. Unexpected structure raises InvalidDataException.
 */
using BroadcastMonitor.Core;
using System.IO;
using System.Text;

namespace BroadcastMonitor.Scopes;

static class FaceOnnxGraph
{
 /// <summary>Gives consumers fixed NCHW inputs without editing the validated SFace trunk.</summary>
 internal static byte[] ForSFace(byte[] model) => Rewrite(model, 7, graph =>
 {
  var fields = Read(graph);
  // Graph field 5 holds initializers named by field 8, and field 11 holds inputs named by field 1.
  // Any input that is also a stored weight is dropped, so only data inputs remain.
  var weights = fields.Where(field => field.Number == 5)
   .Select(field => Name(field.Value, 8)).ToHashSet();
  return Write(fields.Where(field => field.Number != 11 || !weights.Contains(Name(field.Value, 1))));
 });

 /// <summary>Pins validated YuNet top-level graph dimensions. Strides stay per-level rank 3.</summary>
 internal static byte[] ForYuNet(byte[] model, int width, int height) =>
  Rewrite(model, 7, graph => Write(Read(graph).Where(field => field.Number != 13)
   .Select(field => field.Number switch
   {
    11 => field with { Value = Shape(field.Value, [1, 3, height, width]) },
    12 => field with { Value = Shape(field.Value, YuNetOutput(Name(field.Value, 1), width, height)) },
    _ => field
   })));

 static int[] YuNetOutput(string name, int width, int height)
 {
  var parts = name.Split('_');
  if (parts.Length != 2 || !int.TryParse(parts[1], out int stride) || stride is not (8 or 16 or 32))
   throw new InvalidDataException("Unexpected YuNet output name.");
  int values = parts[0] switch { "cls" or "obj" => 1, "bbox" => 4, "kps" => 10,
   _ => throw new InvalidDataException("Unexpected YuNet output name.") };
  // Each dimension is truncated separately. For 640 by 480 and "bbox_32" this gives 20 * 15 = 300
  // anchors, so the shape is [1, 300, 4].
  return [1, width / stride * (height / stride), values];
 }

 static byte[] Shape(ReadOnlyMemory<byte> value, int[] dimensions) =>
  Rewrite(value, 2, type => Rewrite(type, 1, tensor => Rewrite(tensor, 2, shape =>
  {
   // The old dimension count must equal the new rank. Every old dim, symbolic or fixed, is then
   // replaced by a fixed dim_value entry.
   if (Read(shape).Count(field => field.Number == 1) != dimensions.Length)
    throw new InvalidDataException("Unexpected ONNX tensor rank.");
   return Write(dimensions.Select(dimension => new Field(1, 2,
    Write([new Field(1, 0, default, (ulong)dimension)]), 0)));
  })));

 internal static string Name(ReadOnlyMemory<byte> message, int field) =>
  Encoding.UTF8.GetString(Read(message).Single(value => value.Number == field && value.Wire == 2).Value.Span);

 internal static byte[] Rewrite(ReadOnlyMemory<byte> message, int field, Func<ReadOnlyMemory<byte>, byte[]> update)
 {
  var fields = Read(message);
  // Only the first matching field is updated; later fields with the same number pass through
  // untouched.
  int replace = Array.FindIndex(fields, value => value.Number == field && value.Wire == 2);
  if (replace < 0) throw new InvalidDataException("Missing ONNX graph field.");
  fields[replace] = fields[replace] with { Value = update(fields[replace].Value) };
  return Write(fields);
 }

 internal record struct Field(int Number, int Wire, ReadOnlyMemory<byte> Value, ulong Integer = 0);

 internal static Field[] Read(ReadOnlyMemory<byte> message)
 {
  var fields = new List<Field>();
  int position = 0;
  while (position < message.Length)
  {
   ulong key = ReadInteger(message.Span, ref position);
   int number = checked((int)(key >> 3)), wire = (int)(key & 7);
   if (wire == 0) fields.Add(new(number, wire, default, ReadInteger(message.Span, ref position)));
   else
   {
    // Wire types 1 and 5 are fixed 8- and 4-byte values, and wire type 2 carries a length prefix.
    // Group encodings are rejected. Slices point into the input buffer.
    int length = wire switch { 1 => 8, 2 => checked((int)ReadInteger(message.Span, ref position)), 5 => 4,
     _ => throw new InvalidDataException("Unsupported ONNX field encoding.") };
    fields.Add(new(number, wire, message.Slice(position, length), 0));
    position += length;
   }
  }
  return [.. fields];
 }

 internal static byte[] Write(IEnumerable<Field> fields)
 {
  using var stream = new MemoryStream(); using var writer = new BinaryWriter(stream);
  foreach (var field in fields)
  {
   // Write7BitEncodedInt uses the same base-128 varint layout as protobuf, so Read accepts the
   // output.
   writer.Write7BitEncodedInt((field.Number << 3) | field.Wire);
   if (field.Wire == 0) writer.Write7BitEncodedInt64((long)field.Integer);
   else { if (field.Wire == 2) writer.Write7BitEncodedInt(field.Value.Length); writer.Write(field.Value.Span); }
  }
  return stream.ToArray();
 }

 static ulong ReadInteger(ReadOnlySpan<byte> data, ref int offset)
 {
  ulong value = 0;
  // A varint spans at most ten bytes. Running out of data, or continuing past 64 bits, throws.
  for (int shift = 0; shift < 64 && offset < data.Length; shift += 7)
  {
   byte next = data[offset++]; value |= (ulong)(next & 127) << shift;
   if (next < 128) return value;
  }
  throw new InvalidDataException("Invalid ONNX field length.");
 }
}
