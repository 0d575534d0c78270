/*
 * Provides an attached property that turns Shift plus the mouse wheel into horizontal scrolling on
 * a ScrollViewer. Setting it to true adds a PreviewMouseWheel handler and setting it to false
 * removes it; on any element other than a ScrollViewer it has no effect.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LanmeLia.Controls
{
    public static class ScrollBehavior
    {
        public static bool GetEnableShiftMouseWheelHorizontalScroll(DependencyObject obj)
        {
            return (bool)obj.GetValue(EnableShiftMouseWheelHorizontalScrollProperty);
        }
        public static void SetEnableShiftMouseWheelHorizontalScroll(DependencyObject obj, bool value)
        {
            obj.SetValue(EnableShiftMouseWheelHorizontalScrollProperty, value);
        }

        public static readonly DependencyProperty EnableShiftMouseWheelHorizontalScrollProperty =
            DependencyProperty.RegisterAttached(
                "EnableShiftMouseWheelHorizontalScroll",
                typeof(bool),
                typeof(ScrollBehavior),
                new PropertyMetadata(false, OnEnableShiftMouseWheelHorizontalScrollChanged)
            );

        private static void OnEnableShiftMouseWheelHorizontalScrollChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ScrollViewer scrollViewer)
            {
                // The handler is added and removed only on changes of the value, so each
                // ScrollViewer holds it at most once.
                if ((bool)e.NewValue)
                    scrollViewer.PreviewMouseWheel += ScrollViewer_PreviewMouseWheel;
                else
                    scrollViewer.PreviewMouseWheel -= ScrollViewer_PreviewMouseWheel;
            }
        }

        private static void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is ScrollViewer scrollViewer)
            {
                // Without Shift the event is left alone and the ScrollViewer scrolls vertically as
                // usual.
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    // Each wheel event moves a fixed 120 units whatever its Delta: wheel up moves
                    // left and wheel down moves right.
                    double scrollAmount = e.Delta > 0 ? -120 : 120;
                    scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset + scrollAmount);
                    // Marking it handled keeps the same wheel event from also scrolling
                    // vertically.
                    e.Handled = true;
                }
            }
        }
    }
}
