/*
 * Runs the safe-hub mode: entering and leaving the three hub sites, building the hub stage,
 * routing service pickups to their menus and keeping vendor stock. It also ticks a separate
 * guardian figure that appears during play. Prefs.gateway holds the shared state across these
 * methods: hub_site, hub_active, hub_return (where the campaign resumes) and vendors (stock keyed
 * by hero and stage). EnterHaven writes hub_return before BuildHavenStage replaces the level and
 * hero, and LeaveHaven reads hub_return back before BuildStage. Both methods take a hero snapshot
 * before the rebuild and restore it after, so gear and life carry across.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    public partial class Game
    {
        /// <summary>
        /// Called each frame with the frame time. It creates the field when none exists, or removes
        /// it as soon as GuardianFieldWanted027 turns false, and otherwise animates it and fires
        /// its timed effects while in Play mode.
        /// </summary>
        internal void TickGuardianField027(float dt)
        {
            if (guardianRoot027 == null)
            {
                // After spawning, the method returns, so animation and pulses start on the next
                // tick.
                if (mode == GameMode.Play && GuardianFieldWanted027) SpawnGuardianField027();
                return;
            }
            if (!GuardianFieldWanted027) { LeaveGuardianField027(); return; }
            if (mode != GameMode.Play) return;
            SpriteSet set = SpriteLibrary.Get("lyra");
            // The idle clip is picked for the direction from the guardian toward the boss. A
            // missing or empty clip for that direction leaves the previously cached clip in use
            // rather than clearing it.
            Clip idle = set.Get("idle", Dirs.Names[V.DirIndex(boss.Position - guardianAt027)]);
            if (idle != null && idle.frames != null && idle.frames.Length != 0) guardianIdle027 = idle;
            guardianClock027 += dt;
            if (guardianIdle027 != null && guardianIdle027.frames != null && guardianIdle027.frames.Length != 0)
                guardianBody027.sprite = guardianIdle027.frames[(int)(guardianClock027 * Mathf.Max(1f, guardianIdle027.fps)) % guardianIdle027.frames.Length];
            // The glow alpha swings between 0.1 and 0.6 around 0.35, and a full cycle of sin(4t)
            // takes about 1.57 s.
            guardianGlow027.color = V.A(V.Hex("60e2d4", 1f), 0.35f + 0.25f * Mathf.Sin(guardianClock027 * 4f));
            guardianPulse027 -= dt;
            if (guardianPulse027 <= 0f && mode == GameMode.Play)
            {
                // Once the first pulse has fired, later pulses follow every 1.4 s. The first comes
                // 0.2 s after spawn, because SpawnGuardianField027 seeds the timer with that
                // value.
                guardianPulse027 = 1.4f;
                Burst(guardianAt027 + new Vector2(18f, 40f), 34f, V.Hex("60e2d4", 1f), 0.3f, 3, 0f, false, false);
            }
            // When maxHp is zero the ratio is treated as full health, so no line can fire.
            float ratio = boss.maxHp > 0f ? boss.hp / boss.maxHp : 1f;
            if ((guardianLines027 == 0 && ratio < 0.66f) || (guardianLines027 == 1 && ratio < 0.33f))
                Comms("lyra", GuardianArchitectLines027[guardianLines027++], 0f);
        }

        private void SpawnGuardianField027()
        {
            // The guardian is placed on the far side of the hero from the boss. If the two stand
            // within one unit of each other, the direction falls back to the left.
            Vector2 away = hero.Position - boss.Position;
            if (away.sqrMagnitude < 1f) away = Vector2.left;
            // The target is 170 units out along that direction and 30 units up, snapped to a
            // walkable point.
            guardianAt027 = world.NearestWalkable(hero.Position + away.normalized * 170f + new Vector2(0f, 30f), 12f);
            guardianRoot027 = new GameObject("GuardianField027Lyra");
            guardianRoot027.transform.SetParent(transform, false);
            guardianRoot027.transform.position = guardianAt027;
            SpriteRenderer shadow = Art.Renderer(guardianRoot027.transform, "Shadow", Art.Glow, Art.SpriteMat, -30990);
            shadow.color = new Color(0f, 0f, 0f, 0.65f);
            Art.Fit(shadow, new Vector2(70f, 26f));
            guardianGlow027 = Art.Renderer(guardianRoot027.transform, "RackGlow", Art.Glow, Art.AdditiveMat, -30988);
            Art.Fit(guardianGlow027, new Vector2(120f, 48f));
            SpriteSet set = SpriteLibrary.Get("lyra");
            guardianIdle027 = set.Get("idle", Dirs.Names[V.DirIndex(boss.Position - guardianAt027)]);
            Sprite first = guardianIdle027 != null && guardianIdle027.frames != null && guardianIdle027.frames.Length != 0 ? guardianIdle027.frames[0] : null;
            guardianBody027 = Art.Renderer(guardianRoot027.transform, "Lyra", first, Art.CharacterMat, Depth.Of(guardianAt027.y));
            // The body takes the sprite set's scale, so any other sprite set used here must carry
            // a matching scale.
            guardianBody027.transform.localScale = Vector3.one * set.scale;
            guardianClock027 = 0f;
            guardianPulse027 = 0.2f;
            // Timers and the line counter are reset, so a field that is removed and spawned again
            // replays both boss-health lines.
            guardianLines027 = 0;
            Burst(guardianAt027 + new Vector2(0f, 40f), 60f, V.Hex("60e2d4", 1f), 0.45f, 4, 0f, false, false);
        }

        private void LeaveGuardianField027()
        {
            // With no field this does nothing, so it is harmless to call repeatedly.
            if (guardianRoot027 == null) return;
            // The exit burst is skipped when no world exists, but the root is still destroyed.
            if (world != null) Burst(guardianAt027 + new Vector2(0f, 40f), 60f, V.Hex("60e2d4", 1f), 0.45f, 4, 0f, false, false);
            Destroy(guardianRoot027);
            guardianRoot027 = null;
        }

        public bool InHaven { get; private set; }

        /// <summary>
        /// Any HavenSite value other than "lookout" or "capital" reads as the Arlington title.
        /// </summary>
        public string HavenTitle
        {
            get
            {
                if (HavenSite == "lookout") return "Breakline Lookout";
                if (HavenSite == "capital") return "Capital Refuge";
                return "Arlington Haven";
            }
        }

        /// <summary>
        /// Any one of these conditions unlocks the capital. EnterHaven sets capital_found whenever
        /// a non-Arlington site is entered, so that alone keeps the capital open afterwards.
        /// </summary>
        public bool CapitalAvailable =>
            EndgamePreview.Active || J.B(Prefs.gateway, "capital_found", false) || stage >= 3 || Prefs.campaignComplete || (chosen == "codebreaker" && Prefs.fullCampaignCompleted);

        /// <summary>
        /// Each site's layout is loaded on first use and cached in its own field, so later reads
        /// reuse the same dictionary.
        /// </summary>
        private Dictionary<string, object> HavenLayout
        {
            get
            {
                if (HavenSite == "lookout") return lookoutLayout ?? (lookoutLayout = Json.Load("campaign/lookout_hub"));
                if (HavenSite == "capital") return capitalLayout ?? (capitalLayout = Json.Load("campaign/capital_hub"));
                return havenLayout ?? (havenLayout = Json.Load("campaign/arlington_haven"));
            }
        }

        /// <summary>
        /// Blocks hub travel while in the hub or another activity, during an encounter, or while
        /// any enemy is alive.
        /// </summary>
        public bool CanTravelToHaven => !InHaven && !InDeadnet && !InSlam && !encounterActive && Enemies().Count == 0;

        /// <summary>
        /// When restoring is true it reopens the hub from saved state and skips the safety check.
        /// Otherwise it records where the hero stands so LeaveHaven can return there. An explicit
        /// site wins; otherwise a restore uses the saved hub_site, and a fresh visit goes to
        /// Arlington.
        /// </summary>
        public void EnterHaven(bool restoring = false, string site = null)
        {
            if (InHaven || hero == null) return;
            if (EndgamePreview.Active)
            {
                VisitPreviewHub(site ?? (restoring ? J.S(Prefs.gateway, "hub_site", "arlington") : "arlington"));
                return;
            }
            string target = site ?? (restoring ? J.S(Prefs.gateway, "hub_site", "arlington") : "arlington");
            // The capital gate applies to every target other than "arlington", the lookout
            // included.
            if (target != "arlington" && !CapitalAvailable) { Toast("The Capital relay opens after The Purge Route"); return; }
            if (!restoring && !CanTravelToHaven) { Toast("Reach safety before travelling to Arlington Haven"); return; }
            Dictionary<string, object> returnPoint;
            if (!restoring)
            {
                // The fresh return point stores the stage, encounter index, boss flag, position as
                // an [x, y] list and the checkpoint data. LeaveHaven reads these same keys back.
                returnPoint = new Dictionary<string, object>();
                returnPoint["stage"] = stage;
                returnPoint["encounter"] = encounter;
                returnPoint["boss_defeated"] = bossDefeated;
                returnPoint["position"] = new List<object> { hero.Position.x, hero.Position.y };
                returnPoint["con_spawns2976"] = conSpawns;
                returnPoint["con_cells3034"] = ConCellsSave3034();
            }
            else returnPoint = J.Obj(Prefs.gateway, "hub_return");
            // The snapshot and life are captured before BuildHavenStage, which creates a new Hero
            // component; they are reapplied to that new hero afterwards.
            Dictionary<string, object> snapshot = hero.Snapshot();
            float hp = hero.hp;
            InHaven = true;
            // Unknown targets fall back to "arlington", so HavenSite holds only one of three
            // values.
            HavenSite = target == "lookout" ? "lookout" : target == "capital" ? "capital" : "arlington";
            Prefs.gateway["hub_site"] = HavenSite;
            if (HavenSite != "arlington") Prefs.gateway["capital_found"] = true;
            Prefs.gateway["hub_active"] = true;
            Prefs.gateway["hub_return"] = returnPoint;
            BuildHavenStage();
            hero.Restore(snapshot);
            // Life is carried over but capped at the rebuilt hero's maximum.
            hero.hp = Mathf.Min(hp, hero.maxHp);
            EnterPlay();
            SaveLoadout(true);
            Toast(HavenTitle.ToUpperInvariant() + " • Sanctuary established");
            HubArrival(restoring);
            SideOpArrivalNotice();
        }

        /// <summary>
        /// Tears down the current level and builds the hub in its place: fresh roots, world, hero
        /// and lighting, then one service pickup per layout entry. It also resets the encounter
        /// fields so the hub holds no active fight.
        /// </summary>
        private void BuildHavenStage()
        {
            ClearLevel();
            levelRoot = new GameObject("Level").transform;
            actorsRoot = new GameObject("Actors").transform;
            actorsRoot.SetParent(levelRoot, false);
            combatRoot = new GameObject("Combat").transform;
            combatRoot.SetParent(levelRoot, false);
            // An empty chapter with zero reward density and no beats leaves the hub with no
            // campaign progression.
            chapter = new Dictionary<string, object> { ["reward_density"] = 0f };
            beats = new List<object>();
            GameObject worldObject = new GameObject("World");
            worldObject.transform.SetParent(levelRoot, false);
            world = worldObject.AddComponent<World>();
            world.BuildHaven(HavenLayout);
            GameObject heroObject = new GameObject("Hero");
            heroObject.transform.SetParent(actorsRoot, false);
            hero = heroObject.AddComponent<Hero>();
            // The layout's spawn is used if present; otherwise the fixed spawn (35, 57) is
            // converted and snapped to a walkable point.
            Vector2 spawn = J.Has(HavenLayout, "spawn") ? J.V2(J.Get(HavenLayout, "spawn")) : new Vector2(35f, 57f);
            hero.Position = world.NearestWalkable(Iso.World(spawn), 0f);
            hero.Setup(this, chosen);
            // Hub lighting starts from the stage-0 look. The capital replaces the ambient, fog and
            // zone colours, and the lookout replaces only the ambient.
            StageLook look = StageLook.For(0);
            if (HavenSite == "capital")
            {
                look.ambient = new Color(0.75f, 0.8f, 0.9f);
                look.fog = new Color(0.045f, 0.075f, 0.11f, 0.1f);
                look.zoneColor = new Color(0.8f, 0.92f, 1f);
            }
            else if (HavenSite == "lookout") look.ambient = new Color(0.5f, 0.57f, 0.65f);
            presentation.look = look;
            Atmosphere.Create(levelRoot, hero.transform, look);
            // Only Arlington gets world dressing; the other sites keep just their layout.
            if (HavenSite == "arlington") world.Dress(0, 7341, look, null);
            world.AddLights(look);
            // A companion exists only when the chosen hero is "angela"; otherwise it is set to
            // null.
            companion = chosen == "angela" ? Companion.Create(this, hero, actorsRoot) : null;
            encounter = 0;
            encounterActive = false;
            bossDefeated = false;
            wavesLeft = 0;
            role = "";
            var services = new List<object>(J.Arr(HavenLayout, "services"));
            // Endgame services are added only after the campaign is completed.
            if (Prefs.fullCampaignCompleted || Prefs.campaignComplete) services.AddRange(J.Arr(HavenLayout, "endgame_services"));
            foreach (object entry in services)
            {
                Dictionary<string, object> service = J.Obj(entry);
                string key = "hub_" + J.S(service, "key", "");
                // Default roles come from the key. Four keys map to a person; any key with a
                // person gets no prop. Otherwise "briefing" gets map_table, "travel", "deadnet"
                // and "slam" get comms, and everything else gets freight. The layout's "person"
                // and "prop" values override these defaults.
                string person = key == "hub_healer" ? "medic" : key == "hub_weapons" ? "eli" : key == "hub_supplies" ? "mara" : key == "hub_storage" ? "quartermaster" : "";
                string prop = person.Length > 0 ? "" : key == "hub_briefing" ? "map_table" : key == "hub_travel" || key == "hub_deadnet" || key == "hub_slam" ? "comms" : "freight";
                person = J.S(service, "person", person);
                prop = J.S(service, "prop", prop);
                // Outside Arlington, props are prefixed with "capital:", so travel at the capital
                // becomes "capital:comms". Person-only services keep an empty prop unless the
                // layout sets one.
                if (HavenSite != "arlington" && prop.Length > 0) prop = "capital:" + prop;
                Vector2 at = world.NearestWalkable(Iso.World(J.V2(J.Get(service, "at"))), 0f);
                // The travel point is retitled in preview mode; every other title passes through
                // SideOpServiceTitle.
                string title = EndgamePreview.Active && key == "hub_travel" ? "HUB TRANSIT" : SideOpServiceTitle(key, J.S(service, "title", ""));
                pickups.Add(Pickup.CreateService(this, actorsRoot, at, key, title, person, prop));
            }
            if (HavenSite == "lookout") AddLookoutHeroes();
            objective = HavenObjective();
            hud.ClearComms();
            SnapCamera();
        }

        /// <summary>
        /// The order of checks matters. Preview text wins, and the lookout keeps its training
        /// objective even after the campaign is completed.
        /// </summary>
        private string HavenObjective()
        {
            if (EndgamePreview.Active) return "ENDGAME TEST / " + HavenTitle + " / Services and activity gates";
            if (HavenSite == "lookout") return "Train, gear up or meet the team";
            if (Prefs.fullCampaignCompleted || Prefs.campaignComplete) return "Deadnet and Server Slam gates / " + HavenTitle;
            if (HavenSite == "capital") return "Meet the Breakline at the lookout; Sam keeps both hubs connected";
            return "Vendors, healing, storage and campaign transit";
        }

        /// <summary>
        /// Returns from the hub to the campaign stage saved in hub_return. It rebuilds that stage,
        /// restores the hero and its progress there, and moves the hero back to the recorded spot.
        /// </summary>
        public void LeaveHaven()
        {
            if (!InHaven) return;
            if (EndgamePreview.Active) { ReturnPreviewLobby(); return; }
            // Any running lookout practice is ended before the hero is snapshotted.
            FinishLookoutPractice(false);
            Dictionary<string, object> snapshot = hero.Snapshot();
            float hp = hero.hp;
            Dictionary<string, object> returnPoint = J.Obj(Prefs.gateway, "hub_return");
            InHaven = false;
            Prefs.gateway["hub_active"] = false;
            // The saved stage is clamped to 0–5 before BuildStage uses it.
            stage = Mathf.Clamp(J.I(returnPoint, "stage", stage), 0, 5);
            BuildStage();
            hero.Restore(snapshot);
            hero.hp = Mathf.Min(hp, hero.maxHp);
            // The encounter is clamped against beats, which are only known after BuildStage, so
            // this must come after the rebuild.
            encounter = Mathf.Clamp(J.I(returnPoint, "encounter", 0), 0, beats.Count);
            bossDefeated = J.B(returnPoint, "boss_defeated", false);
            // The larger of the current and saved spawn counters is kept, so the counter never
            // moves backward.
            conSpawns = Mathf.Max(conSpawns, J.I(returnPoint, "con_spawns2976", 0));
            ConCellsLoad3034(J.Arr(returnPoint, "con_cells3034"));
            ResumeCheckpoint2976();
            ResumeOwedBossDefeat3114();
            List<object> position = J.Arr(returnPoint, "position");
            // The position is restored only when exactly two coordinates were saved; otherwise the
            // hero stays where BuildStage placed it.
            if (position.Count == 2) hero.Position = world.NearestWalkable(new Vector2(J.F(position[0], 0f), J.F(position[1], 0f)), 0f);
            companion?.Teleport(hero.Position);
            objective = encounter >= beats.Count ? "Enter the campaign portal" : Instruction(encounter);
            // Once every beat is done, a portal is dropped at the last zone if none exists, so the
            // player always has a way forward.
            if (encounter >= beats.Count && PortalPickup() == null)
                Drop(Iso.World(world.zones[world.zones.Count - 1].at), "portal", 0, null, default(Vector2?));
            SnapCamera();
            EnterPlay();
            SaveLoadout(true);
        }

        /// <summary>
        /// Strips the "hub_" prefix and dispatches to the matching menu. Unknown service names do
        /// nothing.
        /// </summary>
        public void UseService(Pickup point)
        {
            if (!InHaven) return;
            string service = point.key.Replace("hub_", "");
            // During lookout practice only training, simulation, capital and travel stay usable.
            if (LookoutPractice && service != "training" && service != "simulation" && service != "capital" && service != "travel")
            {
                Toast("Use a training console to stop the current session");
                return;
            }
            // Preview-mode handling gets first refusal on every service.
            if (UsePreviewHubService(service)) return;
            // A "hero_" service talks to the hero named by the rest of the key, for example
            // "hero_x" talks to "x".
            if (service.StartsWith("hero_")) { LookoutTalk(service.Substring(5), 0); return; }
            switch (service)
            {
                case "lookout": SwitchHaven("lookout"); return;
                case "capital": SwitchHaven("capital"); return;
                case "training": LookoutPracticeMenu(false); return;
                case "simulation": LookoutPracticeMenu(true); return;
                case "intel": LookoutIntel(); return;
                case "lounge": LookoutLounge(); return;
                case "relay": CapitalRelayMenu(); return;
                case "healer": ClinicMenu(); return;
                case "weapons":
                case "supplies": VendorMenu(service); return;
                case "style": StyleMenu(); return;
                case "storage":
                    // When the side-op storage menu takes over, the break skips the default
                    // inventory view.
                    if (SideOpStorageMenu()) break;
                    ShowInventory();
                    Toast(HavenTitle + " vault • your personal stored equipment");
                    return;
                case "travel": TravelMenu(); return;
                case "briefing": BriefingMenu(); return;
                case "deadnet": menus.ShowEndgame(); return;
                case "slam": ShowSlamMenu(); break;
            }
        }

        private void ClinicMenu()
        {
            // SideOpOffers may append extra entries before the panel is shown.
            var options = new List<(string, Action)> { ("REST AND REFILL / FREE", () => { HavenHeal(); Resume(); }), ("LEAVE", Resume) };
            SideOpOffers(options, "medic");
            menus.ShowPanel("FIELD CLINIC / DR. VALE", "Restore your life, clear harmful effects and refill your potion belt at no cost.", options, "medic", 0, 200f);
        }

        /// <summary>
        /// Restores the hero fully and saves at once. The resource is set to 100 for every kind
        /// except "codebreaker", which keeps its current value.
        /// </summary>
        private void HavenHeal()
        {
            hero.hp = hero.maxHp;
            hero.potions = hero.maxPotions;
            hero.burning = 0f;
            hero.stagger = 0f;
            if (hero.kind != "codebreaker") hero.resource = 100f;
            SaveLoadout(true);
            sound.Play("loot");
            Toast("RESTORED • Health and potion belt full");
        }

        /// <summary>
        /// Returns the vendor stock for the current hero and the stage saved in hub_return, keyed
        /// like "lyra:2". If no stock is saved, it generates five items. Any item below the current
        /// minimum rarity is upgraded, and the result is saved back on every call.
        /// </summary>
        private List<Item> VendorStock()
        {
            Dictionary<string, object> vendors = J.Obj(Prefs.gateway, "vendors");
            // The vendors dictionary is stored in gateway when missing, so later writes through
            // SaveStock land in saved data.
            if (!Prefs.gateway.ContainsKey("vendors")) Prefs.gateway["vendors"] = vendors;
            int returnStage = J.I(J.Obj(Prefs.gateway, "hub_return"), "stage", stage);
            string key = chosen + ":" + returnStage.ToString();
            var stock = new List<Item>();
            foreach (object data in J.Arr(vendors, key))
            {
                Item item = Item.FromData(data);
                if (item != null) stock.Add(item);
            }
            int minRarity = ItemCatalog.MinimumRarity(returnStage, hero.level);
            // For example, item level is stage × 5 + 3, clamped to 1–30: stage 2 gives 13, stage 5
            // gives 28.
            int itemLevel = Mathf.Clamp(returnStage * 5 + 3, 1, 30);
            if (stock.Count == 0)
            {
                string[] kinds = ItemCatalog.LootKinds(chosen);
                // Generated stock cycles through the loot kinds. The first three items use rarity
                // at least 1 and the last two at least 2, each raised to minRarity if that is
                // higher.
                for (int k = 0; k < 5; k++)
                    stock.Add(ItemCatalog.Make(kinds[k % kinds.Length], Mathf.Max(minRarity, k < 3 ? 1 : 2), false, chosen, itemLevel, hero.level));
            }
            for (int i = 0; i < stock.Count; i++)
                if (stock[i].rarity < minRarity) stock[i] = ItemCatalog.Make(stock[i].kind, minRarity, false, chosen, itemLevel, hero.level);
            SaveStock(stock);
            return stock;
        }

        private void SaveStock(List<Item> stock)
        {
            var data = new List<object>();
            foreach (Item item in stock) data.Add(item.ToData());
            Dictionary<string, object> vendors = J.Obj(Prefs.gateway, "vendors");
            // The key must match the one VendorStock reads. Both use the stored stage without
            // clamping.
            vendors[chosen + ":" + J.I(J.Obj(Prefs.gateway, "hub_return"), "stage", stage).ToString()] = data;
            Prefs.gateway["vendors"] = vendors;
        }

        /// <summary>
        /// Rarity is clamped to 0–5, so VendorPrices must have six entries.
        /// </summary>
        private static int Price(Item item) => VendorPrices[Mathf.Clamp(item.rarity, 0, 5)];

        private void VendorMenu(string kind)
        {
            // The first two options are fixed, and SideOpOffers may add more for the matching
            // vendor before stock is listed.
            var options = new List<(string, Action)> { ("RETURN TO TOWN", Resume), ("STORAGE UPGRADES", () => VendorStorageUpgrades(kind)) };
            SideOpOffers(options, kind == "weapons" ? "eli" : "mara");
            if (kind == "weapons")
            {
                foreach (Item stockItem in VendorStock())
                {
                    Item offered = stockItem;
                    // Each option captures its own item, so picking an entry buys exactly that
                    // item.
                    options.Add((offered.name + " / " + ItemCatalog.RarityNames[Mathf.Clamp(offered.rarity, 0, 5)] + " / " + Price(offered).ToString() + " GOLD", () => VendorBuy(kind, offered)));
                }
            }
            else options.Add(("REFILL POTION BELT / 25 GOLD", () => VendorRefillPotions(kind)));
            // Only backpack items are offered, iterated over a copy.
            foreach (Item item in new List<Item>(hero.backpack))
            {
                Item sold = item;
                // For example, a sale pays a quarter of the price with a floor of 5 gold: a price
                // of 30 pays 7, and a price of 12 pays 5.
                options.Add(("SELL " + sold.name + " / " + Mathf.Max(5, Price(sold) / 4).ToString() + " GOLD", () => VendorSell(kind, sold)));
            }
            menus.ShowPanel(kind == "weapons" ? "ELI / FIELD EQUIPMENT" : "MARA / SUPPLIES", "Gold: " + hero.gold.ToString() + "\nClass-compatible stock persists until the next chapter. Only backpack items can be sold here.", options, kind == "weapons" ? "eli" : "mara", 0, 200f);
        }

        // A bought item leaves the persisted stock; gold is taken only once the backpack accepts it.
        private void VendorBuy(string kind, Item item)
        {
            int price = Price(item);
            if (hero.gold < price) { sound.Play("denied"); Toast("Not enough gold"); }
            else if (!hero.AddItem(item)) { sound.Play("denied"); Toast("No backpack space"); }
            else
            {
                hero.gold -= price;
                var stock = VendorStock();
                stock.RemoveAll(stocked => stocked.uid == item.uid);
                SaveStock(stock);
                SaveLoadout(true);
                sound.Play("loot");
            }
            // The menu is rebuilt after every attempt, so gold and stock lists stay current.
            VendorMenu(kind);
        }

        private void VendorSell(string kind, Item item)
        {
            // Gold is paid only if the hero actually removed the item.
            if (hero.SellItem(item.uid))
            {
                hero.gold += Mathf.Max(5, Price(item) / 4);
                SaveLoadout(true);
                sound.Play("loot");
            }
            VendorMenu(kind);
        }

        private void VendorRefillPotions(string kind)
        {
            // A full belt is checked first, so it is never charged. The refill costs a flat 25
            // gold however many potions are missing.
            if (hero.potions >= hero.maxPotions) Toast("Potion belt already full");
            else if (hero.gold < 25) { sound.Play("denied"); Toast("Not enough gold"); }
            else
            {
                hero.gold -= 25;
                hero.potions = hero.maxPotions;
                SaveLoadout(true);
                sound.Play("loot");
            }
            VendorMenu(kind);
        }

        private void VendorStorageUpgrades(string kind) { menus.ShowStorageUpgrades(() => VendorMenu(kind)); }

        /// <summary>
        /// Lists each style slot with an option to clear it and every catalogue entry for that
        /// slot. Each choice reapplies the style, saves and reopens this menu.
        /// </summary>
        private void StyleMenu()
        {
            var options = new List<(string, Action)> { ("RETURN TO TOWN", Resume) };
            SideOpOffers(options, "mix");
            foreach (string slot in StyleCatalog.Slots)
            {
                string selected = StyleCatalog.Selected(chosen, slot);
                // A reset option appears only for slots with a current selection.
                if (selected.Length > 0)
                {
                    string s = slot;
                    options.Add(("USE DEFAULT " + slot.ToUpperInvariant(), () =>
                    {
                        StyleCatalog.Clear(chosen, s);
                        hero.ApplyStyle();
                        SaveLoadout(true);
                        StyleMenu();
                    }));
                }
                foreach (Dictionary<string, object> entry in StyleCatalog.Entries(chosen))
                {
                    if (J.S(entry, "slot", "") != slot) continue;
                    string id = J.S(entry, "id", "");
                    // The label suffix priority is EQUIPPED, then OWNED, then the earning source,
                    // then the gold cost.
                    string label = J.S(entry, "name", "") + " / " + J.S(entry, "description", "") + (selected == id ? " / EQUIPPED" : StyleCatalog.Owns(chosen, id) ? " / OWNED" : J.Has(entry, "source") ? " / " + StyleCatalog.SourceLabel(J.S(entry, "source", "")) : " / " + J.I(entry, "cost", 0).ToString() + " GOLD");
                    options.Add((label, () =>
                    {
                        // Owned entries are equipped, source-only entries just report where they
                        // are earned, and others are bought, which fails when gold is short.
                        if (StyleCatalog.Owns(chosen, id)) StyleCatalog.Equip(chosen, id);
                        else if (J.Has(entry, "source")) Toast("Earned from " + StyleCatalog.SourceLabel(J.S(entry, "source", "")).ToLowerInvariant());
                        else if (!StyleCatalog.Purchase(hero, id)) Toast("Not enough gold");
                        hero.ApplyStyle();
                        SaveLoadout(true);
                        StyleMenu();
                    }));
                }
            }
            menus.ShowPanel("MIX / STYLE ATELIER", "Gold: " + hero.gold.ToString() + "\nAttire, skill effects and footwork signals change appearance only. Your build and item stats stay the same.", options, "mara", 0, 200f);
        }

        /// <summary>
        /// The stage is clamped to 0–5 to index StageNames. The lookout offers an exit to the
        /// capital. When the capital is open, Arlington offers the capital and any other site
        /// offers Arlington, so the lookout can show both.
        /// </summary>
        private void TravelMenu()
        {
            if (EndgamePreview.Active) { ShowPreviewHubTransit(); return; }
            int returnStage = Mathf.Clamp(J.I(J.Obj(Prefs.gateway, "hub_return"), "stage", stage), 0, 5);
            string stageName = GameData.StageNames[returnStage];
            var options = new List<(string, Action)> { ("RETURN TO " + stageName.ToUpperInvariant(), LeaveHaven) };
            if (HavenSite == "lookout") options.Add(("EXIT TO CAPITAL REFUGE", () => SwitchHaven("capital")));
            if (CapitalAvailable)
                options.Add((HavenSite == "arlington" ? "TRAVEL TO CAPITAL REFUGE" : "TRAVEL TO ARLINGTON HAVEN", () => SwitchHaven(HavenSite == "arlington" ? "capital" : "arlington")));
            if (Prefs.fullCampaignCompleted || Prefs.campaignComplete) options.Add(("ENDGAME OPERATIONS", OperationsMenu));
            options.Add(("HUB GUIDE / VENDORS & PURPOSE", ShowHubGuide));
            options.Add(("STAY IN " + HavenTitle.ToUpperInvariant(), Resume));
            // The speaking portrait switches to "eli" when the chosen hero is "lyra".
            menus.ShowPanel("SAFEHOUSE TRANSIT / TEAM CHANNEL", "Return to " + stageName + " where you left. The next chapter opens through that chapter's boss exit.", options, chosen == "lyra" ? "eli" : "lyra", 0, 200f);
        }

        private void OperationsMenu()
        {
            if (EndgamePreview.Active) { PreviewHubOperations(); return; }
            // The level note is added only for ineligible heroes; the activity options are listed
            // either way.
            string levelNote = EndgameAccount.Eligible(hero) ? "" : "\n\nReach level 30 with this hero to launch endgame activities.";
            menus.ShowPanel(HavenTitle.ToUpperInvariant() + " / ENDGAME OPERATIONS", "The city is safe. The war with Fennoria continues. Choose an activity or use the hub gates." + levelNote, new List<(string, Action)>
            {
                ("THE DEADNET / CHOOSE DEPTH", menus.ShowEndgame),
                ("SERVER SLAM / ARENA UPLINK", ShowSlamMenu),
                ("OVERCLOCK / FORGE / RECORDS", menus.ShowEndgame),
                ("RETURN TO CAMPAIGN LOCATION", LeaveHaven),
                ("BACK", Resume)
            }, "eli", 0, 200f);
        }

        private void BriefingMenu()
        {
            if (EndgamePreview.Active) { PreviewHubOperations(); return; }
            // After the campaign, the panel shows endgame totals and up to five news lines, then
            // returns without showing the campaign briefing.
            if (Prefs.fullCampaignCompleted || Prefs.campaignComplete)
            {
                Dictionary<string, object> account = EndgameAccount.Data();
                menus.ShowPanel(HavenTitle.ToUpperInvariant() + " / WAR OPERATIONS", "Chaos is dead. We saved the city. Fennoria is still expanding beyond it.\n\nDeadnet: free captive profiles and destroy active enemy nodes.\nServer Slam: intercept Fennoria assault forces before they reach the city.\n\n" + J.I(account, "recovered_profiles", 0).ToString() + " profiles restored / " + J.I(account, "contained_rounds", 0).ToString() + " attack rounds contained.\n\n" + string.Join("\n", StoryArcs.RefugeNews(5, true)), new List<(string, Action)>
                {
                    ("CHOOSE ENDGAME ACTIVITY", OperationsMenu),
                    ("HUB GUIDE / VENDORS & PURPOSE", ShowHubGuide),
                    ("RETURN TO TOWN", Resume)
                }, "eli", 0, 200f);
                return;
            }
            int returnStage = Mathf.Clamp(J.I(J.Obj(Prefs.gateway, "hub_return"), "stage", stage), 0, 5);
            // The intro depends on the site first, then on the chosen hero, and only the latest
            // news entry is appended.
            string intro = HavenSite != "arlington" ? "The Breakline runs its main watch from the DC lookout. Field armory, Sweatbox gaming rigs and the city watch floor share one roof. " : chosen == "lyra" ? "NightFire scouts the route, Lightstorm tracks Reality Bleed, and Darius protects the evacuees while you take point. " : "Lyra keeps the route open from her home command room. ";
            List<string> news = StoryArcs.RefugeNews(returnStage, false);
            menus.ShowPanel(HavenTitle.ToUpperInvariant() + " / OPERATIONS", intro + "Trade, rest at the clinic, store equipment, or use safehouse transit.\n\nCurrent mission: " + ChapterTitle(returnStage) + (news.Count > 0 ? "\n\n" + news[news.Count - 1] : ""), new List<(string, Action)>
            {
                ("CAMPAIGN TRANSIT", TravelMenu),
                ("FIELD REQUESTS / SIDE MISSIONS", SideOpJournal),
                ("HUB GUIDE / VENDORS & PURPOSE", ShowHubGuide),
                ("RETURN TO TOWN", Resume)
            }, "eli", 0, 200f);
        }

        /// <summary>
        /// Guide visibility is tracked per site under hub_guides_seen.
        /// </summary>
        internal bool HubGuideSeen(string site) => J.B(J.Obj(Prefs.gateway, "hub_guides_seen"), site, false);

        /// <summary>
        /// Checks are ordered preview, alternate timeline, completed campaign, lookout, then
        /// capital and Arlington by the stored stage. The stage is not clamped, so capital treats
        /// every stage of 5 or more alike. Arlington falls back to the general text for any stage
        /// other than 1 or 2.
        /// </summary>
        internal string HubArrivalReason()
        {
            if (EndgamePreview.Active) return "Explore this hub with your prepared test hero. Trade, recover and choose an activity without advancing the main campaign.";
            int returnStage = J.I(J.Obj(Prefs.gateway, "hub_return"), "stage", stage);
            if (AlternateTimeline.Active(chosen))
            {
                if (HavenSite == "lookout") return "The connected lookout is a place to rehearse your build and review the current operation before redeploying.";
                return "The safehouse relay keeps your current operation connected. Recover and prepare here, then use campaign transit to return to your saved objective.";
            }
            if (Prefs.campaignComplete)
            {
                if (HavenSite == "lookout") return "The Breakline keeps watch from this command room while the city rebuilds. Rehearse your build here before returning to active operations.";
                return "The refuge keeps recovery crews supplied while the city rebuilds. Restock between operations; the activity gates continue the fight beyond the campaign.";
            }
            if (HavenSite == "lookout")
                return "The Breakline's main watch is based above Capital Refuge. NightFire scouts, Lightstorm watches the signal, Darius protects the shelters and Lyra runs the simulation floor. Prepare together before the next descent.";
            if (HavenSite == "capital")
            {
                if (returnStage == 3) return "The Purge Route opened the Capital relay. Sam connects downtown DC to Arlington; the Breakline can now prepare the approach to Arcade Crown from its new lookout.";
                if (returnStage == 4) return "Arcade Crown's route maps bring the team back to Capital Refuge. The connected lookout is the staging point for the Build Farm push.";
                if (returnStage >= 5) return "The Build Farm route is open. Capital Refuge is the team's last recovery stop before the next descent; regroup at the lookout and check your loadout.";
                return "Sam's relay connects Capital Refuge and Arlington Haven. This open refuge supports the shelters, and its separate lookout is the Breakline's command room.";
            }
            if (returnStage == 1) return "The convention route led the team toward Sweatbox Gaming Cafe. Arlington Haven gives you a safe place to recover and restock before following that signal.";
            if (returnStage == 2) return "Sweatbox's signal points toward the Purge Route. Arlington Haven supports the team and evacuees while you prepare the next approach.";
            return "Arlington Haven is the team's safe recovery base. Lyra keeps the route connected while the clinic and Quartermaster help you prepare for the current mission.";
        }
    }
}
