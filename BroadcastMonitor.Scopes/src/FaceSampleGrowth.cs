/*
 * Grows a step-spaced grid of face-adjacent points whose colour matches a reference skin chroma.
 * Create seeds the grid with points in the selected skin region that match the colour. A
 * four-neighbour breadth-first search then accepts only points outside every modelled skin region
 * that pass the geometric window and colour test, stopping at limit. Seeds are not counted or
 * returned; Contains and Points read the accepted cells.
 */
using System.Collections.Generic;
using System.Windows;

namespace BroadcastMonitor.Scopes;

/// <summary>One repeatable growth from selected face pixels.</summary>
sealed class FaceSampleGrowth
{
 readonly int left, top, step, columns, rows;
 readonly bool[] added;

 public int Count { get; private set; }

 FaceSampleGrowth(Rect box, int step)
 {
  left = (int)box.Left; top = (int)box.Top; this.step = step;
  // The span is measured from the truncated left: a box from 10.7 to 50 with step 4 gives (50 -
  // 10) / 4 = 10 columns.
  columns = (int)Math.Ceiling((box.Right - left) / step);
  rows = (int)Math.Ceiling((box.Bottom - top) / step);
  added = new bool[columns * rows];
 }

 /// <summary>True when this growth accepted the canonical frame coordinate.</summary>
 public bool Contains(int x, int y)
 {
  // Division truncates toward zero, so x = left - 1 would land in column 0; the x >= left and y >=
  // top checks reject it.
  int column = (x - left) / step, row = (y - top) / step;
  return x >= left && y >= top && column >= 0 && column < columns && row >= 0 && row < rows &&
   added[row * columns + column];
 }

 /// <summary>Returns accepted scan-grid coordinates in local frame pixels.</summary>
 public IEnumerable<(int X, int Y)> Points()
 {
  for (int index = 0; index < added.Length; index++)
   if (added[index]) yield return (left + index % columns * step, top + index / columns * step);
 }

 /// <summary>Adds a strict, window-local chroma component from selected skin seeds.</summary>
 public static FaceSampleGrowth Create(Core.VideoFrame frame, FaceDetection face,
  FaceSkinRegion selected, Rect box, int step, double referenceCb, double referenceCr, int limit,
  Func<int, int, bool> include = null)
 {
  var mask = new FaceSampleGrowth(box, step);
  // More than 20,000 cells, or a reference chroma within 0.03 of neutral, yields an empty mask.
  if (mask.added.Length > 20_000 || Math.Sqrt(referenceCb * referenceCb +
   referenceCr * referenceCr) < 0.03) return mask;
  var eye = new Point((face.EyeLeft.X + face.EyeRight.X) / 2, (face.EyeLeft.Y + face.EyeRight.Y) / 2);
  // The axis always points toward increasing x, and down is its perpendicular, +y for a level
  // face. Face-relative offsets below are in units of eye separation.
  var axis = face.EyeLeft.X <= face.EyeRight.X ? face.EyeRight - face.EyeLeft : face.EyeLeft - face.EyeRight;
  double separation = axis.Length;
  if (face.Geometry == null && separation < face.Bounds.Width * .3) return mask;
  if (separation < 1) return mask;
  axis /= separation;
  var down = new Vector(-axis.Y, axis.X);
  double mouth = Vector.Multiply(new Point((face.MouthLeft.X + face.MouthRight.X) / 2,
   (face.MouthLeft.Y + face.MouthRight.Y) / 2) - eye, down) / separation;
   // YCbCr and HSV are two renderings of the selected pixel itself. They do
   // not replace the anthropometric constraints above: a peach wall can match
   // a brown cheek, so the same-frame face geometry remains part of BFS.
   var transform = LuminanceTransform.For(frame, false);
   // Pixel chroma is later divided by luma, so giving the reference a luma of 0.1 and chroma
   // scaled by 0.1 keeps that same ratio.
   double referenceHue = HsvHue.FromSignal(.1, referenceCb * .1, referenceCr * .1, frame.ColorSpace);
  var visited = new bool[mask.added.Length];
  var queue = new Queue<int>();

  bool Similar(int x, int y)
  {
   if (!Included(x, y)) return false;
   transform.ReadRgbUnclamped(frame, frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes),
    x, frame.PixelFormat, out int r, out int g, out int b);
   double red = r / (double)transform.Scale;
   double green = g / (double)transform.Scale;
   double blue = b / (double)transform.Scale;
   // These are BT.709 luma and colour-difference scales. Packed YUV frames replace them with
   // limited-range codes (16–235 luma, 128 ± 112 chroma, times 4 for V210), while hue still uses
   // RGB.
   double luma = 0.2126 * red + 0.7152 * green + 0.0722 * blue;
   double pixelCb = (blue - luma) / 1.8556;
   double pixelCr = (red - luma) / 1.5748;
   if (frame.PixelFormat is Core.VideoPixelFormat.V210 or Core.VideoPixelFormat.Uyvy8)
   {
    Core.PackedYuvReader.Read(frame, x, y, out int lumaCode,
     out int cbCode, out int crCode, out _);
    int rangeScale = frame.PixelFormat == Core.VideoPixelFormat.V210 ? 4 : 1;
    luma = (lumaCode - 16d * rangeScale) / (219d * rangeScale);
    pixelCb = (cbCode - 128d * rangeScale) / (224d * rangeScale);
    pixelCr = (crCode - 128d * rangeScale) / (224d * rangeScale);
   }
   if (luma is < .02 or > .98) return false;
   pixelCb /= luma;
   pixelCr /= luma;
   double cb = pixelCb - referenceCb, cr = pixelCr - referenceCr;
   // The limit is a radius of 0.08 in luma-normalised CbCr.
   if (cb * cb + cr * cr > .0064) return false;
   double pixelHue = Math.Abs(HsvHue.FromRgb(red, green, blue) - referenceHue);
   // Hue difference wraps: 355° against 5° gives 350, then min(350, 10) = 10, which passes the 12°
   // limit.
   pixelHue = Math.Min(pixelHue, 360 - pixelHue);
   return pixelHue <= 12;
  }

