/*
 * Keeps each item's purchase and sell price in a BepInEx config section named ItemPrices.<8 hex
 * digit id>, and serves prices from either that local table or a set sent by the host. Install
 * rebinds existing sections from the raw file. Register inside Batch adds or renames entries, and
 * Batch saves once. Snapshot exports the local table, and ApplyRemote or UseLocal choose which
 * table Price reads.
 */
using System.Linq; using BepInEx.Configuration; namespace YAPYAPExpanded;
internal static class ItemPriceSettings {
 private const string Prefix="ItemPrices."; private static readonly System.Collections.Generic.Dictionary<uint,Entry> Local=new System.Collections.Generic.Dictionary<uint,Entry>();
 private static System.Collections.Generic.Dictionary<uint,ItemPriceRecord> remote; private static ConfigFile config; private static bool dirty;
 private sealed class Entry { internal ConfigEntry<int> Purchase,Sell; internal ConfigEntry<string> Name; }
 /// <summary>
 /// Auto-save is paused so rebinding does not write the file once per entry. The header text
 /// between "[ItemPrices." and "]" is parsed as hex, so "[ItemPrices.0000ABCD]" gives id 0xABCD.
 /// The zero defaults do not overwrite values already stored in the file.
 /// </summary>
 internal static void Install(ConfigFile file){config=file;Local.Clear();remote=null;dirty=false;bool autoSave=file.SaveOnConfigSet;file.SaveOnConfigSet=false;try{if(System.IO.File.Exists(file.ConfigFilePath))foreach(string raw in System.IO.File.ReadAllLines(file.ConfigFilePath)){string line=raw.Trim();uint id;if(line.StartsWith("[ItemPrices.",System.StringComparison.Ordinal)&&line.EndsWith("]",System.StringComparison.Ordinal)&&uint.TryParse(line.Substring(Prefix.Length+1,line.Length-Prefix.Length-2),System.Globalization.NumberStyles.HexNumber,System.Globalization.CultureInfo.InvariantCulture,out id)&&id!=0)Bind(id,null,0,0);}}finally{file.SaveOnConfigSet=autoSave;}}
 /// <summary>
 /// Returns an existing entry unchanged, returns null without a config or for id 0, and throws once
 /// 4096 entries exist. Defaults are clamped into 0..100000, so a purchase of -5 is stored as 0.
 /// </summary>
 private static Entry Bind(uint id,string label,int purchase,int sell){Entry e;if(Local.TryGetValue(id,out e))return e;if(config==null||id==0)return null;if(Local.Count>=ItemPriceRules.MaximumEntries)throw new System.InvalidOperationException("Too many configured item prices.");string section=Prefix+id.ToString("X8");var range=new AcceptableValueRange<int>(0,ItemPriceRules.MaximumPrice);
  e=new Entry{Name=config.Bind(section,"ItemName",label??"Item "+id.ToString("X8"),"Informational prefab name and localization key; refreshed when the item loads. Do not use this field to identify or change prices."),Purchase=config.Bind(section,"PurchasePrice",System.Math.Max(0,System.Math.Min(ItemPriceRules.MaximumPrice,purchase)),new ConfigDescription("Exact purchase price in gold coins; 200 means 200 coins, 0 is free. Initially populated with the existing price. Does not add the item to stock. Host-authoritative; restart after editing.",range)),Sell=config.Bind(section,"SellPrice",System.Math.Max(0,System.Math.Min(ItemPriceRules.MaximumPrice,sell)),new ConfigDescription("Exact sale payout in gold coins, independent of purchase price; 0 pays no gold. Initially populated with the existing sale price. Native sale eligibility is preserved. Host-authoritative; restart after editing.",range))};
  Local.Add(id,e);dirty=true;return e;}
 /// <summary>
 /// Only a non-null label that differs from the stored name is written; prices already configured
 /// are never replaced by the given defaults.
 /// </summary>
 internal static void Register(uint id,string label,int purchase,int sell){Entry e=Bind(id,label,purchase,sell);if(e!=null&&label!=null&&e.Name.Value!=label){e.Name.Value=label;dirty=true;}}
 /// <summary>
 /// Saves once after discover, and only if something was bound or renamed; the auto-save setting is
 /// restored even if discover throws.
 /// </summary>
 internal static void Batch(System.Action discover){if(config==null)return;bool autoSave=config.SaveOnConfigSet;config.SaveOnConfigSet=false;try{discover();if(dirty){config.Save();dirty=false;}}finally{config.SaveOnConfigSet=autoSave;}}
 /// <summary>
 /// Sorted by id so the array passes ItemPriceRules.Valid's ascending check.
 /// </summary>
 internal static ItemPriceRecord[] Snapshot()=>Local.OrderBy(p=>p.Key).Select(p=>new ItemPriceRecord{Asset=p.Key,Purchase=p.Value.Purchase.Value,Sell=p.Value.Sell.Value}).ToArray();
 internal static void ApplyRemote(ItemPriceRecord[] records){if(!ItemPriceRules.Valid(records))throw new System.FormatException("Invalid host item prices.");remote=records.ToDictionary(p=>p.Asset);}
 internal static void UseLocal(){remote=null;}
 /// <summary>
 /// While a host table is active, an id missing from it gets the fallback even if a local price
 /// exists.
 /// </summary>
 internal static int Price(uint id,bool sale,int fallback){if(remote!=null){ItemPriceRecord r;if(!remote.TryGetValue(id,out r))return fallback;return sale?r.Sell:r.Purchase;}Entry e;if(!Local.TryGetValue(id,out e))return fallback;return sale?e.Sell.Value:e.Purchase.Value;}
}
