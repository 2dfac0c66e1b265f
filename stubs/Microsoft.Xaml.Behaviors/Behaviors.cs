// Stand-in for Microsoft.Xaml.Behaviors.Wpf, which the NuGet mirror does not serve. Only what
// bhv/ScrollIntoViewBehavior and the views use: Behavior<T> and the attached collection
// Interaction.Behaviors, which attaches each behaviour to its element when XAML adds it.
using System.Collections.ObjectModel;
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    public abstract class Behavior
    {
        internal abstract void Attach(DependencyObject a_element);
        internal abstract void Detach();
    }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected T AssociatedObject { get; private set; } = null!;

        protected virtual void OnAttached() { }

        protected virtual void OnDetaching() { }

        internal override void Attach(DependencyObject a_element)
        {
            AssociatedObject = (T)a_element;
            OnAttached();
        }

        internal override void Detach()
        {
            OnDetaching();
            AssociatedObject = null!;
        }
    }

    public class BehaviorCollection : Collection<Behavior>
    {
        private readonly DependencyObject _owner;

        public BehaviorCollection(DependencyObject a_owner)
        {
            _owner = a_owner;
        }

        protected override void InsertItem(int index, Behavior item)
        {
            base.InsertItem(index, item);
            item.Attach(_owner);
        }

        protected override void RemoveItem(int index)
        {
            this[index].Detach();
            base.RemoveItem(index);
        }
    }

    public static class Interaction
    {
        // Registered under another name than the XAML property, so XAML always goes through
        // GetBehaviors, which creates the collection on first use.
        private static readonly DependencyProperty BehaviorCollectionProperty =
            DependencyProperty.RegisterAttached("BehaviorCollection", typeof(BehaviorCollection), typeof(Interaction));

        public static BehaviorCollection GetBehaviors(DependencyObject a_element)
        {
            var behaviors = (BehaviorCollection)a_element.GetValue(BehaviorCollectionProperty);
            if (behaviors == null)
            {
                behaviors = new BehaviorCollection(a_element);
                a_element.SetValue(BehaviorCollectionProperty, behaviors);
            }
            return behaviors;
        }
    }
}
