/*
 * Subscribes an instance handler to PropertyChanged events filtered down to the Name property,
 * printing one line per change.
 */
using System;

namespace RxWeakEvents
{
    public class PropertySubscriber
    {
        public void Subscribe(PropertyExampleClass MyClass)
        {
            MyClass.ObserveOn(o => o.Name).Subscribe(HandleEvent);
        }

        private void HandleEvent(System.Reactive.EventPattern<System.ComponentModel.PropertyChangedEventArgs> item)
        {
            Console.WriteLine("Event Received By Property changed");
        }
    }
}
