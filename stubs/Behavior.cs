// Stand-in for Microsoft.Xaml.Behaviors' Behavior<T> and Interaction.Behaviors (package
// Microsoft.Xaml.Behaviors.Wpf, not served by the registry here): attaches a behavior to an
// element from XAML and calls OnAttached / OnDetaching.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/xaml/behaviors", "Microsoft.Xaml.Behaviors")]

namespace Microsoft.Xaml.Behaviors
{
    public abstract class Behavior : DependencyObject
    {
        internal abstract void Attach(DependencyObject element);
        internal abstract void Detach();
    }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected T AssociatedObject { get; private set; } = null!;

        /// <summary>
        /// The library's Behavior refuses to attach to a second object and rejects a wrong element
        /// type with InvalidOperationException. This stub does neither check and fails on the cast
        /// with InvalidCastException.
        /// </summary>
        internal override void Attach(DependencyObject element)
        {
            AssociatedObject = (T)element;
            OnAttached();
        }

        internal override void Detach()
        {
            OnDetaching();
            AssociatedObject = null!;
        }

        protected virtual void OnAttached() { }
        protected virtual void OnDetaching() { }
    }

    public class BehaviorCollection : ObservableCollection<Behavior>
    {
    }

    public static class Interaction
    {
        public static readonly DependencyProperty BehaviorsProperty =
            DependencyProperty.RegisterAttached("ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction));

        public static BehaviorCollection GetBehaviors(DependencyObject element)
        {
            if (element.GetValue(BehaviorsProperty) is not BehaviorCollection behaviors)
            {
                behaviors = new BehaviorCollection();
                element.SetValue(BehaviorsProperty, behaviors);
                behaviors.CollectionChanged += (s, e) =>
                {
                    foreach (Behavior old in e.OldItems ?? Array.Empty<Behavior>())
                    {
                        old.Detach();
                    }
                    foreach (Behavior added in e.NewItems ?? Array.Empty<Behavior>())
                    {
                        added.Attach(element);
                    }
                };
            }
            return behaviors;
        }
    }
}
