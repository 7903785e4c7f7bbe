/*
 * Holds a flat copy of selected scheduled-task settings: run level, logon type, battery and
 * time-limit options, enabled state, and a count plus one set of details for triggers and for
 * actions.
 */
using System.Management;
using System.Numerics;

namespace Sylevik.Core
{
    /// <summary>Snapshot of the Task Scheduler 2.0 autostart task: only the subset Sylevik actually uses.</summary>
    public sealed class AutostartTaskSnapshot
    {
        public int RunLevel { get; set; }
        public int LogonType { get; set; }
        public bool DisallowStartIfOnBatteries { get; set; }
        public bool StopIfGoingOnBatteries { get; set; }
        public string ExecutionTimeLimit { get; set; }
        public bool StartWhenAvailable { get; set; }
        public bool Enabled { get; set; }
        /// <summary>
        /// Counts sit beside single detail fields, so a task with several triggers or actions keeps
        /// the details of only one of them here.
        /// </summary>
        public int TriggerCount { get; set; }
        public int TriggerType { get; set; }
        public bool TriggerEnabled { get; set; }
        public string TriggerUserId { get; set; }
        public int ActionCount { get; set; }
        public int ActionType { get; set; }
        public string ActionPath { get; set; }
        public string ActionArguments { get; set; }
    }

}
