using System;
using UnityEngine;

namespace UnityFramework.EventSystems
{
    /// <summary>
    /// Sends an event to every component of type T through a hierarchy, the handler receiving the
    /// component and the event data.
    /// </summary>
    public static class ExecuteEvents
    {
        /// <summary>
        /// Calls handler on each T on the object and on every object below it.
        /// </summary>
        public static void ExecuteDown<T>(this GameObject gameObject, Action<T, object> handler, object eventData = null)
        {
            foreach (var receiver in gameObject.GetComponentsInChildren<T>())
            {
                handler(receiver, eventData);
            }
        }

        /// <summary>
        /// Calls handler on each T on the object and on each parent above it.
        /// </summary>
        public static void ExecuteUp<T>(this GameObject gameObject, Action<T, object> handler, object eventData = null)
        {
            foreach (var receiver in gameObject.GetComponentsInParent<T>())
            {
                handler(receiver, eventData);
            }
        }
    }
}
