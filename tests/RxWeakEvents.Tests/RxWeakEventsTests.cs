/*
 * Tests for the library's observable helpers. The first test runs the program's entry point with
 * the console redirected and compares the printed lines in order. Other tests subscribe to
 * collection and property change observables and record what arrives. The weak subscription tests
 * create each subscription inside a non-inlined helper, so once the helper returns, the delegate
 * target or class object it made is unreachable. They then force a collection and check that only
 * the subscription whose target is still alive gets a value.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using Xunit;

// Program.Main redirects the console and collects garbage, so no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RxWeakEvents.Tests
{
    public class RxWeakEventsTests
    {
        /// <summary>
        /// Adds a second property so the tests can show that a Name observable ignores changes to
        /// Age.
        /// </summary>
        private class TwoPropertyClass : PropertyExampleClass
        {
            private int m_Age;

            public int Age
            {
                set
                {
                    SetProperty(ref m_Age, value);
                }
            }
        }

        [Fact]
        public void ProgramPrintsEachSubscribersEvents()
        {
            var Output = new StringWriter();
            var OldOut = Console.Out;
            var OldIn = Console.In;
            Console.SetOut(Output);
            // An empty reader makes any console read return at once, so the entry point cannot
            // wait for input.
            Console.SetIn(new StringReader(""));
            try
            {
                // Invokes the entry point with an empty argument array, as a command line with no
                // arguments would.
                typeof(RxExtensions).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Console.SetOut(OldOut);
                Console.SetIn(OldIn);
            }

            var Expected = new[]
            {
                "Event Received By Property changed",
                "Event Received By Strong Subscription",
                "Event received by Weak subscription",
                "Full collection completed",
                "Event Received By Strong Subscription",
            };
            // RemoveEmptyEntries drops the empty string that a trailing newline would leave after
            // the last printed line.
            Assert.Equal(Expected, Output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void CollectionObservableDeliversChangesUntilDisposed()
        {
            var MyCollection = new ObservableCollection<object>();
            var Received = new List<NotifyCollectionChangedEventArgs>();
            var Item = new object();

            // Two changes arrive before Dispose. The third Add comes after it and must not be
            // recorded, so the expected count is 2.
            var Subscription = MyCollection.ObserveOn().Subscribe(Evt => Received.Add(Evt.EventArgs));
            MyCollection.Add(Item);
            MyCollection.Remove(Item);
            Subscription.Dispose();
            MyCollection.Add(Item);

            Assert.Equal(2, Received.Count);
            Assert.Equal(NotifyCollectionChangedAction.Add, Received[0].Action);
            Assert.Same(Item, Received[0].NewItems[0]);
            Assert.Equal(NotifyCollectionChangedAction.Remove, Received[1].Action);
            Assert.Same(Item, Received[1].OldItems[0]);
        }

        [Fact]
        public void PropertyObservableDeliversOnlyRealChangesOfThatProperty()
        {
            var MyClass = new TwoPropertyClass();
            var Received = new List<string>();

            // Age = 3 raises a change for a different property. The second assignment repeats the
            // same value, and the test expects it to raise nothing.
            MyClass.ObserveOn(o => o.Name).Subscribe(Evt => Received.Add(Evt.EventArgs.PropertyName));
            MyClass.Age = 3;
            MyClass.Name = "Something else";
            MyClass.Name = "Something else";

            Assert.Equal(new[] { "Name" }, Received);
        }

        [Fact]
        public void PropertyObservableRejectsFieldsAndMethodCalls()
        {
            var MyClass = new PropertyExampleClass();

            // A lambda that returns a constant is not a property access. A call to Trim is a
            // method call. Both must be rejected when the observable is built.
            Assert.Throws<ArgumentException>(() => MyClass.ObserveOn(o => String.Empty));
            Assert.Throws<ArgumentException>(() => MyClass.ObserveOn(o => o.Name.Trim()));
        }

        [Fact]
        public void WeakSubscriptionEndsOnceTheTargetIsCollected()
        {
            var Received = new List<string>();
            var Live = new Subject<string>();
            var Dropped = new Subject<string>();
            SubscribeWithDroppedDelegate(Live, Received);
            SubscribeWithDroppedTarget(Dropped);

            AssertOnlyLiveSubscriptionReceives(Live, Dropped, Received);
        }

        [Fact]
        public void WeakClassSubscriptionEndsOnceTheClassIsCollected()
        {
            var Received = new List<string>();
            var Live = new Subject<string>();
            var Dropped = new Subject<string>();
            var WeakClass = new object();
            // Held in a local and kept alive at the end, so the delegate cannot be what gets
            // collected. Only the new object made in the helper decides whether that subscription
            // ends.
            Action<string> OnNext = Received.Add;
            SubscribeWithDroppedDelegate(Live, WeakClass, Received);
            SubscribeWithDroppedClass(Dropped, OnNext);

            AssertOnlyLiveSubscriptionReceives(Live, Dropped, Received);
            GC.KeepAlive(WeakClass);
            GC.KeepAlive(OnNext);
        }

        /// <summary>
        /// NoInlining keeps the temporaries in the helper's own frame, so they are unreachable once
        /// it returns and before GC.Collect runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SubscribeWithDroppedDelegate(Subject<string> Source, List<string> Received)
        {
            // The delegate's target is Received, which the caller keeps alive, so this
            // subscription must survive.
            Source.SubscribeWeakly<string>(Received.Add);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SubscribeWithDroppedDelegate(Subject<string> Source, object WeakClass, List<string> Received)
        {
            Source.SubscribeWeakly(WeakClass, Received.Add);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SubscribeWithDroppedTarget(Subject<string> Source)
        {
            // The new list is reachable only through the delegate's target, so it can be collected
            // after this method returns.
            Source.SubscribeWeakly<string>(new List<string>().Add);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SubscribeWithDroppedClass(Subject<string> Source, Action<string> OnNext)
        {
            Source.SubscribeWeakly(new object(), OnNext);
        }

        private static void AssertOnlyLiveSubscriptionReceives(Subject<string> Live, Subject<string> Dropped, List<string> Received)
        {
            // Finalizers are run before anything is published, so a subscription whose target was
            // collected has had its chance to notice.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Live.OnNext("live");
            Dropped.OnNext("dropped");

            Assert.Equal(new[] { "live" }, Received);
            // HasObservers shows whether the source still holds a subscriber. The dropped subject
            // is expected to have none left.
            Assert.True(Live.HasObservers);
            Assert.False(Dropped.HasObservers);
        }
    }
}
