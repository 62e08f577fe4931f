/*
 * Event arguments that carry one BackgroundTaskAction to handlers; the action is set by the
 * constructor.
 */
using System;

namespace ManagerAPP
{
    public class BackgroundTaskActionChangedEventArgs : EventArgs
    {
        public BackgroundTaskActionChangedEventArgs(BackgroundTaskAction backgroundTaskAction)
        {
            BackgroundTaskAction = backgroundTaskAction;
        }

        /// <summary>
        /// The private setter lets handlers read the action but not replace it.
        /// </summary>
        public BackgroundTaskAction BackgroundTaskAction { get; private set; }
    }
}
