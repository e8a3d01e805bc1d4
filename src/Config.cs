/*
 * Applies the upgrade rules and the three extra wand spells. Upgrade levels and prices come from
 * the balance tables. Before Mirror indexes a vanilla wand's network behaviours, a prefix detects
 * the wand's school and appends matching ExtraSpell components to its VoiceSpell's private spell
 * array. Once activated, those components cast through the zone and visual helpers. The
 * voice-phrase builder picks two-word commands for three spell schools from the vocabulary already
 * in use. Each new command is ranked by closeness to a target word and rejected if it could be
 * confused with any command already taken.
 */
using System;
using UnityEngine;
namespace YAPYAPExpanded
{
    /// <summary>
    /// Kinds are 0 for health, 1 for speed and 2 for inventory, matching the balance sections
    /// chosen in Price.
    /// </summary>
    internal static class UpgradeRules
    {
        internal const int BaseSlots = 3;
        internal static int HpPerLevel => Balance.I("UpgradeHealth","HpPerLevel");
        internal static float SpeedPerLevel => Balance.F("UpgradeSpeed","BonusPerLevel");
        internal static int SlotsPerLevel => Balance.I("UpgradeInventory","SlotsPerLevel");
        internal static bool ValidKind(int kind) => kind >= 0 && kind < 3;
        /// <summary>
        /// Any kind outside 0..2 has a maximum of 0, so Clamp returns 0 for it and Price returns
        /// -1.
        /// </summary>
        internal static int Max(int kind) => kind == 0 ? 5 : kind == 1 ? 1 : kind == 2 ? 2 : 0;
        internal static int Clamp(int kind, int level) => Math.Max(0, Math.Min(Max(kind), level));
        /// <summary>
        /// Level is the current level, and the price read is for the next one. For example, kind 0
        /// at level 4 reads Level5Price, while level 5 is already the maximum and returns -1.
        /// </summary>
        internal static int Price(int kind, int level)
        {
            if(!ValidKind(kind) || level < 0 || level >= Max(kind))return -1;
            string section=kind==0?"UpgradeHealth":kind==1?"UpgradeSpeed":"UpgradeInventory";
            return Balance.I(section,"Level"+(level+1)+"Price");
        }
        /// <summary>
        /// The purchase succeeds only if the caller's expected level equals the current level, the
        /// next level exists, and the gold covers its price.
        /// </summary>
        internal static bool CanBuy(int kind,int level,int expected,int gold){int price=Price(kind,level);return expected==level&&price>=0&&gold>=price;}
        /// <summary>
        /// With level clamped to 0..2, level 2 and a SlotsPerLevel of 2 give 3 + 2*2 = 7 slots.
        /// </summary>
        internal static int Capacity(int level)=>BaseSlots+Clamp(2,level)*SlotsPerLevel;
        /// <summary>
        /// The multiplier starts at 1 and can rise by at most one SpeedPerLevel step, since speed's
        /// maximum level is 1.
        /// </summary>
        internal static float Speed(int level)=>1f+Clamp(1,level)*SpeedPerLevel;
    }
    internal struct UpgradeLevels
    {
        internal int Hp;
        internal int Speed;
        internal int Inventory;
        /// <summary>
        /// Every kind other than 0 and 1 maps to Inventory here and in Increment, so callers check
        /// ValidKind first.
        /// </summary>
        internal int Get(int kind)=>kind==0?Hp:kind==1?Speed:Inventory;
        internal void Increment(int kind){if(kind==0)Hp++;else if(kind==1)Speed++;else Inventory++;}
    }
    /// <summary>
    /// The balance section is the Id's name, and every property re-reads it on each access.
    /// Duration, Radius and Range are also scaled by the wand trait factors of Owner.
    /// </summary>
    internal sealed class ExtraDefinition
    {
        internal ExtraId Id;
        internal string School,Name,NameKey,Description,RootEn,RootRu,EndingEn,EndingRu;
        internal int Charges => Balance.I(Id.ToString(),"Charges");
        internal float Regen => Balance.F(Id.ToString(),"ChargeRegenSeconds");
        internal float Cooldown => Balance.F(Id.ToString(),"CastCooldownSeconds");
        internal float Duration => Balance.F(Id.ToString(),"Duration") * WandModifierSystem.Factor(Owner,WandTrait.Lasting);
        internal float Radius => Balance.F(Id.ToString(),"Radius") * WandModifierSystem.Factor(Owner,WandTrait.Wide);
        internal float Range => Balance.Optional(Id.ToString(),"CastRange") * WandModifierSystem.Factor(Owner,WandTrait.LongRange);
        internal string Key => "YAPYAPEXP_EXTRA_"+Id.ToString().ToUpperInvariant();
        internal YAPYAP.Spell Owner;
        /// <summary>
        /// This makes a shallow copy that carries the owner, so the shared catalog entries keep a
        /// null Owner.
        /// </summary>
        internal ExtraDefinition ForOwner(YAPYAP.Spell owner){ExtraDefinition d=(ExtraDefinition)MemberwiseClone();d.Owner=owner;return d;}
        internal ExtraDefinition(ExtraId id,string school,string name,string nameKey,string description,string root,string rootRu,string ending,string endingRu)
        {
            Id=id;School=school;Name=name;NameKey=nameKey;Description=description;RootEn=root;RootRu=rootRu;EndingEn=ending;EndingRu=endingRu;
        }
    }
    internal static class ExtraCatalog
    {
        /// <summary>
        /// Each School string is compared with the value DetectSchool returns. Schools that no
        /// entry names, such as Astral or Fire, receive no extra spells.
        /// </summary>
        internal static readonly ExtraDefinition[] All = new[]{
            new ExtraDefinition(ExtraId.Vacuum,"Wind","VACUUM","spell.vacuum.name","spell.vacuum.description","AERO","АЭРО","VACUUM","ВАКУУМ"),
            new ExtraDefinition(ExtraId.FishRain,"Grotesque","FISH RAIN","spell.fishrain.name","spell.fishrain.description","YUK","ФУ","FISH","ФИШ"),
            new ExtraDefinition(ExtraId.Orbit,"Telekinesis","ORBIT","spell.orbit.name","spell.orbit.description","TELE","ТЕЛЕ","ORBIT","ОРБИТ")
        };
        /// <summary>
        /// First throws when no entry has the id.
        /// </summary>
        internal static ExtraDefinition Get(ExtraId id)=>System.Linq.Enumerable.First(All,d=>d.Id==id);
        /// <summary>
        /// Returns null unless the object name contains "wand" case-insensitively. A school name
        /// found in the object name wins first, checked in the listed order. Only after that do the
        /// spell component type names decide. For example, "FireWand" returns "Fire" without
        /// looking at its components.
        /// </summary>
        internal static string DetectSchool(string name,System.Collections.Generic.IEnumerable<string> types)
        {
            string s=(name??"").ToLowerInvariant();
            if(!s.Contains("wand"))return null;
            foreach(string key in new[]{"Telekinesis","Grotesque","Astral","Fire","Wind"})if(s.Contains(key.ToLowerInvariant()))return key;
            var components=new System.Collections.Generic.HashSet<string>(types);
            if(components.Contains("FishifySpell"))return "Grotesque";
            if(components.Contains("LavaSpell") || components.Contains("FireSelfSpell"))return "Fire";
            if(components.Contains("TradeSpell") || components.Contains("SwapSpell"))return "Astral";
            // Telekinesis needs both components, while the other schools need only one.
            if(components.Contains("LockSpell") && components.Contains("AntiGravitySpell"))return "Telekinesis";
            if(components.Contains("UpdraftSpell") || components.Contains("TornadoSpell"))return "Wind";
            return null;
        }
    }
    internal static class ExtraRules
    {
        /// <summary>
        /// On the ice disc: within radius of the centre across the ground, and from 0.5 below to 2
        /// above it, where a body standing on the disc is.
        /// </summary>
        internal static bool InPuddle(Vector3 point,Vector3 center,float radius){var d=point-center;return d.x*d.x+d.z*d.z<=radius*radius&&d.y>=-.5f&&d.y<=2f;}
    }
    /// <summary>
    /// Clear queries every layer and ignores triggers. When ignore is null, any overlapping
    /// collider makes the sphere not clear.
    /// </summary>
    internal static class ExtraPhysics
    {
        /// <summary>
        /// True when no solid collider, other than those of ignore and its children, touches the
        /// sphere.
        /// </summary>
        internal static bool Clear(Vector3 position,float radius,GameObject ignore){foreach(var c in Physics.OverlapSphere(position,radius,~0,QueryTriggerInteraction.Ignore))if(ignore==null||!c.transform.IsChildOf(ignore.transform))return false;return true;}
    }
    internal static class VanillaSpellExpansion
    {
        /// <summary>
        /// The field may resolve to null, and BeforeNetworkLayout then does nothing.
        /// </summary>
        private static readonly System.Reflection.FieldInfo Children=HarmonyLib.AccessTools.Field(typeof(YAPYAP.VoiceSpell),"spells");
        /// <summary>
        /// While this is nonzero, BeforeNetworkLayout skips every identity. InstantiateDonor raises
        /// it around the creation call and lowers it in finally, so an exception or a nested call
        /// leaves the count balanced.
        /// </summary>
        private static int suppress;
        internal static UnityEngine.GameObject InstantiateDonor(System.Func<UnityEngine.GameObject> create){suppress++;try{return create();}finally{suppress--;}}
        /// <summary>
        /// A failed patch is logged and not rethrown. Patches applied before the failure stay in
        /// place.
        /// </summary>
        internal static void Install(HarmonyLib.Harmony harmony)
        {
            try
            {
                harmony.Patch(HarmonyLib.AccessTools.Method(typeof(Mirror.NetworkIdentity),"InitializeNetworkBehaviours"),prefix:new HarmonyLib.HarmonyMethod(typeof(VanillaSpellExpansion),nameof(BeforeNetworkLayout)));
                harmony.Patch(HarmonyLib.AccessTools.PropertyGetter(typeof(YAPYAP.Spell),"CooldownProgress"),prefix:new HarmonyLib.HarmonyMethod(typeof(VanillaSpellExpansion),nameof(Cooldown)));
                SlipperySurface.Install(harmony);
                Plugin.Log.LogInfo("Three vanilla spell extensions enabled; appended before Mirror component indexing.");
            }
            catch(Exception ex)
            {
                Plugin.Log.LogError("Vanilla spell extension hooks: "+ex);
            }
        }
        /// <summary>
        /// For an ExtraSpell whose cooldown is not positive (zero, negative or NaN), the getter
        /// reports full progress 1 and the original getter is skipped. Every other spell runs the
        /// original.
        /// </summary>
        private static bool Cooldown(YAPYAP.Spell __instance, ref float __result)
        {
            if(__instance is ExtraSpell extra && !(extra.Definition.Cooldown > 0f))
            {
                __result = 1f;
                return false;
            }
            return true;
        }
        /// <summary>
        /// The prefix runs before Mirror builds the identity's behaviour list, so the appended
        /// spells receive component indexes with the rest. It skips identities that are suppressed,
        /// already spawned (nonzero netId) or reported by the registry as its own asset.
        /// </summary>
        private static void BeforeNetworkLayout(Mirror.NetworkIdentity __instance)
        {
            if(suppress!=0 || __instance==null || __instance.netId!=0 || NetworkWandRegistry.IsOurAssetId(__instance.assetId))return;
            var voice = __instance.GetComponentInChildren<YAPYAP.VoiceSpell>(true);
            // Uses the VoiceSpell only when this identity is its nearest parent identity, not one
            // nested below it.
            if(voice==null || voice.GetComponentInParent<Mirror.NetworkIdentity>()!=__instance || Children==null)return;
            var current = Children.GetValue(voice) as YAPYAP.Spell[];
            // An ExtraSpell already in the array means the wand was extended once, so a second
            // call changes nothing.
            if(current==null || System.Linq.Enumerable.Any(current,x=>x is ExtraSpell))return;
            string school = ExtraCatalog.DetectSchool(__instance.name,System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(current,x=>x!=null),x=>x.GetType().Name));
            var definitions = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(ExtraCatalog.All,x=>x.School==school));
            if(definitions.Length==0)return;
            // The existing behaviours plus one per new spell must total at most 64, or nothing is
            // added.
            if(__instance.GetComponentsInChildren<Mirror.NetworkBehaviour>(true).Length + definitions.Length > 64)
            {
                Plugin.Log.LogError("No Mirror component slots for additional spells: "+__instance.name);
                return;
            }
            var next = new System.Collections.Generic.List<YAPYAP.Spell>(current);
            // The first vanilla spell with data lends its UI colours. When none has data, this
            // stays null and CopyUiPalette uses its defaults.
            var presentation = System.Linq.Enumerable.FirstOrDefault(current,x=>x!=null && !(x is ExtraSpell) && !(x is YAPYAP.VoiceSpell) && x.SpellData!=null)?.SpellData;
            var created = new System.Collections.Generic.List<UnityEngine.GameObject>();
            try
            {
                foreach(var definition in definitions)
                {
                    // The donor starts inactive, so ExtraSpell.Awake waits until Configure has set
                    // spellData. As the last child, its behaviour is enumerated after the existing
                    // ones, whose indexes stay as they were.
                    var donor=new UnityEngine.GameObject(definition.Key);
                    donor.SetActive(false);
                    donor.transform.SetParent(__instance.transform,false);
                    donor.transform.SetAsLastSibling();
                    created.Add(donor);
                    var spell=donor.AddComponent<ExtraSpell>();
                    spell.Configure(definition,presentation);
                    next.Add(spell);
                }
                // The new array is set before activation, so the spells are in the VoiceSpell's
                // array when their Awake runs.
                Children.SetValue(voice,next.ToArray());
                foreach(var donor in created)donor.SetActive(true);
                Plugin.Log.LogInfo("Extended "+__instance.name+": "+string.Join(", ",System.Linq.Enumerable.Select(definitions,x=>x.Name)));
            }
            catch(Exception ex)
            {
                // On failure the original array is put back and every donor made so far is
                // destroyed, leaving the wand unchanged.
                Children.SetValue(voice,current);
                foreach(var donor in created)UnityEngine.Object.DestroyImmediate(donor);
                Plugin.Log.LogError("Could not append vanilla spells: "+ex);
            }
        }
    }
    public sealed class ExtraSpell : YAPYAP.Spell
    {
        /// <summary>
        /// Storing the id as a serialized int lets it survive cloning of the object. Definition
        /// rebuilds an owner-bound copy on every access.
        /// </summary>
        [UnityEngine.SerializeField] private int extraId;
        internal ExtraDefinition Definition => ExtraCatalog.Get((ExtraId)extraId).ForOwner(this);
        internal ExtraZone Zone;
        internal ExtraVisual VisualA,VisualB;
        /// <summary>
        /// When the component is added by AddComponent without data, base initialisation is skipped
        /// rather than run against a null spellData.
        /// </summary>
        protected override void Awake(){ if(spellData!=null)base.Awake(); }
        internal void Configure(ExtraDefinition d, YAPYAP.SpellData presentation)
        {
            extraId = (int)d.Id;
            // The runtime SpellData belongs to this component and is destroyed in OnDestroy. It
            // spends one charge per cast, regains one per interval with no delay, and has no
            // per-second cost.
            spellData=ScriptableObject.CreateInstance<YAPYAP.SpellData>();
            spellData.name=d.Key;
            spellData.voiceCommandKey=d.Key;
            spellData.spellName=Loc.Text(d.NameKey);
            spellData.charges=d.Charges;
            spellData.chargePerCast=1;
            spellData.cooldown=d.Cooldown;
            spellData.chargesRegenPerInterval=1;
            spellData.chargeRegenInterval=d.Regen;
            spellData.chargeRegenDelay=0f;
            spellData.chargeCostPerSecondCast=0;
            CopyUiPalette(spellData,presentation);
        }
        /// <summary>
        /// The reference comparison bypasses Unity's overloaded equality. A null source gives white
        /// idle and charge colours, an opaque grey cooldown colour and 0.4 alpha.
        /// </summary>
        internal static void CopyUiPalette(YAPYAP.SpellData target,YAPYAP.SpellData source)
        {
            if((object)target==null)throw new ArgumentNullException(nameof(target));
            bool copied=(object)source!=null;
            target.idleColor=copied?source.idleColor:Color.white;
            target.cooldownColor=copied?source.cooldownColor:new Color(.35f,.35f,.35f,1f);
            target.chargeColor=copied?source.chargeColor:Color.white;
            target.remainingCooldownAlpha=copied?source.remainingCooldownAlpha:.4f;
        }
        /// <summary>
        /// Casting also requires CustomSpellSystem to report the spell as held.
        /// </summary>
        public override bool CanCast() {return spellData!=null && CustomSpellSystem.IsHeld(this) && base.CanCast();}
        /// <summary>
        /// Runs only on the server. Orbit centres on the caster with an upward normal. The other
        /// spells need a first hit within Range and otherwise return without casting. Base
        /// activation runs only after ExtraZone.TryCast succeeds. An exception ends any zone and is
        /// logged, not rethrown.
        /// </summary>
        public override void OnSpellActivate()
        {
            if(!Mirror.NetworkServer.active || !CanCast())return;
            CastStrength.Begin(this);
            Vector3 center,normal;
            if(Definition.Id==ExtraId.Orbit){center=CasterIdentity.transform.position;normal=Vector3.up;}
            else if(!SpellTargets.FirstHit(this,Definition.Range,out var hit))return;
            else {center=hit.point;normal=hit.normal;}
            try
            {
                if(!ExtraZone.TryCast(this,center,normal))return;
                base.OnSpellActivate();
            }
            catch(Exception ex)
            {
                if(Zone!=null)Zone.End();
                Plugin.Log.LogError(Definition.Name+": "+ex);
            }
        }
        /// <summary>
        /// A real change of caster ends the running zone and clears both visuals before the base
        /// handler runs.
        /// </summary>
        protected override void OnCasterIdentityChanged(Mirror.NetworkIdentity oldCaster,Mirror.NetworkIdentity newCaster)
        {
            if(oldCaster!=newCaster)
            {
                if(Zone!=null)Zone.End();
                ClearVisuals();
            }
            base.OnCasterIdentityChanged(oldCaster,newCaster);
        }
        /// <summary>
        /// Cancel clears visuals, Cast refreshes VisualA at the point and Impact plays a tinted
        /// burst. Other effect types are ignored, and the base handler is not called.
        /// </summary>
        protected override void UserCode_RpcPlayEffect__SpellEffectType__Vector3__Quaternion(YAPYAP.SpellEffectType effect, Vector3 point, Quaternion rotation)
        {
            if(effect==YAPYAP.SpellEffectType.CancelCast){ClearVisuals();return;}
            if(effect==YAPYAP.SpellEffectType.Cast){ExtraVisual.Refresh(ref VisualA,this,point,rotation);return;}
            if(effect==YAPYAP.SpellEffectType.Impact){SpellVfx.Burst(point,ExtraVisual.Tint(Definition.Id),0.6f);}
        }
        /// <summary>
        /// Both references are nulled after Finish, so a second call does nothing.
        /// </summary>
        internal void ClearVisuals(){if(VisualA!=null)VisualA.Finish();if(VisualB!=null)VisualB.Finish();VisualA=null;VisualB=null;}
        private void OnDestroy()
        {
            if(Zone!=null)Zone.End();
            ClearVisuals();
            if(spellData!=null)UnityEngine.Object.Destroy(spellData);
        }
    }
    internal static class VoicePhraseBuilder
    {
        /// <summary>
        /// Only for Russian, any word equal to "ЗАНО" is split into "ЗА" and "АНО". For example,
        /// ["ЗАНО","X"] becomes ["ЗА","АНО","X"]. Without such a word the same array is returned.
        /// </summary>
        internal static string[] ReadableRussianPhrase(string[] words,bool russian)
        {
            if(!russian||words==null||!Array.Exists(words,w=>Equal(w,"ЗАНО")))return words;
            var result=new System.Collections.Generic.List<string>(words.Length+1);
            foreach(string word in words){if(Equal(word,"ЗАНО")){result.Add("ЗА");result.Add("АНО");}else result.Add(word);}
            return result.ToArray();
        }
        /// <summary>
        /// Vanilla commands (keys without the YAPYAPEXP_ prefix) fill both the occupied list and
        /// the token pool, and the grammar words join the pool. A token that already matches an
        /// occupied command on its own is dropped. Roots for frost, chaos and reality are tried in
        /// rank order, must all differ, and each school must avoid the commands of the schools
        /// before it. When reality fails for a chaos root, phrases is cleared and the next chaos
        /// root is tried. A false result therefore leaves phrases empty.
        /// </summary>
        internal static bool TryBuild(System.Collections.Generic.Dictionary<string,string[]> original,System.Collections.Generic.IEnumerable<string> grammar,bool russian,out System.Collections.Generic.Dictionary<string,string[]> phrases)
        {
            phrases=new System.Collections.Generic.Dictionary<string,string[]>(StringComparer.Ordinal);
            var pool=new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var occupied=new System.Collections.Generic.List<string[]>();
            foreach(var phrase in original) if(!phrase.Key.StartsWith("YAPYAPEXP_",StringComparison.Ordinal)&&phrase.Value!=null)
            {
                occupied.Add(phrase.Value);
                foreach(string word in phrase.Value)AddToken(pool,word);
            }
            if(grammar!=null)foreach(string word in grammar)AddToken(pool,word);
            pool.RemoveWhere(token=>occupied.Exists(command=>NativeMatches(token,command)));
            if(pool.Count<6)return false;
            var tokens=new System.Collections.Generic.List<string>(pool);tokens.Sort(StringComparer.Ordinal);
            foreach(string frostRoot in Rank(tokens,russian?"НИВА":"NIVA"))
            if(BuildSchool(SpellCatalog.Frost,frostRoot,tokens,occupied,russian,out var frost))
            {
                var withFrost=new System.Collections.Generic.List<string[]>(occupied);withFrost.AddRange(frost.Values);
                foreach(string chaosRoot in Rank(tokens,russian?"АЛЕА":"ALEA"))
                if(!Equal(frostRoot,chaosRoot)&&BuildSchool(SpellCatalog.Chaos,chaosRoot,tokens,withFrost,russian,out var chaos))
                {
                    foreach(var p in frost)phrases.Add(p.Key,p.Value);foreach(var p in chaos)phrases.Add(p.Key,p.Value);
                    var withChaos=new System.Collections.Generic.List<string[]>(withFrost);withChaos.AddRange(chaos.Values);
                    foreach(string realityRoot in Rank(tokens,russian?"РЕА":"REA"))
                    if(!Equal(realityRoot,frostRoot)&&!Equal(realityRoot,chaosRoot)&&BuildSchool(SpellCatalog.Reality,realityRoot,tokens,withChaos,russian,out var reality))
                    {
                        foreach(var p in reality)phrases.Add(p.Key,p.Value);return true;
                    }
                    phrases.Clear();
                }
            }
            return false;
        }
        /// <summary>
        /// For each definition in order, the best-ranked ending that differs from the root and
        /// conflicts with no command so far is chosen. Later definitions must also avoid it. If one
        /// definition finds no ending, the whole school fails.
        /// </summary>
        private static bool BuildSchool(SpellDefinition[] definitions,string root,System.Collections.Generic.List<string> tokens,System.Collections.Generic.List<string[]> occupied,bool russian,out System.Collections.Generic.Dictionary<string,string[]> result)
        {
            result=new System.Collections.Generic.Dictionary<string,string[]>(StringComparer.Ordinal);
            var local=new System.Collections.Generic.List<string[]>(occupied);
            foreach(var definition in definitions)
            {
                string ending=null;
                foreach(string candidate in Rank(tokens,russian?definition.EndingRu:definition.EndingEn)) if(!Equal(root,candidate))
                {
                    var words=new[]{root,candidate};bool conflict=false;
                    foreach(var existing in local) if(Conflicts(words,existing)){conflict=true;break;}
                    if(!conflict){ending=candidate;break;}
                }
                if(ending==null)return false;
                string[] command=new[]{root,ending};result.Add(definition.Key,command);local.Add(command);
            }
            return true;
        }
        /// <summary>
        /// For example, ["NIVA","GLACIO"] conflicts with ["NIVA"] because "NIVA GLACIO" contains
        /// "NIVA". A null or empty side never conflicts.
        /// </summary>
        internal static bool Conflicts(string[] left,string[] right)
        {
            if(left==null||right==null||left.Length==0||right.Length==0)return false;
            return NativeMatches(string.Join(" ",left),right)||NativeMatches(string.Join(" ",right),left)||ContainsWords(left,right)||ContainsWords(right,left);
        }
        /// <summary>
        /// Each word must occur as a case-insensitive substring after the previous match, with no
        /// word boundaries. For example, "NIVARA" matches ["NIVA","RA"]: NIVA is found at 0 and RA
        /// at 4. An empty word or an empty array fails.
        /// </summary>
        internal static bool NativeMatches(string input,string[] words)
        {
            int pos=0;
            foreach(string word in words)
            {
                if(string.IsNullOrEmpty(word))return false;
                int found=input.IndexOf(word,pos,StringComparison.OrdinalIgnoreCase);
                if(found<0)return false;
                pos=found+word.Length;
            }
            return words.Length>0;
        }
        /// <summary>
        /// Each matched word is removed, so duplicates count. Whole [A,B] does not contain part
        /// [A,A].
        /// </summary>
        private static bool ContainsWords(string[] whole,string[] part)
        {
            var list=new System.Collections.Generic.List<string>(whole);
            foreach(string word in part){int i=list.FindIndex(x=>Equal(x,word));if(i<0)return false;list.RemoveAt(i);}
            return true;
        }
        private static bool Equal(string a,string b)=>string.Equals(a,b,StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Kept tokens are trimmed and upper-cased, 2 to 18 characters long, and made only of
        /// letters, hyphens or apostrophes. The pool removes duplicates that differ only in case.
        /// </summary>
        private static void AddToken(System.Collections.Generic.HashSet<string> pool,string token)
        {
            if(string.IsNullOrWhiteSpace(token))return;token=token.Trim().ToUpperInvariant();
            if(token.Length<2||token.Length>18)return;
            foreach(char c in token) if(!char.IsLetter(c)&&c!='-'&&c!='\'') return;
            pool.Add(token);
        }
        /// <summary>
        /// Sorts a copy by Score, and ties fall back to ordinal order so the ranking is
        /// deterministic.
        /// </summary>
        private static System.Collections.Generic.List<string> Rank(System.Collections.Generic.List<string> tokens,string target)
        {
            var result=new System.Collections.Generic.List<string>(tokens);result.Sort((a,b)=>{int c=Score(a,target).CompareTo(Score(b,target));return c==0?string.CompareOrdinal(a,b):c;});return result;
        }
        /// <summary>
        /// Uses single-row edit distance, weighted by 4, plus the length difference. Against
        /// "NIVA", "NIVE" scores 1*4+0 = 4 and "NIV" scores 1*4+1 = 5, so NIVE ranks first.
        /// </summary>
        private static int Score(string token,string target)
        {
            token=token.ToUpperInvariant();target=target.ToUpperInvariant();
            int[] d=new int[target.Length+1];for(int i=0;i<d.Length;i++)d[i]=i;
            for(int i=1;i<=token.Length;i++)
            {
                int prev=d[0];d[0]=i;
                for(int j=1;j<=target.Length;j++)
                {
                    int old=d[j];d[j]=Math.Min(Math.Min(d[j]+1,d[j-1]+1),prev+(token[i-1]==target[j-1]?0:1));prev=old;
                }
            }
            return d[target.Length]*4+Math.Abs(token.Length-target.Length);
        }
    }
}
