/*
 * Event data for a disk problem: its kind, one of the three values of the nested HardDiskEvent
 * enum, and a changeset of int-bool-int tuples, both set once in the constructor.
 */
using System;
using System.Collections.Generic;

namespace DeviceLib.Events
{
    public class HardDiskEventArgs : EventArgs
    {
        #region Attributes
        private HardDiskEvent eventType;
        private List<Tuple<int, bool, int>> changeset;
        #endregion

        #region Properties
        public HardDiskEvent EventType
        {
            get { return this.eventType; }
        }
        /// <summary>
        /// The getter returns the stored list itself, so callers can still change its contents.
        /// </summary>
        public List<Tuple<int, bool, int>> Changeset
        {
            get { return this.changeset; }
        }
        #endregion

        #region Constructors
        public HardDiskEventArgs(HardDiskEvent eventType, List<Tuple<int, bool, int>> changeset)
        {
            this.eventType = eventType;
            this.changeset = changeset;
        }
        #endregion

        #region Other members
        public enum HardDiskEvent
        {
            FULL,
            NOT_FORMATTED,
            ERROR
        }
        #endregion
    }
}
