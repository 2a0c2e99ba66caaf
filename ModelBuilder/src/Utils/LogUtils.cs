/*
 * Tracks named timing events in two parallel 256-slot arrays while Program.DebugMode is on. Start
 * puts a name and its start tick in the first free slot. Stop frees the first slot that holds that
 * name.
 */
using System;
namespace ModelBuilder.Utils {

    public static class LogUtils {
        /// <summary>
        /// A null name marks a free slot. Slot i of events and slot i of startTimes belong to the
        /// same event.
        /// </summary>
        private static string[] events = new string[256];
        private static long[] startTimes = new long[256];

        private static int FindFreeEvent() {
            for (int i = 0; i < events.Length; i++) {
                if (events[i] == null) return i;
            }
            return -1;
        }

        public static void Record(string aEvent) {
            if (!Program.DebugMode) return;
        }

        public static void Record(string aEvent, Exception ex) {
        }

        public static void Start(string aEvent) {
            if (!Program.DebugMode) return;
            long currentTime = DateTime.Now.Ticks;
            int index = FindFreeEvent();
            // With all 256 slots taken, Start drops the event without any error.
            if (index == -1) return;
            events[index] = aEvent;
            startTimes[index] = currentTime;
        }

        public static void Stop(string aEvent) {
            if (!Program.DebugMode) return;
            long currentTime = DateTime.Now.Ticks;
            int index = Array.IndexOf(events, aEvent);
            if (index == -1) return;

            // Array.IndexOf matches the first slot with an equal name, so duplicate names are
            // freed in slot order.
            events[index] = null;
        }

    }
}
