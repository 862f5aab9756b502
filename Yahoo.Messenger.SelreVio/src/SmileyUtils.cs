/*
 * Applies a storyboard's discrete key-frame values directly to named elements under a visual root.
 * The elements then show the state they would have at a given time without the storyboard running.
 * WalkSmileyTreeAndSetCurrentTime goes through the storyboard's direct children and finds each
 * target by name with WpfUtils.GetVisualChildByName. For three exact property paths it asks
 * FindKeyFrame for the frame in effect at that time. FindKeyFrame shifts the time by the
 * timeline's BeginTime and returns the last frame of the requested type whose KeyTime is not after
 * the shifted time.
 */
namespace Yahoo.Messenger.SelreVio
{
    using System;
    using System.Windows;
    using System.Windows.Media;
    using System.IO;
    using System.Security.Cryptography;

    using System.Windows.Controls;
    using System.Windows.Media.Animation;
    using Yahoo.SharedWPF;

    public static class SmileyUtils
    {
        public static void WalkSmileyTreeAndSetCurrentTime( DependencyObject obj, Storyboard sb, TimeSpan span )
        {
            // With a null root or storyboard nothing changes. Only direct children are examined,
            // so timelines nested in child storyboards are never reached.
            if( obj == null || sb == null )
                return;


            // first, we walk the tree and set all the values in all the targets
            foreach( Timeline tl in sb.Children )
            {
                // Both tests are needed: KeyFrames comes from the interface, and the target name,
                // target property and BeginTime come from the timeline.
                if( tl is IKeyFrameAnimation && tl is AnimationTimeline )
                {
                    string targetName = Storyboard.GetTargetName( tl );
                    FrameworkElement target = WpfUtils.GetVisualChildByName( obj, targetName ) as FrameworkElement;

                    // we only update those targets that are in the visual tree
                    if( target != null )
                    {
                        PropertyPath path = Storyboard.GetTargetProperty( tl );
                        IKeyFrameAnimation ani = tl as IKeyFrameAnimation;

                        // first, check to see if it has anything to draw
                        switch( path.Path )
                        {
                            case "Visibility":
                                DiscreteObjectKeyFrame vis = path.Path == "Visibility" ? FindKeyFrame<DiscreteObjectKeyFrame>( ani, span ) : null;
                                // With no frame yet in effect, continue moves on to the next
                                // timeline and leaves the element's Visibility as it is.
                                if( vis == null )
                                    continue;

                                target.Visibility = (Visibility)vis.Value;
                                break;

                            case "RenderTransform.Matrix":
                                DiscreteMatrixKeyFrame xf = path.Path == "RenderTransform.Matrix" ? FindKeyFrame<DiscreteMatrixKeyFrame>( ani, span ) : null;
                                // Unlike the other cases, a missing frame resets the transform to
                                // identity instead of keeping it. Each call installs a new
                                // MatrixTransform in place of any existing RenderTransform.
                                Matrix xfVal = Matrix.Identity;
                                if( xf != null )
                                    xfVal = xf.Value;

                                target.RenderTransform = new MatrixTransform( xfVal );
                                break;

                            case "Opacity":
                                DiscreteDoubleKeyFrame opacity = path.Path == "Opacity" ? FindKeyFrame<DiscreteDoubleKeyFrame>( ani, span ) : null;
                                // Opacity is left unchanged when no frame applies yet.
                                if( opacity != null )
                                    target.Opacity = opacity.Value;
                                break;
                        }
                    }
                }
            }
        }

        private static T FindKeyFrame<T>( IKeyFrameAnimation tl, TimeSpan span ) where T : class, IKeyFrame
        {
            if( tl == null )
                return null;
            
            TimeSpan offset = TimeSpan.Zero;
            if(tl is AnimationTimeline)
            {
                var att = tl as AnimationTimeline;
                if(att.BeginTime != null)
                    offset = att.BeginTime.Value;
            }

            // Worked example: BeginTime 2s and span 3.5s give an offset of 1.5s. With frames at
            // 0s, 1s and 2s, the frame at 1s is returned. A span before BeginTime gives a negative
            // offset, and the result is null.
            offset = span.Subtract( offset );
            // within a track, we find the first keyframe after this timespan
            // (this keyframe might get executed right now -- we are setting/restoring the current time in
            //  the storyboard)

            T lastKeyFrame = null;
            // The loop stops at the first frame past the offset, so it relies on frames being
            // stored in ascending KeyTime order. Frames of other types fail the as-cast and are
            // skipped.
            for( int i = 0; i < tl.KeyFrames.Count; i++ )
            {
                T keyframe = tl.KeyFrames[ i ] as T;
                if( keyframe != null )
                {
                    // KeyTime.TimeSpan is valid only for time-span key times; percent, uniform or
                    // paced key times throw here.
                    if( keyframe.KeyTime.TimeSpan > offset )
                        break;
                    lastKeyFrame = keyframe;
                }
            }

            return lastKeyFrame;
        }
    }
}
