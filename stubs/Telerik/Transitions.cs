// This is a compile-level stand-in for the Telerik UI for WPF controls, which are not served; written from this program's callers.
//
// The slide-show transition control. Every transition type is kept as the caller chose it; the
// control plays each of them as a fade-in of the new content over Duration, eased by Easing.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Telerik.Windows.Controls.TransitionControl;

namespace Telerik.Windows.Controls
{
    public class RadTransitionControl : ContentControl
    {
        public static readonly DependencyProperty TransitionProperty =
            DependencyProperty.Register(nameof(Transition), typeof(TransitionProvider), typeof(RadTransitionControl), new PropertyMetadata(null));

        public static readonly DependencyProperty DurationProperty =
            DependencyProperty.Register(nameof(Duration), typeof(TimeSpan), typeof(RadTransitionControl), new PropertyMetadata(TimeSpan.FromSeconds(1)));

        public static readonly DependencyProperty EasingProperty =
            DependencyProperty.Register(nameof(Easing), typeof(IEasingFunction), typeof(RadTransitionControl), new PropertyMetadata(null));

        public TransitionProvider Transition
        {
            get { return (TransitionProvider)GetValue(TransitionProperty); }
            set { SetValue(TransitionProperty, value); }
        }

        public TimeSpan Duration
        {
            get { return (TimeSpan)GetValue(DurationProperty); }
            set { SetValue(DurationProperty, value); }
        }

        public IEasingFunction Easing
        {
            get { return (IEasingFunction)GetValue(EasingProperty); }
            set { SetValue(EasingProperty, value); }
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            if (Transition != null && Duration > TimeSpan.Zero)
                BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, new Duration(Duration)) { EasingFunction = Easing });
        }
    }
}

namespace Telerik.Windows.Controls.TransitionControl
{
    /// <summary>The base of every transition that RadTransitionControl.Transition takes.</summary>
    public abstract class TransitionProvider { }
}

namespace Telerik.Windows.Controls.TransitionEffects
{
    using Telerik.Windows.Controls.TransitionControl;

    public class FadeTransition : TransitionProvider { }

    public class FlipWarpTransition : TransitionProvider { }

    public class LayoutClipTransition : TransitionProvider
    {
        public Orientation Orientation { get; set; }
    }

    public class LinearFadeTransition : TransitionProvider { }

    public class MappedLightTransition : TransitionProvider { }

    public class MotionBlurredZoomTransition : TransitionProvider { }

    public class PerspectiveRotationTransition : TransitionProvider { }

    public class PixelateTransition : TransitionProvider { }

    public class RollTransition : TransitionProvider { }

    public class SlideAndZoomTransition : TransitionProvider { }

    public class WaveTransition : TransitionProvider { }
}
