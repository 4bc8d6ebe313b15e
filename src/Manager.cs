/*
 * Appends timestamped lines to a shared log file and routes events to handlers by type. Subscribe
 * files each handler under typeof(T). Publish copies that list under the lock and then calls the
 * handlers outside it, on the publisher's thread. Because the list is copied, a handler that
 * subscribes during a publish doesn't change the list being walked.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Server
{
    public static class Manager
    {
        public static string Log_file_path = "Server.log";

        private static readonly object log_lock = new object();
        private static readonly Dictionary<Type, List<Delegate>> handlers = new Dictionary<Type, List<Delegate>>();

        public static void Add_line_to_log_file(string title, string text)
        {
            // The serial handlers and device watchers log from their own threads, so lines are
            // written one at a time.
            lock (log_lock)
            {
                // Each line is the local time to the millisecond, then "title: text". For example,
                // title "PC Comport" with text "COM3, COM4, " ends in "PC Comport: COM3, COM4, ".
                File.AppendAllText(Log_file_path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + title + ": " + text + Environment.NewLine);
            }
        }

        public static void Catch_exception(Exception exception)
        {
            // Called from catch blocks, so a failure to log is swallowed here.
            try
            {
                Add_line_to_log_file("Exception", exception.ToString());
            }
            catch (Exception) { }
        }

        public static void Subscribe<T>(Action<T> handler)
        {
            lock (handlers)
            {
                if (!handlers.ContainsKey(typeof(T)))
                    handlers[typeof(T)] = new List<Delegate>();
                handlers[typeof(T)].Add(handler);
            }
        }

        public static void Publish<T>(T published_event)
        {
            List<Delegate> subscribers;
            lock (handlers)
            {
                // Lookup uses the exact T of the call, so handlers filed under any other type, a
                // base type included, are not called.
                if (!handlers.TryGetValue(typeof(T), out subscribers))
                    return;
                subscribers = new List<Delegate>(subscribers);
            }

            // The cast to Action<T> holds because Subscribe<T> stores only Action<T> under
            // typeof(T).
            foreach (Action<T> handler in subscribers)
                handler(published_event);
        }
    }
}
