using System;using System.Collections.Generic;using System.Linq;
namespace TerminalLoadouts.Core{
internal static class EquipmentService{
    static readonly string[] TypeNames={"rev","sho","nai","rai","rock"};
    static string OrderKey(int type)=>"weapon."+TypeNames[type]+".order";
    // The game treats an unset pref as on only for rev0 and arm0.
    static int DefaultValue(int index)=>index==0||index==15?1:0;
    internal static Loadout Capture(IEquipmentRuntime runtime,string name){
        if(runtime.Restricted)throw new InvalidOperationException("This level forces a loadout; the current setup can't be saved.");
        return new Loadout{Name=name,Equipment=Catalog.Keys.Select((key,index)=>runtime.GetInt("weapon."+key,DefaultValue(index))).ToArray(),
            Orders=Enumerable.Range(0,TypeNames.Length).Select(type=>runtime.HasKey(OrderKey(type))?runtime.GetString(OrderKey(type),"012"):null).ToArray(),
            GrenadeLauncherModes=runtime.CaptureGrenadeModes()};
    }
    /// <summary>
    /// Keeps saved grenade choices while the launcher is missing, so an unchanged setup still
    /// matches what was saved.
    /// </summary>
    internal static Loadout PrepareSave(Loadout current,Loadout? saved){
        if(current.GrenadeLauncherModes!=null||saved?.GrenadeLauncherModes==null)return current;
        return new Loadout{Name=current.Name,Equipment=current.Equipment,Orders=current.Orders,GrenadeLauncherModes=(bool[])saved.GrenadeLauncherModes.Clone()};
    }
    internal static bool HasUnavailableGrenades(Loadout? loadout,bool launcherLoaded)=>!launcherLoaded&&loadout?.GrenadeLauncherModes?.Any(on=>on)==true;
    /// <summary>
    /// Writes the loadout into the game's prefs and rebuilds weapons and arms. Locked gear stays
    /// off and is named in the returned status text.
    /// </summary>
    internal static string Apply(IEquipmentRuntime runtime,Loadout loadout){
        if(runtime.Restricted)throw new InvalidOperationException("This level forces a loadout; nothing was applied.");
        runtime.RememberSelection();var locked=new List<string>();
        for(int index=0;index<Catalog.Keys.Length;index++){
            string key=Catalog.Keys[index];int value=loadout.Equipment[index];
            if(runtime.Gear(key)==0){if(value!=0)locked.Add(key.ToUpperInvariant());value=0;}
            runtime.SetInt("weapon."+key,value);
        }
        for(int type=0;type<TypeNames.Length;type++){var order=loadout.Orders[type];if(order==null)runtime.DeleteKey(OrderKey(type));else runtime.SetString(OrderKey(type),order);}
        // Grenade choices are only written while the launcher is present; otherwise they stay saved.
        if(loadout.GrenadeLauncherModes!=null&&runtime.CaptureGrenadeModes()!=null)runtime.SetGrenadeModes(loadout.GrenadeLauncherModes);
        runtime.ResetWeapons();runtime.ResetFists();runtime.RestoreSelection();
        return "Applied "+loadout.Name+"."+(locked.Count>0?" Locked, left off: "+string.Join(", ",locked)+".":"");
    }
}
}
