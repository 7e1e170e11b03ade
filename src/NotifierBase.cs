using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RxWeakEvents
{
    /// <summary>
    /// Implements the INotifyPropertyChanged interface and exposes a RaisePropertyChanged method for derived classes to raise the event.
    /// </summary>
    public abstract class NotifierBase : INotifyPropertyChanged
    {
        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Assigns and raises PropertyChanged only when the value differs by Object.Equals, so
        /// setting an equal value raises nothing and returns false.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] String propertyName = null)
        {
            if (Object.Equals(storage, value))
                return false;

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] String propertyName = null)
        {
            // Copying the delegate through the null-conditional means a handler removed on another
            // thread between check and call does no harm.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
