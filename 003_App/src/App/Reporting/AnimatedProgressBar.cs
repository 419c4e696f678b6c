using System;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows;
 using CommonLogic.Objects; using System.Windows.Media.Animation;


namespace App.Reporting
{
   public sealed class AnimatedProgressBar : ProgressBar { 
        public static readonly DependencyProperty SmoothValueProperty = DependencyProperty.RegisterAttached(StringTable.afot(1499644227), typeof(double), typeof(AnimatedProgressBar),
            new PropertyMetadata(0.0, OnSmoothValueChanged));

        public static double GetSmoothValue(DependencyObject d) {
            return (double)d.GetValue(SmoothValueProperty);
        }

        public static void SetSmoothValue(DependencyObject d, double value) {
            d.SetValue(SmoothValueProperty, value);
        }

        private static void OnSmoothValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs args) {
            var progressBar = d as ProgressBar;
            transferDetails details = progressBar.DataContext as transferDetails;
            if (details.lastProgress == (double)args.NewValue) {
                (d as ProgressBar).Value = (double)args.NewValue;
                return;
            }
            if (details.lastProgress == 0 && (double)args.NewValue == 100) {
                (d as ProgressBar).Value = 100;
            } else {
                var animation = new DoubleAnimation(details.lastProgress,
                                    (double)args.NewValue,
                                  new Duration(new TimeSpan(0, 0, 0, 0, 300)));

                (d as ProgressBar).BeginAnimation(RangeBase.ValueProperty, animation, HandoffBehavior.Compose);


            }
            details.lastProgress = details.progress;
        }

   }
}
