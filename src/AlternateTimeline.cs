using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    // Karen's (the codebreaker's) alternate timeline: her campaign runs the original chapters
    // except where her story differs. At Skypoint Sweatbox she still faces the Titan, known there
    // as the Retry Engine, rather than the Architect.
    public static class AlternateTimeline
    {
        public static bool Active(string hero) => hero == "codebreaker";

        public static string Title(int stage) => stage == 1 ? "Skypoint Sweatbox" : GameData.StageNames[Clamp(stage)];

        public static string BossName(int stage) => stage == 1 ? "THE RETRY ENGINE" : GameData.BossNames[Clamp(stage)];

        /// <summary>
        /// Rewrites the chapter's boss beats for this timeline: the Sweatbox boss (stage 1) is the
        /// patchwork Titan in every enemy list and wave roster of a campaign_boss beat.
        /// </summary>
        public static void Apply(Dictionary<string, object> chapter, int stage)
        {
            if (stage != 1) return;
            foreach (object node in J.Arr(chapter, "beats"))
            {
                var beat = J.Obj(node);
                if (!J.B(beat, "campaign_boss")) continue;
                KeepTitan(J.Arr(beat, "enemies"));
                foreach (object roster in J.Arr(beat, "wave_rosters")) KeepTitan(J.Arr(roster));
            }
        }

        static void KeepTitan(List<object> kinds)
        {
            for (int i = 0; i < kinds.Count; i++) if (kinds[i] as string == "architect") kinds[i] = "patchwork_titan";
        }

        static int Clamp(int stage) => Mathf.Clamp(stage, 0, GameData.BossNames.Length - 1);
    }
}
