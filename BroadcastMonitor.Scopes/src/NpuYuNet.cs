/*
 * Runs a YuNet-style face detector through an ONNX session with a fixed 640x384 input, turns each
 * stride's class, objectness, box and keypoint tensors into face detections in the caller's
 * coordinates, and then removes overlapping faces with NMS. The constructor looks up the four
 * output indices for each stride once, by name, and Detect depends on that table. Frames are
 * padded only on the bottom and right, so a frame must fit inside 640x384.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenCvSharp;
using OpenCvSharp.Dnn;

namespace BroadcastMonitor.Scopes;

/// <summary>YuNet detector with OpenCV-YuNet's 640x384 grid and NMS.</summary>
internal sealed class NpuYuNet : IDisposable
{
    const int Width = 640, Height = 384;
    static readonly int[] Strides = [8, 16, 32];
    readonly OrtFaceModelSession session;
    readonly (int Class, int Object, int Box, int Landmark)[] outputs;

    /// <summary>
    /// Accepts sizes that round up to 20 by 12 blocks of 32, which means widths 609–640 and heights
    /// 353–384; for example, 620x360 gives 651/32=20 and 391/32=12, so it is accepted.
    /// </summary>
    internal static bool Supports(Size size) => ((size.Width + 31) / 32) == 20 && ((size.Height + 31) / 32) == 12;

    internal NpuYuNet(string path, InferenceDevice device = null)
    {
        session = new(path, Width, Height, true,
            model => FaceOnnxGraph.ForYuNet(model, Width, Height), device: device);
        // If any output name is missing, the session is disposed before rethrowing, so a
        // half-built detector does not keep the native session alive.
        try
        {
            // The tuples follow the order of Strides, so outputs[i] belongs to Strides[i]; Index
            // returns -1 for an absent name, which the check below rejects.
            outputs = Strides.Select(stride => (
                Index($"cls_{stride}"), Index($"obj_{stride}"),
                Index($"bbox_{stride}"), Index($"kps_{stride}"))).ToArray();
            if (outputs.Any(output => output.Class < 0 || output.Object < 0 ||
                                       output.Box < 0 || output.Landmark < 0)) throw new InvalidDataException("Unexpected YuNet outputs.");
        }
        catch { session.Dispose(); throw; }
    }
    int Index(string name) => Array.IndexOf(session.OutputNames, name);

    internal List<FaceDetection> Detect(Mat bgr, double scaleX, double scaleY)
    {
        using var padded = new Mat();
        // The frame is padded with black only on the right and bottom, so the pixel origin stays
        // put and decoded coordinates only need scaling, not an offset.
        Cv2.CopyMakeBorder(bgr, padded, 0, Height - bgr.Height, 0, Width - bgr.Width,
            BorderTypes.Constant, Scalar.All(0));
        // A scale of 1 with no mean and no channel swap feeds raw 0–255 BGR values to the model as
        // NCHW.
        using var blob = CvDnn.BlobFromImage(padded, 1, padded.Size(),
            new Scalar(), swapRB: false, crop: false);
        var tensors = session.Run(blob);
        var faces = new List<FaceDetection>();
        var rects = new List<Rect>();
        var scores = new List<float>();
        for (int i = 0; i < Strides.Length; i++)
        {
            // For stride 8 this gives 80 columns and 3840 cells, for 16 it gives 40x24=960 cells,
            // and for 32 it gives 20x12=240 cells.
            int stride = Strides[i], columns = Width / stride, count = columns * Height / stride;
            var (cls, obj, box, kps) = outputs[i];
            float[] cl = tensors[cls], ob = tensors[obj], bb = tensors[box], key = tensors[kps];
            if (cl.Length != count || ob.Length != count || bb.Length != 4 * count ||
                key.Length != 10 * count) throw new InvalidDataException("Unexpected YuNet output shape.");
            for (int cell = 0; cell < count; cell++)
            {
                if (!float.IsFinite(cl[cell]) || !float.IsFinite(ob[cell])) throw new InvalidDataException("Nonfinite YuNet confidence.");
                // The score is the geometric mean of the clamped class and objectness values; for
                // example, 0.9 and 0.81 give sqrt(0.729)≈0.854, which just passes the .85 cut.
                float score = MathF.Sqrt(Math.Clamp(cl[cell], 0f, 1f) * Math.Clamp(ob[cell], 0f, 1f));
                if (score < .85f) continue;
                int x = cell % columns, y = cell / columns, b = cell * 4, k = cell * 10;
                // Width and height are exp of the raw values times the stride, and the centre is
                // (cell + offset) × stride; for example, stride 16, x=3, offset 0.5 and raw size 0
                // give w=16, centre 56, left 48.
                float w = MathF.Exp(bb[b + 2]) * stride, h = MathF.Exp(bb[b + 3]) * stride;
                float left = (x + bb[b]) * stride - w / 2, top = (y + bb[b + 1]) * stride - h / 2;
                if (!float.IsFinite(left) || !float.IsFinite(top) || !float.IsFinite(w) || !float.IsFinite(h))
                    throw new InvalidDataException("Nonfinite YuNet box.");
                // The box and keypoints are scaled into caller space, while the keypoints are
                // passed in the order the FaceDetection constructor expects, with index 2 placed
                // after the score.
                faces.Add(new(
                    new System.Windows.Rect(left * scaleX, top * scaleY, w * scaleX, h * scaleY),
                    Point(0), Point(1), Point(3), Point(4), score, Point(2), null, null, true));
                // The unscaled integer rectangles and scores are parallel to faces, so the indices
                // that NMS returns select from faces directly.
                rects.Add(new((int)left, (int)top, (int)w, (int)h)); scores.Add(score);

                // This local function captures the current cell's x, y, k and stride; keypoint
                // offsets are in stride units from the cell corner and are scaled like the box.
                System.Windows.Point Point(int index)
                {
                    float px = key[k + 2 * index], py = key[k + 2 * index + 1];
                    if (!float.IsFinite(px) || !float.IsFinite(py)) throw new InvalidDataException("Nonfinite YuNet keypoint.");
                    return new((x + px) * stride * scaleX, (y + py) * stride * scaleY);
                }
            }
        }
        if (faces.Count <= 1) return faces;
        // The score threshold repeats the .85 filter, with IoU .3, eta 1 and at most 500 kept.
        CvDnn.NMSBoxes(rects, scores, .85f, .3f, out var kept, 1f, 500);
        return kept.Select(index => faces[index]).ToList();
    }
    public void Dispose() => session.Dispose();
}
