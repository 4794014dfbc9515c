/*
 * Locates a rectangular camera window around a detected face and returns it in normalized 0–1
 * frame coordinates, or null. It works on a 640x360 grayscale edge map and gathers candidates in
 * two ways: convex four-cornered contours, and boxes built from Hough line segments that bracket
 * each face. The candidates are ranked by area with a small penalty for aspect mismatch, and the
 * smallest wins. If any candidate does not overlap the winner, the result is treated as ambiguous.
 * Outside turns a chosen region into the strips of frame around it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;
using BroadcastMonitor;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using Point = OpenCvSharp.Point;
using Rect = System.Windows.Rect;

namespace BroadcastMonitor.Scopes
{
	internal static class ShotCameraRegion
	{
		internal static Rect? Detect(Mat color, FaceDetection[] faces, int width, int height)
		{
			if (faces.Length == 0)
			{
				return null;
			}

			using Mat resized = new();
			using Mat gray = new();
			using Mat edges = new();
			// Every pixel threshold below, such as area fractions, 70 px line spans and 8 px
			// slack, is in these fixed working units rather than source pixels. BGRA2GRAY requires
			// a four-channel input.
			Cv2.Resize(color, resized, new(640, 360), 0, 0, InterpolationFlags.Linear);
			Cv2.CvtColor(resized, gray, ColorConversionCodes.BGRA2GRAY);
			Cv2.Canny(gray, edges, 50, 120);
			Cv2.FindContours(edges, out Point[][] contours, out _, RetrievalModes.List, ContourApproximationModes.ApproxSimple);
			List<Rect> candidates = [];

			foreach (Point[] contour in contours)
			{
				// Epsilon is 1.5% of the perimeter, so small corner noise collapses and only clean
				// quadrilaterals reach the four-vertex test.
				Point[] approx = Cv2.ApproxPolyDP(contour, Cv2.ArcLength(contour, true) * 0.015, true);
				if (approx.Length != 4 || !Cv2.IsContourConvex(approx))
				{
					continue;
				}

				OpenCvSharp.Rect rectangle = Cv2.BoundingRect(approx);
				// This is the fraction of the working frame, e.g. 128x72 gives 9216/230400 = 0.04,
				// which passes the 0.03 floor; a fill ratio below 0.92 rejects skewed or notched
				// quads.
				double area = rectangle.Width * rectangle.Height / (640d * 360d);
				if (area < 0.03 || area > 0.65 || Cv2.ContourArea(approx) / (rectangle.Width * rectangle.Height) < 0.92)
				{
					continue;
				}

				Rect region = new(rectangle.X / 640d, rectangle.Y / 360d, rectangle.Width / 640d, rectangle.Height / 360d);
				// The face is normalized by the source width and height to match region, and the
				// region must exceed the face by 1.8x in width and 2.5x in height.
				if (faces.Any(face => region.Contains(new Rect(face.Bounds.X / width, face.Bounds.Y / height, face.Bounds.Width / width, face.Bounds.Height / height))
					&& region.Width * width > face.Bounds.Width * 1.8
					&& region.Height * height > face.Bounds.Height * 2.5))
				{
					candidates.Add(region);
				}
			}

			// Parameters are 1 px rho, 1 degree theta, 35 votes, a 40 px minimum length and an 8
			// px maximum gap; "vertical" then allows at most 2 px of x drift over a 70 px span.
			LineSegmentPoint[] lines = Cv2.HoughLinesP(edges, 1, Math.PI / 180, 35, 40, 8);
			LineSegmentPoint[] verticals = lines.Where(l => Math.Abs(l.P2.X - l.P1.X) <= 2 && Math.Abs(l.P2.Y - l.P1.Y) >= 70).ToArray();
			LineSegmentPoint[] horizontals = lines.Where(l => Math.Abs(l.P2.Y - l.P1.Y) <= 2 && Math.Abs(l.P2.X - l.P1.X) >= 70).ToArray();

			foreach (FaceDetection face in faces)
			{
				double left = face.Bounds.Left * 640d / width;
				double right = face.Bounds.Right * 640d / width;
				double top = face.Bounds.Top * 360d / height;
				double bottom = face.Bounds.Bottom * 360d / height;
				// These are the four nearest verticals left of the face (right side below) that
				// fully span its top-to-bottom extent.
				LineSegmentPoint[] leftLines = verticals
					.Where(l => l.P1.X < left && Math.Min(l.P1.Y, l.P2.Y) < top && Math.Max(l.P1.Y, l.P2.Y) > bottom)
					.OrderByDescending(l => l.P1.X)
					.Take(4)
					.ToArray();
				LineSegmentPoint[] rightLines = verticals
					.Where(l => l.P1.X > right && Math.Min(l.P1.Y, l.P2.Y) < top && Math.Max(l.P1.Y, l.P2.Y) > bottom)
					.OrderBy(l => l.P1.X)
					.Take(4)
					.ToArray();

				foreach (LineSegmentPoint vertical1 in leftLines)
				{
					foreach (LineSegmentPoint vertical2 in rightLines)
					{
						int x1 = vertical1.P1.X, x2 = vertical2.P1.X;
						// Side pairs closer than 1.8 face widths are too narrow to frame the face.
						if (x2 - x1 < (right - left) * 1.8)
						{
							continue;
						}

						// The two nearest horizontals above (and below) must cover x1..x2 within 8
						// px slack at each end.
						LineSegmentPoint[] topLines = horizontals
							.Where(l => l.P1.Y < top && Math.Min(l.P1.X, l.P2.X) < x1 + 8 && Math.Max(l.P1.X, l.P2.X) > x2 - 8)
							.OrderByDescending(l => l.P1.Y)
							.Take(2)
							.ToArray();
						LineSegmentPoint[] bottomLines = horizontals
							.Where(l => l.P1.Y > bottom && Math.Min(l.P1.X, l.P2.X) < x1 + 8 && Math.Max(l.P1.X, l.P2.X) > x2 - 8)
							.OrderBy(l => l.P1.Y)
							.Take(2)
							.ToArray();
						foreach (LineSegmentPoint horizontal1 in topLines)
						{
							foreach (LineSegmentPoint horizontal2 in bottomLines)
							{
								int y1 = horizontal1.P1.Y, y2 = horizontal2.P1.Y;
								// The height must be at least 2.5 face heights, and the area is
								// capped at 65% of 640x360, i.e. 149760 px.
								if (y2 - y1 >= (bottom - top) * 2.5 && (x2 - x1) * (y2 - y1) <= 640 * 360 * .65)
								{
									candidates.Add(new Rect(x1 / 640d, y1 / 360d, (x2 - x1) / 640d, (y2 - y1) / 360d));
								}
							}
						}
					}
				}
			}

			// The key is area × (1 + 0.05·|ln(candidate pixel aspect / frame aspect)|), e.g. in a
			// 16:9 frame 0.5x0.5 scores 0.25, while 0.4x0.5 scores 0.2 × (1 + 0.05·0.223) ≈ 0.202
			// and ranks first.
			Rect[] ranked = candidates.OrderBy(r => r.Width * r.Height * (1 + .05 * Math.Abs(Math.Log(r.Width * width / (r.Height * height) / (width / (double)height))))).ToArray();
			if (ranked.Length == 0)
			{
				return null;
			}

			Rect selected = ranked[0];
			// A candidate disjoint from the smallest one means two separate windows, so no region
			// is reported.
			return ranked.Any(r => !r.IntersectsWith(selected)) ? null : selected;
		}

		/// <summary>
		/// The left and right strips span full height, the top and bottom strips span only the
		/// region's width, and zero-sized strips are dropped, giving at most four masks.
		/// </summary>
		internal static ShotGraphicsRegion[] Outside(Rect region) => new[]
		{
			new Rect(0, 0, region.Left, 1),
			new Rect(region.Right, 0, 1 - region.Right, 1),
			new Rect(region.Left, 0, region.Width, region.Top),
			new Rect(region.Left, region.Bottom, region.Width, 1 - region.Bottom)
		}.Where(r => r.Width > 0 && r.Height > 0).Select(r => ShotGraphicsMask.Rectangle(r)).ToArray();
	}
}
