/*
 * Runs a timed transition into a boss realm and then animates its scenery. Begin falls back to
 * FennoriaVoid when the world lacks the realm or it is already active; otherwise it adds a host
 * under the world and a transparent full-screen overlay. Update advances elapsed only in Play; the
 * overlay is fully black from 2.9 s to 3.2 s, and at 3 s Transport hides the enabled world
 * renderers, activates the realm, builds the scenery and moves hero, companion, boss and camera.
 * Animate then runs each frame, fading everything in from 3 s over 2.5 s.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik
{
    public class FennoriaRealm022 : MonoBehaviour
    {
        private Game game;
        private Foe boss;
        /// <summary>
        /// elapsed counts only unpaused Play time; nextPulse is the elapsed value at which the next
        /// ring may start.
        /// </summary>
        private float elapsed, nextPulse;
        /// <summary>
        /// Set before activation is attempted, so a failed activation is not retried, and Animate
        /// never runs because root stays null.
        /// </summary>
        private bool transported;
        private Image blackout;
        private GameObject veil;
        private Transform root;
        private SpriteRenderer horizon, abyss, lairGlow;
        /// <summary>
        /// Half-axes of the ellipse around the realm centre, used to place rain, cubes and rim
        /// angles and to size the pulse rings.
        /// </summary>
        private float halfWide, halfTall;

        public static void Begin(Game game, Foe boss)
        {
            if (game.world == null || !game.world.HasRealm022 || game.world.RealmActive022)
            {
                // An absent or already sealed realm keeps the inherited void rather than going dark.
                FennoriaVoid.Begin(game, boss);
                return;
            }
            GameObject host = new GameObject("FennoriaRealm022");
            host.transform.SetParent(game.world.transform, false);
            FennoriaRealm022 self = host.AddComponent<FennoriaRealm022>();
            self.game = game;
            self.boss = boss;
            // The overlay starts transparent and ignores raycasts, so input passes through it.
            Canvas canvas = UI.Canvas("RealmVeil022", 4);
            self.veil = canvas.gameObject;
            self.blackout = UI.Image(canvas.transform, Art.Square, new Color(0f, 0f, 0f, 0f), "Blackout", false);
            UI.Fill(self.blackout.rectTransform);
            self.blackout.raycastTarget = false;
        }

        private void Transport()
        {
            transported = true;
            World w = game.world;
            // Only renderers that were on are recorded, so restoring them turns nothing on that
            // was off.
            foreach (Renderer r in w.GetComponentsInChildren<Renderer>())
                if (r.enabled) { r.enabled = false; hidden.Add(r); }
            // A null result means activation failed: the hidden renderers are shown again and the
            // scene stays as it was.
            if (w.ActivateRealm022() == null)
            {
                foreach (Renderer r in hidden) if (r != null) r.enabled = true;
                hidden.Clear();
                return;
            }
            // Visuals hang under this host, so destroying it removes them.
            root = new GameObject("RealmVisuals022").transform;
            root.SetParent(transform, false);
            halfWide = 2036.4479f;
            halfTall = 1018.22394f;
            BuildVisuals();
            Hero player = game.hero;
            player.Position = w.NearestWalkable(w.RealmArrival022, player.radius);
            player.ClearPointerIntent();
            // The companion lands 60 units left of and 24 above the hero.
            game.TeleportCompanion022(player.Position + new Vector2(-60f, 24f));
            boss.RelocateFinale022(w.NearestWalkable(w.RealmBossSpot022, 30f));
            game.SnapCamera022();
            game.Toast("THE FENNORIA REALM / LOCAL REALITY REPLACED");
            game.sound.Play("boss");
        }

        private void BuildVisuals()
        {
            World w = game.world;
            Vector2 c = w.RealmCentreWorld022;
            // A fixed seed makes the scatter identical on every run.
            System.Random r = new System.Random(2210);
            float Rand(float min, float max) => min + (float)r.NextDouble() * (max - min);

            horizon = Art.Renderer(root, "Horizon022", FennoriaRealmArt022.Horizon(), Art.SpriteMat, -32300);
            horizon.transform.localScale = Vector3.one * 5.4f;
            horizon.color = V.A(Color.white, 0f);
            Texture2D dropTexture = Resources.Load<Texture2D>("environments/fennoria_void/abyss");
            if (dropTexture != null)
            {
                abyss = Art.Renderer(root, "Abyss022", Sprite.Create(dropTexture, new Rect(0f, 0f, dropTexture.width, dropTexture.height), new Vector2(.5f, .5f), 1f), Art.SpriteMat, -32250);
                abyss.transform.localScale = Vector3.one * 2.3f;
                abyss.color = new Color(.5f, .56f, .7f, 0f);
            }
            lairGlow = Art.Renderer(root, "LairGlow022", Art.Glow, Art.AdditiveMat, -31995);
            lairGlow.transform.position = c;
            Art.Fit(lairGlow, new Vector2(1500, 750));

            Sprite[] glyphs = FennoriaRealmArt022.Glyphs();
            // The first 70 glyphs sit outside the ellipse, at 1.04–1.9 half-axes; the other 26
            // scatter at 0.2–1.6 and are raised by 1.6 halfTall. Each stores a speed, a 0–1400
            // phase and a strength for Animate.
            for (int i = 0; i < 96; i++)
            {
                float wedge = Rand(0f, Mathf.PI * 2f), reach = i < 70 ? Rand(1.04f, 1.9f) : Rand(.2f, 1.6f);
                Vector2 at = c + new Vector2(Mathf.Cos(wedge) * halfWide * reach, Mathf.Sin(wedge) * halfTall * reach + (i < 70 ? 0f : halfTall * 1.6f));
                SpriteRenderer sr = Art.Renderer(root, "CodeRain022", glyphs[i % glyphs.Length], Art.AdditiveMat, -32120);
                sr.transform.localScale = Vector3.one * Rand(.9f, 1.8f);
                rain.Add((sr, at, Rand(70f, 200f), Rand(0f, 1400f), Rand(.35f, .8f)));
            }

            foreach (Vector2Int rim in w.RealmRimCells022)
            {
                // The glow is pushed 34 by 17 units outward; its angle is taken in
                // half-axis-scaled coordinates so Animate's sweep moves evenly around the oval.
                Vector2 tile = Iso.World(rim), ray = (tile - c).normalized;
                SpriteRenderer glow = Art.Renderer(root, "Rim022", Art.Glow, Art.AdditiveMat, -31994);
                glow.transform.position = tile + new Vector2(ray.x * 34f, ray.y * 17f);
                Art.Fit(glow, new Vector2(120, 46));
                this.rim.Add((glow, Mathf.Atan2((tile - c).y / halfTall, (tile - c).x / halfWide)));
            }

            Sprite monolith = FennoriaRealmArt022.Monolith();
            foreach (Vector2 site in w.RealmMonolithCentres022)
            {
                SpriteRenderer body = Art.Renderer(root, "Monolith022", monolith, Art.SpriteMat, Depth.Of(site.y));
                body.transform.position = site;
                body.transform.localScale = Vector3.one * 1.25f;
                SpriteRenderer halo = Art.Renderer(root, "MonolithGlow022", Art.Glow, Art.AdditiveMat, Depth.Of(site.y) + 1);
                halo.transform.position = site + new Vector2(0f, 190f);
                Art.Fit(halo, new Vector2(240, 470));
                Lights.Attach(body.transform, V.Hex("58e6ff", 1f), 280f, 0.45f, new Vector2(0f, 120f));
                // The site is kept for the hero-behind test.
                monoliths.Add((body, halo, site));
            }

            Sprite cubeSprite = FennoriaRealmArt022.Cube();
            for (int i = 0; i < 30; i++)
            {
                // Cubes sit 1.08–1.7 half-axes out, with 0–10 phases so their bobbing is out of
                // step.
                float wedge = Rand(0f, Mathf.PI * 2f), reach = Rand(1.08f, 1.7f);
                Vector2 home = c + new Vector2(Mathf.Cos(wedge) * halfWide * reach, Mathf.Sin(wedge) * halfTall * reach);
                SpriteRenderer cube = Art.Renderer(root, "DataCube022", cubeSprite, Art.SpriteMat, -32110);
                cube.transform.localScale = Vector3.one * Rand(.7f, 2.2f);
                cubes.Add((cube, home, Rand(0f, 10f)));
            }

            // Field pulses: concentric stamped circles expand from the lair, once every few seconds, and fade at the rim.
            for (int i = 0; i < 3; i++)
            {
                SpriteRenderer ring = Art.Renderer(root, "FloorPulse022", Art.Ring, Art.AdditiveMat, -31996);
                ring.transform.position = c;
                ring.enabled = false;
                // Rings start disabled; born is set when Animate launches one.
                pulses.Add((ring, -10f));
            }
            // The first pulse is due 1.5 s after the scenery is built.
            nextPulse = elapsed + 1.5f;
        }

        private void Animate()
        {
            // fade is 0 at 3 s and 1 at 5.5 s; at 4.25 s it is 0.5.
            float t = Time.time, fade = Mathf.Clamp01((elapsed - 3f) / 2.5f);
            Vector2 c = game.world.RealmCentreWorld022;
            Vector2 cam = (Vector2)game.cam.transform.position;
            Color cyan = V.Hex("58e6ff", 1f);
            if (horizon != null)
            {
                // Following 86% of the camera offset (88% for the abyss) makes these layers drift
                // like distant backdrops.
                horizon.transform.position = c + new Vector2(0, 1150f) + (cam - c) * 0.86f;
                horizon.color = V.A(Color.white, fade);
            }
            if (abyss != null)
            {
                abyss.transform.position = c + new Vector2(0, 220f) + (cam - c) * 0.88f;
                abyss.color = V.A(abyss.color, 0.62f * fade);
            }

            lairGlow.color = new Color(1f, 0.34f, 0.2f, (0.18f + 0.07f * Mathf.Sin(t * 1.3f)) * fade);
            for (int i = 0; i < rain.Count; i++)
            {
                var (sr, wedgeAt, speed, phase, strength) = rain[i];
                // lift cycles over 0–1400, moving the glyph from 700 above its anchor to 700
                // below; dim ramps over the first and last 200, so lift 100 gives 0.5.
                float lift = Mathf.Repeat(phase + t * speed, 1400f);
                sr.transform.position = wedgeAt + new Vector2(0, 700 - lift);
                float dim = Mathf.Clamp01(lift / 200f) * Mathf.Clamp01((1400f - lift) / 200f);
                sr.color = new Color(.45f, 1f, .72f, strength * dim * fade);
            }
            // Each rim glow keeps a 0.28 base; a cos² highlight sweeps round at 1.4 rad/s, and
            // negative cosines add nothing, so the far half stays at base.
            foreach (var (sr, angle) in rim) sr.color = V.A(cyan, (0.28f + 0.55f * Mathf.Max(0f, Mathf.Cos(angle - t * 1.4f)) * Mathf.Max(0f, Mathf.Cos(angle - t * 1.4f))) * fade);

            bool cover = Time.time < FinaleHazard.CoverAlertUntil022;
            Hero player = game.hero;
            for (int i = 0; i < monoliths.Count; i++)
            {
                var (body, halo, site) = monoliths[i];
                Vector2 br = player.Position - site;
                // The hero counts as behind a monolith within 95 units sideways and 0–470 above
                // its site; the body then dims to 42%.
                bool behind = br.y > 0f && br.y < 470f && Mathf.Abs(br.x) < 95f;
                body.color = V.A(Color.white, fade * (behind ? 0.42f : 1f));
                halo.color = V.A(cyan, fade * (cover
                    ? 0.5f + 0.35f * Mathf.Sin(t * 10f + i)
                    : 0.14f + 0.06f * Mathf.Sin(t * 2f + i)));
            }
            foreach (var (sr, home, phase) in cubes)
            {
                sr.transform.position = home + new Vector2(0, Mathf.Sin(t * 0.8f + phase) * 18f);
                sr.color = V.A(Color.white, fade * 0.9f);
            }
            // Every 2.8 s the first idle ring is launched; if all three are busy, that pulse is
            // skipped.
            if (elapsed >= nextPulse)
            {
                nextPulse = elapsed + 2.8f;
                for (int i = 0; i < pulses.Count; i++)
                    if (!pulses[i].ring.enabled) { pulses[i] = (pulses[i].ring, elapsed); pulses[i].ring.enabled = true; break; }
            }
            for (int i = 0; i < pulses.Count; i++)
            {
                var (ring, born) = pulses[i];
                if (!ring.enabled) continue;
                // age runs 0→1 over 2.6 s; the ring grows to the full ellipse while its alpha
                // falls from 0.4 to 0.
                float age = (elapsed - born) / 2.6f;
                if (age >= 1f) { ring.enabled = false; continue; }
                Art.Fit(ring, new Vector2(halfWide * 2 * age, halfTall * 2 * age));
                ring.color = V.A(cyan, (1f - age) * 0.4f * fade);
            }
        }

        /// <summary>
        /// Renderers switched off by Transport.
        /// </summary>
        private readonly List<Renderer> hidden = new List<Renderer>();
        private readonly List<(SpriteRenderer sr, Vector2 at, float speed, float phase, float strength)> rain = new List<(SpriteRenderer, Vector2, float, float, float)>();
        private readonly List<(SpriteRenderer sr, float angle)> rim = new List<(SpriteRenderer, float)>();
        private readonly List<(SpriteRenderer sr, Vector2 home, float phase)> cubes = new List<(SpriteRenderer, Vector2, float)>();
        private readonly List<(SpriteRenderer body, SpriteRenderer halo, Vector2 site)> monoliths = new List<(SpriteRenderer, SpriteRenderer, Vector2)>();
        private readonly List<(SpriteRenderer ring, float born)> pulses = new List<(SpriteRenderer, float)>();

        void Update()
        {
            // The host destroys itself if the game or world is gone, or if the boss disappears
            // before transport.
            if (game == null || game.world == null) { Destroy(gameObject); return; }
            if (!transported && boss == null) { Destroy(gameObject); return; }
            if (game.mode != GameMode.Play) return;
            // These blocked states freeze the timeline, including the overlay fade.
            if (game.MobilePortraitBlocked || game.BrowserCommitBusy002) return;
            elapsed += Time.deltaTime;
            blackout.color = new Color(0f, 0f, 0f, Mathf.Clamp01((elapsed - 2.4f) / 0.5f) * Mathf.Clamp01((4.6f - elapsed) / 1.4f));
            if (elapsed >= 3f && !transported) Transport();
            if (transported && root != null) Animate();
        }

        void OnDestroy()
        {
            // Hidden world renderers are restored only before transport; after it they stay off
            // when this host is destroyed.
            if (!transported) foreach (Renderer r in hidden) if (r != null) r.enabled = true;
            if (veil != null) Destroy(veil);
        }
    }
}
