using System;using System.Linq;
namespace TerminalLoadouts.Core{
/// <summary>
/// Fixed equipment keys and slot colours. Indices 0–14 are five weapon types with three variants
/// each (type = index/3); 15–18 are the arms.
/// </summary>
internal static class Catalog{
    internal static readonly string[] Keys={"rev0","rev2","rev1","sho0","sho1","sho2","nai0","nai1","nai2","rai0","rai1","rai2","rock0","rock1","rock2","arm0","arm1","arm2","arm3"};
    // Two rows of ten: bright hues first, then deeper and neutral tones.
    internal static readonly string[] Palette={
        "28D9E8","2F8FEA","6A5CF0","B05CF0","E85CC8","F0506E","F5793A","F2C230","A8E04A","3CCB6B",
        "FFFFFF","B8C4C8","6E7F85","1F8A8F","1E4FA0","7A2E8C","A3243E","B5651D","8C7A2B","2E7D4A"};
    internal static bool ValidColor(string text)=>text.Length==6&&text.All(Uri.IsHexDigit);
    /// <summary>
    /// Enabled variants of the type in the saved cycle order; each order digit is a position
    /// inside the type's group of three, and a missing order means the game's default "012".
    /// </summary>
    internal static int[] OrderedWeapons(Loadout loadout,int type)=>(loadout.Orders[type]??"012").Select(digit=>type*3+digit-'0').Where(index=>loadout.Equipment[index]!=0).ToArray();
}
}
