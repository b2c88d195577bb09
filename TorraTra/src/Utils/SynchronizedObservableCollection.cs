/*
 * An ObservableCollection whose changes are made under one lock, on the context that created it,
 * so the device list can be changed from timer and SDK callback threads while the window reads it.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;

namespace TorraTra.Utils
{
    public class SynchronizedObservableCollection<T> : ObservableCollection<T>
    {
        private readonly object theLock = new object();
        private readonly SynchronizationContext theContext = SynchronizationContext.Current ?? new SynchronizationContext();

        protected override void InsertItem(int anIndex, T anItem)
        {
            Change(() => base.InsertItem(anIndex, anItem));
        }

        protected override void RemoveItem(int anIndex)
        {
            Change(() => base.RemoveItem(anIndex));
        }

        protected override void SetItem(int anIndex, T anItem)
        {
            Change(() => base.SetItem(anIndex, anItem));
        }

        protected override void MoveItem(int anOldIndex, int aNewIndex)
        {
            Change(() => base.MoveItem(anOldIndex, aNewIndex));
        }

        protected override void ClearItems()
        {
            Change(() => base.ClearItems());
        }

        /// <summary>
        /// Send waits until the change is made, so the caller sees it at once; WPF takes its
        /// change notices on the window's thread only.
        /// </summary>
        private void Change(Action aChange)
        {
            theContext.Send(_ => { lock (theLock) aChange(); }, null);
        }
    }
}
