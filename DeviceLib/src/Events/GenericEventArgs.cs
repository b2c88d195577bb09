/*
 * Event data with a changeset of int-bool-int tuples, fixed at construction, and a list of
 * int-string video attachments that stays null until the first AttachVideo call creates it.
 */
using System;
using System.Collections.Generic;

namespace DeviceLib.Events
{
    public class GenericEventArgs : EventArgs
    {
        public List<Tuple<int, bool, int>> Changeset { get; private set; }
        public List<Tuple<int, string>> VideoAttachments { get; private set; }

        public GenericEventArgs(List<Tuple<int, bool, int>> changeset)
        {
            this.Changeset = changeset;
        }
        /// <summary>
        /// Guards the creation of the list as well as each addition, for the parallel downloads.
        /// </summary>
        private readonly object theAttachLock = new object();

        public void AttachVideo(Tuple<int, string> videoAttachment)
        {
            lock (theAttachLock)
            {
                if (this.VideoAttachments == null)
                {
                    this.VideoAttachments = new List<Tuple<int, string>>();
                }

                this.VideoAttachments.Add(videoAttachment);
            }
        }
    }
}
