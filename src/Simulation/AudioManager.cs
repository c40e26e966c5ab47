using System.Collections.Generic;
using UnityEngine;

namespace Simulation
{
    /// <summary>
    /// Readies sound events ahead of their first post: each event name with the object it plays on.
    /// </summary>
    public class AudioManager
    {
        internal readonly Dictionary<string, GameObject> preAllocatedEvents = new Dictionary<string, GameObject>();

        public void PreAllocateEvents(string destroyedAudio, string healedAudio, GameObject prefab)
        {
            preAllocatedEvents[destroyedAudio] = prefab;
            preAllocatedEvents[healedAudio] = prefab;
        }
    }
}
