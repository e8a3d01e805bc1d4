/*
 * Gives each catalog extra a two-word voice phrase built only from words already known, skipping
 * any pair that conflicts with a phrase already in use. The token pool takes the original phrases
 * and the grammar, keeps only all-letter tokens and uppercases them. The preferred root and ending
 * for the chosen language are tried first, then the rest in ordinal order. The first clean pair is
 * kept and added to the accepted list, so later extras avoid it. Extras with no clean pair are
 * left out of the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace YAPYAPExpanded
{
    internal static class ExtraVoicePhrases
    {
        internal static Dictionary<string,string[]> Build(Dictionary<string,string[]> original,IEnumerable<string> grammar,Dictionary<string,string[]> existing,bool russian)
        {
            var accepted=original.Values.Concat(existing.Values).Where(x=>x!=null).ToList(); var pool=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach(var phrase in original.Values)if(phrase!=null)foreach(var token in phrase)Add(pool,token); if(grammar!=null)foreach(var token in grammar)Add(pool,token);
            var result=new Dictionary<string,string[]>(StringComparer.Ordinal);
            foreach(var extra in ExtraCatalog.All)
            {
                var root=russian?extra.RootRu:extra.RootEn;var ending=russian?extra.EndingRu:extra.EndingEn;
                var roots=pool.OrderBy(x=>!string.Equals(x,root,StringComparison.OrdinalIgnoreCase)?1:0).ThenBy(x=>x,StringComparer.Ordinal);
                var endings=pool.OrderBy(x=>!string.Equals(x,ending,StringComparison.OrdinalIgnoreCase)?1:0).ThenBy(x=>x,StringComparer.Ordinal).ToArray();string[] selected=null;
                // A pair that repeats one word is skipped, and every root-ending pair is checked
                // against all accepted phrases.
                foreach(var a in roots){foreach(var b in endings){if(string.Equals(a,b,StringComparison.OrdinalIgnoreCase))continue;var candidate=new[]{a,b};if(!accepted.Any(x=>VoicePhraseBuilder.Conflicts(candidate,x))){selected=candidate;break;}}if(selected!=null)break;}
                if(selected!=null){result.Add(extra.Key,selected);accepted.Add(selected);}
            }
            return result;
        }
        private static void Add(HashSet<string> pool,string token){ if(!string.IsNullOrWhiteSpace(token)&&token.All(char.IsLetter))pool.Add(token.ToUpperInvariant()); }
    }
}
