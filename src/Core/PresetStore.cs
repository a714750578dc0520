using System;using System.IO;using Newtonsoft.Json;
namespace TerminalLoadouts.Core{
/// <summary>
/// Twenty slots, each an optional loadout and an optional colour, kept in loadouts.json. A file
/// that can't be read leaves the store read-only and is never overwritten.
/// </summary>
internal sealed class PresetStore{
    const int Slots=20;
    sealed class Document{public Loadout?[]? Loadouts{get;set;}public string?[]? Colors{get;set;}}
    readonly string path;Loadout?[] loadouts=new Loadout?[Slots];string?[] colors=new string?[Slots];
    internal bool Writable{get;}=true;
    internal string? Notice{get;}
    internal string? ErrorDetail{get;}
    internal PresetStore(string path){
        this.path=path;if(!File.Exists(path))return;
        try{
            var document=JsonConvert.DeserializeObject<Document>(File.ReadAllText(path));
            if(document?.Loadouts?.Length!=Slots||document.Colors?.Length!=Slots)throw new InvalidDataException("loadouts.json does not hold "+Slots+" slots.");
            loadouts=document.Loadouts;colors=document.Colors;
        }catch(Exception exception){Writable=false;Notice="Loadouts are read-only until loadouts.json is fixed; see the BepInEx log.";ErrorDetail=exception.Message;}
    }
    internal Loadout? Get(int slot)=>loadouts[slot];
    internal string GetColor(int slot)=>colors[slot]??Catalog.Palette[0];
    internal void Save(int slot,Loadout? loadout)=>Change((l,c)=>l[slot]=loadout);
    internal void Rename(int slot,string name){
        var trimmed=name.Trim();if(trimmed.Length==0)throw new ArgumentException("Enter a name for the loadout.");
        // A renamed copy, so the slot keeps its old loadout if the write fails.
        var old=loadouts[slot]!;Change((l,c)=>l[slot]=new Loadout{Name=trimmed,Equipment=old.Equipment,Orders=old.Orders,GrenadeLauncherModes=old.GrenadeLauncherModes});
    }
    internal void Swap(int a,int b)=>Change((l,c)=>{(l[a],l[b])=(l[b],l[a]);(c[a],c[b])=(c[b],c[a]);});
    internal void SetColor(int slot,string hex)=>Change((l,c)=>c[slot]=hex);
    /// <summary>
    /// Edits copies, writes them through a temporary file that then replaces loadouts.json, and
    /// only then swaps them in, so a failed write leaves the file and the slots as they were.
    /// </summary>
    void Change(Action<Loadout?[],string?[]> edit){
        if(!Writable)throw new InvalidOperationException(Notice);
        var nextLoadouts=(Loadout?[])loadouts.Clone();var nextColors=(string?[])colors.Clone();edit(nextLoadouts,nextColors);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);var temp=path+".tmp";
        try{File.WriteAllText(temp,JsonConvert.SerializeObject(new Document{Loadouts=nextLoadouts,Colors=nextColors},Formatting.Indented));File.Move(temp,path,true);}
        catch{try{File.Delete(temp);}catch(IOException){}catch(UnauthorizedAccessException){}throw;}
        loadouts=nextLoadouts;colors=nextColors;
    }
}
}
