/*
 * Keeps a PasswordBox's Password and a bindable string property in sync in both directions, since
 * Password is not a dependency property. Changes to Binding are pushed into the box, every
 * PasswordChanged copies the box's text back into Binding, and Loaded copies the current Binding
 * into the box.
 */
using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.Windows.Controls;

namespace LanmeLia.Helpers
{
    public class PasswordBoxBindingBehavior : Behavior<PasswordBox>
    {
        /// <summary>
        /// No default binding mode is set, so a XAML binding must ask for TwoWay for typed text to
        /// reach its source.
        /// </summary>
        public static readonly DependencyProperty BindingProperty =
            DependencyProperty.Register("Binding", typeof(string), typeof(PasswordBoxBindingBehavior), new PropertyMetadata(null, OnBindingChanged));

        public string Binding
        {
            get => (string)GetValue(BindingProperty);
            set => SetValue(BindingProperty, value);
        }

        private static void OnBindingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var behavior = (PasswordBoxBindingBehavior)d;
            // A value that came from the box itself is not set back, since setting Password moves
            // the caret to the start while the user types.
            if (behavior.AssociatedObject != null && behavior.AssociatedObject.Password != (e.NewValue?.ToString() ?? ""))
            {
                behavior.AssociatedObject.Password = e.NewValue?.ToString() ?? "";
            }
        }

        protected override void OnAttached()
        {
            // Runs on every Loaded and treats a null Binding as empty.
            AssociatedObject.Loaded += (s, args) =>
            {
                AssociatedObject.Password = Binding ?? "";
            };
            AssociatedObject.PasswordChanged += OnPasswordChanged;
            base.OnAttached();
        }

        protected override void OnDetaching()
        {
            AssociatedObject.PasswordChanged -= OnPasswordChanged;
            base.OnDetaching();
        }

        /// <summary>
        /// Setting Binding here triggers OnBindingChanged, which sees equal text and leaves the box
        /// alone.
        /// </summary>
        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            Binding = AssociatedObject.Password;
        }
    }
}
