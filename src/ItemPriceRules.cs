/*
 * Checks prices against 0..100000 and checks that records are strictly ascending by asset id,
 * which also rejects duplicates and id 0.
 */
namespace YAPYAPExpanded;
internal static class ItemPriceRules {
 internal const int MaximumEntries=4096, MaximumPrice=100000;
 internal static bool ValidPrice(int value)=>value>=0 && value<=MaximumPrice;
 internal static bool Valid(ItemPriceRecord[] records){
  if(records==null || records.Length>MaximumEntries)return false;
  uint previous=0; foreach(ItemPriceRecord r in records){if(r.Asset<=previous||!ValidPrice(r.Purchase)||!ValidPrice(r.Sell))return false;previous=r.Asset;} return true;
 }
}
