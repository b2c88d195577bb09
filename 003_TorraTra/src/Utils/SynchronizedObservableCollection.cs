/*
 * An ObservableCollection whose changes are made under one lock, so the device list can be
 * changed from timer and SDK callback threads while the window reads it.
 */
using System.Collections.ObjectModel;

namespace TorraTra.Utils
{
    public class SynchronizedObservableCollection<T> : ObservableCollection<T>
    {
        private readonly object theLock = new object();

        protected override void InsertItem(int anIndex, T anItem)
        {
            lock (theLock) base.InsertItem(anIndex, anItem);
        }

        protected override void RemoveItem(int anIndex)
        {
            lock (theLock) base.RemoveItem(anIndex);
        }

        protected override void SetItem(int anIndex, T anItem)
        {
            lock (theLock) base.SetItem(anIndex, anItem);
        }

        protected override void MoveItem(int anOldIndex, int aNewIndex)
        {
            lock (theLock) base.MoveItem(anOldIndex, aNewIndex);
        }

        protected override void ClearItems()
        {
            lock (theLock) base.ClearItems();
        }
    }
}
