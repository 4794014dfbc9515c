/*
 * Nested helpers for the comparison scope: small option and renderer records, a pair of presented
 * frames that holds leases, an alignment preview renderer and a pointer overlay.
 * PresentedComparisonPair takes leases on both frames and on their BeforeCameraBaseLut versions,
 * and releases all four together on Dispose. AlignmentPreview draws either two half-width pictures
 * joined side by side or one combined picture. In both cases it then records the frames, alignment
 * and source revision as pending. PairedPointer marks the matching positions on the side-by-side
 * picture while a pointer position is set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using BroadcastMonitor.Core;
using BroadcastMonitor.Segmentation;
namespace BroadcastMonitor.Scopes;
internal sealed partial class ComparisonScopeView : RealtimeScopeView, IComparisonScope, IPlaybackScope, IScopeResumeRequest, IScopeSelectionPause, IScopeControls
{

    private sealed record PictureChannelOption(VideoChannelView Value, string Name);

    private sealed record ComparisonRenderer(string Name, RealtimeScopeView First, RealtimeScopeView Second, RenderComparisonSource Render);

    private sealed class PresentedComparisonPair(VideoFrame first,VideoFrame second,ComparisonAlignment alignment):IDisposable
    {
        /// <summary>
        /// Each of the four fields takes its own lease in the constructor, and Dispose releases
        /// exactly these four.
        /// </summary>
        internal readonly VideoFrame First=first.Acquire();
        internal readonly VideoFrame Second=second.Acquire();
        internal readonly VideoFrame NativeFirst=first.BeforeCameraBaseLut.Acquire();
        internal readonly VideoFrame NativeSecond=second.BeforeCameraBaseLut.Acquire();
        internal readonly ComparisonAlignment Alignment=alignment;
        /// <summary>
        /// The constructor runs again here, so the copy takes fresh leases on First and Second and
        /// must be disposed on its own.
        /// </summary>
        internal PresentedComparisonPair Acquire()=>new(First,Second,Alignment);
        public void Dispose()=>ReleaseComparisonLeases([First,Second,NativeFirst,NativeSecond]);
    }

    private sealed partial class AlignmentPreview:RealtimeScopeView
    {
        protected override ScopeFrame Render(VideoFrame first,int width,int height)
        {
            // The stamp is read before any rendering and passed to RememberPending at the end of
            // whichever branch runs.
            long sourceRevision=StampFor(first);
            using var second=owner.AcquirePreviewSecond(first);
            var alignment=owner.alignment.WithGeometry(first,second);PublishGeometry(alignment);
            if(owner.InspectionDisplay(owner.alignmentDisplay)==ComparisonDisplay.SideBySide)
            {
                // The width is clamped to at least 1, so a width of 1 gives halves of 1 instead of
                // 0.
                int half=Math.Max(1,width/2);
                var a=Canvas(first,alignment.ImageBounds(true),half,height);
                // With no second frame, the first frame's canvas is used for both sides.
                var b=second==null?a:Canvas(second,alignment.ImageBounds(false),half,height);
                using var left=ComparisonPicture.Render(first,second,a,half,height,b,ComparisonDisplay.Source1,VideoChannelView.Rgb,default,false);
                using var right=ComparisonPicture.Render(first,second,a,half,height,b,ComparisonDisplay.Source2,VideoChannelView.Rgb,default,false);
                var joined=JoinSideBySide(left,right);RememberPending(first,second,alignment,sourceRevision);return joined;
            }
            var preview=Canvas(first,alignment.ImageBounds(true),width,height);
            var base2=second==null?preview:Canvas(second,alignment.ImageBounds(false),width,height);
            // The sources are swapped only when sourceInspection is 0, a second frame exists and
            // the base display is BlueYellow.
            var display=owner.sourceInspection==0 && second!=null && ComparisonRaster.BaseDisplay(owner.alignmentDisplay)==ComparisonDisplay.BlueYellow;
            var rendered=ComparisonPicture.Render(display ? second! : first,display ? first : second,display ? base2 : preview,width,height,display ? preview : base2,owner.InspectionDisplay(owner.alignmentDisplay),VideoChannelView.Rgb,default,false);
            RememberPending(first,second,alignment,sourceRevision);return rendered;
        }
    }

    private sealed record SubjectPair(ComparisonSubject First,ComparisonSubject Second,int FirstWidth,int FirstHeight,int SecondWidth,int SecondHeight,long Updated);

    private sealed class PairedPointer(ComparisonScopeView owner):FrameworkElement
    {
        internal Point? Position{get;set;}
        protected override void OnRender(DrawingContext drawing)
        {
            if(!owner.SideBySideActive || Position is not Point position)return;
            var bounds=owner.PictureImageBounds();var origin=owner.presenter.TranslatePoint(bounds.TopLeft,this);
            foreach(var match in PairedPositions(position,owner.PresentationViewport.Crop,owner.combined))
            {
                // Matches outside the normalized 0 to 1 range fall off the picture and are
                // skipped.
                if(match.X is<0 or>1||match.Y is<0 or>1)continue;
                // Normalized to overlay coordinates: a match at (0.5, 0.25) on 800×400 bounds with
                // origin (10, 20) lands at (410, 120).
                var point=new Point(origin.X+match.X*bounds.Width,origin.Y+match.Y*bounds.Height);
                // The black 3-pixel ring is drawn first and the white 1-pixel ring over it, so the
                // marker shows on both light and dark areas.
                drawing.DrawEllipse(null,new Pen(Brushes.Black,3),point,4,4);
                drawing.DrawEllipse(null,new Pen(Brushes.White,1),point,4,4);
            }
        }
    }
}
