using System;

namespace RxWeakEvents
{
    public class WeakSubscriber
    {
        public void Subscribe(System.Collections.ObjectModel.ObservableCollection<object> collection)
        {
            // The subscription holds this subscriber only weakly, so it can be collected and its
            // subscription then ends on the next event.
            collection.ObserveOn().SubscribeWeakly(HandleEvent);
        }

        private void HandleEvent(System.Reactive.EventPattern<System.Collections.Specialized.NotifyCollectionChangedEventArgs> item)
        {
            Console.WriteLine("Event received by Weak subscription");
        }
    }
}
