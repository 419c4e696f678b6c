/*
 * Animates a progress bar toward each new SmoothValue instead of jumping to it. The attached
 * property's change callback reads the bar's transferDetails DataContext. An unchanged target sets
 * Value directly, a jump from 0 to 100 drops any animation and sets 100, and anything else
 * animates from lastProgress over 300 ms. It then stores td.progress as lastProgress for the next
 * change.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media.Animation;

namespace HyperVRestore
{
	public sealed class SmoothProgressBar : ProgressBar
	{
		public static readonly DependencyProperty SmoothValueProperty = DependencyProperty.RegisterAttached("SmoothValue", typeof(double), typeof(SmoothProgressBar), new PropertyMetadata(0.0, new PropertyChangedCallback(SmoothValue_OnPropertyChanged)));
        
        public static double GetSmoothValue(DependencyObject element)
        {
            return (double)element.GetValue(SmoothValueProperty);
        }

        public static void SetSmoothValue(DependencyObject element, double value)
        {
            element.SetValue(SmoothValueProperty, value);
        }

        private static void SmoothValue_OnPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            // The sender must be a ProgressBar whose DataContext is a transferDetails, because
            // both are dereferenced without checks.
            System.Windows.Controls.ProgressBar progressBar = sender as System.Windows.Controls.ProgressBar;
            CommonLogic.Objects.transferDetails td = progressBar.DataContext as CommonLogic.Objects.transferDetails;
            if (td.lastProgress == (double)args.NewValue)
            {
                (sender as System.Windows.Controls.ProgressBar).Value = (double)args.NewValue;
            }
            else if (td.lastProgress == 0 && (double)args.NewValue == 100)
            {
                (sender as System.Windows.Controls.ProgressBar).BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, null);
                (sender as System.Windows.Controls.ProgressBar).Value = 100;
            }
            else
            {
                // Example: with lastProgress 40 and a new value of 55, Value animates from 40 to
                // 55 in 300 ms, replacing any animation that is still running.
                DoubleAnimation doubleAnimation = new DoubleAnimation(td.lastProgress, (double)args.NewValue, new Duration(new TimeSpan(0, 0, 0, 0, 300)));
                (sender as System.Windows.Controls.ProgressBar).BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, doubleAnimation, HandoffBehavior.SnapshotAndReplace);
            }
            td.lastProgress = td.progress;
        }
	}
}
