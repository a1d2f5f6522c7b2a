using UnityEngine;

namespace SeltaVik
{
    public class SignatureFx : MonoBehaviour
    {
        SpriteRenderer art, glow, lamp;
        float height, age, alpha = 1;
        Color color;
        Sprite[] neutralFrames1343;
        int neutralTile1343;
        Vector3 neutralAnchor1396;
        Vector3 neutralShift1396;
        bool neutralPlaced1396;

        public Vector2 Point { get { return transform.position; } }

        public static SignatureFx Create(Game g, Transform parent, Vector2 at, Sprite sprite, Color color, float size, float height)
        {
            var go = new GameObject("SignatureFx");
            go.transform.SetParent(parent, false);
            go.transform.position = at;
            var fx = go.AddComponent<SignatureFx>();
            fx.color = color;
            fx.height = height;
            //  The icon floats above the body and carries its own light,
            //  so a hue reads before it is recognised.
            fx.glow = Art.Renderer(go.transform, "Glow", Art.Glow, Art.AdditiveMat, 26000);
            fx.glow.transform.localPosition = new Vector3(0, height, 0);
            Art.Fit(fx.glow, Vector2.one * size * 1.7f);
            fx.glow.color = V.A(color, 0.35f);
            if (sprite != null)
            {
                fx.art = Art.Renderer(go.transform, "Art", sprite, Art.AdditiveMat, 26001);
                fx.art.transform.localPosition = new Vector3(0, height, 0);
                Art.Fit(fx.art, Vector2.one * size);
                fx.art.color = color;
            }
            fx.lamp = Lights.Attach(go.transform, color, size * 2.2f, 0.4f, new Vector2(0, height));
            Lights.SetLayerRecursive(go, Presentation.FxLayer);
            return fx;
        }

        /// <summary>
        /// A glowing copy of another renderer's art, placed on the bloom layer.
        /// </summary>
        public static SignatureFx Echo(Game g, Transform parent, SpriteRenderer source, Vector2 at, Color color)
        {
            var go = new GameObject("SignatureEcho");
            go.transform.SetParent(parent, false);
            go.transform.position = at;
            var fx = go.AddComponent<SignatureFx>();
            fx.color = color;
            // Keeping the given alpha lets the pulse scale the echo's own transparency rather than
            // full opacity.
            fx.alpha = color.a;
            fx.art = Art.Renderer(go.transform, "Art", source != null ? source.sprite : null, Art.AdditiveMat,
                                  Depth.Of(at.y));
            if (source != null)
            {
                fx.art.transform.localPosition = source.transform.localPosition;
                fx.art.transform.localScale = source.transform.localScale;
                fx.art.flipX = source.flipX;
            }
            fx.art.color = color;

            Lights.SetLayerRecursive(go, Presentation.FxLayer);
            return fx;
        }

        public void Place(Vector2 at, float angle = 0)
        {
            transform.position = at;
            // Only floating icons (height above zero) turn with the shot; echoes keep their
            // source's rotation.
            if (art != null && height > 0)
            {
                art.transform.localRotation = Quaternion.Euler(0, 0, angle * Mathf.Rad2Deg);

                //  A standing body keeps its measured offset from the anchor,
                //  turned together with the shot.
                if (neutralPlaced1396)
                {
                    art.transform.localPosition = neutralAnchor1396
                        + Quaternion.Euler(0f, 0f, angle * Mathf.Rad2Deg) * neutralShift1396;
                }
            }

            // Sort by height on screen, one step in front of what stands at the same point.
            if (art != null) art.sortingOrder = Depth.Of(at.y) + 1;
        }

        /// <summary>
        /// Carry a plain copy of another renderer, scaled.
        /// </summary>
        public void Follow(SpriteRenderer source, Vector2 at, float scale)
        {
            transform.position = at;
            if (art == null || source == null) return;
            art.sprite = source.sprite;
            art.flipX = source.flipX;
            art.transform.localPosition = source.transform.localPosition * scale;
            art.transform.localScale = source.transform.localScale * scale;
            // Followers sort at the point's own depth, not one step in front.
            art.sortingOrder = Depth.Of(at.y);
        }

        /// <summary>Re-point the turn offset at a new position and turn together.</summary>
        void KeepNeutralShift1396(Vector3 keep, float turn)
        {
            neutralAnchor1396 = keep;
            // The offset is stored un-turned by the current turn (degrees), so Place can turn it
            // again by each new shot angle and keep the body at the same spot relative to the
            // shot.
            neutralShift1396 = Quaternion.Euler(0f, 0f, -turn) * (art.transform.localPosition - keep);
            neutralPlaced1396 = true;
        }


