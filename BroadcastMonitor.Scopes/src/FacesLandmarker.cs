/*
 * Predicts a 478-point 3-D face mesh. A square crop centred on the detection, enlarged 1.5× and
 * rotated level with the eyes, is warped to 256×256 and fed to the landmark model. The model's
 * points are mapped back to frame pixels through the inverted crop transform. Weak or small
 * detections and a low presence score give null; an output of unexpected shape throws.
 */
using System.IO;
using System.Linq;
using System.Windows;

using BroadcastMonitor.Core;

using OpenCvSharp;
using OpenCvSharp.Dnn;

using Size = OpenCvSharp.Size;

namespace BroadcastMonitor.Scopes;

internal sealed class FacesLandmarker : IDisposable
{
    private readonly FaceModelInference inference;
    public string BackendStatus => inference.BackendStatus;

    public FacesLandmarker(bool? useGpu = null, bool useNpu = false, bool useProfile = false)
    {
        // The model must output 1434 values (478 × 3 coordinates) and a single presence score.
        inference = new FaceModelInference("face_landmarker_Nx3x256x256.onnx", 256,
            new[] { 1434, 1 }, useGpu, null, useNpu, useProfile);
    }

    // MediaPipe-style affine crop/inverse contract.
    public FaceLandmarkGeometry? Extract(Mat bgr, FaceDetection face)
    {
        if (face.Confidence < 0.85 || Math.Min(face.Bounds.Width, face.Bounds.Height) < 40) return null;
        // Example: a 200×240 box gives a 360-pixel side, so the crop scale is 256 / 360 ≈ 0.71.
        double side = Math.Max(face.Bounds.Width, face.Bounds.Height) * 1.5;
        double centerX = face.Bounds.X + face.Bounds.Width / 2, centerY = face.Bounds.Y + face.Bounds.Height / 2;
        var eyes = face.EyeRight - face.EyeLeft;
        // Flipping the eye vector to point right keeps the angle within ±90°, so the face is never
        // turned upside down.
        if (eyes.X < 0) eyes = -eyes;
        // Eyes closer than 15% of the box width give too little direction, so the crop stays
        // unrotated.
        double angle = eyes.Length < face.Bounds.Width * 0.15 ? 0
            : Math.Atan2(eyes.Y, eyes.X) * 180 / Math.PI;
        using Mat forward = Cv2.GetRotationMatrix2D(new Point2f((float)centerX, (float)centerY),
            angle, 256 / side);
        // GetRotationMatrix2D keeps the face centre fixed; adding 128 − centre moves it to the
        // middle of the 256×256 crop.
        forward.Set(0, 2, forward.At<double>(0, 2) + 128 - centerX);
        forward.Set(1, 2, forward.At<double>(1, 2) + 128 - centerY);
        using Mat crop = new(), inverse = new();
        Cv2.WarpAffine(bgr, crop, forward, new Size(256, 256), InterpolationFlags.Linear);
        Cv2.InvertAffineTransform(forward, inverse);
        using Mat input = CvDnn.BlobFromImage(crop, 1 / 255.0, new Size(256, 256), default,
            swapRB: true, crop: false);
        var outputs = inference.Run(input);
        var coordinates = outputs.FirstOrDefault(output => output.Length == 1434);
        var presence = outputs.FirstOrDefault(output => output.Length == 1);
        // A valid inference with no face is normal; an incompatible model/output shape is an
        // exceptional contract error.
        if (coordinates == null || presence == null)
            throw new InvalidDataException("Unexpected Face Landmarker output contract.");
        double score = presence[0];
        // ln 9 is the logit of 0.9, so a logit score passes only above probability 0.9.
        if (!double.IsFinite(score) || score < Math.Log(9)) return null;
        var points = new System.Windows.Media.Media3D.Point3D[478];
        double a0 = inverse.At<double>(0, 0), a1 = inverse.At<double>(0, 1), a2 = inverse.At<double>(0, 2),
               a3 = inverse.At<double>(1, 0), a4 = inverse.At<double>(1, 1), a5 = inverse.At<double>(1, 2);
        for (int i = 0; i < points.Length; i++)
        {
            // x and y are crop pixels mapped back through the inverse; depth is rescaled by side /
            // 256 into frame-pixel units.
            double mx = coordinates[i * 3], my = coordinates[i * 3 + 1];
            points[i] = new System.Windows.Media.Media3D.Point3D(
                a0 * mx + a1 * my + a2, a3 * mx + a4 * my + a5, coordinates[i * 3 + 2] * side / 256);
        }
        return FaceLandmarkGeometry.Create(points, face, bgr.Width, bgr.Height);
    }

    public void Dispose() => inference.Dispose();
}
