/*
 * A ListBox behavior that scrolls newly added items into view, so the list follows new entries. It
 * subscribes to the Items collection's change event on attach and unsubscribes on detach.
 */
using System.Collections.Specialized;
using System.Windows.Controls;
using Microsoft.Xaml.Behaviors;

namespace bhv
{
    public class ScrollIntoViewBehavior : Behavior<ListBox>
    {
        protected override void OnAttached()
        {
            ((INotifyCollectionChanged)AssociatedObject.Items).CollectionChanged += OnListBox_CollectionChanged;
        }

        protected override void OnDetaching()
        {
            ((INotifyCollectionChanged)AssociatedObject.Items).CollectionChanged -= OnListBox_CollectionChanged;
        }

        private void OnListBox_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            ListBox? listBox = AssociatedObject;

            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // Only the first added item is scrolled to; removals, moves and resets are
                    // ignored.
                    listBox.ScrollIntoView(e.NewItems?[0]!);
                    break;
            }
        }
    }
}
