using System;

namespace Sylevik.Core
{
    /// <summary>
    /// One self-heal run: from the first sign that a live session broke until it is connected again
    /// or given up. Decided marks the moment the program committed to recovering; an undecided run
    /// is dropped, not reported.
    /// </summary>
    public sealed class SelfHealTrack
    {
        readonly int _startedTick;

        public SelfHealTrack(int startedTick, string stage, string node, string variant, int uptimeS)
        {
            _startedTick = startedTick;
            Stage = stage;
            Node = node ?? string.Empty;
            Variant = variant;
            UptimeS = uptimeS < 0 ? 0 : uptimeS;
        }

        public string Stage { get; private set; }
        /// <summary>Host of the node the broken session ran on.</summary>
        public string Node { get; private set; }
        public string Variant { get; private set; }
        /// <summary>How long the broken session had been up when it broke.</summary>
        public int UptimeS { get; private set; }
        public int Checks { get; private set; }
        public int Attempts { get; private set; }
        public bool Decided { get; private set; }

        public void NoteFailedCheck(string stage)
        {
            Checks++;
            // The latest failed check names the stage until the run is decided.
            if (!Decided && !string.IsNullOrEmpty(stage)) Stage = stage;
        }

        public void NoteAttempt()
        {
            Attempts++;
        }

        public void SetStage(string stage)
        {
            Stage = stage;
        }

        public void Decide()
        {
            Decided = true;
        }

        /// <summary>Milliseconds from the first sign of trouble to nowTick; never negative.</summary>
        public int OfflineMs(int nowTick)
        {
            int ms = nowTick - _startedTick;
            return ms < 0 ? 0 : ms;
        }

        /// <summary>The outcome of a run that connected again, on the node with the given host.</summary>
        public string OutcomeFor(string connectedHost)
        {
            return string.Equals(connectedHost ?? string.Empty, Node, StringComparison.OrdinalIgnoreCase)
                ? SelfHealOutcome.SameNode : SelfHealOutcome.OtherNode;
        }
    }
}
