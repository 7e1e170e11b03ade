using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Linq;
using System.Reflection;

namespace RxWeakEvents
{
    public static class RxExtensions
    {
        /// <summary>
        /// Each Subscribe adds a fresh handler to CollectionChanged and disposal removes it, so the
        /// event holds the observer for the subscription's lifetime.
        /// </summary>
        public static IObservable<EventPattern<NotifyCollectionChangedEventArgs>> ObserveOn(this INotifyCollectionChanged collection)
        {

            return Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
            handler => (sender, e) => handler(sender, e),
               handler => collection.CollectionChanged += handler,
               handler => collection.CollectionChanged -= handler);
        }

        public static IObservable<EventPattern<PropertyChangedEventArgs>> ObserveOn<TSource, TProperty>(this TSource source, Expression<Func<TSource, TProperty>> propertyExpr)
           where TSource : INotifyPropertyChanged
        {


            // Accepts only a direct member access such as o => o.Name; a method call or a
            // conversion wrapper gives no MemberExpression and throws.
            var memberExpr = propertyExpr.Body as MemberExpression;
            if (memberExpr == null)
                throw new ArgumentException("The specified expression does not reference a property.", "property");

            // A field access is a MemberExpression too, so this second check rejects fields.
            var propertyInfo = memberExpr.Member as PropertyInfo;
            if (propertyInfo == null)
                throw new ArgumentException("The specified expression does not reference a property.", "property");

            var propertyName = propertyInfo.Name;

            Func<EventHandler<PropertyChangedEventArgs>, PropertyChangedEventHandler> conversion =
                    h => new PropertyChangedEventHandler((_sender, _args) => h(_sender, _args));

            return Observable
                .FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(conversion,
                        handler => source.PropertyChanged += handler,
                        handler => source.PropertyChanged -= handler)
                .Where(evt => evt.EventArgs.PropertyName == propertyName);
        }

        public static IDisposable SubscribeWeakly<T>(this IObservable<T> observable, Action<T> onNext) where T : class
        {
            IDisposable Result = null;
            // The helper is built only for its out parameter; it keeps no reference of its own.
            new WeakSubscriberHelper<T>(observable, out Result, onNext);
            return Result;
        }




        class WeakSubscriberHelper<T> where T : class
        {
            public WeakSubscriberHelper(IObservable<T> observable, out IDisposable Result, Action<T> eventAction)
            {
                Result = InternalSubscribeWeakly<T, Action<T>>(observable, eventAction, StaticEventHandler);
            }

            /// <summary>
            /// Static, so passing it as onNext gives a delegate with a null Target, which the
            /// internal method requires.
            /// </summary>
            public static void StaticEventHandler(Action<T> subscriber, T item)
            {
                subscriber(item);
            }
        }


        /// <summary>
        /// Subscribes to the given observable in a manner that allows for garbage collection of the subscriber's target.
        /// </summary>
        /// <typeparam name="TEventPattern">event type - this will typically be EventPattern of some existing .NET type</typeparam>
        /// <typeparam name="TEvent">Target type for the subscription</typeparam>
        private static IDisposable InternalSubscribeWeakly<TEventPattern, TEvent>(this IObservable<TEventPattern> observable, TEvent Weak_onNext, Action<TEvent, TEventPattern> onNext)
            where TEvent : Delegate
        {
            // A delegate to an instance method would hold its target strongly inside the
            // subscription and defeat the weak reference.
            if (onNext.Target != null)
                throw new ArgumentException("onNext must refer to a static method, or else the subscription will still hold a strong reference to target");

            // Only the delegate's target is held, weakly, and the delegate is rebuilt from it for each
            // event, so the subscription lasts as long as that target, not as the passed delegate.
            var Weak_onNextReferance = new WeakReference(Weak_onNext.Target);
            var Method = Weak_onNext.Method;
            var IsStatic = Weak_onNext.Target == null;
            IDisposable subscription = null;
            // The lambda captures subscription by variable, so it sees the value assigned after
            // Subscribe returns.
            subscription = observable.Subscribe(item =>
            {
                var reffedobject = Weak_onNextReferance.Target;
                if (reffedobject != null || IsStatic)
                    onNext((TEvent)Delegate.CreateDelegate(typeof(TEvent), reffedobject, Method), item);
                else
                    subscription.Dispose();
            });

            return subscription;
        }



        /// <summary>
        /// Subscribes to the given observable in a manner that allows for garbage collection of the subscriber's target, however when the given WeakClass expires the subscriber will be automatically disposed
        /// </summary>
        public static IDisposable SubscribeWeakly<T, TWeakClass>(this IObservable<T> observable, TWeakClass WeakClass, Action<T> onNext)
            where T : class
            where TWeakClass : class
        {
            IDisposable Result = null;
            new WeakClassSubscriberHelper<T>(observable, WeakClass, out Result, onNext);
            return Result;
        }


        class WeakClassSubscriberHelper<T> where T : class
        {
            public WeakClassSubscriberHelper(IObservable<T> observable, object WeakClass, out IDisposable Result, Action<T> eventAction)
            {
                Result = InternalSubscribeWeaklyToClass<T, Action<T>, object>(observable, eventAction, WeakClass, StaticEventHandler);
            }

            public static void StaticEventHandler(Action<T> subscriber, T item)
            {
                subscriber(item);
            }
        }


        /// <summary>
        /// Subscribes to the given observable in a manner that allows for garbage collection of the subscriber's target, however when the givem WeakClass expires the subscriber will be automatically disposed
        /// </summary>
        /// <typeparam name="TEventPattern">event type - this will typically be EventPattern of some existing .NET type</typeparam>
        /// <typeparam name="TEvent">Target type for the subscription</typeparam>
        private static IDisposable InternalSubscribeWeaklyToClass<TEventPattern, TEvent, TClass>(this IObservable<TEventPattern> observable, TEvent Weak_onNext, TClass WeakClass, Action<TEvent, TEventPattern> onNext)
            where TEvent : Delegate
            where TClass : class
        {

            // Same rule as the single-reference version: a non-static onNext would pin its target.
            if (onNext.Target != null)
                throw new ArgumentException("onNext must refer to a static method, or else the subscription will still hold a strong reference to target");

            var WeakClassReference = new WeakReference(WeakClass);

            var Weak_onNextReferance = new WeakReference(Weak_onNext.Target);
            var Method = Weak_onNext.Method;
            var IsStatic = Weak_onNext.Target == null;
            IDisposable subscription = null;
            subscription = observable.Subscribe(item =>
            {

                var reffedobject = WeakClassReference.Target as TClass;
                var Weak_onNextReferance_Object = Weak_onNextReferance.Target;


                // Events pass only while both the class and the delegate's target are alive; if
                // either has been collected the next event disposes the subscription.
                if (reffedobject != null && (Weak_onNextReferance_Object != null || IsStatic))
                    onNext((TEvent)Delegate.CreateDelegate(typeof(TEvent), Weak_onNextReferance_Object, Method), item);
                else
                    subscription.Dispose();
            });

            return subscription;
        }
    }
}
