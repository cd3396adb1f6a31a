// Stand-in for the analytics service (UnityEngine.Analytics): an event is printed with its data.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Analytics
{
    public static class Analytics
    {
        public static void CustomEvent(string customEventName, IDictionary<string, object> eventData = null)
        {
            var data = eventData == null ? string.Empty : " " + string.Join(", ", eventData.Select(pair => pair.Key + "=" + pair.Value));
            Console.WriteLine("Analytics: " + customEventName + data);
        }
    }
}
