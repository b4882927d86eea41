// 替身：代替 XamlAnimatedGif 包（包源里没有）。GIF 播放属于渲染，这里只做一个简单的替代：
// 用 WPF 自带的 GifBitmapDecoder 取出各帧和延时，按 RepeatBehavior 播放，
// 开始时发出 AnimationStarted，播放次数用完时发出 AnimationCompleted（SplashWindow 靠它打开主窗口）。
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace XamlAnimatedGif
{
    public delegate void AnimationStartedEventHandler(DependencyObject d, AnimationStartedEventArgs e);
    public delegate void AnimationCompletedEventHandler(DependencyObject d, AnimationCompletedEventArgs e);

    public class AnimationStartedEventArgs : RoutedEventArgs
    {
        public AnimationStartedEventArgs(object source) : base(AnimationBehavior.AnimationStartedEvent, source) { }

        protected override void InvokeEventHandler(Delegate genericHandler, object genericTarget)
        {
            ((AnimationStartedEventHandler)genericHandler)((DependencyObject)genericTarget, this);
        }
    }

    public class AnimationCompletedEventArgs : RoutedEventArgs
    {
        public AnimationCompletedEventArgs(object source) : base(AnimationBehavior.AnimationCompletedEvent, source) { }

        protected override void InvokeEventHandler(Delegate genericHandler, object genericTarget)
        {
            ((AnimationCompletedEventHandler)genericHandler)((DependencyObject)genericTarget, this);
        }
    }

    public static class AnimationBehavior
    {
        public static readonly RoutedEvent AnimationStartedEvent = EventManager.RegisterRoutedEvent(
            "AnimationStarted", RoutingStrategy.Bubble, typeof(AnimationStartedEventHandler), typeof(AnimationBehavior));

        public static readonly RoutedEvent AnimationCompletedEvent = EventManager.RegisterRoutedEvent(
            "AnimationCompleted", RoutingStrategy.Bubble, typeof(AnimationCompletedEventHandler), typeof(AnimationBehavior));

        public static readonly DependencyProperty SourceUriProperty = DependencyProperty.RegisterAttached(
            "SourceUri", typeof(Uri), typeof(AnimationBehavior), new PropertyMetadata(null, OnSourceChanged));

        /// <summary>
        /// The stub defaults to one play and never reads the GIF's own loop count, which
        /// XamlAnimatedGif uses when RepeatBehavior is unset.
        /// </summary>
        public static readonly DependencyProperty RepeatBehaviorProperty = DependencyProperty.RegisterAttached(
            "RepeatBehavior", typeof(RepeatBehavior), typeof(AnimationBehavior), new PropertyMetadata(new RepeatBehavior(1), OnRepeatChanged));

        private static readonly DependencyProperty AnimatorProperty = DependencyProperty.RegisterAttached(
            "Animator", typeof(Animator), typeof(AnimationBehavior));

        public static void AddAnimationStartedHandler(DependencyObject d, AnimationStartedEventHandler handler)
        {
            (d as UIElement)?.AddHandler(AnimationStartedEvent, handler);
        }

        public static void AddAnimationCompletedHandler(DependencyObject d, AnimationCompletedEventHandler handler)
        {
            (d as UIElement)?.AddHandler(AnimationCompletedEvent, handler);
        }

        public static Uri GetSourceUri(DependencyObject d) => (Uri)d.GetValue(SourceUriProperty);

        public static void SetSourceUri(DependencyObject d, Uri value) => d.SetValue(SourceUriProperty, value);

        public static RepeatBehavior GetRepeatBehavior(DependencyObject d) => (RepeatBehavior)d.GetValue(RepeatBehaviorProperty);

        public static void SetRepeatBehavior(DependencyObject d, RepeatBehavior value) => d.SetValue(RepeatBehaviorProperty, value);

        public static Animator GetAnimator(DependencyObject d) => (Animator)d.GetValue(AnimatorProperty);

        //改次数只影响下一次 Play
        private static void OnRepeatChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GetAnimator(d)?.SetRepeatBehavior((RepeatBehavior)e.NewValue);
        }

        private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is Image image) || GetSourceUri(d) == null)
            {
                return;
            }
            // The frames come back as stored in the file, without frame offsets or disposal
            // applied. Partial-frame GIFs therefore look different here than in XamlAnimatedGif,
            // which composes full frames.
            var decoder = BitmapDecoder.Create(GetSourceUri(d), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            var animator = new Animator(image, decoder.Frames, GetRepeatBehavior(d));
            d.SetValue(AnimatorProperty, animator);
            if (image.IsLoaded)
            {
                animator.Play();
            }
            else
            {
                image.Loaded += (s, a) => animator.Play();
            }
        }
    }

    public class Animator
    {
        private readonly Image TheImage;
        private readonly ObjectAnimationUsingKeyFrames TheAnimation = new ObjectAnimationUsingKeyFrames();

        internal Animator(Image image, System.Collections.Generic.IList<BitmapFrame> frames, RepeatBehavior repeat)
        {
            TheImage = image;
            var time = TimeSpan.Zero;
            foreach (var frame in frames)
            {
                TheAnimation.KeyFrames.Add(new DiscreteObjectKeyFrame(frame, KeyTime.FromTimeSpan(time)));
                time += TimeSpan.FromMilliseconds(Math.Max(100, FrameDelay(frame)));
            }
            TheAnimation.Duration = time;
            TheAnimation.RepeatBehavior = repeat;
            //已卸载（窗口已关）的 Image 不再发事件
            TheAnimation.Completed += (s, e) =>
            {
                if (TheImage.IsLoaded)
                {
                    TheImage.RaiseEvent(new AnimationCompletedEventArgs(TheImage));
                }
            };
        }

        // GIF 的帧延时，单位 1/100 秒
        private static int FrameDelay(BitmapFrame frame)
        {
            try
            {
                return System.Convert.ToInt32((frame.Metadata as BitmapMetadata)?.GetQuery("/grctlext/Delay")) * 10;
            }
            catch
            {
                return 0;
            }
        }

        internal void SetRepeatBehavior(RepeatBehavior repeat)
        {
            TheAnimation.RepeatBehavior = repeat;
        }

        public void Play()
        {
            TheImage.BeginAnimation(Image.SourceProperty, TheAnimation);
            TheImage.RaiseEvent(new AnimationStartedEventArgs(TheImage));
        }
    }
}
