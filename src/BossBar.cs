/*
 * Builds the boss and elite target card once and updates it every frame. Create builds the whole
 * card under root, keeps references to its parts and leaves it hidden. Refresh then decides from
 * the current target whether the card shows. When it does, Refresh sets the life fill, eases the
 * damage trail, and updates the name, the phase text and the potion marks. The shown field carries
 * the previous frame's target, so the trail can tell a new foe from continued damage. Create must
 * run before any Refresh.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik
{
    // The desktop target card above the bottom HUD: name, life bar and, for a boss, its phase and
    // the potion marks its health drops at.
    public class BossBar : MonoBehaviour
    {
        /// <summary>
        /// Health fractions, from high to low, at which a boss drops a potion (Foe.CheckPotionMarks).
        /// </summary>
        public static readonly float[] PotionMarks = { .75f, .5f, .25f };

        RectTransform card;
        Text nameText, phaseText;
        Image fill, trail;
        /// <summary>
        /// One entry per PotionMarks value, in the same order; entry i counts as used once
        /// target.potionMarks exceeds i.
        /// </summary>
        readonly List<(Image tick, Image mark, Image spent)> marks = new List<(Image, Image, Image)>();
        /// <summary>
        /// Null while the card is hidden, so the next foe shown always starts with its trail at its
        /// fill.
        /// </summary>
        Foe shown;

        public static BossBar Create(RectTransform root)
        {
            var back = UI.PanelBox(root, UI.Panel, "TargetCard");
            // Keeps the card from catching UI raycasts.
            back.raycastTarget = false;
            var bar = back.gameObject.AddComponent<BossBar>();
            bar.card = UI.Place(back.rectTransform, new Vector2(.5f, 0f), new Vector2(0f, 232f), new Vector2(420f, 86f), new Vector2(.5f, 0f));
            bar.nameText = UI.Text(bar.card, "", 17, UI.Gold, TextAnchor.MiddleCenter, true, "Name");
            UI.Place(bar.nameText.rectTransform, new Vector2(.5f, 1f), new Vector2(0f, -3f), new Vector2(404f, 22f));
            UI.Shadowed(bar.nameText, 1.5f, .9f);
            var life = UI.Bar(bar.card, UI.Ink, UI.Red, out bar.fill, "LifeBar");
            UI.Place(life.rectTransform, new Vector2(.5f, 1f), new Vector2(0f, -28f), new Vector2(404f, 10f));
            // The trail shows recent damage behind the fill and eases down to it.
            bar.trail = UI.Image(life.transform, Art.Square, new Color(1f, .85f, .6f, .55f), "Trail", false);
            UI.Fill(bar.trail.rectTransform);
            bar.trail.type = Image.Type.Filled;
            bar.trail.fillMethod = Image.FillMethod.Horizontal;
            bar.trail.fillOrigin = (int)Image.OriginHorizontal.Left;
            // As the first child of the life bar, the trail is drawn before the other children of
            // the bar.
            bar.trail.transform.SetSiblingIndex(0);
            bar.phaseText = UI.Text(bar.card, "", 13, UI.Paper, TextAnchor.MiddleCenter, false, "Phase");
            UI.Place(bar.phaseText.rectTransform, new Vector2(.5f, 0f), new Vector2(0f, 6f), new Vector2(404f, 18f));
            for (int i = 0; i < PotionMarks.Length; i++)
            {
                float at = PotionMarks[i];
                var tick = UI.Image(life.transform, Art.Square, UI.Gold, "PotionTick" + i, false);
                UI.Place(tick.rectTransform, new Vector2(at, .5f), Vector2.zero, new Vector2(2f, 14f), new Vector2(.5f, .5f));
                var mark = UI.Image(bar.card, Art.Disc, V.Hex("35251b", 1f), "PotionMark" + i, false);
                // The mark's x position is the 8-pixel inset plus the fraction of the 404-pixel
                // bar. For example, .5 gives 8 + 202 = 210 from the card's left edge, so it sits
                // over its tick.
                UI.Place(mark.rectTransform, new Vector2(0f, 1f), new Vector2(8f + at * 404f, -48f), new Vector2(16f, 16f), new Vector2(.5f, .5f));
                UI.Outlined(mark, V.A(UI.Gold, .85f), 1f);
                var potion = UI.Image(mark.transform, Art.Item("potion"), Color.white, "Potion", false);
                UI.Fill(potion.rectTransform, 2f);
                potion.preserveAspect = true;
                var spent = UI.Image(mark.transform, Art.Square, V.A(UI.Paper, .85f), "Spent", false);
                UI.Place(spent.rectTransform, new Vector2(.5f, .5f), Vector2.zero, new Vector2(12f, 2f), new Vector2(.5f, .5f));
                // Tilted by -35°, the thin bar becomes a slash across the potion once that mark is
                // used.
                spent.rectTransform.localEulerAngles = new Vector3(0f, 0f, -35f);
                bar.marks.Add((tick, mark, spent));
            }
            // The card stays hidden until Refresh first shows it.
            back.gameObject.SetActive(false);
            return bar;
        }

        /// <summary>
        /// Shows the card for a living boss, elite or champion/rare foe and hides it otherwise.
        /// </summary>
        public void Refresh(Foe target, float dt, float pulse)
        {
            // Normal-rank foes that are neither boss nor elite get no card, and neither do dead
            // foes.
            bool show = target != null && !target.dead && (target.boss || target.elite || target.rank == Foe.Champion || target.rank == Foe.Rare);
            gameObject.SetActive(show);
            if (!show) { shown = null; return; }
            // Max(1, maxHp) prevents a division by zero, and Clamp01 keeps overhealed or negative
            // health inside the bar. For example, 300 of 1200 gives .25.
            float fraction = Mathf.Clamp01(target.hp / Mathf.Max(1f, target.maxHp));
            // A new target, or healing, resets the trail to the fill.
            if (target != shown || trail.fillAmount < fraction) trail.fillAmount = fraction;
            else trail.fillAmount = Mathf.MoveTowards(trail.fillAmount, fraction, dt * .5f);
            shown = target;
            fill.fillAmount = fraction;
            // Below the last potion mark the bar pulses.
            float glow = target.boss && fraction <= PotionMarks[PotionMarks.Length - 1] ? (Mathf.Sin(pulse * 6f) * .5f + .5f) * .35f : 0f;
            fill.color = Color.Lerp(UI.Red, Color.white, glow);
            nameText.text = EndgamePreview.SafeEnemyName(target.displayName, target.boss);
            nameText.color = target.boss ? UI.Gold : target.rank == Foe.Normal ? UI.Paper : target.RankColor;
            // CeilToInt keeps any health left above zero at 1% or more. For example, phase 2 at
            // .341 reads "PHASE 2  /  35% HP".
            phaseText.text = (target.boss ? "PHASE " + target.phase + "  /  " : "") + Mathf.CeilToInt(fraction * 100f) + "% HP";
            // Non-boss cards drop 24 pixels of height because their ticks and marks are hidden.
            card.sizeDelta = new Vector2(card.sizeDelta.x, target.boss ? 86f : 62f);
            for (int i = 0; i < marks.Count; i++)
            {
                var (tick, mark, spent) = marks[i];
                tick.gameObject.SetActive(target.boss);
                mark.gameObject.SetActive(target.boss);
                if (!target.boss) continue;
                // For example, potionMarks 2 marks the 75% and 50% entries as spent and leaves 25%
                // gold.
                bool used = target.potionMarks > i;
                mark.color = used ? V.Hex("15181b", 1f) : V.Hex("35251b", 1f);
                tick.color = used ? V.A(UI.Muted, .65f) : UI.Gold;
                spent.gameObject.SetActive(used);
            }
        }
    }
}
