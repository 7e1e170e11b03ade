using System;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace RxWeakEvents
{
    class Program
    {
        // Optimized even in a Debug run (with Optimize in the build file), so no hidden JIT temporary
        // keeps the dropped WeakSubscriber alive through GC.Collect.
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        static void Main(string[] args)
        {
            var MyCollection = new ObservableCollection<object>();
            var MyClass = new PropertyExampleClass();

            //Create Some Subscribers
            var StrongSubscriber = new StrongSubscriber();

            StrongSubscriber.Subscribe(MyCollection);

            var PropertySubscriber = new PropertySubscriber();

            PropertySubscriber.Subscribe(MyClass);

            MyClass.Name = "Something else";


            var WeakSubscriber = new WeakSubscriber();

            WeakSubscriber.Subscribe(MyCollection);

            // Both collection subscribers are still alive here, so both handlers run.
            MyCollection.Add(new object());

            //Clear Reference to strong subscriber
            StrongSubscriber = null;
            WeakSubscriber = null;


            // After the collection the weak subscriber can be gone, so the next Add
            // finds a dead reference and that subscription disposes itself.
            GC.Collect();
            Console.WriteLine("Full collection completed");

            //Raises Event for Strong and weak collection
            MyCollection.Add(new object());


            Console.Read();
        }




    }
}
