using System.Linq;
namespace TerminalLoadouts.Core{
/// <summary>
/// One saved setup. Public get/set properties so Newtonsoft can write and read it as is.
/// </summary>
internal sealed class Loadout{
    public string Name{get;set;}="";
    /// <summary>Pref value per Catalog.Keys entry: 0 off, 1 on, 2 alternate variant.</summary>
    public int[] Equipment{get;set;}=new int[19];
    /// <summary>Cycle order per weapon type; null when the game had no order pref set.</summary>
    public string?[] Orders{get;set;}=new string?[5];
    /// <summary>Grenade Launcher flags for rock0–rock2; null when the launcher was absent at capture.</summary>
    public bool[]? GrenadeLauncherModes{get;set;}
    internal bool SameEquipment(Loadout other)=>Equipment.SequenceEqual(other.Equipment)&&Orders.SequenceEqual(other.Orders)
        &&(GrenadeLauncherModes==null||other.GrenadeLauncherModes==null?GrenadeLauncherModes==other.GrenadeLauncherModes:GrenadeLauncherModes.SequenceEqual(other.GrenadeLauncherModes));
}
}
