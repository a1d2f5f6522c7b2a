/*
 * Shares one atlas texture, loaded from Resources, among reference-counted leases. On first
 * Acquire the texture is loaded and checked against a fixed import contract, and every lease
 * raises the shared count. Each Dispose lowers the count, and the last one unloads the texture and
 * clears the shared entry so the next Acquire loads it again. Snapshot reports pages, leases and
 * capacity from that shared entry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    internal sealed class StaffResourceLease029 : IDisposable
    {
        internal const string Root = "characters/appearance/lightstorm/complete_staff028";
        /// <summary>
        /// This is the single entry shared by every live lease, and it is null while no lease holds
        /// the texture.
        /// </summary>
        private static Entry live;
        private Entry entry;
        internal Texture2D Texture { get { return entry == null ? null : entry.Texture; } }

        private StaffResourceLease029(Entry e) { entry = e; e.Count++; }
        internal static StaffResourceLease029 Acquire()
        {
            if (live == null)
            {
                Texture2D data = Resources.Load<Texture2D>(Root + "/parts");
                // If the import checks throw, the freshly loaded texture is unloaded before
                // rethrowing, and live stays null.
                try
                {
                    Debug.Log("STAFF_RESOURCE031_IMPORT " + LightstormCompleteCatalog029.ImportDescriptor031(data));
                    LightstormCompleteCatalog029.Need(data && data.width == 2048 && data.height == 1024 && data.mipmapCount == 1 && data.format == TextureFormat.RGBA32 && !data.isReadable && data.filterMode == FilterMode.Bilinear && data.wrapMode == TextureWrapMode.Clamp && TextureDataColour014.PaintedSrgb(data), "Complete staff imported atlas contract changed: " + LightstormCompleteCatalog029.ImportDescriptor031(data));
                    live = new Entry { Texture = data };
                }
                catch { if (data) { Resources.UnloadAsset(data); } throw; }
            }
            // An entry that already exists is checked again in case its texture was destroyed
            // elsewhere.
            LightstormCompleteCatalog029.Need(live.Texture, "Complete staff leased texture was invalidated");
            return new StaffResourceLease029(live);
        }
        /// <summary>
        /// The capacity is the byte size of the required 2048×1024 RGBA32 atlas: 2048 × 1024 × 4 =
        /// 8388608.
        /// </summary>
        internal static Dictionary<string, object> Snapshot() { Dictionary<string, object> s = new Dictionary<string, object>(); s.Add("pages", live == null ? 0 : 1); s.Add("leases", live == null ? 0 : live.Count); s.Add("capacity", live == null ? 0L : 8388608L); return s; }
        public void Dispose()
        {
            // A second Dispose on the same lease does nothing, because entry was cleared the first
            // time.
            if (entry == null) { return; }
            Entry release = entry; entry = null;
            if (--release.Count == 0)
            {
                // The texture is cleared only if this entry is still the live one, so a newer live
                // entry is left alone.
                if (ReferenceEquals(live, release)) { live = null; }
                if (release.Texture) { Resources.UnloadAsset(release.Texture); }
                release.Texture = null;
            }
        }
        private sealed class Entry { internal Texture2D Texture; internal int Count; }
    }
}
