/*
 * Represents collectable loot and interactive world objects, with every behaviour chosen by the
 * kind string: loose loot (gold, health, globe, equipment, chest) and interactables such as
 * portals, missions, lifts, nodes, bonuses, lore terminals and service characters or props. Create
 * and CreateService set up the object and then call Build, which makes the renderers and light for
 * that kind. Loose loot is first placed through LootLanding so it comes to rest somewhere the hero
 * can reach. Tick runs the per-frame drop arc, bobbing, glow effects, re-placement of blocked
 * loot, gold and globe attraction and automatic pickup. Collect applies the pickup or use effect
 * once CanCollectFrom confirms range and line of sight.
 */
using System.Collections.Generic;
using UnityEngine;
using static SeltaVik.V;
using static SeltaVik.J;
using static SeltaVik.FxGuidance3310R4;

namespace SeltaVik
{
    public class Pickup : MonoBehaviour
    {
        /// <summary>
        /// rarity indexes ItemCatalog.Colors and, for equipment, is overwritten from the item in
        /// Build. opened marks an opened or consumed object: chests stay in the world with it set,
        /// while Interactive and CanCollectFrom then return false and Tick only animates it.
        /// </summary>
        public string kind = "gold"; public int rarity; public Item item; public bool opened; public string title = ""; public int index;
        /// <summary>
        /// For chests, the value "deadnet" hands opening over to the game instead of spawning
        /// drops.
        /// </summary>
        public string key = "";
        public string mode = "";
        /// <summary>
        /// Kinds dropped as loose loot: they go through LootLanding on creation and are re-placed
        /// by Tick when something comes to stand on them.
        /// </summary>
        static bool LooseKind(string value) => value == "equipment" || value == "gold" || value == "health" || value == "globe" || value == "chest";
        public bool GroundLoot => LooseKind(kind);
        /// <summary>
        /// Needs the object landed and unopened, a living hero strictly inside reach (squared
        /// distance against reach squared), loose loot standing on ground clear within 2 units, and
        /// clear sight from hero to object.
        /// </summary>
        public bool CanCollectFrom(Hero player, float reach = 100f)
        {
            if (opened || !Landed || player == null || player.dead || game == null || game.world == null) return false;
            if ((Position - player.Position).sqrMagnitude >= reach * reach) return false;
            if (GroundLoot && !game.world.BodyClear(Position, 2f)) return false;
            return game.world.ClearSight(player.Position, Position);
        }

