/*
 * Prints a line for every collection change through an ordinary Rx subscription.
 */
using System;

namespace RxWeakEvents
{
    public class StrongSubscriber
    {
        public void Subscribe(System.Collections.ObjectModel.ObservableCollection<object> collection)
        {
            // The collection's event handler then keeps this subscriber reachable.
            collection.ObserveOn().Subscribe(HandleEvent);            
        }

        private void HandleEvent(System.Reactive.EventPattern<System.Collections.Specialized.NotifyCollectionChangedEventArgs> item)
        {
            Console.WriteLine("Event Received By Strong Subscription");
        }
    }
}
