// Stand-in for the Overwolf client and its native game-events DLL, which can't be had here:
// handles open per game id, and each event triggered on an open handle is written as one line,
// its name then its data.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace OWGameEvents
{
    public static class OwGameEventsDllWrapper
    {
        public struct OwGameEvent
        {
            internal string name, data;

            public void SetName(string nativeName)
            {
                name = nativeName;
            }

            public void SetData(string nativeData)
            {
                data = nativeData;
            }
        }

        internal static readonly Dictionary<IntPtr, int> openHandles = new Dictionary<IntPtr, int>();
        static int _lastHandle;

        public static IntPtr owgame_events_create(int gameId)
        {
            IntPtr handle = new IntPtr(++_lastHandle);
            openHandles.Add(handle, gameId);
            return handle;
        }

        public static bool owgame_events_close(IntPtr handle)
        {
            return openHandles.Remove(handle);
        }

        public static bool owgame_events_trigger_event(IntPtr handle, ref OwGameEvent gameEvent)
        {
            if (!openHandles.ContainsKey(handle)) return false;
            Console.WriteLine(FromNative(gameEvent.name) + " " + FromNative(gameEvent.data));
            return true;
        }

        /// <summary>
        /// Reads text the way the DLL gets it: one char for each of its UTF-8 bytes.
        /// </summary>
        static string FromNative(string native)
        {
            return Encoding.UTF8.GetString(native.Select(c => (byte)c).ToArray());
        }
    }

    public static class WrapperManager
    {
        public static bool IsGameClassRunning(int gameId)
        {
            return OwGameEventsDllWrapper.openHandles.ContainsValue(gameId);
        }
    }
}
