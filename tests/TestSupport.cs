using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace TALDEZA.LanteTro.Tests
{
    internal static class TestSupport
    {
        /// <summary>
        /// The first event matching within the given seconds, else null.
        /// </summary>
        public static T Next<T>(BlockingCollection<T> events, Func<T, bool> match, int seconds) where T : class
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (events.TryTake(out var item, (int)Math.Max(0, (deadline - DateTime.Now).TotalMilliseconds)))
            {
                if (match(item))
                    return item;
            }
            return null;
        }

        /// <summary>
        /// The shared browser's changes of the service with this name; the caller unhooks handler.
        /// </summary>
        public static BlockingCollection<ServiceChangeEventArgs> Watch(string name, out ServiceBrowser.ServiceChangedHandler handler)
        {
            var events = new BlockingCollection<ServiceChangeEventArgs>();
            handler = (s, e) => { if (e.Service.Name == name) events.Add(e); };
            ServiceBrowser.Singleton.ServiceChanged += handler;
            return events;
        }

        public static Dictionary<string, string> Keys(params string[] pairs)
        {
            var keys = new Dictionary<string, string>();
            for (var i = 0; i < pairs.Length; i += 2)
                keys[pairs[i]] = pairs[i + 1];
            return keys;
        }

        /// <summary>
        /// Calls a private method, as a browser's own timer or event would.
        /// </summary>
        public static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        public static object Field(object target, string field)
        {
            return target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }
    }
}
