/*
 * Aligns a detected face to a fixed five-point 112×112 template and turns the crop into a
 * unit-length SFace embedding. Extract fits a least-squares similarity transform (rotation,
 * uniform scale, translation) from the detector's landmarks to the template. It warps the picture
 * through that transform and runs the model once. It returns null whenever alignment would be
 * unreliable. The constructor loads the model once, Extract may be called for many faces, and
 * Dispose releases the model.
 */
using System.Windows;

using BroadcastMonitor.Core;

using OpenCvSharp;
using OpenCvSharp.Dnn;

using Point = System.Windows.Point;
using Size = OpenCvSharp.Size;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// YuNet’s canonical 112×112 image crop and SFace 128-D embedding
/// (https://github.com/opencv/opencv_zoo/tree/main/models/face_recognition_sface).
/// Identity is A-reference relative, never a saved-person database.
/// </summary>
internal sealed class FacesAppearance : IDisposable
{
    internal const string ModelFile = "face_recognition_sface_2021dec.onnx";
    /// <summary>
    /// Template points in crop pixels, in the same order as the source array built in Extract: left
    /// eye, right eye, nose, left mouth corner, right mouth corner.
    /// </summary>
    private static readonly Point[] Reference =
    {
        new(38.2946, 51.6963), new(73.5318, 51.5014), new(56.0252, 71.7366),
        new(41.5493, 92.3655), new(70.7299, 92.2041)
    };
    private readonly FaceModelInference inference;

    public string BackendStatus => inference.BackendStatus;

    public FacesAppearance(bool? useGpu = null, bool useNpu = false, bool useProfile = false)
    {
        inference = new FaceModelInference(ModelFile, 112, new[] { 128 },
            useGpu, null, useNpu, useProfile);
    }

    /// <summary>
    /// Landmarks are divided by sx and sy to reach bgr pixels, so the 40-pixel width limit applies
    /// in bgr pixels; Enrich passes 1 and 1 because bgr is full-frame.
    /// </summary>
    public float[]? Extract(Mat bgr, FaceDetection face, double sx, double sy)
    {
        // Missing eyes or mouth is not negative evidence: alignment is simply undefined.
        if (face.Confidence < 0.9 || face.Nose is not { } nose || face.Bounds.Width / sx < 40
            || (face.EyeRight - face.EyeLeft).Length < face.Bounds.Width * 0.30)
            return null;
        Point[] source = { face.EyeLeft, face.EyeRight, nose, face.MouthLeft, face.MouthRight };
        if (source.Any(point => !face.Bounds.Contains(point))) return null;
        source = source.Select(point => new Point(point.X / sx, point.Y / sy)).ToArray();

        double mx = source.Average(point => point.X), my = source.Average(point => point.Y);
        double tx = Reference.Average(point => point.X), ty = Reference.Average(point => point.Y);
        // Closed-form least-squares fit on centred points: a and b become scale·cos and scale·sin
        // of the rotation that best maps source onto Reference.
        double denom = 0, a = 0, b = 0;
        for (int i = 0; i < 5; i++)
        {
            double sXm = source[i].X - mx, sYm = source[i].Y - my;
            double rXm = Reference[i].X - tx, rYm = Reference[i].Y - ty;
            denom += sXm * sXm + sYm * sYm;
            a += sXm * rXm + sYm * rYm;
            b += sXm * rYm - sYm * rXm;
        }
        // denom is the summed squared spread of the landmarks around their centroid; below 1 the
        // points nearly coincide and scale and rotation are undefined.
        if (denom < 1) return null;
        a /= denom;
        b /= denom;
        // Mean squared distance between the mapped landmarks and the template; the limit of 64
        // rejects fits whose average miss exceeds 8 crop pixels.
        double residual = source.Select((point, i) =>
        {
            double x = a * (point.X - mx) - b * (point.Y - my) + tx - Reference[i].X;
            double y = b * (point.X - mx) + a * (point.Y - my) + ty - Reference[i].Y;
            return x * x + y * y;
        }).Average();
        if (!double.IsFinite(residual) || residual > 64) return null;

        using Mat matrix = new(2, 3, MatType.CV_64FC1);
        // Row-major 2×3 form of x' = a(x−mx) − b(y−my) + tx and y' = b(x−mx) + a(y−my) + ty, with
        // the centroid terms folded into the offsets.
        matrix.Set(0, 0, a); matrix.Set(0, 1, -b); matrix.Set(0, 2, tx - a * mx + b * my);
        matrix.Set(1, 0, b); matrix.Set(1, 1, a);  matrix.Set(1, 2, ty - b * mx - a * my);
        using Mat crop = new();
        Cv2.WarpAffine(bgr, crop, matrix, new Size(112, 112), InterpolationFlags.Linear);
        using Mat input = CvDnn.BlobFromImage(crop, 1.0, new Size(112, 112), default,
            swapRB: true, crop: false);
        // Single throws unless the model yields exactly one output.
        var vector = inference.Run(input).Single();
        // L2 normalisation, so a dot product between two returned vectors equals their cosine
        // similarity.
        double length = Math.Sqrt(vector.Sum(value => (double)value * value));
        if (!double.IsFinite(length) || length < 1e-8) return null;
        for (int i = 0; i < vector.Length; i++) vector[i] = (float)(vector[i] / length);
        return vector;
    }

    public void Dispose() => inference.Dispose();
}
