/*
 * Synthesizes short sound effects in code, plays them through a pool of up to 16 AudioSources, and
 * crossfades looping music chosen from the game's current mode. Update re-picks the wanted cue
 * every 0.2 s from Game.I. StartCue adds a new fading-in source, and Update fades older sources
 * out and destroys them. PlayStoryCue overrides field music for a limited time while in Play mode.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    // =============================================================
    //  SOUND BANK (synthesized SFX and music cues)
    // =============================================================
    public class SoundBank : MonoBehaviour
    {
        readonly Dictionary<string, AudioClip> sounds = new Dictionary<string, AudioClip>();
        readonly Dictionary<string, float> lastPlay = new Dictionary<string, float>();
        readonly List<AudioSource> voices = new List<AudioSource>();
        readonly List<AudioSource> music = new List<AudioSource>();
        readonly List<float> fades = new List<float>();
        string cue = "";
        string fieldScene = "";
        float cueClock, fieldSceneClock;
        static readonly HashSet<string> StoryScenes = new HashSet<string>
        {
            "prologue","exit_lockdown","relay","queue_burn","aftermath","shelter_strike","crown_arrival","surrender",
            "build_farm","crew_release","protocol","memory_names","carnage_intro","ending","founder_record",
            "sovereign_network","overclock_unlock","credits","nightfire_fate"
        };
        /// <summary>
        /// Start frequency in Hz for each generated effect; the key doubles as the name passed to
        /// Play.
        /// </summary>
        static readonly Dictionary<string, float> Bases = new Dictionary<string, float>
        {
            ["shot"] = 620f, ["spell"] = 850f, ["impact"] = 150f, ["hurt"] = 180f,
            ["death"] = 100f, ["loot"] = 1100f, ["click"] = 700f, ["boss"] = 70f,
            ["portal"] = 420f, ["denied"] = 230f
        };

        void Awake()
        {
            // A fixed seed, shared with the drop and chest lambdas below, so the noise in these
            // clips is the same on every launch.
            var random = new System.Random(4108);
            const int count = 5000;
            foreach (var b in Bases)
            {
                var data = new float[count];
                for (int i = 0; i < count; i++)
                {
                    // 5000 samples at 22050 Hz last about 0.23 s. The envelope falls from 1 to 0
                    // as (1 - progress)².
                    float t = i / 22050f, e = Mathf.Pow(1f - i / (float)count, 2f);
                    // Phase b·t − 200t² gives a pitch that slides down by 400 Hz per second;
                    // "shot" starts at 620 Hz and ends near 529 Hz.
                    float v = Mathf.Sin(6.2831855f * (b.Value * t - 200f * t * t)) * e * 0.23f;
                    if (b.Key == "impact" || b.Key == "boss" || b.Key == "hurt") v += ((float)random.NextDouble() * 0.2f - 0.1f) * e;
                    data[i] = Mathf.Clamp(v, -1f, 1f);
                }
                var clip = AudioClip.Create(b.Key, count, 1, 22050, false);
                clip.SetData(data, 0);
                sounds[b.Key] = clip;
            }
            sounds["legendary"] = Synth("legendary", 1.6f, (t, env) => (
                Mathf.Sin(Mathf.PI * 2f * 660 * t) + .7f * Mathf.Sin(Mathf.PI * 2f * 990 * t) + .5f * Mathf.Sin(Mathf.PI * 2f * 1320 * t) + .25f * Mathf.Sin(Mathf.PI * 2f * 1980 * t)) * Mathf.Pow(1f - env, 2.5f) * .16f);
            sounds["coin"] = Synth("coin", .22f, (t, env) => (Mathf.Sin(Mathf.PI * 2f * 2100 * t) * (t < .07f ? 1 : 0) + Mathf.Sin(Mathf.PI * 2f * 2800 * t) * (t >= .07f ? 1 : 0)) * Mathf.Pow(1f - env, 2) * .12f);
            sounds["drop"] = Synth("drop", .16f, (t, env) => (Mathf.Sin(Mathf.PI * 2f * (240 - 600 * t) * t) + (float)random.NextDouble() * .3f - .15f) * Mathf.Pow(1f - env, 3) * .3f);
            sounds["chest"] = Synth("chest", .45f, (t, env) => (Mathf.Sin(Mathf.PI * 2f * (180 + 60 * Mathf.Sin(t * 40f)) * t) * .6f + (float)random.NextDouble() * .25f - .125f) * Mathf.Pow(1f - env, 1.5f) * .25f);
            sounds["massacre"] = Synth("massacre", .9f, (t, env) => (Mathf.Sin(Mathf.PI * 2f * 110 * t) + .6f * Mathf.Sin(Mathf.PI * 2f * 165 * t) + .4f * Mathf.Sin(Mathf.PI * 2f * 220 * t * (1f + t))) * Mathf.Pow(1f - env, 2f) * .2f);
        }

        /// <summary>
        /// The wave delegate gets time in seconds and progress from 0 to 1, and each sample is
        /// clamped to [-1, 1].
        /// </summary>
        static AudioClip Synth(string name, float seconds, Func<float, float, float> wave)
        {
            int count = Mathf.CeilToInt(seconds * 22050f);
            var data = new float[count];
            for (int i = 0; i < count; i++) data[i] = Mathf.Clamp(wave(i / 22050f, i / (float)count), -1f, 1f);
            var clip = AudioClip.Create(name, count, 1, 22050, false);
            clip.SetData(data, 0);
            return clip;
        }


        public void Play(string key)
        {
            if (!sounds.TryGetValue(key, out var clip))
            {
                // Unknown keys are loaded once from Resources and fall back to the "shot" clip.
                // The result is cached under the key, so a missing file is not looked up again.
                clip = Resources.Load<AudioClip>("audio/sfx/" + key) ?? sounds["shot"];
                sounds[key] = clip;
            }
            float now = Time.unscaledTime;
            // Repeats of the same key within 35 ms for "impact", or 12 ms for anything else, are
            // dropped to stop stacking.
            if (lastPlay.TryGetValue(key, out float last) && now - last < (key == "impact" ? .035f : .012f)) return;
            lastPlay[key] = now;
            AudioSource source = null;
            foreach (var candidate in voices) if (!candidate.isPlaying) { source = candidate; break; }
            if (source == null)
            {
                // If all 16 voices are busy, the sound is skipped instead of cutting one off.
                if (voices.Count >= 16) return;
                source = gameObject.AddComponent<AudioSource>();
                source.playOnAwake = false;
                voices.Add(source);
            }
            source.clip = clip;
            source.volume = Prefs.sfx * (key == "perfected" ? .2f : 1f);
            // Pitch is jittered by up to ±6% so rapid shots and impacts don't sound identical.
            source.pitch = key is "impact" or "shot" ? UnityEngine.Random.Range(.94f, 1.06f) : 1f;
            source.Play();
        }

        public void PlayStoryCue(string scene, float seconds)
        {
            if (!StoryScenes.Contains(scene)) return;
            fieldScene = scene;
            // The override lasts between 8 and 90 s. Zeroing cueClock makes the next Update
            // re-pick music at once.
            fieldSceneClock = Mathf.Clamp(seconds, 8f, 90f);
            cueClock = 0f;
        }

        static string StoryCue(string scene) => StoryScenes.Contains(scene) ? "scene_" + scene : "dread";

        /// <summary>
        /// Checks run in priority order, so menu, death and haven music win over slam, Deadnet,
        /// boss and field music. The stage number is clamped to 0–5 when building a chapter cue
        /// name.
        /// </summary>
        string DesiredCue(Game g)
        {
            if (g.mode == GameMode.Story) return StoryCue(g.MusicScene);
            if (g.mode == GameMode.Complete) return "resolution";
            if (g.mode == GameMode.Menu || g.mode == GameMode.Select || (g.mode == GameMode.Settings && g.hero == null)) return "opening";
            if (g.mode == GameMode.Dead) return "loss";
            if (g.InHaven) return g.HavenSite == "lookout" ? "lookout" : "hub";
            if (g.slam != null) return "slam";
            if (g.deadnet != null) return "deadnet";
            if (g.mode == GameMode.StageCard) return "ch" + Mathf.Clamp(g.stage, 0, 5) + "_explore";
            if (g.boss != null && !g.boss.dead && g.boss.IsFinale)
                return g.boss.finaleTier >= 2 ? "fusion" : g.boss.finaleTier == 1 ? "dragon" : "carnage";
            return fieldSceneClock > 0f ? StoryCue(fieldScene) : "ch" + Mathf.Clamp(g.stage, 0, 5) + (g.Enemies().Count > 0 ? "_combat" : "_explore");
        }
        void Update()
        {
            var g = Game.I;
            if (g == null) return;
            // The story override only counts down during Play and is cleared on menus, cards,
            // death, completion or the haven.
            if (g.mode == GameMode.Play) fieldSceneClock = Mathf.Max(0f, fieldSceneClock - Time.unscaledDeltaTime);
            else if (g.mode == GameMode.Menu || g.mode == GameMode.Select || g.mode == GameMode.StageCard || g.mode == GameMode.Dead || g.mode == GameMode.Complete || g.InHaven)
                fieldSceneClock = 0f;
            cueClock -= Time.unscaledDeltaTime;
            if (cueClock <= 0f)
            {
                cueClock = .2f;
                string wanted = DesiredCue(g);
                if (wanted != cue) StartCue(wanted);
            }
            float pauseThin = g.mode == GameMode.Play ? 1f : .55f;
            for (int i = music.Count - 1; i >= 0; i--)
            {
                var source = music[i];
                // Each fade moves at 1/1.8 per second, so a full crossfade takes 1.8 s. Only the
                // current source rises and the rest fall.
                fades[i] = Mathf.MoveTowards(fades[i], source == current ? 1f : 0f, Time.unscaledDeltaTime / 1.8f);
                source.volume = Prefs.music * fades[i] * pauseThin * .7f;
                // Iterating backwards lets faded sources be removed from music and fades together,
                // keeping the two lists aligned by index.
                if (source != current && fades[i] <= 0f) { Destroy(source); music.RemoveAt(i); fades.RemoveAt(i); }
            }
        }

        /// <summary>
        /// The source that is fading in; every other music source is fading out.
        /// </summary>
        AudioSource current;

        void StartCue(string wanted)
        {
            var clip = Resources.Load<AudioClip>("audio/modern/" + wanted) ?? Resources.Load<AudioClip>("audio/score/" + wanted);
            // cue is recorded even when no clip is found, so the lookup is not retried every 0.2
            // s, and the previous track keeps playing.
            cue = wanted;
            if (clip == null) return;
            var source = gameObject.AddComponent<AudioSource>();
            source.clip = clip; source.loop = true; source.volume = 0f; source.Play();
            music.Add(source); fades.Add(0); current = source;
            // At most three music sources exist; the oldest is destroyed at once, even mid-fade.
            while (music.Count > 3) { Destroy(music[0]); music.RemoveAt(0); fades.RemoveAt(0); }
        }
    }
}