        /// <summary>
        /// Chooses where dropped loot comes to rest. The source stays the anchor when it is
        /// body-clear for the hero's radius and either traversable or reachable from the hero;
        /// otherwise the anchor becomes the nearest accessible point to the source within 384
        /// units, or failing that the walkable point nearest the hero. The landing is the nearest
        /// accessible point to the requested position from that anchor, or the anchor itself, which
        /// is also handed back through out.
        /// </summary>
        public static Vector2 LootLanding(Game game, Vector2 requested, Vector2 source, out Vector2 anchor)
        {
            var world = game.world;
            // With no hero, radius 14 is used and the walkable point nearest the source is treated
            // as the player position.
            float radius = game.hero != null ? game.hero.radius : 14f;
            var player = game.hero != null ? game.hero.Position : world.NearestWalkable(source, radius);
            anchor = source;
            if (!world.BodyClear(anchor, radius) || (!world.CanTraverse(player, anchor, radius) && !world.Reachable(player, anchor)))
                if (!world.TryNearestAccessible(source, player, radius, out anchor, 384f, false)) anchor = world.NearestWalkable(player, radius);
            if (world.TryNearestAccessible(requested, anchor, radius, out Vector2 landing, 384f, true)) return landing;
            return anchor;
        }
        public Vector2 Position { get { return transform.position; } set { transform.position = value; } }
        /// <summary>
        /// Gold, health and globes are absent here because Tick collects them by walking over them.
        /// </summary>
        public bool Interactive { get { return !opened && (kind == "chest" || kind == "equipment" || kind == "portal" || kind == "mission" || kind == "lift" || kind == "node" || kind == "bonus" || kind == "lore" || kind == "service"); } }
        /// <summary>
        /// Ranks kinds: 3 for mission, lift, node and service, 2 for portal, 1 for everything else.
        /// </summary>
        public int Priority => kind == "mission" || kind == "lift" || kind == "node" || kind == "service" ? 3 : kind == "portal" ? 2 : 1;
        Game game; float age;
        /// <summary>
        /// The ring fields hold the tile indices, frame sets and tint used when GroundBodies1343
        /// supplies animation frames for the rings; the two service shadow renderers exist only for
        /// service persons.
        /// </summary>
        SpriteRenderer visual, aura, ringA, ringB, lamp, beam, beamCore, pillar; Sprite[] ringAFrames1343, ringBFrames1343; int ringTileA1343, ringTileB1343; Color ringTint1343 = Color.white; SpriteRenderer serviceShadow, serviceCastShadow;
        // The pickup's main renderer.
        internal SpriteRenderer sr => visual;
        /// <summary>
        /// visualSize is the box the sprite is fitted into and lift its height above the pivot.
        /// arcTime runs from 0 to 1 during a drop arc and stays at 1 otherwise, so it doubles as a
        /// fade-in factor; landingAnchor is the reachable point used to recover blocked loot.
        /// </summary>
        SpriteRenderer[] motes; Vector2 visualSize; float lift; float arcTime = 1f; Vector2 arcOffset; float arcHeight; Vector2 landingAnchor;
        /// <summary>
        /// Loose loot is moved to a reachable landing first and source becomes that anchor, so its
        /// arc starts at the anchor. An arc plays only when from was given and the landing lies
        /// more than 4 units from the start (squared distance above 16), with a random peak of 70
        /// to 120 units.
        /// </summary>
        public static Pickup Create(Game g, Transform parent, Vector2 pos, string kind, int rarity = 0, Item item = null, Vector2? from = null)
        {
            var source = from ?? pos;
            if (LooseKind(kind)) pos = LootLanding(g, pos, source, out source);
            var go = new GameObject("Pickup_" + kind); go.transform.SetParent(parent, false); go.transform.position = pos;
            var p = go.AddComponent<Pickup>(); p.game = g; p.kind = kind; p.rarity = rarity; p.item = item; p.landingAnchor = source;
            if (from.HasValue && (source - pos).sqrMagnitude > 16)
            {
                p.arcOffset = source - pos;
                p.arcTime = 0; p.arcHeight = Random.Range(70f, 120f);
            }
            p.Build(); return p;
        }
        bool Objective { get { return kind == "mission" || kind == "lift" || kind == "node" || kind == "bonus"; } }
        public bool Landed => arcTime >= 1;
        public bool HasServiceVisual => kind == "service" && visual != null && visual.sprite != null;
        /// <summary>
        /// Equipment rarity is clamped into the palette, so out-of-range values still get a colour;
        /// health and globes are red, everything else gold.
        /// </summary>
        public Color LabelColor => kind == "equipment" ? ItemCatalog.Colors[Mathf.Clamp(rarity, 0, ItemCatalog.Colors.Length - 1)] : kind == "health" || kind == "globe" ? Hex("cf2641") : Hex("f1c26d");
        public string Label
        {
            get
            {
                switch (kind)
                {
                    case "equipment": return item == null ? "Equipment" : item.name;
                    // An opened chest shows no label.
                    case "chest": return opened ? "" : Controls.Label(Act.Interact) + " / OPEN CACHE";
                    case "portal": return Controls.Label(Act.Interact) + " / ENTER PORTAL";
                    case "bonus":
                    case "mission":
                    case "service":
                    case "lift":
                    case "node":
                    case "lore":
                        return Controls.Label(Act.Interact) + " / " + title;
                    case "health": return "Healing Potion";
                    default: return "";
                }
            }
        }
        public string person = ""; public string prop = ""; bool facingBack;
        /// <summary>
        /// Parsed region and module tables, loaded on first use and shared by every Pickup.
        /// </summary>
        static Dictionary<string, object> civilians, arlington, capital;
        /// <summary>
        /// Tries four sources in order: a hero idle animation for persons prefixed "hero:", a
        /// capital module for props prefixed "capital:", the civilian atlas for any other person,
        /// and otherwise an arlington module named by prop. Returns null when the texture, clip or
        /// region is missing. Only the hero and capital branches set visualSize; BuildService sets
        /// it for the others.
        /// </summary>
        Sprite ServiceSprite(bool back)
        {
            if (person.StartsWith("hero:"))
            {
                var serviceHeroSet = SpriteLibrary.Get(person.Substring(5));
                // NE is the back view, SW the front.
                Clip idle = serviceHeroSet.Get("idle", back ? "NE" : "SW");
                if (idle == null || idle.frames.Length == 0) return null;
                // The frame follows age: at 8 fps and age 1.3 s the index is 10 modulo the frame
                // count.
                Sprite serviceHeroSprite = idle.frames[Mathf.FloorToInt(age*idle.fps) % idle.frames.Length];
                visualSize = serviceHeroSprite.bounds.size * serviceHeroSet.scale;
                return serviceHeroSprite;
            }
            if (prop.StartsWith("capital:"))
            {
                capital = capital ?? Json.Load("environments/capital/modules");
                var mapping = Obj(capital, prop.Substring(8));
                var sprite = Resources.Load<Texture2D>("environments/capital/" + S(mapping, "texture", "").Replace(".png", ""));
                if (sprite == null) return null;
                var anchor = V2(Get(mapping, "anchor"));
                visualSize = new Vector2(sprite.width, sprite.height) * F(mapping, "native_scale", 1f);
                // The anchor is in pixels from the top-left, so it is flipped into a bottom-origin
                // pivot: anchor (64, 200) on a 128 by 256 texture gives pivot (0.5, 0.21875).
                return Sprite.Create(sprite, new Rect(0f, 0f, sprite.width, sprite.height), new Vector2(anchor.x/sprite.width, 1f-anchor.y/sprite.height), 1f);
            }
            if (person.Length > 0)
            {
                civilians = civilians ?? Json.Load("characters/civilians/regions");
                var sheet = Resources.Load<Texture2D>("characters/civilians/atlas");
                // The person "sam" uses the region of "eli"; the array must hold x, y, width and
                // height.
                var rect = Arr(Obj(civilians, person == "sam" ? "eli" : person), back ? "back" : "front");
                if (sheet == null || rect.Count < 4) return null;
                float x = F(rect[0]), y = F(rect[1]), w = F(rect[2]), h = F(rect[3]);
                // Region y counts from the top of the sheet: with sheet height 1024, y 100 and h
                // 200 the rect starts at 724. The pivot is bottom-centre.
                return Sprite.Create(sheet, new Rect(x, sheet.height - y - h, w, h), new Vector2(.5f, 0f), 1f);
            }
            arlington = arlington ?? Json.Load("environments/arlington/modules");
            var module = Obj(arlington, prop);
            var texture = Resources.Load<Texture2D>("environments/arlington/" + S(module, "texture", "").Replace(".png", ""));
            if (texture == null) return null;
            // Same top-to-bottom conversion as the civilian atlas, with a bottom-centre pivot.
            var atlas = R(Get(module, "atlas")); return Sprite.Create(texture, new Rect(atlas.x, texture.height-atlas.y-atlas.height, atlas.width, atlas.height), new Vector2(.5f, 0f), 1f);
        }
        /// <summary>
        /// Services get an aura, a warm lamp and a visual; persons also get a dark blob shadow and
        /// a cast shadow that mirrors the visual.
        /// </summary>
        void BuildService()
        {
            aura = Art.Renderer(transform, "Aura", Art.Glow, Art.AdditiveMat, -30850);
            lamp = Lights.Attach(transform, Hex("f1c26d"), 170, .55f, new Vector2(0, 60));
            string serviceHeroKind = person.StartsWith("hero:") ? person.Substring(5) : person;
            // Luma keying comes from the hero's sprite set and applies only to hero persons.
            bool serviceLumaKey = person.StartsWith("hero:") && SpriteLibrary.Get(serviceHeroKind).lumaKey;
            visual = Art.Renderer(transform, "Visual", ServiceSprite(false), person.Length > 0 ? Art.CharacterMaterial(serviceHeroKind, serviceLumaKey) : Art.SpriteMat, Depth.Of(Position.y));
            // Hero and capital sprites already set visualSize in ServiceSprite; civilians and
            // arlington props use fixed boxes.
            if (!person.StartsWith("hero:") && !prop.StartsWith("capital:")) visualSize = person.Length > 0 ? new Vector2(140, 138) : new Vector2(160, prop == "comms" ? 112 : 92);
            lift = 0; FitVisual();

            if (person.Length > 0)
            {
                serviceShadow = Art.Renderer(transform, "Shadow", Art.Glow, Art.SpriteMat, -30990);
                serviceShadow.color = new Color(0,0,0,0.8f); Art.Fit(serviceShadow, new Vector2(65, 29.25f));
                var castRoot = new GameObject("CastShadowRoot").transform;
                castRoot.SetParent(transform, false);
                // The root squashes the cast shadow to 40% height and its child is turned -50
                // degrees, so the copied sprite lies slanted on the ground.
                castRoot.localScale = new Vector3(1, 0.4f, 1);
                serviceCastShadow = Art.Renderer(castRoot, "CastShadow", null, visual.sharedMaterial, -30988);
                serviceCastShadow.transform.localRotation = Quaternion.Euler(0, 0, -50);
                UpdateServiceShadows();
            }
        }

