using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    /// <summary>
    /// Combat art drawn in code: the patchwork fighter robot's clips and Angela's back-view
    /// lightning staff. Sprites are built once and cached.
    /// </summary>
    public static class CombatArt
    {
        const int W = 96, H = 128, Foot = 6;
        static readonly string[] Views = { "S", "SW", "W", "NW", "N", "NE", "E", "SE" };
        static readonly Dictionary<string, Sprite> robotFrames = new Dictionary<string, Sprite>();
        static Sprite lightningStaff;

        /// <summary>
        /// A 12×112 staff: dark shaft with a forked lightning head at the top. Centre pivot, one
        /// pixel per unit.
        /// </summary>
        public static Sprite LightningStaff
        {
            get
            {
                if (lightningStaff != null) return lightningStaff;
                const int w = 12, h = 112;
                var px = new Color32[w * h];
                Color32 shaft = new Color32(58, 52, 66, 255), band = new Color32(170, 140, 90, 255), bolt = new Color32(255, 236, 120, 255), core = new Color32(190, 245, 255, 255);
                Rect(px, w, h, 4, 0, 8, 90, shaft);
                for (int y = 10; y < 90; y += 26) Rect(px, w, h, 3, y, 9, y + 3, band);
                // The bolt zigzags up from the shaft top: three offset strokes, then a bright tip.
                Rect(px, w, h, 5, 88, 10, 96, bolt); Rect(px, w, h, 2, 95, 7, 103, bolt); Rect(px, w, h, 5, 102, 10, 110, bolt);
                Rect(px, w, h, 6, 104, 9, 112, core);
                lightningStaff = Make("LightningStaff", px, w, h, new Vector2(.5f, .5f));
                return lightningStaff;
            }
        }

        /// <summary>
        /// Fills set with the robot's idle, walk, attack, hurt and death clips for all eight
        /// views. East-facing views draw the punching arm to the right, west-facing views mirror
        /// it, and N/NE/NW show the back of the head.
        /// </summary>
        public static void BuildRobot(SpriteSet set)
        {
            foreach (string view in Views)
            {
                int side = view.Contains("E") ? 1 : view.Contains("W") ? -1 : 0;
                bool back = view.StartsWith("N");
                set.clips["idle_" + view] = RobotClip("idle", 2, 4, true, -1, side, back);
                set.clips["walk_" + view] = RobotClip("walk", 4, 7, true, -1, side, back);
                set.clips["attack_" + view] = RobotClip("attack", 4, 8, false, 2, side, back);
                set.clips["hurt_" + view] = RobotClip("hurt", 1, 6, false, -1, side, back);
                set.clips["death_" + view] = RobotClip("death", 3, 6, false, -1, side, back);
            }
            set.scale = 1f;
        }

        static Clip RobotClip(string state, int count, float fps, bool loop, int contact, int side, bool back)
        {
            var clip = new Clip { fps = fps, loop = loop, contact = contact, frames = new Sprite[count] };
            for (int i = 0; i < count; i++) clip.frames[i] = RobotFrame(state, i, side, back);
            return clip;
        }

        static Sprite RobotFrame(string state, int frame, int side, bool back)
        {
            string key = state + frame + "_" + side + (back ? "b" : "f");
            if (robotFrames.TryGetValue(key, out Sprite cached)) return cached;
            var px = new Color32[W * H];
            Color32 steel = new Color32(120, 126, 134, 255), dark = new Color32(62, 66, 74, 255), rust = new Color32(158, 92, 52, 255),
                visor = new Color32(90, 230, 255, 255), joint = new Color32(40, 42, 48, 255);
            if (state == "hurt") { steel = new Color32(190, 110, 100, 255); rust = new Color32(200, 90, 60, 255); }
            // Body offsets per state: bob (y), lean (x), and how far the fighting arm reaches.
            int bob = 0, lean = 0, reach = 0, leftLeg = 0, rightLeg = 0, drop = 0;
            switch (state)
            {
                case "idle": bob = frame; break;
                case "walk": leftLeg = frame == 1 ? -5 : frame == 3 ? 3 : 0; rightLeg = -leftLeg; bob = frame % 2; break;
                case "attack": reach = new[] { -4, 4, 16, 8 }[frame]; lean = reach / 4; break;
                case "hurt": lean = -4; break;
                case "death": drop = new[] { 12, 34, 62 }[frame]; break;
            }
            int cx = W / 2 + lean * (side == 0 ? 0 : side);
            if (state == "death" && frame == 2)
            {
                // Lying flat: one low slab with the head at the fallen end.
                Rect(px, W, H, 14, Foot, 74, Foot + 16, dark); Rect(px, W, H, 18, Foot + 4, 70, Foot + 20, steel);
                Rect(px, W, H, 70, Foot + 2, 88, Foot + 18, rust);
                return robotFrames[key] = Make("patchwork_fighter_" + key, px, W, H, new Vector2(.5f, (float)Foot / H));
            }
            int hip = Foot + 40 - drop / 2;
            // Legs.
            Rect(px, W, H, cx - 16 + leftLeg, Foot, cx - 5 + leftLeg, hip, dark);
            Rect(px, W, H, cx + 5 + rightLeg, Foot, cx + 16 + rightLeg, hip, dark);
            Rect(px, W, H, cx - 18 + leftLeg, Foot, cx - 3 + leftLeg, Foot + 6, joint);
            Rect(px, W, H, cx + 3 + rightLeg, Foot, cx + 18 + rightLeg, Foot + 6, joint);
            // Torso with a rust patch, then the head.
            int top = hip + 40 + bob - drop / 2;
            Rect(px, W, H, cx - 22, hip - 2 + bob, cx + 22, top, steel);
            Rect(px, W, H, cx - 14 + side * 4, hip + 10 + bob, cx + 2 + side * 4, hip + 24 + bob, rust);
            Rect(px, W, H, cx - 13, top, cx + 13, top + 22, steel);
            if (!back) Rect(px, W, H, cx - 9 + side * 3, top + 10, cx + 9 + side * 3, top + 15, visor);
            else Rect(px, W, H, cx - 9, top + 6, cx + 9, top + 18, dark);
            // Arms: the guard arm hangs at the side; the fighting arm reaches toward the facing.
            int shoulder = top - 6;
            if (side == 0)
            {
                Rect(px, W, H, cx - 30, shoulder - 26 - reach / 2, cx - 22, shoulder, dark);
                Rect(px, W, H, cx + 22, shoulder - 26 - reach / 2, cx + 30, shoulder, dark);
            }
            else
            {
                int guard = cx - side * 26;
                Rect(px, W, H, guard - 4, shoulder - 26, guard + 4, shoulder, dark);
                int fist = cx + side * (26 + Mathf.Max(0, reach));
                Rect(px, W, H, Mathf.Min(cx + side * 22, fist), shoulder - 8, Mathf.Max(cx + side * 22, fist), shoulder, dark);
                Rect(px, W, H, fist - 6, shoulder - 10, fist + 6, shoulder + 2, rust);
            }
            return robotFrames[key] = Make("patchwork_fighter_" + key, px, W, H, new Vector2(.5f, (float)Foot / H));
        }

        /// <summary>Fills x0..x1, y0..y1 (exclusive ends, rows from the bottom), clipped to the canvas.</summary>
        static void Rect(Color32[] px, int w, int h, int x0, int y0, int x1, int y1, Color32 color)
        {
            for (int y = Mathf.Max(0, y0); y < Mathf.Min(h, y1); y++)
                for (int x = Mathf.Max(0, x0); x < Mathf.Min(w, x1); x++) px[y * w + x] = color;
        }

        static Sprite Make(string name, Color32[] px, int w, int h, Vector2 pivot)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            t.SetPixels32(px);
            t.Apply(false, false);
            var sprite = Sprite.Create(t, new Rect(0, 0, w, h), pivot, 1f, 0, SpriteMeshType.FullRect);
            sprite.name = name;
            return sprite;
        }
    }
}
