// Stand-in for the maker's Velletra.Base.Scheduler: tasks inserted from any thread, run on one.
using System;
using System.Collections.Generic;
using System.Threading;
using Velletra.Base.Core;

namespace Velletra.Base.Scheduler
{
    public interface IScheduler
    {
        void InsertTask(double seconds, Action task, string name);
        void InsertTaskImmediate(Action task, string name);
    }

    public class Scheduler : IScheduler
    {
        readonly List<KeyValuePair<DateTime, Action>> tasks = new List<KeyValuePair<DateTime, Action>>();
        bool running = true;

        public void InsertTask(double seconds, Action task, string name)
        {
            lock (tasks)
            {
                var due = DateTime.UtcNow.AddSeconds(seconds);
                tasks.Insert(tasks.FindLastIndex(t => t.Key <= due) + 1, new KeyValuePair<DateTime, Action>(due, task));
                Monitor.PulseAll(tasks);
            }
        }

        public void InsertTaskImmediate(Action task, string name)
        {
            InsertTask(0, task, name);
        }

        public void StopSchedulerThread()
        {
            lock (tasks)
            {
                running = false;
                Monitor.PulseAll(tasks);
            }
        }

        public void ConsumeCurrentThreadForScheduling()
        {
            while (true)
            {
                Action task;
                lock (tasks)
                {
                    if (!running)
                        return;
                    var wait = tasks.Count == 0 ? 1000 : (int) System.Math.Ceiling((tasks[0].Key - DateTime.UtcNow).TotalMilliseconds);
                    if (wait > 0)
                    {
                        Monitor.Wait(tasks, wait);
                        continue;
                    }
                    task = tasks[0].Value;
                    tasks.RemoveAt(0);
                }
                try
                {
                    task();
                }
                catch (Exception e)
                {
                    DebugOutput.Error("Scheduled task failed: " + e);
                }
            }
        }
    }
}
