namespace TerminalLoadouts.Core{
/// <summary>
/// The game's prefs, gear unlocks and weapon reset calls, kept behind an interface so the
/// loadout logic does not touch engine types.
/// </summary>
internal interface IEquipmentRuntime{
    int GetInt(string key,int fallback);string GetString(string key,string fallback);bool HasKey(string key);
    void SetInt(string key,int value);void SetString(string key,string value);void DeleteKey(string key);
    /// <summary>0 means the gear is locked.</summary>
    int Gear(string id);
    /// <summary>True while the level forces its own loadout.</summary>
    bool Restricted{get;}
    /// <summary>Null when the Grenade Launcher plug-in is absent.</summary>
    bool[]? CaptureGrenadeModes();void SetGrenadeModes(bool[] modes);
    void RememberSelection();void ResetWeapons();void ResetFists();void RestoreSelection();
}
}