        /// <summary>
        /// Keeps the cast shadow a copy of the visual's sprite, flips and scale at 34% of its
        /// alpha. Returns at once for objects without service shadows, which is every non-person.
        /// </summary>
        void UpdateServiceShadows()
        {
            if (serviceShadow == null || serviceCastShadow == null) return;
            bool visible = visual != null && visual.enabled && visual.sprite != null;
            serviceShadow.enabled = serviceCastShadow.enabled = visible;
            if (!visible) return;
            serviceCastShadow.sprite = visual.sprite;
            serviceCastShadow.flipX = visual.flipX;
            serviceCastShadow.flipY = visual.flipY;
            serviceCastShadow.transform.localScale = visual.transform.localScale;
            serviceCastShadow.color = new Color(0,0,0,0.34f*visual.color.a);
        }
        /// <summary>
        /// Services skip LootLanding and arcs; null person or prop become empty strings so the
        /// prefix checks in ServiceSprite work.
        /// </summary>
        public static Pickup CreateService(Game g, Transform parent, Vector2 pos, string key, string title, string person, string prop)
        {
            var go = new GameObject("Service_" + key); go.transform.SetParent(parent, false); go.transform.position = pos;
            var p = go.AddComponent<Pickup>(); p.game = g; p.kind = "service"; p.key = key; p.title = title; p.person = person ?? ""; p.prop = prop ?? ""; p.Build(); return p;
        }
        /// <summary>
        /// Services go to BuildService. Portals and objectives get two rings and no main visual
        /// except bonus caches; globes get an orb with a halo; the rest get a fitted item sprite,
        /// and equipment adds a pillar, motes and, from rarity 3, a beam.
        /// </summary>
        void Build()
        {
            if (kind == "service") { BuildService(); return; }
            // Equipment created without an item rolls one for the hero's class; rarity 4 at hero
            // level 16 or higher becomes a campaign mythic. The rarity field is then taken from
            // the item.
            if (kind == "equipment")
            {
                if (item == null)
                {
                    var lootKinds = ItemCatalog.LootKinds(game.hero.kind);
                    string itemKind = lootKinds[Random.Range(0, lootKinds.Length)];
                    item = rarity == 4 && game.hero.level >= 16 ? SignatureCatalog.CampaignMythic(itemKind, game.hero.kind, game.LootLevel(), game.hero.level) : ItemCatalog.Make(itemKind, rarity, false, game.hero.kind, game.LootLevel(), game.hero.level);
                }
                rarity = item.rarity;
            }
            aura = Art.Renderer(transform, "Aura", Art.Glow, Art.AdditiveMat, -30850);
            Color color = kind == "portal" || kind == "lift" ? new Color(.65f, .45f, 1) : kind == "node" ? new Color(.45f, .85f, 1) : Objective ? new Color(1, .6f, .25f) : LabelColor;
            // Equipment light grows with rarity: rarity 3 gives intensity 90 + 75 = 165 and range
            // 0.4 + 0.45 = 0.85.
            float intensity = kind == "portal" || kind == "lift" ? 360 : Objective ? 230 : kind == "chest" ? 150 : kind == "equipment" ? 90 + rarity * 25 : 60;
            float range = kind == "portal" || kind == "lift" ? 1.1f : Objective ? .85f : kind == "equipment" ? .4f + rarity * .15f : kind == "globe" ? .7f : .3f;
            lamp = Lights.Attach(transform, color, intensity, range, new Vector2(0, 20));
            if (kind == "portal" || Objective)
            {
                bool major = kind == "portal" || kind == "lift" || kind == "node";
                ringA = Art.Renderer(transform, "RingA", Art.Tile(major ? 5 : 4), Art.AdditiveMat, -30849);
                ringB = Art.Renderer(transform, "RingB", Art.Tile(major ? 6 : 7), Art.AdditiveMat, kind == "node" ? -30848 : Depth.Of(Position.y));
                Art.Fit(ringA, kind == "portal" || kind == "lift" ? new Vector2(190,110) : new Vector2(110,64));
                // Major kinds use tiles 5 and 6, others 4 and 7. When GroundBodies1343 has frames
                // for a tile, that ring switches to the sprite material and Tick animates it from
                // those frames.
                ringTileA1343 = major ? 5 : 4; ringTileB1343 = major ? 6 : 7; ringTint1343 = color;
                ringAFrames1343 = GroundBodies1343.For(ringTileA1343); ringBFrames1343 = GroundBodies1343.For(ringTileB1343);
                if (ringAFrames1343 != null) { ringA.sprite = ringAFrames1343[0]; ringA.sharedMaterial = Art.SpriteMat; GroundBodies1343.Place(ringA, ringTileA1343, kind == "portal" || kind == "lift" ? new Vector2(190,110) : new Vector2(110,64), Vector3.zero, 0); }
                if (ringBFrames1343 != null) { ringB.sprite = ringBFrames1343[0]; ringB.sharedMaterial = Art.SpriteMat; }

                if (kind == "bonus") { visual = Art.Renderer(transform, "Visual", Art.Item("cache"), Art.SpriteMat, Depth.Of(Position.y)); visualSize = new Vector2(120,95); lift = 38; FitVisual(); }
                // Portals, missions, lifts and nodes have no visual, so Tick skips their sprite
                // updates.
                return;
            }
            if (kind == "globe")
            {
                visual = Art.Renderer(transform, "Globe", Art.Orb, Art.SpriteMat, Depth.Of(Position.y)); visual.color = new Color(1, .35f, .35f);
                var halo = Art.Renderer(visual.transform, "Halo", Art.Glow, Art.AdditiveMat, Depth.Of(Position.y)-1); halo.color = new Color(1,.15f,.12f,.7f); halo.transform.localScale = new Vector3(2.4f,2.4f,1);
                visualSize = new Vector2(30,30); lift = 22; FitVisual(); return;
            }
            string drop = kind == "chest" ? "cache" : kind == "equipment" ? ItemCatalog.DropName(item.kind) : kind == "health" ? "potion_drop" : "gold_drop";
            Sprite art = kind == "equipment" ? ItemArt.Drop(item) : Art.Item(drop);
            // Falls back to the catalogue sprite when dedicated drop art is missing.
            if (art == null) art = Art.Item(kind == "equipment" ? item.kind : drop);
            visualSize = kind == "chest" ? new Vector2(140,110) : kind == "equipment" ? new Vector2(62,74) : kind == "health" ? new Vector2(28,45) : new Vector2(35,22); lift = kind == "chest" ? 38 : 8;
            visual = Art.Renderer(transform, "Visual", art, kind == "equipment" ? ItemArt.WorldMaterial : Art.SpriteMat, Depth.Of(Position.y)); FitVisual();
            if (kind == "equipment")
            {
                // Warm readability cue without new wall-readable motion.
                pillar = Art.Renderer(transform, "Pillar", Art.Glow, Art.AdditiveMat, Depth.Of(Position.y) - 1);
                motes = new SpriteRenderer[5];
                for (int i = 0; i < motes.Length; i++) motes[i] = Art.Renderer(transform, "Mote", Art.Glow, Art.AdditiveMat, Depth.Of(Position.y) + 1);
            }
            // Items of rarity 3 or more get a tall beam and core on the effects layer and play the
            // legendary sound when built.
            if (kind == "equipment" && rarity >= 3)
            {
                var c = ItemCatalog.Colors[rarity];
                beam = Art.Renderer(transform, "Beam", Art.Glow, Art.AdditiveMat, Depth.Of(Position.y)-1); beam.color = new Color(c.r,c.g,c.b,.55f); beam.transform.localScale = new Vector3(35f/32f, 450f/32f, 1); beam.transform.localPosition = new Vector3(0, 300);
                beamCore = Art.Renderer(transform, "BeamCore", Art.Glow, Art.AdditiveMat, Depth.Of(Position.y)-1); beamCore.color = V.A(V.Lighten(c, .5f), .8f); beamCore.transform.localScale = new Vector3(9f/32f, 410f/32f, 1); beamCore.transform.localPosition = new Vector3(0, 280);
                Lights.SetLayerRecursive(beam.gameObject, Presentation.FxLayer); Lights.SetLayerRecursive(beamCore.gameObject, Presentation.FxLayer);
                FxGuidance3310R4.Protect(beam); FxGuidance3310R4.Protect(beamCore);
                 game.sound.Play("legendary");
            }
        }
        /// <summary>
        /// Scales uniformly to fit inside visualSize: a 100 by 200 sprite in a 62 by 74 box gets k
        /// = min(0.62, 0.37) = 0.37 and draws 37 by 74, then is raised by lift.
        /// </summary>
        void FitVisual(){if(visual==null||visual.sprite==null)return;Vector2 s=visual.sprite.rect.size;float k=Mathf.Min(visualSize.x/s.x,visualSize.y/s.y);visual.transform.localScale=Vector3.one*k;visual.transform.localPosition=new Vector3(0,lift);}
        /// <summary>
        /// Returns false only after the object was destroyed here, when a globe expires or
        /// automatic pickup consumed it; an opened chest still returns true.
        /// </summary>
        public bool Tick(float dt)
        {
            age += dt; var player = game.hero;
            // Loose loot that something now stands on moves to the nearest accessible clear point,
            // and any arc in progress ends.
            if (GroundLoot && !opened && !game.world.BodyClear(Position, 2f))
            {
                float radius = player != null ? player.radius : 14f;
                var anchor = landingAnchor;
                // A partner or enemy can move after the object reaches its clear landing. Recover
                // from the player's reachable side; an impassable source itself never becomes collectable.
                if (!game.world.BodyClear(anchor, radius) && player != null && Vector2.Distance(player.Position, Position) <= 384f) anchor = player.Position;
                if (game.world.TryNearestAccessible(Position, anchor, radius, out Vector2 clear, 384f, true))
                {
                    Position = clear;
                    landingAnchor = clear;
                    arcTime = 1;
                }
            }
            Vector2 off=Vector2.zero;
            // The arc lasts 0.42 s. The offset slides from arcOffset to zero while 4*h*u*(1-u)
            // lifts it, peaking at h when u is 0.5; with h 100 and u 0.25 the lift is 75. Landing
            // plays a coin or drop sound, except for globes.
            if(arcTime<1){arcTime=Mathf.Min(1,arcTime+dt/.42f);float u=arcTime;off=arcOffset*(1-u)+new Vector2(0,4*arcHeight*u*(1-u));if(arcTime>=1&&kind!="globe")game.sound.Play(kind=="gold"?"coin":"drop");
            }
            // Chests and services do not bob; globes bob 4 units, other visuals 1.2.
            if(visual!=null){visual.sortingOrder=Depth.Of(Position.y);float bob=kind!="chest"&&kind!="service"?Mathf.Sin(age*2.6f)*(kind=="globe"?4:1.2f):0;
                // Within 420 units a person shows its back when the hero is more than 35 units
                // above it, swapping the sprite only when that changes.
                if(kind=="service"&&person.Length>0&&player!=null&&Vector2.Distance(player.Position,Position)<420){bool back=player.Position.y-Position.y>35;if(back!=facingBack){facingBack=back;visual.sprite=ServiceSprite(back);FitVisual();}}
                // Animated heroes are re-fetched every frame so their idle frames
                // advance.
                if((kind=="service")&&person.StartsWith("hero:")){visual.sprite=ServiceSprite(facingBack);FitVisual();}
                // Equipment and gold spin during the arc, from 540 degrees at launch to 0 on
                // landing, turning according to the side they came from.
                visual.transform.localPosition=new Vector3(off.x,lift+off.y+bob);if(kind=="equipment"||kind=="gold")visual.transform.localRotation=Quaternion.Euler(0,0,(1-arcTime)*540*(arcOffset.x>=0?1:-1));}
            UpdateServiceShadows();
            // Aura alpha pulses between 0.6 and 0.9 of its base (0.1 opened, 0.18 gold, 0.35
            // otherwise) and is multiplied by arcTime, so it fades in during a drop.
            if(aura!=null){Color c=kind=="portal"||kind=="lift"?new Color(.62f,.5f,1):kind=="node"?new Color(.45f,.85f,1):Objective?new Color(1,.6f,.25f):LabelColor;float p=.75f+Mathf.Sin(age*3)*.15f;float r=kind=="portal"||kind=="lift"?260:kind=="chest"?150:Objective?140:70;aura.color=new Color(c.r,c.g,c.b,(opened?.1f:kind=="gold"?.18f:.35f)*p*arcTime);Art.Fit(aura,new Vector2(r,r*.5f));}
            // During an encounter, loose loot effects are dimmed unless the loot label control is
            // held.
            bool suppressLoose=game.encounterActive&&!Controls.Held(Act.LootLabels);
            // Cuts the aura to 47% alpha and 62% scale.
            if(aura!=null&&suppressLoose&&(kind=="equipment"||kind=="gold"||kind=="health")){aura.color=new Color(aura.color.r,aura.color.g,aura.color.b,aura.color.a*.47f);aura.transform.localScale *= .62f;}
            // Beam opacity pulses and drops to 30% while suppressed.
            if(beam!=null){float p=.8f+Mathf.Sin(age*4)*.2f,visibility=suppressLoose?.3f:1;beam.color=new Color(beam.color.r,beam.color.g,beam.color.b,.5f*p*arcTime*visibility);beamCore.color=new Color(beamCore.color.r,beamCore.color.g,beamCore.color.b,.75f*p*arcTime*visibility);}
            // Pillar height is 100 below rarity 3 and 155 from it. While suppressed, low-rarity
            // pillars are hidden and the rest shrink to a 50-unit stub.
            if(pillar!=null){Color c=ItemCatalog.Colors[Mathf.Clamp(rarity,0,ItemCatalog.Colors.Length-1)];float hgt=rarity<3?100:155;bool low=suppressLoose&&rarity<3;pillar.enabled=!low;
                if(suppressLoose){pillar.transform.localPosition=new Vector3(0,25);Art.Fit(pillar,new Vector2(16,50));pillar.color=new Color(c.r,c.g,c.b,.25f*arcTime);}
                else{pillar.transform.localPosition=new Vector3(0,hgt*.5f);Art.Fit(pillar,new Vector2(28,hgt));pillar.color=new Color(c.r,c.g,c.b,(.28f+.04f*rarity)*arcTime);}
                // Each mote rises over 2.5 s, staggered by a fifth of the cycle so the five are
                // evenly spaced, fading in and out with sin(u*pi); all are hidden while
                // suppressed.
                for(int i=0;i<motes.Length;i++){float u=Mathf.Repeat(age*.4f+i*.2f,1);motes[i].enabled=!suppressLoose;motes[i].transform.localPosition=new Vector3(Mathf.Sin(i+age)*10,u*hgt);Art.Fit(motes[i],new Vector2(5,8));motes[i].color=new Color(c.r,c.g,c.b,Mathf.Sin(u*Mathf.PI)*.65f*arcTime);}
            }
            // Ring A spins at 25 degrees per second, ring B the other way at 40 and sits higher.
            if(ringA!=null){ringA.transform.localRotation=Quaternion.Euler(0,0,age*25);ringA.color=new Color(1,1,1,.6f+Mathf.Sin(age*2)*.2f);bool big=kind=="portal"||kind=="lift";ringB.transform.localPosition=new Vector3(0,big?80:40);Art.Fit(ringB,big?new Vector2(150,170):new Vector2(60,80));ringB.transform.localRotation=Quaternion.Euler(0,0,-age*40);ringB.color=new Color(1,1,1,.75f);
                // With frame sets, rings animate by frame and take a tinted version of the kind
                // colour.
                if(ringAFrames1343!=null){ringA.sprite=ringAFrames1343[GroundBodies1343.Loop(age)];ringA.color=V.A(ProjectileBodies1336.Tint(ringTint1343,.3f),.6f+Mathf.Sin(age*2)*.2f);}
                if(ringBFrames1343!=null){ringB.sprite=ringBFrames1343[GroundBodies1343.Loop(age)];GroundBodies1343.Place(ringB, ringTileB1343, big?new Vector2(150,170):new Vector2(60,80), new Vector3(0,big?80:40), -age*40);ringB.color=V.A(ProjectileBodies1336.Tint(ringTint1343, .3f),.75f);}
            }
            // Opened, unlanded or hero-less objects only animate.
            if (opened || player == null || !Landed) return true;
            float d = Vector2.Distance(Position, player.Position);
            // Gold within 150 units, and globes within 140 units of a hurt hero, are pulled toward
            // the hero at 340 and 420 units per second, never past the hero, while sight is clear.
            bool autoGold = kind == "gold" && d < 150, autoGlobe = kind == "globe" && d < 140 && player.hp < player.maxHp;
            if ((autoGold | autoGlobe) && game.world.ClearSight(player.Position, Position))
            {
                if (autoGold) Position = game.world.Move(Position, (player.Position - Position).normalized * Mathf.Min(d, dt * 340), 2f);
                if (autoGlobe) Position = game.world.Move(Position, (player.Position - Position).normalized * Mathf.Min(d, dt * 420), 2f);
            }
            // Within 35 units (45 for globes), gold is always collected, potions only with belt
            // space, globes only when hurt; chests never are.
            bool canCollect = kind == "gold" || (kind == "health" && player.potions < player.maxPotions) || (kind == "globe" && player.hp < player.maxHp);
            // If Collect refuses through its own checks, opened stays false and Tick keeps the
            // object.
            if (d < (kind == "globe" ? 45 : 35) && canCollect) { Collect(); return !opened || kind == "chest"; }
            // Uncollected globes expire after 40 seconds.
            if (kind == "globe" && age > 40) { Destroy(gameObject); return false; }
            return true;
        }
        /// <summary>
        /// Gold, health, globe and equipment pickups fall through to the end, where the object is
        /// marked opened, the loadout saved and the object destroyed; the other kinds return early
        /// and handle their own state.
        /// </summary>
        public void Collect()
        {
            var player = game.hero;
            // Manual use and auto-pickup share the 100-unit reach and sight check.
            if (!CanCollectFrom(player, 100)) return;
            if (game.BossDefeatScenePending1634) return;
            // A full backpack leaves the equipment on the ground.
            if (kind == "equipment" && !player.AddItem(item)) { game.Toast("Backpack is full • open " + Controls.Label(Act.Inventory) + " to make room"); return; }
            if (kind == "health" && player.potions >= player.maxPotions) return;
            game.sound.Play(kind == "gold" ? "coin" : "loot");
            // Integer Random.Range excludes 25, so at stage 3 gold adds 26 to 42. A globe heals
            // 20% of max hp, capped, so 450 of 500 becomes 500.
            if (kind == "gold") player.gold += Random.Range(8, 25) + game.stage * 6;
            else if (kind == "health") { player.potions = Mathf.Min(player.maxPotions, player.potions + 1); game.Toast("Healing potion added to belt"); }
            else if (kind == "globe") { player.hp = Mathf.Min(player.maxHp, player.hp + player.maxHp * .2f); game.Burst(player.Position + new Vector2(0, 50), 70, Hex("ff4a4a"), .45f); }
            else if (kind == "equipment")
            {
                // AutoEquip's result is null when the item stays in the backpack, empty when it
                // was equipped, and otherwise the name used in the replacing message.
                string slot = player.AutoEquip(item);
                game.Toast(item.name + (slot == null ? " • Added to backpack" : slot == "" ? " • Equipped" : " • Equipped, replacing " + slot));
                // Only items left in the backpack are passed to the HUD's upgrade note.
                if (slot == null) game.hud.NoteUpgrade(item);
            }
            else if (kind == "chest")
            {
                // Marked opened first, so the chest stops being interactive even when the deadnet
                // path hands off to the game.
                opened = true;
                if (key == "deadnet") { visual.sprite = Art.Item("cache_open") ?? visual.sprite; FitVisual(); game.OpenDeadnetChest(this); return; }
                visual.sprite = Art.Item("cache_open") ?? visual.sprite; FitVisual(); game.sound.Play("chest");
                // Five gold drops fan out 70 units around the cache at 1.25-radian steps, followed
                // by one equipment drop, a 50% second one and a potion, all arcing from the cache.
                for (int i = 0; i < 5; i++) game.Drop(Position + V.FromAngle(i * 1.25f) * 70, "gold", 0, null, Position);
                game.Drop(Position + new Vector2(0, -60), "equipment", ItemCatalog.RollRarity(true, false, game.stage, player.level), null, Position);
                if (Random.value < .5f) game.Drop(Position + new Vector2(60, -40), "equipment", ItemCatalog.RollRarity(true, false, game.stage, player.level), null, Position);
                game.Drop(Position + new Vector2(-50, -30), "health", 0, null, Position);
                // The lamp is dimmed to mark the cache as spent.
                if (lamp != null) Lights.Set(lamp, LabelColor, 120, .15f);
                game.SaveLoadout(false);
                return; // the opened cache stays in the world
            }
            else if (kind == "portal") { game.EnterPortal(); return; }
            else if (kind == "mission")
            {
                // Missions are consumed and destroyed directly.
                opened = true;
                game.CompleteMission(this);
                Destroy(gameObject);
                return;
            }
            else if (kind == "lift") { game.EnterDistrict(this); return; }
            else if (kind == "service") { game.UseService(this); return; }
            else if (kind == "lore") { game.UseLoreTerminal(this); return; }
            else if (kind == "node")
            {
                // Nodes and bonuses are consumed only when the game accepts their use.
                if (!game.UseNode(this)) return;
                opened = true; Destroy(gameObject); return;
            }
            else if (kind == "bonus")
            {
                if (!game.UseBonus(this)) return;
                opened = true; Destroy(gameObject); return;
            }
            // Gold, health, globes and equipment end here.
            opened = true;
            game.SaveLoadout(false);
            Destroy(gameObject);
        }
    }
}