  bool Safe(int x, int y)
  {
   if (face.Geometry != null)
    return face.Bounds.Contains(x, y) && (face.Geometry.Region(x, y, true) & selected) != 0;
   if (!face.Bounds.Contains(x, y) ||
    x < face.Bounds.Left + face.Bounds.Width * .05 ||
    x > face.Bounds.Right - face.Bounds.Width * .05) return false;
   var relative = new Point(x, y) - eye;
   double lateral = Vector.Multiply(relative, axis) / separation;
   double vertical = Vector.Multiply(relative, down) / separation;
   // Without geometry, two windows pass: a band above the eyes within half a separation sideways,
   // and cheeks 0.4 to 1.15 separations out. The cheek band runs from 0.25 below the eyes to the
   // lesser of 0.75 and 65% of the mouth depth (a mouth at 1.0 gives 0.65).
   if (Math.Abs(lateral) < .5 && vertical is > -.95 and < -.45) return true;
   double absolute = Math.Abs(lateral);
   return absolute is > .4 and < 1.15 && vertical is > .25 && vertical < Math.Min(.75, mouth * .65);
  }

  bool Included(int x, int y)
   => (frame.SampleMask == null || frame.SampleMask.Includes(x, y)) &&
   (include?.Invoke(x, y) ?? true);

  void Visit(int column, int row, int fromX, int fromY)
  {
   if (column < 0 || column >= mask.columns || row < 0 || row >= mask.rows || mask.Count >= limit) return;
   int neighbor = row * mask.columns + column;
   if (visited[neighbor]) return;
   int x = mask.left + column * mask.step, y = mask.top + row * mask.step;
   // Rejected points are marked visited, so each is tested only once.
   if (FacesAnalysis.SkinRegion(face, x, y) != FaceSkinRegion.None || !Safe(x, y) ||
    !Similar(x, y))
   {
    visited[neighbor] = true; return;
   }
   // A failed path check returns without marking the point visited, so a neighbour on another side
   // can still reach it.
   if (frame.SampleMask != null || include != null)
   {
    // A point on an excluded polygon edge can be joined only through a side
    // that crosses that same edge. A line test also rejects points on the
    // exact far side of the polygon near a convex vertex.
    for (int cx = Math.Min(x, fromX); cx <= Math.Max(x, fromX); cx++)
     if (!Included(cx, y)) return;
    for (int cy = Math.Min(y, fromY); cy <= Math.Max(y, fromY); cy++)
     if (!Included(x, cy)) return;
   }
   visited[neighbor] = true; mask.added[neighbor] = true; mask.Count++; queue.Enqueue(neighbor);
  }

  for (int index = 0; index < visited.Length; index++)
  {
   int x = mask.left + index % mask.columns * mask.step, y = mask.top + index / mask.columns * mask.step;
   // Seeds skip Safe and are marked visited but not added, so they drive the search without
   // appearing in Count or Points.
   if ((FacesAnalysis.SkinRegion(face, x, y) & selected) != 0 && Similar(x, y))
   {
    visited[index] = true; queue.Enqueue(index);
   }
  }
  while (queue.TryDequeue(out int index) && mask.Count < limit)
  {
   int column = index % mask.columns, row = index / mask.columns;
   int x = mask.left + column * mask.step, y = mask.top + row * mask.step;
   Visit(column - 1, row, x, y); Visit(column + 1, row, x, y);
   Visit(column, row - 1, x, y); Visit(column, row + 1, x, y);
  }
  return mask;
 }
}
