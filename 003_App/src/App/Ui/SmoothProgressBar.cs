namespace App.Ui
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;
    using CommonLogic.Objects;

    public sealed class SmoothProgressBar : ProgressBar
    {
        public static readonly DependencyProperty SmoothValueProperty =
            DependencyProperty.RegisterAttached("SmoothValue", typeof(double), typeof(SmoothProgressBar), new PropertyMetadata(0.0d, new PropertyChangedCallback(OnSmoothValuePropertyChanged)));

        public static double GetSmoothValue(DependencyObject d)
        {
            return (double)d.GetValue(SmoothValueProperty);
        }

        public static void SetSmoothValue(DependencyObject d, double value)
        {
            d.SetValue(SmoothValueProperty, value);
        }

        private static void OnSmoothValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
        {
            transferDetails t = (d as ProgressBar).DataContext as transferDetails;

            if (t.lastProgress == (double)args.NewValue)
            {
                (d as ProgressBar).Value = (double)args.NewValue;
                return;
            }

            if (t.lastProgress == 0d && (double)args.NewValue == 100d)
            {
                (d as ProgressBar).BeginAnimation(ProgressBar.ValueProperty, null);
                (d as ProgressBar).Value = 100d;
            }
            else
            {
                DoubleAnimation anim = new DoubleAnimation(t.lastProgress, (double)args.NewValue, new TimeSpan(0, 0, 0, 0, 300));
                (d as ProgressBar).BeginAnimation(ProgressBar.ValueProperty, anim, HandoffBehavior.SnapshotAndReplace);
            }

            t.lastProgress = t.progress;
        }
    }
}
