namespace NaturalForces.Core
{
    /// <summary>The phase letters A–E (Omens … Recovery) used in commands, file names and texts.</summary>
    public static class EventPhaseExt
    {
        public static string Letter(this EventPhase phase) =>
            phase >= EventPhase.Omens && phase <= EventPhase.Recovery ? ((char)('A' + (int)phase - 1)).ToString() : "-";

        /// <summary>Accepts A–E in either case.</summary>
        public static bool TryParse(string letter, out EventPhase phase)
        {
            phase = EventPhase.None;
            if (string.IsNullOrEmpty(letter) || letter.Length != 1) return false;
            int i = char.ToUpperInvariant(letter[0]) - 'A';
            if (i < 0 || i > 4) return false;
            phase = (EventPhase)(i + 1);
            return true;
        }
    }
}
