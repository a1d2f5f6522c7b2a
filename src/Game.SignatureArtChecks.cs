/*
 * Automated visual checks and startup for the game. One coroutine walks a fixed catalog of
 * signature items and checks each item's art key, atlas cell, lazy page loading and sprite
 * lookups. It then inspects each atlas page's pixels through a GPU readback, places world drops,
 * and builds per-hero UI galleries for screenshots. A second path drives a forced hurt/death staff
 * capture through a hand-stepped iterator stack that restores every field it changes and writes
 * JSON receipts and PNG hashes. `InitializeGame` sets up the singleton, picks the prefs file, lets
 * fixtures take over, then loads prefs and shows the menu.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Three passes share the `items` list. The first checks each item's metadata and lookups
        /// and groups items by atlas page. The second yields a pixel check per page and spawns one
        /// world drop per hero and rarity. The third builds and measures one gallery per hero.
        /// `Prefs.chosenClass` is changed inside the first pass, so it is put back before the later
        /// passes and again in the finally block.
        /// </summary>
        System.Collections.IEnumerator SignatureItemArtChecks005()
        {
            // The viewer class is overwritten for every hero in the per-item loop, so the original
            // is kept here for both restorations.
            string savedViewer = Prefs.chosenClass;
            var items = SignatureArtFixtureMatrix005.Create();
            // `HashSet.Add` returns false for a repeat, so a duplicate key fails the check for
            // that item.
            var keys = new System.Collections.Generic.HashSet<string>();
            // Cells are keyed as page:x:y, so two items packed into the same spot on the same page
            // fail the distinct-cell check.
            var cells = new System.Collections.Generic.HashSet<string>();
            // Items grouped by atlas page feed the pixel pass, and the page count is compared with
            // the art cache's loaded-page count.
            var pages = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Item>>();
            // Counters for rarities 3 to 6. Any other rarity is counted nowhere, so the final
            // totals check would fail.
            int w = 0, m = 0, f = 0, l = 0;
            Log("SIGNATURE_ART005:177 fixed current-factory presentation items (47Legendaries/100set pieces/30Transcendents), seeded not earned");
            try
            {
            foreach (var item in items)
            {
                // The item is serialized before any art lookup so the round-trip check can show
                // that lookups left the item unchanged.
                string before = Json.Write(item.ToData());
                string key = SignatureArtworkKeys002.Key(item);
                // Because of `&&` short-circuiting, an item whose `signatureVersion` is not 1
                // never reaches `keys.Add`, so its key is not recorded.
                Check(item.signatureVersion == 1 && keys.Add(key) && key.Length > 0,
                    "005 actual current factory has unique signature art key " + item.name);
                if (item.rarity == 3) w++; else if (item.rarity == 4) m++;
                else if (item.rarity == 5) f++; else if (item.rarity == 6) l++;
                string page; UnityEngine.Rect region;
                bool atlasEntry = SignatureItemArt005.TryRegion(item, out page, out region);
                // If no region is found, `cells.Add` is skipped and the check fails for that item.
                Check(atlasEntry && cells.Add(page + ":" + region.x + ":" + region.y),
                    "005 every new item has a distinct valid256px packed cell " + key);
                // The page cache state is recorded before the first lookup. When the item's page
                // was not yet loaded, the count must rise by exactly one; when it was loaded, it
                // must not change. For example, 3 cached pages with an unloaded page must become
                // 4.
                int beforeCount = SignatureItemArt005.CachedPageCount;
                bool wasLoaded = SignatureItemArt005.PageCached(page);
                Sprite first = ItemArt.Icon(item); // actual current UI lookup path
                Sprite drop = SignatureItemArt005.For(item);
                // This requires the same sprite object from `Icon`, `For` and `Drop`, so all three
                // paths must share one cached sprite.
                Check(drop != null && first == drop && ItemArt.Drop(item) == drop,
                    "005 real current UI/world lookup uses signature page " + key);
                Check(SignatureItemArt005.CachedPageCount ==
                    beforeCount + (atlasEntry && !wasLoaded ? 1 : 0),
                    "005 one request loads only its requested lazy page " + key);
                if (drop != null)
                {
                    // Region metadata is measured from the top of a 1024px page, while Unity
                    // sprite rects start at the bottom. For example, a cell at y 0 with height 256
                    // has `yMax` 256 and must appear at sprite rect y 768.
                    Check(drop.texture == Resources.Load<Texture2D>("items/unified/signature001/" + page)
                          && drop.rect.x == region.x
                          && drop.rect.y == 1024 - region.yMax && drop.rect.width == 256
                          && drop.rect.height == 256,
                        "005 top-left metadata maps to the real Unity sprite rectangle " + key);
                    // A non-readable texture cannot be read with `GetPixels`. That is why the
                    // pixel pass goes through a blit into a render target instead.
                    Check(!drop.texture.isReadable && UnityEngine.Experimental.Rendering.GraphicsFormatUtility
                        .IsCompressedFormat(drop.texture.graphicsFormat),
                        "005 runtime signature atlas is compressed and nonreadable " + page);
                }
                // The global viewer class is switched to each hero in turn. Both the icon and the
                // key must stay identical.
                foreach (var owner in SignatureArtFixtureMatrix005.Heroes)
                {
                    Prefs.chosenClass = owner;
                    Check(ItemArt.Icon(item) == drop
                          && SignatureArtworkKeys002.Key(item) == key,
                        "005 viewer class cannot change current item art " + owner + "/" + key);
                }
                // The JSON taken before the lookups is parsed into a fresh item. The original must
                // still serialize the same, and the copy must serialize identically and resolve to
                // the same sprite.
                var rt = Item.FromData(Json.Parse(before));
                Check(Json.Write(item.ToData()) == before && rt != null && Json.Write(rt.ToData()) == before
                      && ItemArt.Icon(rt) == drop,
                    "005 art/roundtrip preserves UID/name/stats/calibration/rerolls/grade/set/unique " + key);
                // A second copy set to version zero must yield an empty key and no sprite, and the
                // cache count must not move, so no page is loaded for it.
                var oldReference = Item.FromData(Json.Parse(before)); oldReference.signatureVersion = 0;
                int atlasCount = SignatureItemArt005.CachedPageCount;
                Check(SignatureArtworkKeys002.Key(oldReference) == ""
                      && SignatureItemArt005.For(oldReference) == null
                      && SignatureItemArt005.CachedPageCount == atlasCount,
                    "005 version-zero synthetic reference continues through unchanged old atlas " + key);
                if (atlasEntry)
                {
                    // Only items with an atlas region are grouped, so items without one never
                    // reach the pixel pass.
                    if (!pages.ContainsKey(page)) pages[page] = new System.Collections.Generic.List<Item>();
                    pages[page].Add(item);
                }
            }
            // 47+50+50+30 = 177, so matching all totals also means every item had rarity 3 to 6.
            Check(items.Count == 177 && keys.Count == 177 && cells.Count == 177
                  && w == 47 && m == 50 && f == 50 && l == 30,
                "005 complete actual factory catalog is47Legendary+50Mythic+50Perfected+30Transcendent");
            // Fifteen grouped pages and fifteen cached pages together show that the loop loaded
            // every used page and no extra one.
            Check(pages.Count == 15 && SignatureItemArt005.CachedPageCount == 15,
                "005 complete catalog occupies fifteen lazy1024px pages");
            // Restored here as well as in finally, so the pixel pass and the galleries run with
            // the original viewer.
            Prefs.chosenClass = savedViewer;
            // Each page's pixel check runs as a nested iterator, one page after another.
            foreach (var page in pages) yield return SignaturePagePixels005(page.Key, page.Value);
            int n = 0;
            foreach (var owner in SignatureArtFixtureMatrix005.Heroes)
            {
                foreach (int rarity in new[] { 3, 4, 5, 6 })
                {
                    // `Find` returns the first match. This assumes every hero has an item of each
                    // rarity; otherwise `item` is null and the next line throws.
                    var item = items.Find(value => value.perkClass == owner && value.rarity == rarity);
                    // Drops are laid out five per row, 55 apart starting 65 right of the hero,
                    // with rows 28 apart. For example, n 7 gives offset (175, 28).
                    var pickup = Drop(hero.Position + new Vector2(65 + (n % 5) * 55, (n / 5) * 28),
                        "equipment", item.rarity, item, null);
                    // The pickup is ticked half a second before its `Visual` child and sprite
                    // renderer are inspected.
                    pickup.Tick(.5f);
                    var visualTransform = pickup.transform.Find("Visual");
                    var sr = visualTransform != null ? visualTransform.GetComponent<SpriteRenderer>() : null;
                    // Both the sprite and the shared world material are compared by reference.
                    Check(sr != null && sr.sprite == SignatureItemArt005.For(item)
                          && sr.sharedMaterial == ItemArt.WorldMaterial,
                        "005 actual current signature world drop uses the shared object and established lighting "
                        + owner + "/" + rarity);
                    n++;
                }
            }
            // The camera is snapped and three frames pass so the screenshot shows the settled
            // drops.
            SnapCamera();
            yield return Frames(3);
            yield return Shot("signature_world005_20");
            foreach (var owner in SignatureArtFixtureMatrix005.Heroes)
            {
                var gallery = ItemArtGallery("FENNORIA / " + GameData.Classes[owner].name.ToUpperInvariant()
                    + " / SIGNATURE CATALOG005");
                var cards = new System.Collections.Generic.List<RectTransform>();
                int count = 0;
                foreach (var item in items)
                {
                    if (item.perkClass != owner) continue;
                    // Each card is tinted with the rarity color darkened by 0.86 and named after
                    // the item's signature key.
                    var card = UI.Image(gallery, Art.Square,
                        V.Darken(ItemCatalog.Colors[item.rarity], .86f),
                        "Signature005_" + SignatureArtworkKeys002.Key(item));
                    // Six columns 160 apart starting at x -400, with rows 135 apart starting at y
                    // -65. For example, count 7 lands at (-240, -200).
                    UI.Place(card.rectTransform, new Vector2(.5f, 1), new Vector2(-400 + (count % 6) * 160,
                        -65 - (count / 6) * 135), new Vector2(152, 132), new Vector2(.5f, 1));
                    UI.Outlined(card, V.A(ItemCatalog.Colors[item.rarity], .7f));
                    var icon = UI.Image(card.transform, ItemArt.Icon(item), Color.white, "Icon");
                    icon.preserveAspect = true;
                    UI.Place(icon.rectTransform, new Vector2(.5f, 1), new Vector2(0, -8), new Vector2(72, 72),
                        new Vector2(.5f, 1));
                    ItemArt.AddGradeCrest(card.transform, item, 16);
                    UI.Place(UI.Text(card.transform, item.name, 12, new Color(.86f, .87f, .9f),
                        TextAnchor.MiddleCenter).rectTransform, new Vector2(.5f, 0), new Vector2(0, 3),
                        new Vector2(140, 46), new Vector2(.5f, 0));
                    cards.Add(card.rectTransform);
                    // The icon must keep white tint so the sprite is drawn without recoloring.
                    Check(icon.sprite == SignatureItemArt005.For(item) && icon.sprite != null && icon.color == Color.white,
                        "005 actual72px UGUI item remains renderable without recoloring " + item.name);
                    count++;
                }
                // Two named heroes own 36 catalog items and the rest own 35 each.
                Check(count == (owner == "angela" || owner == "lyra" ? 36 : 35),
                    "005 perhero gallery contains every real current catalog item " + owner);
                // Layout is forced first so the world corners read below reflect the placed cards.
                Canvas.ForceUpdateCanvases();
                var corners = new Vector3[4];
                foreach (var card in cards)
                {
                    card.GetWorldCorners(corners);
                    bool inside = true;
                    foreach (var corner in corners)
                    {
                        var local = gallery.InverseTransformPoint(corner);
                        // Each corner is converted into gallery space and must sit at least 8
                        // units inside every edge of the gallery rect.
                        inside &= local.x >= gallery.rect.xMin + 8 && local.x <= gallery.rect.xMax - 8
                            && local.y >= gallery.rect.yMin + 8 && local.y <= gallery.rect.yMax - 8;
                    }
                    Check(inside, "005 complete gallery tile and name fit the actual root " + owner + "/" + card.name);
                }
                yield return Frames(3);
                yield return Shot("signature_catalog005_" + owner);
                // `Destroy` only takes effect at the end of the frame. Deactivating first keeps
                // this gallery out of the next hero's screenshot.
                gallery.gameObject.SetActive(false);
                Destroy(gallery.gameObject);
            }
            }
            finally { Prefs.chosenClass = savedViewer; }
            // Summary line written after the finally block, so only when all three passes
            // complete.
            Log("SIGNATURE_ART005_MATRIX items=" + items.Count + " keys=" + keys.Count +
                " pages=" + pages.Count + " seeded_catalog_only=1");
        }

        /// <summary>
        /// The atlas page is copied through the GPU into a readable texture. Each listed item's
        /// 256px cell must then be partly covered, with coverage between 2.5% and 98%, and must
        /// have a near-transparent 16px border band.
        /// </summary>
        System.Collections.IEnumerator SignaturePagePixels005(string atlas,
            System.Collections.Generic.List<Item> items)
        {
            var texture = Resources.Load<Texture2D>("items/unified/signature001/" + atlas);
            // A missing page is recorded as a failed check and ends this nested iterator without
            // touching render state.
            if (texture == null) { Check(false, "005 requested atlas missing for GPU pixel inspection " + atlas); yield break; }
            // Runtime signature textures are compressed and nonreadable; do not
            // call GetPixels32 on the source. First move the real GPU image into
            // a linear RGBA render target, then inspect that sampled output.
            var previous = RenderTexture.active;
            RenderTexture blit = null; Texture2D gpu = null;
            try
            {
                // The target matches the 1024px page, and linear read/write keeps alpha values
                // from being converted on readback.
                blit = RenderTexture.GetTemporary(1024, 1024, 0,
                    RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                Graphics.Blit(texture, blit);
                RenderTexture.active = blit;
                // The readback texture has no mipmaps and is marked linear, matching the render
                // target.
                gpu = new Texture2D(1024, 1024, TextureFormat.RGBA32, false, true);
                // `ReadPixels` copies from the active render target, which is why `blit` was made
                // active just before.
                gpu.ReadPixels(new Rect(0, 0, 1024, 1024), 0, 0); gpu.Apply(false, false);
                var pixels = gpu.GetPixels32();
                foreach (var item in items)
                {
                    UnityEngine.Rect region;
                    if (!SignatureItemArt005.TryRegion(item, out _, out region))
                    { Check(false, "005 pixel region disappeared"); continue; }
                    // The top-left region is converted to bottom-up pixel rows, since
                    // `GetPixels32` starts at the bottom row. For example, `yMax` 512 gives start
                    // row 512.
                    int left = (int)region.x, y = 1024 - (int)region.yMax;
                    int opaque = 0, inkBorder = 0;
                    for (int vy = 0; vy < 256; vy++)
                        for (int vx = 0; vx < 256; vx++)
                        {
                            // The index is row times the 1024-pixel page width plus the column
                            // within the page.
                            byte a = pixels[(y + vy) * 1024 + left + vx].a;
                            if (a > 16) opaque++;
                            // The outer 16 pixels on each side form the border band whose highest
                            // alpha is tracked.
                            bool edge = vx < 16 || vx >= 240 || vy < 16 || vy >= 240;
                            if (edge && a > inkBorder) inkBorder = a;
                        }
                    // The cell holds 65536 pixels. Opaque counts must fall strictly between about
                    // 1638 and 64225, and no border pixel may exceed alpha 16.
                    Check(opaque > 256 * 256 * 0.025f && opaque < 256 * 256 * 0.98f && inkBorder <= 16,
                        "005 compressed actual GPU image is visible inside transparent padded cell "
                        + SignatureArtworkKeys002.Key(item) + " occupied=" + opaque + " border_alpha=" + inkBorder);
                }
            }
            finally
            {
                // The previous active target is restored and both GPU resources are released, even
                // if a check throws.
                RenderTexture.active = previous;
                if (gpu != null) Destroy(gpu);
                if (blit != null) RenderTexture.ReleaseTemporary(blit);
            }
            // Waits one frame after each page before the caller moves to the next.
            yield return Frames(1);
        }

        /// <summary>
        /// The hero's 256px staff render target is read back. Pixels are counted near the
        /// snapshot's tip and cap points, and the image is written as a PNG under the output
        /// directory. The returned record holds the file path, the PNG's SHA-256, the pixel counts
        /// and a raster observation.
        /// </summary>
        System.Collections.Generic.Dictionary<string, object> CaptureQuietGpu015(
            string label, System.Collections.Generic.Dictionary<string, object> snapshot)
        {
            var rt = hero.CompleteStaff029SurfaceForReview;
            // Throws for a missing or wrongly sized target before any render state changes.
            if (rt == null || rt.width != 256 || rt.height != 256)
                throw new System.InvalidOperationException("015 owned256 full-staff target missing");
            var previous = RenderTexture.active;
            var image = new Texture2D(256, 256,
                TextureFormat.RGBA32, false, false);
            try
            {
                RenderTexture.active = rt;
                image.ReadPixels(new Rect(0, 0, 256, 256),
                    0, 0);
                image.Apply();
                var pixels = image.GetPixels32();
                // Counts pixels with alpha of at least 16 in a square of side 2r+1 around the
                // point, clipped to the image. When `blue` is set, a pixel also needs blue above
                // 1.1 times red and 1.01 times green. Radius 8 checks at most 17×17 = 289 pixels.
                int Near(float[] point, int radius, bool blue)
                {
                    int cx = Mathf.RoundToInt(System.Convert.ToSingle(point[0]));
                    int px = Mathf.RoundToInt(System.Convert.ToSingle(point[1]));
                    int count = 0;
                    for (int yy = Mathf.Max(0, px - radius);
                         yy <= Mathf.Min(256 - 1, px + radius); yy++)
                        for (int xx = Mathf.Max(0, cx - radius);
                             xx <= Mathf.Min(256 - 1, cx + radius); xx++)
                        {
                            // Point rows are measured from the top, but `GetPixels32` starts at
                            // the bottom, so row yy reads buffer row 255-yy.
                            var c = pixels[(256 - 1 - yy) *
                                256 + xx];
                            if (c.a >= 16 && (!blue || c.b > c.r * 1.1f && c.b > c.g * 1.01f)) count++;
                        }
                    return count;
                }
                var tip = QuietSnapshotShape016.Point(J.Get(snapshot, "visible_tip_source"),
                    "visible_tip_source");
                var cap = QuietSnapshotShape016.Point(J.Get(snapshot, "visible_cap_source"),
                    "visible_cap_source");
                // Tip and cap are found from snapshot source points. The head must show blue
                // within radius 8, and the cap any opaque pixel within radius 5.
                int headBlue = Near(tip, 8, true), capPixels = Near(cap, 5, false);
                Check(headBlue > 0 && capPixels > 0,
                    "015 actual GPU blue head and lower cap pixels " + label);
                var png = image.EncodeToPNG();
                var relative = "staff_quiet015/" + label + ".png";
                // The directory is created first so the nested `staff_quiet015` folder exists
                // before the write.
                string path = System.IO.Path.Combine(OutDir(), relative);
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                System.IO.File.WriteAllBytes(path, png);
                string hash;
                // The hash is the lowercase hex of the SHA-256 of the PNG bytes, with the dashes
                // from `BitConverter` removed.
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    hash = System.BitConverter.ToString(sha.ComputeHash(png))
                        .Replace("-", "").ToLowerInvariant();
                return new System.Collections.Generic.Dictionary<string, object> {
                    { "file", relative },
                    { "png_sha256", hash },
                    { "actual_head_blue_pixels", headBlue },
                    { "actual_lower_cap_pixels", capPixels },
                    { "raster", GearRasterObservation005(image, label, 0) },
                    { "size", new[] { 256, 256 } },
                    { "scope", "Actual GPU target of a forced zero-delta quiet visual state; not damage, genuine combat death or clock progression." } };
            }
            finally
            {
                // Runs after the returned dictionary, including the raster observation of `image`,
                // has been built, so the texture is destroyed only once it is no longer needed.
                RenderTexture.active = previous; Destroy(image);
            }
        }

        /// <summary>
        /// Runs the body by hand with a stack of iterators. A yielded `IEnumerator` is pushed and
        /// stepped here, and any other yielded value is passed up to the caller. The first
        /// exception, disposal error or depth overflow becomes a failed check and stops stepping.
        /// Remaining iterators are then disposed, and a drain receipt is written.
        /// </summary>
        private System.Collections.IEnumerator StaffQuietAliasVisual015()
        {
            // Only runs when this command-line flag is present.
            if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(),
                "--lightstorm-quiet-alias-visual015") < 0)
                yield break;
            var iterators = new System.Collections.Generic.Stack<System.Collections.IEnumerator>();
            var diagnostics = new System.Collections.Generic.List<string>();
            // The failure counter is recorded so the receipt can show failures before and after
            // the run.
            int priorFailures = failures;
            bool caughtFailure = false;
            iterators.Push(StaffQuietAliasVisualBody015());
            try
            {
                while (iterators.Count > 0 && !caughtFailure)
                {
                    var current = iterators.Peek();
                    bool advanced = false; object yielded = null;
                    try
                    {
                        // C# forbids `yield return` inside a try that has a catch, so the step is
                        // taken here and the yielded value is handed up outside the try.
                        advanced = current.MoveNext();
                        if (advanced) yielded = current.Current;
                    }
                    catch (System.Exception exception)
                    {
                        diagnostics.Add(exception.ToString());
                        Check(false, "STAFF_QUIET016 fixture exception closes safely: " + exception);
                        caughtFailure = true;
                    }
                    if (caughtFailure) break;
                    // A finished iterator is popped and disposed so its finally blocks run. The
                    // next loop then resumes its parent.
                    if (!advanced)
                    {
                        iterators.Pop();
                        try { if (current is System.IDisposable d) d.Dispose(); }
                        catch (System.Exception exception)
                        {
                            diagnostics.Add(exception.ToString());
                            Check(false, "STAFF_QUIET016 completed iterator disposal: " + exception);
                            caughtFailure = true;
                        }
                        continue;
                    }
                    var nested = yielded as System.Collections.IEnumerator;
                    if (nested != null)
                    {
                        // At most 16 iterators may be on the stack, so a nested yield at that
                        // depth fails instead of being pushed.
                        if (iterators.Count >= 16)
                        {
                            diagnostics.Add("Nested iterator depth bound16 exceeded");
                            Check(false, "STAFF_QUIET016 nested iterator depth bound");
                            caughtFailure = true;
                            break;
                        }
                        iterators.Push(nested);
                    }
                    else yield return yielded;
                }
            }
            finally
            {
                // Fully dispose every pending nested iterator and keep any
                // disposal exception as a retained failure.
                while (iterators.Count > 0)
                {
                    // Pending iterators are disposed top first, which runs the body's finally
                    // blocks that restore game state. Pop happens before `Dispose`, so a throwing
                    // dispose is recorded and the loop still empties the stack.
                    try { if (iterators.Pop() is System.IDisposable d) d.Dispose(); }
                    catch (System.Exception exception)
                    {
                        diagnostics.Add(exception.ToString());
                        Check(false, "STAFF_QUIET016 interrupted iterator disposal: " + exception);
                    }
                }
            }
            try
            {
                // `pending_iterators` is zero here, since the finally block empties the stack.
                string file = System.IO.Path.Combine(OutDir(), "staff_quiet016_drain.json");
                System.IO.File.WriteAllText(file, Json.Write(new System.Collections.Generic.Dictionary<
                    string, object> { { "pending_iterators", iterators.Count },
                    { "caught_failure", caughtFailure }, { "failures_before", priorFailures },
                    { "failures_after", failures }, { "errors", diagnostics },
                    { "forced_visual_fixture", true },
                    { "scope", "Caught diagnostic error is retained as FAIL; outer WalkCapture owns namespace/resource closure and exit1." } }));
            }
            catch (System.Exception exception)
            {
                // A failed receipt write becomes a failed check instead of an exception escaping
                // the coroutine.
                Check(false, "STAFF_QUIET016 drain receipt write: " + exception);
            }
        }

        /// <summary>
        /// Only runs inside the isolated staff walk fixture with the angela hero. It records game
        /// mode, bot, save flag, zoom, appearance, RNG and snapshots. It then captures 8 views × 2
        /// forced states × 2 looks, restores everything in nested finally blocks, verifies the
        /// restoration and writes the records.
        /// </summary>
        private System.Collections.IEnumerator StaffQuietAliasVisualBody015()
        {
            if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(),
                "--lightstorm-quiet-alias-visual015") < 0)
                yield break;
            // The trailing separator makes the prefix test match only paths inside the fixtures
            // folder, not a sibling folder whose name starts the same way.
            string fixtureRoot = System.IO.Path.GetFullPath(System.IO.Path.Combine(OutDir(), "fixtures"))
                + System.IO.Path.DirectorySeparatorChar;
            // Throws unless the prefs file lies under the fixtures root and the staff walk review
            // with the angela hero is active.
            if (!staffWalkReview030 || hero == null || hero.kind != "angela"
                || !System.IO.Path.GetFullPath(Prefs.FilePath).StartsWith(fixtureRoot,
                    System.StringComparison.OrdinalIgnoreCase))
                throw new System.InvalidOperationException(
                    "015 quiet modifier requires the existing isolated staff walk fixture");
            var actor = hero;
            var oldMode = mode; var oldBot = Controls.Bot;
            bool oldDirty = saveDirty; float oldZoom = zoomOverride;
            // A clone is kept so the later restore does not reuse an object changed during
            // sampling.
            var appearance = Json.Clone(Prefs.gearAppearance);
            bool defaultLook = actor.EquipmentAppearanceDefault001;
            string restoration = actor.QuietRestoration015(), invariants = actor.QuietInvariant015();
            string items = StorageOwned(actor), stats = StorageStats(actor);
            // The RNG state is recorded so every capture can show no random numbers were drawn.
            var random = UnityEngine.Random.state;
            var records = new System.Collections.Generic.List<object>();
            var scope = new Actor.QuietVisualScope015(actor);
            var before = actor.CompleteStaff029SnapshotForReview();
            string originalComposite = J.S(before, "source_composite_rgba_sha256", "");
            var owned = actor.CompleteStaff029SurfaceForReview;
            // The render target's entity id is recorded so each capture can show the same target
            // is still in use.
            string owner = owned != null ? owned.GetEntityId().ToString() : null;
            try
            {
                // The game is paused, the bot removed and the save flag cleared while states are
                // forced, and zoom is fixed at 230 before the camera is snapped.
                mode = GameMode.Pause; Controls.Bot = null; saveDirty = false;
                zoomOverride = 230; SnapCamera();
                Log("TEST015: forced hurt/death visual aliases on private existing actor; no damage, death callbacks, saves or clock advancement");
                foreach (string view in new[] { "S", "SW", "W", "NW", "N", "NE", "E", "SE" })
                    foreach (string state in new[] { "hurt", "death" })
                    {
                        // Resets to the recorded look before each sample, so `modules` reflects
                        // the original appearance selection.
                        actor.QuietDefaultWithoutSave015(defaultLook);
                        scope.Sample(state, view);
                        var restored = actor.CompleteStaff029SnapshotForReview();
                        string modules = Json.Write(J.Get(restored, "selected_role_modules"));
                        // Two captures per state: one with the default look and one with the
                        // recorded look.
                        foreach (bool useDefault in new[] { true, defaultLook })
                        {
                            actor.QuietDefaultWithoutSave015(useDefault);
                            actor.UpdateAnimation(0);
                            var shown = actor.CompleteStaff029SnapshotForReview();
                            string label = view + "_" + state + (useDefault ? "_default" : "_restored");
                            // When the recorded look is itself default, both captures would be
                            // labeled `_default`. The second, at an odd record count, is renamed
                            // `_restored` so its file name stays distinct.
                            if (useDefault == defaultLook && records.Count % 2 == 1) label = view + "_" + state + "_restored";
                            Check(actor.AnimDebug.StartsWith(state + "_" + view + " ", System.StringComparison.Ordinal),
                                "015 actual published quiet clip " + label);
                            Check(J.B(shown, "visible", false) && J.B(shown, "body_bound_owned_rt", false)
                                && J.B(shown, "outline_same_owned_rt", false)
                                && J.B(shown, "shadow_same_owned_rt", false)
                                && !J.B(shown, "separate_legs_visible", false),
                                "015 one full-staff owner visibly bound " + label);
                            Check(J.S(shown, "view", "") == view && J.S(shown, "catalog_source_view", "") == view
                                && J.I(shown, "bank", 0) == 0 && J.I(shown, "pose_row", 0) == 0,
                                "015 quiet alias settled source address " + label);
                            Check(actor.CompleteStaff029SurfaceForReview == owned
                                && owned != null && owned.GetEntityId().ToString() == owner,
                                "015 unchanged actual RT owner " + label);
                            Check(J.I(shown, "cap_source_pixels", 0) > 0,
                                "015 complete-pole source cap " + label);
                            // Invariants, storage, stats and RNG must all match the values
                            // captured before the loop.
                            Check(actor.QuietInvariant015() == invariants && StorageOwned(actor) == items
                                && StorageStats(actor) == stats && UnityEngine.Random.state.Equals(random),
                                "015 no physical/clock/stats/items/RNG progression " + label);
                            // Only for default-look captures: each role's selected image hash must
                            // equal its default hash.
                            if (useDefault)
                                foreach (var record in QuietSnapshotShape016.Roles(J.Get(shown, "selected_role_modules")))
                                    Check(J.S(record, "selected_logical_rgba_sha256", "")
                                        == J.S(record, "default_logical_rgba_sha256", ""),
                                        "015 default actual role restore " + label + "/" + J.S(record, "name", ""));
                            // Odd record counts mark the second capture of each pair, which must
                            // show the module selection recorded after sampling.
                            if (records.Count % 2 == 1)
                                Check(Json.Write(J.Get(shown, "selected_role_modules")) == modules,
                                    "015 original appearance selection restored " + label);
                            shown["forced_state"] = state; shown["requested_view"] = view;
                            shown["use_default_look"] = useDefault;
                            // The GPU readback is taken before the screenshot and is stored in the
                            // record itself.
                            shown["gpu"] = CaptureQuietGpu015(label, shown);
                            records.Add(shown);
                            yield return Shot("staff_quiet015_" + label, false, false);
                        }
                    }
            }
            finally
            {
                // The nested finally blocks ensure the scope is disposed and mode, bot, save flag
                // and zoom are restored even if the appearance restore throws.
                try
                {
                    Prefs.gearAppearance = J.Obj(appearance);
                    actor.RefreshEquipmentAppearance001();
                }
                finally
                {
                    try { scope.Dispose(); }
                    finally { mode = oldMode; Controls.Bot = oldBot; saveDirty = oldDirty; zoomOverride = oldZoom; }
                }
            }
            // These checks run only after every restore step.
            Check(actor.QuietRestoration015() == restoration, "015 all temporary forced fields and clocks restored");
            Check(J.S(actor.CompleteStaff029SnapshotForReview(), "source_composite_rgba_sha256", "") == originalComposite,
                "015 original complete-pole pose restored");
            // 8 views × 2 states × 2 captures = 32 records.
            Check(records.Count == 32, "015 exactly eight views times two forced quiet states times default/restored captures");
            string file = System.IO.Path.Combine(OutDir(), "staff_quiet015_records.json");
            System.IO.File.WriteAllText(file, Json.Write(new System.Collections.Generic.Dictionary<string, object> {
                { "records", records }, { "count", records.Count }, { "forced_visual_fixture", true },
                { "actual_damage_or_combat_death", false }, { "production_approved", false },
                { "scope", "Private zero-delta forced hurt/death visual coverage only; separate from genuine combat state acceptance." } }));
            Log("STAFF_QUIET015_CLOSED forced_visual_records=" + records.Count);
        }

        /// <summary>
        /// Setup order matters. The diagnostic route and test prefs file are chosen before any
        /// fixture or `Prefs.Load`, and fixtures may end setup early. Presentation and menu follow
        /// loading, and the route starts last, after `automated` is set.
        /// </summary>
        void InitializeGame()
        {
            // A second instance destroys its own object and stops, keeping the first as the
            // singleton.
            if (I != null && I != this) { Destroy(gameObject); return; }
            I = this;
            // With `vSyncCount` at 1, Unity paces frames to the display refresh rather than to
            // `targetFrameRate`.
            Application.targetFrameRate = 144;
            QualitySettings.vSyncCount = 1;
            string[] args = System.Environment.GetCommandLineArgs();
            // A false result stops startup before any prefs are loaded.
            if (!PlayerNamespaceBeforeLoad1549(args)) return;
            AnimationLightstormOwnerBridge019.Configure(args);
            DiagnosticRoute route = ResolveDiagnosticRoute(args, CreateDiagnosticRoutes());
            bool diagnostic = route != null;
            // Diagnostic runs switch to the test prefs file before anything is loaded.
            if (diagnostic) Prefs.UseTestFile();
            // A fixture that reports it took over ends startup here.
            if (BrowserGearFixture016.ConfigureBeforeLoad(this)) return;
            if (BrowserLegacyFixture026.ConfigureBeforeLoad(this)) return;
            BrowserNgFixture003.ConfigureBeforeLoad();
            if (!NgEarnedRestartConfigure019(args)) return;
            Prefs.Load();
            // Read after `Prefs.Load` so the chosen class comes from the loaded file.
            chosen = Prefs.chosenClass;
            PrepareCampaignStartupNotice003();
            InitializePresentation();
            ShowMenu();
            // Set after the menu is shown and before the route starts, so the route runs with
            // `automated` already set.
            automated = diagnostic;
            route?.Start(this, args);
        }
    }
}
