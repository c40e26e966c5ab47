// Stand-in for the Fabric audio middleware, which can't be had here: no sound is played. The
// event manager keeps which sound events play on which object and writes each post as a line.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fabric
{
    public enum EventAction
    {
        PlaySound,
        StopSound
    }

    public class EventManager : MonoBehaviour
    {
        readonly Dictionary<GameObject, HashSet<string>> _playing = new Dictionary<GameObject, HashSet<string>>();

        /// <summary>
        /// The enabled event manager, or null while there is none (as at teardown).
        /// </summary>
        public static EventManager Instance { get; private set; }

        void Awake()
        {
            Instance = this;
        }

        void OnDisable()
        {
            if (Instance == this) Instance = null;
        }

        public bool PostEvent(string eventName, EventAction eventAction, object parameter, GameObject parentGameObject)
        {
            HashSet<string> sounds;
            if (!_playing.TryGetValue(parentGameObject, out sounds))
            {
                sounds = new HashSet<string>();
                _playing.Add(parentGameObject, sounds);
            }
            bool changed = eventAction == EventAction.PlaySound ? sounds.Add(eventName) : sounds.Remove(eventName);
            string note = changed ? "" : eventAction == EventAction.PlaySound ? " (already playing)" : " (not playing)";
            Console.WriteLine("fabric " + eventAction + " " + eventName + " on " + parentGameObject.name + note);
            return true;
        }
    }
}
