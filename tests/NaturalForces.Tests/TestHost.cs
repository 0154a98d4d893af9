// The shared TestHost's part for NaturalForces: the year planner starts nothing on its own unless a
// test lets it; console helpers and a quiet world between tests.
using System.Collections.Generic;
using System.Linq;
using Object = UnityEngine.Object;

internal static partial class TestHost
{
    static partial void Started() => NaturalForces.Plugin.ScheduleEnabled.Value = false;

    public static List<string> Run(string line) => Host.GameHost.Run(line);
    public static string Nf(string line) => string.Join("\n", Host.GameHost.Run("nf " + line));

    // A quiet world: no event, no raid, no creatures; the player healthy at the spawn.
    public static void Reset()
    {
        Run("nf stop");
        Run("nf music off");
        Run("stopevent");
        foreach (var c in Character.GetAllCharacters().ToList()) if (!c.IsPlayer()) Object.DestroyImmediate(c.gameObject);
        Player.m_localPlayer.m_health = 100f;
        Player.m_localPlayer.AttachStop();
        Run("goto 0 0");
    }

    public static List<Character> Horde() =>
        Character.GetAllCharacters().Where(c => !c.IsPlayer() && c.m_nview.GetZDO().GetBool("nf_bm_spawn")).ToList();
}
