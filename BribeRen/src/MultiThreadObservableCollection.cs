/*
 * An ObservableCollection that keeps its change subscribers in its own field and raises each
 * change on the thread that owns each WPF subscriber. Subscribing and unsubscribing replace the
 * field's delegate through a compare-and-swap retry loop rather than a lock. Raising a change
 * takes a snapshot of that delegate and walks its invocation list, dispatching each handler in
 * turn.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Threading;
using System.Threading;
using System.Collections.ObjectModel;

namespace BribeRen
{
    public class MultiThreadObservableCollection<T> : ObservableCollection<T>
    {
        /// <summary>
        /// Holds every subscriber; OnCollectionChanged below reads this field instead of the base
        /// class's event.
        /// </summary>
        private NotifyCollectionChangedEventHandler _collectionChanged;
        public override event NotifyCollectionChangedEventHandler CollectionChanged
        {
            add
            {
                NotifyCollectionChangedEventHandler previousHandler;
                NotifyCollectionChangedEventHandler currentHandler = _collectionChanged;
                NotifyCollectionChangedEventHandler combinedHandler;
                // CompareExchange stores the combined delegate only if the field still holds
                // previousHandler; if another thread changed it in between, the returned value
                // differs and the loop combines again with the newer delegate, so no subscription
                // is lost.
                do
                {
                    previousHandler = currentHandler;
                    combinedHandler = (NotifyCollectionChangedEventHandler)Delegate.Combine(previousHandler, value);
                    currentHandler = Interlocked.CompareExchange<NotifyCollectionChangedEventHandler>(ref _collectionChanged, combinedHandler, previousHandler);
                } while (currentHandler != previousHandler);
            }
            remove
            {
                NotifyCollectionChangedEventHandler previousHandler;
                NotifyCollectionChangedEventHandler currentHandler = _collectionChanged;
                NotifyCollectionChangedEventHandler combinedHandler;
                do
                {
                    previousHandler = currentHandler;
                    // If value is not subscribed, Delegate.Remove returns the list unchanged and
                    // the swap still succeeds.
                    combinedHandler = (NotifyCollectionChangedEventHandler)Delegate.Remove(previousHandler, value);
                    currentHandler = Interlocked.CompareExchange<NotifyCollectionChangedEventHandler>(ref _collectionChanged, combinedHandler, previousHandler);
                } while (currentHandler != previousHandler);
            }
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // Marks the collection as busy for the base class's reentrancy checks while handlers
            // run.
            using (BlockReentrancy())
            {
                // Copying to a local means a concurrent unsubscribe cannot change the delegate
                // between the null check and the walk.
                NotifyCollectionChangedEventHandler eventHandler = _collectionChanged;
                if (eventHandler == null)
                {
                    return;
                }
                Delegate[] delegates = eventHandler.GetInvocationList();
                // Walk thru invocation list.
                foreach (NotifyCollectionChangedEventHandler handler in delegates)
                {
                    // Handlers on static methods have a null Target and run directly on the
                    // calling thread; Dispatcher.Invoke is synchronous, so the caller waits until
                    // the handler has finished on the owner's thread.
                    DispatcherObject dispatcherObject = handler.Target as DispatcherObject;
                    // If the subscriber is a DispatcherObject and different thread.
                    if (dispatcherObject != null && !dispatcherObject.CheckAccess())                    
                    {
                        // Invoke handler in the target dispatcher's thread.
                        dispatcherObject.Dispatcher.Invoke(DispatcherPriority.DataBind, handler, this, e);
                    }
                    else
                    {
                        // Execute handler as is.
                        handler(this, e);
                    }
                }
            }
        }
    }
}
