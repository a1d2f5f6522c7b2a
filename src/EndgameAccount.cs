/*
 * Keeps a player's endgame account inside the shared Prefs.endgame dictionary. It holds rank and
 * experience, per-hero stat allocations, a delivery inbox guarded by a transaction ledger, item
 * discoveries, and per-hero, per-difficulty depth records that decide how deep each hero may go.
 * Public entry points reach the data through Data(), which fills in missing defaults and returns
 * that same dictionary, so all methods read and change one shared store. Depth unlocks flow from
 * RecordDeadnetClear through MaxDepthFor and DeadnetTierCap. Those two also fold in a cached depth
 * floor and, at difficulty 3, depths from snapshot rows captured by CaptureLegacyRecordAliases021
 * and checked again by SHA-256 digest on each read.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
namespace SeltaVik
{
    public static class EndgameAccount
    {
        /// <summary>
        /// A clear only counts when it takes under DeadnetSeconds; the time left over is compared
        /// against the two remaining-time thresholds to pick how many depths open (see
        /// DeadnetUnlockCount).
        /// </summary>
        public const float DeadnetSeconds = 900f, DeadnetFastRemaining = 480f, DeadnetQuickRemaining = 240f;
        /// <summary>
        /// ActivePerCategory matches the limit of two active stats per category that Reason checks;
        /// MaxRank caps rank, and past it further levels pay prestige instead.
        /// </summary>
        public const int ActivePerCategory = 2, MaxRank = 300;
        private const string AliasKey021 = "legacy_inferno_record_aliases021";
        /// <summary>
        /// Record key is hero:difficulty:solo with difficulty clamped to 0–3, so difficulty 7 for
        /// hero "x" maps to "x:3:solo".
        /// </summary>
        private static string DeadnetKey(string hero, int difficulty) { return hero + ":" + Mathf.Clamp(difficulty, 0, 3) + ":solo"; }
        /// <summary>
        /// Reads a stored depth as a non-negative int. Ints are used directly, with negatives
        /// becoming 0. Double, float and long are rounded with Math.Round's default to-even rule
        /// and clamped to 0..int.MaxValue, so 12.5 gives 12 and 1e12 gives int.MaxValue. Missing
        /// values, other types, NaN and infinity give fallback.
        /// </summary>
        private static int DeadnetDepthValue(Dictionary<string,object> data, string key, int fallback = 0)
        {
            object raw = J.Get(data, key); double value;
            if (raw is int definite_) return Mathf.Max(0, definite_);
            if (raw is double || raw is float || raw is long) value = Convert.ToDouble(raw);
            else return fallback;
            if (double.IsNaN(value) || double.IsInfinity(value)) return fallback;
            return (int)Math.Min(int.MaxValue, Math.Max(0, Math.Round(value)));
        }
        /// <summary>
        /// Saturates instead of overflowing, so a cleared depth of int.MaxValue still yields
        /// int.MaxValue rather than a negative number.
        /// </summary>
        private static int DeadnetNextDepth(int cleared) { return cleared == int.MaxValue ? int.MaxValue : cleared + 1; }
        /// <summary>
        /// Returns the "records" table, creating and storing an empty one when it is missing or not
        /// a dictionary, so callers can write into it directly.
        /// </summary>
        private static Dictionary<string,object> DeadnetRecords(Dictionary<string,object> data)
        { Dictionary<string,object> r = J.Get(data, "records") as Dictionary<string,object>; if (r == null) data["records"] = r = new Dictionary<string,object>(); return r; }
        /// <summary>
        /// Computes a depth floor once and caches it under "deadnet_legacy_depth". Later calls
        /// reuse the cached value even if records grow, and only the live "depth" field can raise
        /// the result further.
        /// </summary>
        private static int LegacyDeadnetDepth(Dictionary<string,object> data)
        {
            if (!J.Has(data, "deadnet_legacy_depth")) {
                // The floor is the largest of the stored depth (at least 1), one past
                // completed_depth, and one past each record's best depth; e.g. depth 1,
                // completed_depth 7 and a record at depth 12 cache 13.
                int branch = Mathf.Max(1, DeadnetDepthValue(data, "depth", 1));
                branch = Mathf.Max(branch, DeadnetNextDepth(DeadnetDepthValue(data, "completed_depth", 0)));
                foreach (object raw in DeadnetRecords(data).Values) {
                    Dictionary<string,object> row = J.Obj(raw);
                    branch = Mathf.Max(branch, DeadnetNextDepth(DeadnetDepthValue(row, "depth", 0)));
                }
                data["deadnet_legacy_depth"] = branch;
            }
            return Mathf.Max(1, Mathf.Max(DeadnetDepthValue(data, "deadnet_legacy_depth", 1), DeadnetDepthValue(data, "depth", 1)));
        }
        /// <summary>
        /// Highest depth reachable on a difficulty. It starts at 200 or the cached floor, whichever
        /// is larger, and at difficulty 3 any verified snapshot unlock can raise it. Difficulty 2
        /// then adds 100 and difficulty 3 adds 200. The sum is done in long and clamped to
        /// int.MaxValue; e.g. a floor of 13 on difficulty 2 gives 200 + 100 = 300. A null hero
        /// falls back to Prefs.chosenClass.
        /// </summary>
        public static int DeadnetTierCap(int difficulty, string hero = null) { difficulty = Mathf.Clamp(difficulty, 0, 3); int cap = Mathf.Max(200, LegacyDeadnetDepth(Data())); if (difficulty == 3) cap = Mathf.Max(cap, LegacyInfernoUnlocked021(hero ?? Prefs.chosenClass)); return (int)Math.Min(int.MaxValue, (long)cap + (long)(difficulty >= 3 ? 200 : difficulty >= 2 ? 100 : 0)); }
        /// <summary>
        /// Current unlocked depth for a hero and difficulty. It takes the record's unlocked_depth
        /// (defaulting to the floor) and never goes below the floor, which on difficulty 3 includes
        /// the snapshot unlock. The result is then clamped to 1..DeadnetTierCap.
        /// </summary>
        public static int MaxDepthFor(string hero, int difficulty)
        { Dictionary<string,object> data = Data(); int legacy = LegacyDeadnetDepth(data); Dictionary<string,object> rec = J.Obj(J.Get(DeadnetRecords(data), DeadnetKey(hero, difficulty))); if (Mathf.Clamp(difficulty, 0, 3) == 3) legacy = Mathf.Max(legacy, LegacyInfernoUnlocked021(hero)); return Mathf.Clamp(Mathf.Max(legacy, DeadnetDepthValue(rec, "unlocked_depth", legacy)), 1, DeadnetTierCap(difficulty, hero)); }
        /// <summary>
        /// Maps remaining seconds to extra depths: 480 or more gives 3, 240 up to 480 gives 2,
        /// anything above 0 gives 1, and non-positive or non-finite values give 0. Callers pass
        /// DeadnetSeconds minus the clear time, so a 300 s clear leaves 600 and unlocks 3.
        /// </summary>
        public static int DeadnetUnlockCount(double remaining) { if (double.IsNaN(remaining) || double.IsInfinity(remaining) || remaining <= 0d) return 0; if (remaining >= DeadnetFastRemaining) return 3; if (remaining >= DeadnetQuickRemaining) return 2; return 1; }
        /// <summary>
        /// Records a timed clear and returns how many new depths it opened. highestAtEntry should
        /// be the unlocked depth when the run started; only a clear at exactly that depth pushes
        /// the unlock forward.
        /// </summary>
        public static int RecordDeadnetClear(int depth, double seconds, string hero, int difficulty, int highestAtEntry)
        {
            // Invalid input, and any clear taking DeadnetSeconds or longer, returns 0 with no
            // change to data. Because seconds stays below 900 past this point, the remaining time
            // passed on later is always positive and unlocks at least one depth.
            if (depth < 1 || string.IsNullOrEmpty(hero) || double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0d || seconds >= DeadnetSeconds) return 0;
            // branch is read before any write, so the return value is measured against the unlock
            // as it stood before this clear; depths above the tier cap are refused.
            int branch = MaxDepthFor(hero, difficulty), cap = DeadnetTierCap(difficulty, hero); if (depth > cap) return 0;
            Dictionary<string,object> data = Data(), records = DeadnetRecords(data); string key = DeadnetKey(hero, difficulty);
            // Writing rec back under key makes sure the object being edited is the one held in
            // records.
            Dictionary<string,object> rec = J.Obj(J.Get(records, key)); records[key] = rec;
            rec["depth"] = Mathf.Max(DeadnetDepthValue(rec, "depth", 0), depth);
            // Best times are stored per depth under an invariant-culture string key, so the column
            // name does not change with the player's locale.
            Dictionary<string,object> times = J.Obj(J.Get(rec, "times")); rec["times"] = times; string column = depth.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The previous best may be stored as any numeric type; a missing or non-numeric entry
            // is read as double.MaxValue so the new time always wins.
            double oldTime = J.Get(times, column) is double ? (double)J.Get(times, column) : (J.Get(times, column) is float ? (float)J.Get(times, column) : (J.Get(times, column) is int ? (int)J.Get(times, column) : (J.Get(times, column) is long ? (long)J.Get(times, column) : double.MaxValue)));
            if (double.IsNaN(oldTime) || double.IsInfinity(oldTime) || oldTime < 0d) oldTime = double.MaxValue;
            // Keeps the fastest time for this depth and raises the account-wide completed_depth.
            times[column] = Math.Min(oldTime, seconds); data["completed_depth"] = Mathf.Max(DeadnetDepthValue(data, "completed_depth", 0), depth);
            // Example: with branch 10 and cap 200, clearing depth 10 in 700 s leaves 200 s and one
            // unlock, so next is 11; the same clear in 300 s gives 13. next never drops below
            // branch nor exceeds cap.
            int next = branch; if (depth == highestAtEntry) next = (int)Math.Min((long)cap, Math.Max((long)branch, (long)depth + DeadnetUnlockCount(DeadnetSeconds - seconds)));
            // unlocked_depth is written even when no unlock happened; it then stores branch and
            // the return is 0.
            rec["unlocked_depth"] = next; return next - branch;
        }
        /// <summary>
        /// One allocatable stat: category indexes Categories, a max of 0 means uncapped, and
        /// perPoint is the effect added per allocated point.
        /// </summary>
        public class Stat { public string id, name, effect, description; public int category, max; public float perPoint; }
        public static readonly string[] Categories = { "Core", "Offense", "Defense", "Utility" };
        /// <summary>
        /// Each entry's effect key equals its id, so Effect returns a single stat's rank times
        /// perPoint; max 0 marks the two uncapped Core stats.
        /// </summary>
        public static readonly Stat[] Stats = {
            S("primary",0,"Primary Attribute","primary",1f,0,"+1 class primary attribute per point. No cap."),
            S("vitality",0,"Vitality","vitality",1f,0,"+1 vitality per point (+2 life). No cap."),
            S("speed",0,"Movement Speed","speed",.001f,25,"+0.1% base movement speed per point; maximum +2.5%."),
            S("regen",0,"Resource Recovery","regen",.06f,25,"+0.06 resource per second per point; maximum +1.5."),
            S("power",1,"Damage","power",.002f,75,"+0.2% damage per point; maximum +15%."),
            S("crit",1,"Critical Chance","crit",.001f,75,"+0.1 points critical chance per point; maximum +7.5."),
            S("haste",1,"Cooldown Reduction","haste",.0015f,75,"Skills recharge 0.15% faster per point; maximum +11.25%."),
            S("ultimate_cdr",1,"Ultimate Recovery","ultimate_cdr",.002f,75,"Ultimate cooldown reduced by 0.2% per point; maximum 15%."),
            S("health",2,"Base Life","health",.0025f,75,"+0.25% base life per point; maximum +18.75%."),
            S("reduction",2,"Damage Reduction","reduction",.0015f,75,"0.15% damage reduction per point; maximum 11.25%."),
            S("armor",2,"Armor","armor",.05f,75,"+0.05 armor per point; maximum +3.75 armor."),
            S("life_regen",2,"Life Recovery","life_regen",.1f,75,"Recover +0.1 life per second per point; maximum +7.5."),
            S("cost",3,"Skill Resource Cost","cost",.0015f,75,"Active skills cost 0.15% less resource per point; maximum 11.25%."),
            S("refund",3,"Cast Resource Return","refund",.1f,75,"Active skill releases return 0.1 resource per point; maximum +7.5."),
            S("salvage",3,"Material Yield","salvage",.002f,50,"+0.2% endgame reward materials per point; maximum +10%."),
            S("xp",3,"Overclock Experience","xp",.002f,75,"+0.2% Overclock experience per point; maximum +15%.")
        };
        static Stat S(string id,int c,string n,string e,float p,int m,string d)=>new Stat{id=id,category=c,name=n,effect=e,perPoint=p,max=m,description=d};
        /// <summary>
        /// Linear search by id; returns null for unknown ids, which callers treat as an invalid
        /// allocation.
        /// </summary>
        public static Stat Named(string id){return Array.Find(Stats,s=>s.id==id);}
        /// <summary>
        /// Adds each missing default key into Prefs.endgame and returns that same dictionary, so
        /// callers change the saved data directly; keys already present keep their values.
        /// </summary>
        public static Dictionary<string,object> Data(){var d=Prefs.endgame;void Default(string key,object value){if(!d.ContainsKey(key))d[key]=value;}Default("rank",0);Default("xp",0);Default("allocations",new Dictionary<string,object>());Default("depth",1);Default("completed_depth",0);Default("records",new Dictionary<string,object>());Default("mythics",new List<object>());Default("perfected",new List<object>());Default("materials",0);Default("prestige",0);Default("recovered_profiles",0);Default("inbox",new List<object>());Default("slam_round",0);Default("contained_rounds",0);return d;}
        public static List<object> Inbox=>J.Arr(Data(),"inbox");
        /// <summary>
        /// Records the item's discovery before queuing its serialized form in the inbox.
        /// </summary>
        public static void Deposit(Item item){Discover(item);Inbox.Add(item.ToData());}
        /// <summary>
        /// Deposits items and materials once per transaction id; a repeated id returns false with
        /// no changes. Negative materials count as 0. Only the newest 400 ids are remembered, and
        /// the oldest are dropped first.
        /// </summary>
        public static bool Bank(string txId,IEnumerable<Item> items,int materials)
        {
            List<object> ledger=Ledger;
            if(ledger.Contains(txId))return false;
            if(items!=null)foreach(Item item in items)Deposit(item);
            Materials+=Mathf.Max(0,materials);
            ledger.Add(txId);
            while(ledger.Count>400)ledger.RemoveAt(0);
            return true;
        }
        public static bool Banked(string txId){return Ledger.Contains(txId);}
        static List<object> Ledger{get{Dictionary<string,object> d=Data();List<object> ledger=J.Get(d,"ledger") as List<object>;if(ledger==null)d["ledger"]=ledger=new List<object>();return ledger;}}
        /// <summary>
        /// Moves stored items into the hero in inbox order and returns how many moved. Unreadable
        /// or incompatible entries stay in the inbox. The first item the hero refuses stops
        /// delivery, leaving it and everything after it. i-- makes up for the removal so no entry
        /// is skipped.
        /// </summary>
        public static int Deliver(Hero hero){int moved=0;List<object> inbox=Inbox;for(int i=0;i<inbox.Count;i++){Item item=Item.FromData(inbox[i]);if(item==null||!ItemCatalog.Compatible(item,hero.kind))continue;if(!hero.AddItem(item))break;inbox.RemoveAt(i--);moved++;}return moved;}
        public static int Rank=>J.I(Data(),"rank",0);
        public static int Materials{get=>J.I(Data(),"materials",0);set=>Data()["materials"]=value;}
        public static int MaxDepth=>MaxDepthFor(Prefs.chosenClass,Difficulty.Current);
        public static bool Unlocked()=>CampaignProgression.CanAccessEndgame(Prefs.chosenClass);
        /// <summary>
        /// Needs level 30 on the hero or on its tree's earned level, plus endgame access for the
        /// hero's class; BuildEligible is the same test against CanUseEarnedBuild.
        /// </summary>
        public static bool Eligible(Hero h){return h!=null&&(h.level>=30||(h.tree!=null&&h.tree.EarnedLevel>=30))&&CampaignProgression.CanAccessEndgame(h.kind);}
        public static bool BuildEligible(Hero h){return h!=null&&(h.level>=30||(h.tree!=null&&h.tree.EarnedLevel>=30))&&CampaignProgression.CanUseEarnedBuild(h.kind);}
        /// <summary>
        /// Deals rank points to the four categories in turn: each full four ranks give one point to
        /// every category, and the remainder goes to the lowest categories first. Rank 6: 6/4 = 1
        /// and 6%4 = 2, so Core and Offense get 2 while Defense and Utility get 1. The four totals
        /// always add up to the rank.
        /// </summary>
        static int RawPoints(int level,int category)=>Mathf.Max(0,level)/4+(Mathf.Max(0,level)%4>category?1:0);
        public static int CategoryPoints(int category)=>RawPoints(Rank,Mathf.Clamp(category,0,3));
        /// <summary>
        /// Returns the hero's allocation table; only when create is set is a missing entry added to
        /// the saved allocations, which Buy needs before writing.
        /// </summary>
        static Dictionary<string,object> Allocation(string hero,bool create=false){Dictionary<string,object> a=J.Obj(Data(),"allocations");if(!a.ContainsKey(hero)&&create)a[hero]=new Dictionary<string,object>();return J.Obj(J.Get(a,hero));}
        public static int RankOf(string hero,string id)=>J.I(Allocation(hero),id,0);
        /// <summary>
        /// Only ids known to Stats are counted; a category of -1 (the default) sums all categories.
        /// </summary>
        public static int Spent(string hero,int category=-1){int s=0;foreach(var kv in Allocation(hero)){Stat st=Named(kv.Key);if(st!=null&&(category<0||st.category==category))s+=J.I(kv.Value);}return s;}
        /// <summary>
        /// Counts stats in a category holding at least one point, the number the two-stat limit
        /// checks.
        /// </summary>
        static int ActiveIn(string hero,int category){int count=0;foreach(var kv in Allocation(hero)){Stat stat=Named(kv.Key);if(stat!=null&&stat.category==category&&J.I(kv.Value)>0)count++;}return count;}
        /// <summary>
        /// Returns an empty string when a point can be bought. Otherwise it returns the first
        /// failing rule, checked in this order: unknown stat, campaign not finished, stat at its
        /// max, a third new stat in a category, no unspent category points.
        /// </summary>
        public static string Reason(string hero,string id)
        {
            Stat st=Named(id);if(st==null)return "Unknown allocation";
            if(!CampaignProgression.CanUseEarnedBuild(hero))return "Complete this character's original campaign first";
            if(st.max>0&&RankOf(hero,id)>=st.max)return "Stat capped";
            // A stat already holding points can keep growing; only adding a new stat past two is
            // blocked.
            if(RankOf(hero,id)==0&&ActiveIn(hero,st.category)>=2)return "Two stats already selected in "+Categories[st.category];
            if(Spent(hero,st.category)>=CategoryPoints(st.category))return "Earn another "+Categories[st.category]+" point";
            return "";
        }
        /// <summary>
        /// Buys up to amount points (at least 1), limited by unspent category points and, for
        /// capped stats, by the room left under max. Example: 5 category points with 3 spent and
        /// amount 10 buys 2; a stat at rank 74 of a 75 cap buys 1.
        /// </summary>
        public static bool Buy(string hero,string id,int amount=1){if(Reason(hero,id).Length!=0)return false;Stat st=Named(id);int buy=Mathf.Min(Mathf.Max(1,amount),CategoryPoints(st.category)-Spent(hero,st.category));if(st.max>0)buy=Mathf.Min(buy,st.max-RankOf(hero,id));if(buy<=0)return false;Allocation(hero,true)[id]=RankOf(hero,id)+buy;return true;}
        /// <summary>
        /// Points come back automatically because spending is always recomputed from the allocation
        /// table.
        /// </summary>
        public static void Respec(string hero){J.Obj(Data(),"allocations")[hero]=new Dictionary<string,object>();}
        /// <summary>
        /// Sums rank times perPoint for every stat with this effect key. It returns 0 while the
        /// earned build is unusable, so allocations are kept but have no effect. Example: 10 ranks
        /// of power give 0.02.
        /// </summary>
        public static float Effect(string hero,string key){if(!CampaignProgression.CanUseEarnedBuild(hero))return 0;float total=0;foreach(Stat s in Stats)if(s.effect==key)total+=RankOf(hero,s.id)*s.perPoint;return total;}
        /// <summary>
        /// Experience for the next rank grows by 80 per rank and stops growing at rank 100: rank 0
        /// needs 1200, rank 50 needs 5200, and rank 100 or above needs 9200.
        /// </summary>
        static int Cost(int rank)=>1200+Mathf.Min(100,rank)*80;
        public static int Needed()=>Cost(Rank);
        public static int Needed(int rank)=>Cost(rank);
        /// <summary>
        /// Repairs saved data and returns the number of points taken back. It clamps rank to
        /// MaxRank, drops unknown stats and trims stats above their max, then removes overspending
        /// category by category.
        /// </summary>
        public static int Normalize()
        {
            Dictionary<string,object> d=Data();int refund=0;if(J.I(d,"rank",0)>MaxRank)d["rank"]=MaxRank;
            // Iterates over copies because entries are removed or rewritten during the loop.
            foreach(var kv in new List<KeyValuePair<string,object>>(J.Obj(d,"allocations"))){Dictionary<string,object> alloc=J.Obj(kv.Value);foreach(string key in new List<string>(alloc.Keys)){Stat st=Named(key);if(st==null){refund+=J.I(alloc[key]);alloc.Remove(key);}else if(st.max>0&&J.I(alloc[key])>st.max){refund+=J.I(alloc[key])-st.max;alloc[key]=st.max;}}
            // Overspending is cut from the stat with the most points in that category first; e.g.
            // with 5 points available and stats at 4 and 3, 2 points come off the 4. The loop
            // stops if no stat in the category remains.
            for(int c=0;c<4;c++)for(int over=Spent(kv.Key,c)-CategoryPoints(c);over>0;){string key=null;foreach(string k in alloc.Keys)if(Named(k)?.category==c&&(key==null||J.I(alloc[k])>J.I(alloc[key])))key=k;if(key==null)break;int used=Mathf.Min(over,J.I(alloc[key]));alloc[key]=J.I(alloc[key])-used;over-=used;refund+=used;}}
            return refund;
        }
        public static int Xp=>J.I(Data(),"xp",0);
        /// <summary>
        /// Adds experience scaled by the xp stat effect and the difficulty multiplier, rounded, and
        /// returns the number of ranks gained. Nothing happens for non-positive amounts or while
        /// the earned build is unusable.
        /// </summary>
        public static int Gain(int amount, string hero)
        {
            if(!CampaignProgression.CanUseEarnedBuild(hero) || amount <= 0) return 0;
            Dictionary<string,object> d=Data();int before=Rank,xp=J.I(d,"xp",0)+Mathf.RoundToInt(amount*(1f+Effect(hero,"xp"))*Difficulty.ExperienceMultiplier(hero));int rank=before;
            // Each full cost is paid in turn. At MaxRank the rank stays put and every further cost
            // paid adds one prestige and 10 materials instead. Example: rank 0 with 3000 xp pays
            // 1200, then 1280, ending at rank 2 with 520 left.
            while(xp>=Cost(rank)){xp-=Cost(rank);if(rank>=MaxRank){d["prestige"]=J.I(d,"prestige",0)+1;d["materials"]=J.I(d,"materials",0)+10;}else rank++;}
            d["xp"]=xp;d["rank"]=rank;return rank-before;
        }
        /// <summary>
        /// Only set items and uniques are recorded. Rarity 6 and up goes to "transcendent", 5 to
        /// "perfected" and lower to "mythics". Entries are "unique:" plus the unique id, or
        /// setId:slot, and each is kept once.
        /// </summary>
        public static void Discover(Item item)
        {
            bool unique=SignatureCatalog.IsUnique(item);
            if(string.IsNullOrEmpty(item.setId)&&!unique)return;
            Dictionary<string,object> d=Data();
            string list=item.rarity>=6?"transcendent":item.rarity>=5?"perfected":"mythics";
            if(!d.ContainsKey(list))d[list]=new List<object>();
            List<object> discoveries=J.Arr(d,list);
            string value=unique?"unique:"+item.unique:item.setId+":"+item.slot;
            if(!discoveries.Contains(value))discoveries.Add(value);
        }
        /// <summary>
        /// Looks up setId:slot in all three lists; entries written in the "unique:" form are not
        /// matched here.
        /// </summary>
        public static bool Discovered(string setId,string slot){string entry=setId+":"+slot;return J.Arr(Data(),"mythics").Contains(entry)||J.Arr(Data(),"perfected").Contains(entry)||J.Arr(Data(),"transcendent").Contains(entry);}
        /// <summary>
        /// Uses the current unlocked depth as the entry depth, so a clear at the highest unlocked
        /// depth on the current difficulty advances the unlock.
        /// </summary>
        public static void Record(int depth,float seconds,string hero)
        {
            RecordDeadnetClear(depth, seconds, hero, Difficulty.Current, MaxDepthFor(hero, Difficulty.Current));
        }

        /// <summary>
        /// Lowercase hex SHA-256 of the row's JSON text, 64 characters; two rows compare equal only
        /// when Json.Write yields identical text for them.
        /// </summary>
        private static string Digest021(Dictionary<string,object> row)
        {
            using (SHA256 sha = SHA256.Create()) {
                StringBuilder text = new StringBuilder(64);
                foreach (byte item in sha.ComputeHash(Encoding.UTF8.GetBytes(Json.Write(row)))) text.Append(item.ToString("x2"));
                return text.ToString();
            }
        }
        /// <summary>
        /// Snapshots one hero's difficulty-2 records from a raw save into record under AliasKey021.
        /// Only save_version 1 or 2 with a loadout entry for the hero is accepted. Each matching
        /// row is cloned and stored with its digest, next to the source version and sourceHash.
        /// Nothing is written if no row matches.
        /// </summary>
        internal static void CaptureLegacyRecordAliases021(string hero, Dictionary<string,object> record,
            Dictionary<string,object> raw, string sourceHash)
        {
            int version = J.I(raw, "save_version", 1);
            if (version < 1 || version > 2 || !(J.Get(J.Obj(raw, "loadout"), hero) is Dictionary<string,object>)) return;
            Dictionary<string,object> rows = new Dictionary<string,object>();
            foreach (KeyValuePair<string,object> item in J.Obj(J.Obj(raw, "endgame"), "records")) {
                string[] key = item.Key.Split(':');
                // Keys must begin with the hero and then "2"; any later parts are allowed, so both
                // hero:2 and hero:2:solo are kept.
                if (key.Length < 2 || key[0] != hero || key[1] != "2" || !(item.Value is Dictionary<string,object> row)) continue;
                rows[item.Key] = new Dictionary<string,object>() {
                    ["row"] = Json.Clone(row), ["row_sha256"] = Digest021(row)
                };
            }
            if (rows.Count > 0) record[AliasKey021] = new Dictionary<string,object>() {
                ["source_version"] = version, ["source_sha256"] = sourceHash, ["rows"] = rows
            };
        }
        /// <summary>
        /// Returns the hero's verified snapshot rows, or an empty table unless every gate holds.
        /// The gates are: a known class, inferno committed, the access-exception flag, the exact
        /// authorized action, a matching source version of 1 or 2, and a 64-character source hash
        /// equal to the one in commit_authorization.
        /// </summary>
        private static Dictionary<string,object> FrozenRows021(string hero)
        {
            Dictionary<string,object> progression = J.Obj(J.Obj(Prefs.campaignProgression, "heroes"), hero);
            Dictionary<string,object> attestation = J.Obj(progression, "commit_authorization");
            Dictionary<string,object> capture = J.Obj(progression, AliasKey021);
            int source = J.I(capture, "source_version", 0);
            if (!GameData.Classes.ContainsKey(hero) || !J.B(progression, "inferno_committed", false)
                || !J.B(progression, "legacy_inferno_access_exception", false)
                || J.S(attestation, "authorized_action", "") != "retain_documented_legacy_inferno_access"
                || source < 1 || source > 2 || J.I(attestation, "legacy_source_version", 0) != source
                || J.S(capture, "source_sha256", "").Length != 64
                || J.S(capture, "source_sha256", "") != J.S(attestation, "legacy_source_sha256", ""))
                return new Dictionary<string,object>();
            Dictionary<string,object> rows = new Dictionary<string,object>();
            foreach (KeyValuePair<string,object> item in J.Obj(capture, "rows")) {
                string[] key = item.Key.Split(':');
                Dictionary<string,object> envelope = J.Obj(item.Value);
                Dictionary<string,object> row = J.Obj(envelope, "row");
                // A row is kept only if its stored digest matches a fresh digest of its contents,
                // so an edited row drops out.
                if (key.Length >= 2 && key[0] == hero && key[1] == "2" && J.S(envelope, "row_sha256", "") == Digest021(row))
                    rows[item.Key] = row;
            }
            return rows;
        }
        /// <summary>
        /// Like DeadnetDepthValue but without a fallback: anything non-numeric, NaN or infinite
        /// becomes 0.
        /// </summary>
        private static int NonNegative021(object raw)
        {
            double value;
            if (raw is int) value = (int)raw;
            else if (raw is long) value = (long)raw;
            else if (raw is double) value = (double)raw;
            else if (raw is float) value = (float)raw;
            else value = 0;
            return double.IsNaN(value) || double.IsInfinity(value) ? 0 : (int)Math.Min(int.MaxValue, Math.Max(0, Math.Round(value)));
        }
        /// <summary>
        /// Non-numeric, non-finite or negative times become double.MaxValue, which callers treat as
        /// no time.
        /// </summary>
        private static double Seconds021(object raw)
        {
            double value;
            if (raw is int) value = (int)raw;
            else if (raw is long) value = (long)raw;
            else if (raw is double) value = (double)raw;
            else if (raw is float) value = (float)raw;
            else value = double.MaxValue;
            return double.IsNaN(value) || double.IsInfinity(value) || value < 0 ? double.MaxValue : value;
        }
        /// <summary>
        /// Highest depth unlocked by verified snapshot rows, at least 1. Each row gives the larger
        /// of its unlocked_depth and one past its depth (saturating), and only the keys hero:2 and
        /// hero:2:solo count. Example: depth 40 with unlocked_depth 43 gives 43.
        /// </summary>
        internal static int LegacyInfernoUnlocked021(string hero)
        {
            int unlocked = 1;
            foreach (KeyValuePair<string,object> item in FrozenRows021(hero)) {
                if (item.Key != hero + ":2" && item.Key != hero + ":2:solo") continue;
                Dictionary<string,object> row = J.Obj(item.Value);
                int depth = NonNegative021(J.Get(row, "depth"));
                unlocked = Math.Max(unlocked, Math.Max(NonNegative021(J.Get(row, "unlocked_depth")), depth == int.MaxValue ? depth : depth + 1));
            }
            return unlocked;
        }
        public static Dictionary<string,object> InfernoRecord021(string hero)
        {
            // Works on a clone of the hero's difficulty-3 record, so merging snapshot rows never
            // changes saved data.
            Dictionary<string,object> result = J.Obj(Json.Clone(J.Obj(J.Obj(Prefs.endgame, "records"), hero + ":3:solo")));
            Dictionary<string,object> times = J.Obj(result, "times"); result["times"] = times;
            foreach (KeyValuePair<string,object> item in FrozenRows021(hero)) {
                if (item.Key != hero + ":2" && item.Key != hero + ":2:solo") continue;
                Dictionary<string,object> legacy = J.Obj(item.Value);
                // Depth and unlocked depth take the larger value; the times below keep the faster
                // one per depth and skip unusable snapshot times.
                result["depth"] = Math.Max(NonNegative021(J.Get(result, "depth")), NonNegative021(J.Get(legacy, "depth")));
                result["unlocked_depth"] = Math.Max(NonNegative021(J.Get(result, "unlocked_depth")), NonNegative021(J.Get(legacy, "unlocked_depth")));
                foreach (KeyValuePair<string,object> time in J.Obj(legacy, "times")) {
                    double seconds = Seconds021(time.Value);
                    if (seconds == double.MaxValue) continue;
                    double current = J.Has(times, time.Key) ? Seconds021(times[time.Key]) : double.MaxValue;
                    times[time.Key] = Math.Min(seconds, current);
                }
            }
            return result;
        }
        /// <summary>
        /// One row of a record listing: the hero id, a display label for the difficulty, the key it
        /// came from, and the row itself.
        /// </summary>
        public sealed class RecordView021
        {
            public string HeroId, DifficultyLabel, SourceKey;
            public Dictionary<string,object> Row;
        }
        /// <summary>
        /// Lists every live record, then every verified snapshot row with no identical live twin. A
        /// live row equal by digest to a snapshot row under the same key is labelled as coming from
        /// the legacy source. A live key without a numeric difficulty part gets an empty label.
        /// </summary>
        public static List<RecordView021> RecordViews021(Dictionary<string,object> data)
        {
            List<RecordView021> views = new List<RecordView021>();
            Dictionary<string,object> live = J.Obj(data, "records");
            Dictionary<string,object> legacy = new Dictionary<string,object>();
            foreach (string id in GameData.Classes.Keys)
                foreach (KeyValuePair<string,object> item in FrozenRows021(id)) legacy[item.Key] = item.Value;
            foreach (KeyValuePair<string,object> item in live) {
                string[] key = item.Key.Split(':');
                Dictionary<string,object> row = J.Obj(item.Value);
                string label = "";
                int difficulty;
                // Difficulty parsed from the key is clamped to 0–3 before indexing
                // Prefs.Difficulties.
                if (key.Length > 1 && int.TryParse(key[1], out difficulty)) label = Prefs.Difficulties[Mathf.Clamp(difficulty, 0, 3)];
                object frozen;
                if (legacy.TryGetValue(item.Key, out frozen) && Digest021(J.Obj(frozen)) == Digest021(row)) {
                    label = "Inferno (legacy source)";
                    // Removing the matched key keeps that row from being listed again as archived.
                    legacy.Remove(item.Key);
                }
                views.Add(new RecordView021() { HeroId = key.Length == 0 ? item.Key : key[0],
                    DifficultyLabel = label, SourceKey = item.Key, Row = row });
            }
            foreach (KeyValuePair<string,object> item in legacy) {
                string[] key = item.Key.Split(':');
                views.Add(new RecordView021() { HeroId = key[0], DifficultyLabel = "Inferno (archived legacy source)",
                    SourceKey = item.Key, Row = J.Obj(Json.Clone(item.Value)) });
            }
            return views;
        }
        /// <summary>
        /// Largest of the account's completed_depth and the depth of any verified snapshot row
        /// across all classes; unreadable values count as 0.
        /// </summary>
        public static int HighestRecordedDepth021(Dictionary<string,object> data)
        {
            int highest = NonNegative021(J.Get(data, "completed_depth"));
            foreach (string id in GameData.Classes.Keys)
                foreach (object raw in FrozenRows021(id).Values)
                    highest = Math.Max(highest, NonNegative021(J.Get(J.Obj(raw), "depth")));
            return highest;
        }
    }
}