        /// <summary>
        /// Swap the art for a projectile family's standing frames; left
        /// unchanged when the family has none.
        /// </summary>
        public SignatureFx UseNeutral1336(string family, float size)
        {
            Sprite[] frames = ProjectileBodies1336.Body(family);
            if (art == null || frames == null) return this;

            neutralFrames1343 = frames;
            // Projectile frames record tile -1; ground frames record their tile.
            neutralTile1343 = -1;
            art.sprite = frames[0];
            art.sharedMaterial = Art.SpriteMat;
            // Position and turn are read before the helper moves the art, and the offset is
            // measured after it, so the stored shift is exactly what the helper placed.
            Vector3 keep1396 = art.transform.localPosition;
            float turn1396 = art.transform.localRotation.eulerAngles.z;
            ProjectileBodies1336.Place(art, family, Vector2.one * size, keep1396, turn1396);
            KeepNeutralShift1396(keep1396, turn1396);
            art.color = ProjectileBodies1336.Tint(color, 0.25f);
            return this;
        }

        /// <summary>
        /// Swap the art for a ground tile's standing frames; left unchanged
        /// when the tile has none.
        /// </summary>
        public SignatureFx UseNeutral1343(int tile, float size)
        {
            Sprite[] frames = GroundBodies1343.For(tile);
            if (art == null || frames == null) return this;

            neutralFrames1343 = frames;
            neutralTile1343 = tile;
            art.sprite = frames[0];
            art.sharedMaterial = Art.SpriteMat;
            Vector3 keep1396 = art.transform.localPosition;
            float turn1396 = art.transform.localRotation.eulerAngles.z;
            GroundBodies1343.Place(art, tile, Vector2.one * size, keep1396, turn1396);
            KeepNeutralShift1396(keep1396, turn1396);
            art.color = ProjectileBodies1336.Tint(color, 0.25f);
            return this;
        }

        void Update()
        {
            age += Time.deltaTime;
            float pulse = 0.85f + 0.15f * Mathf.Sin(age * 6f);
            if (glow != null) glow.color = V.A(color, 0.35f * pulse);
            // The art pulses only when there is no glow, as on echoes; the pulse runs 0.7 to 1.0,
            // about once a second.
            if (art != null && glow == null) art.color = V.A(color, alpha * pulse);

            //  Step through the standing frames by the mark's own age.
            if (neutralFrames1343 != null && art != null)
            {
                // Projectile frames also step by the ground loop's timing.
                art.sprite = neutralFrames1343[GroundBodies1343.Loop(age)];
            }
        }

        public void End()
        {
            // Unity's null check is false once the component is destroyed, so a second End does
            // nothing.
            if (this != null) Destroy(gameObject);
        }
    }

    /// <summary>
    /// A short forked bolt of magic drawn from the caster to its target,
    /// fading out over its brief life.
    /// </summary>
    public class StaffCastArc : MonoBehaviour
    {
        Game game;
        LineRenderer line;
        Vector2 from, to;
        float age;

        public static void Create(Game game, Transform parent, Vector2 from, Vector2 to)
        {
            var go = new GameObject("StaffCastArc");
            go.transform.SetParent(parent, false);
            var arc = go.AddComponent<StaffCastArc>();
            arc.game = game;
            arc.from = from;
            arc.to = to;

            arc.line = go.AddComponent<LineRenderer>();
            arc.line.sharedMaterial = Art.GlowMat;
            arc.line.useWorldSpace = true;
            arc.line.positionCount = 7;
            arc.line.startWidth = 4f;
            arc.line.endWidth = 1f;

            //  Above the characters it joins, on the bloom layer.
            arc.line.sortingOrder = 26012;
            Lights.SetLayerRecursive(go, Presentation.FxLayer);

            // Drawn once here so the line has positions before its first Update.
            arc.Draw();
        }

        void Update()
        {
            if (game == null) { Destroy(gameObject); return; }
            // Age only advances in Play, so the bolt holds still while the game is in another
            // mode.
            if (game.mode != GameMode.Play) return;
            age += Time.deltaTime;
            if (age >= LifeSeconds) { Destroy(gameObject); return; }
            Draw();
        }

        const float LifeSeconds = 0.22f;

        void Draw()
        {
            //  The bolt runs out, then stands at its target for the rest of its
            //  short life.
            Vector2 head = Vector2.Lerp(from, to, Mathf.Clamp01(age / 0.075f));
            // When from equals to the direction is zero, so the side vector is zero and the line
            // collapses to a point.
            Vector2 side = V.Orthogonal((to - from).normalized);
            for (int i = 0; i < 7; i++)
            {
                float t = i / 6f;
                Vector2 along = Vector2.Lerp(from, head, t);
                // The end points get no sideways offset so the bolt starts at the caster and ends
                // on the head; inner points alternate +6 and -6 for the zigzag.
                Vector2 across = side * (i == 0 || i == 6 ? 0f : (i % 2 == 0 ? -6f : 6f));
                Vector2 p = along + across;
                line.SetPosition(i, new Vector3(p.x, p.y, 0f));
            }
            // Alpha falls linearly from 1 to 0 over the life; at 0.11 s it is 0.5.
            line.startColor = V.A(V.Hex("b7f6ff"), 1f - age / LifeSeconds);
            line.endColor = V.A(V.Hex("55c9ff"), 1f - age / LifeSeconds);
        }
    }
}
