/*
 * Adds a LOADOUTS panel to a shop terminal's Weapons panel, opened by an entry button placed just
 * below ARMS. Attach finds ARMS and creates a hidden root, and Build creates the slot list,
 * preview, action buttons and entry button. Build also moves the sibling categories up and adds
 * the panel to every native button's deactivate list, so choosing another category hides it. Open
 * hides the other panels and shows this one. Refresh redraws from Plugin.Store, five of twenty
 * slots per page, and store changes go through Run, which refreshes on success. Remove undoes what
 * Attach and Build changed.
 */
using System; using System.Collections.Generic; using System.Linq; using TerminalLoadouts.Core; using TMPro; using UnityEngine; using UnityEngine.UI;
namespace TerminalLoadouts {
internal sealed class TerminalUi:MonoBehaviour {
    readonly List<UiButton> rows=new List<UiButton>();
    readonly List<ShopButton> nativeButtons=new List<ShopButton>();
    readonly Dictionary<RectTransform,Vector2> originalPositions=new Dictionary<RectTransform,Vector2>();
    /// <summary>
    /// Pairs a Unity Button with a ShopButton; Enable keeps them in step, since deactivated is the
    /// inverse of interactable.
    /// </summary>
    sealed class UiButton{public readonly Button Button;public readonly ShopButton Shop;public readonly TMP_Text Label;public UiButton(Button button,ShopButton shop,TMP_Text label){Button=button;Shop=shop;Label=label;}public void Enable(bool value){Button.interactable=value;Shop.deactivated=!value;}}
    ShopZone shop;Transform weapons;ShopButton arms;TMP_Text fontSource;
    UiButton entry,apply,save,rename,delete,color,moveUp,moveDown,previous,next;
    TMP_Text details,status,pageLabel,availability;
    GameObject content,confirmation,preview;
    /// <summary>
    /// selected is an absolute slot from 0 to 19; page runs from 0 to 3 and shows slots page*5 to
    /// page*5+4. nextSaveCheck is an unscaled-time deadline used by Update.
    /// </summary>
    EquipmentIcons icons;LoadoutDialog dialog;int selected,page;bool ready;float nextSaveCheck;
    internal static void Attach(ShopZone shop){
        ShopButton arms=shop.GetComponentsInChildren<ShopButton>(true).FirstOrDefault(b=>b.name=="ArmButton");
        if(!arms)throw new InvalidOperationException("ArmButton was not found in this terminal.");
        // ARMS must sit three levels below the Weapons panel; the name check rejects any other
        // layout before anything is created.
        Transform weapons=arms.transform.parent.parent.parent;
        if(weapons.name!="Weapons")throw new InvalidOperationException("Unexpected Weapons panel hierarchy.");
        // Created inactive so the panel stays hidden until Open activates it.
        var root=new GameObject("TerminalLoadouts",typeof(RectTransform));root.SetActive(false);
        root.transform.SetParent(weapons,false);root.layer=arms.gameObject.layer;
        var rect=(RectTransform)root.transform;rect.anchorMin=Vector2.zero;rect.anchorMax=Vector2.one;
        // Stretches over the whole Weapons panel except a 212.5-unit strip on its left.
        rect.offsetMin=new Vector2(212.5f,0);rect.offsetMax=Vector2.zero;
        // If any step fails, Remove undoes whatever was already changed and the exception still
        // propagates; the TerminalMarker is added only once Build succeeds.
        var ui=root.AddComponent<TerminalUi>();try{ui.shop=shop;ui.weapons=weapons;ui.arms=arms;ui.fontSource=arms.GetComponentInChildren<TMP_Text>(true);ui.Build();shop.gameObject.AddComponent<TerminalMarker>();Plugin.Log.LogInfo("Attached LOADOUTS below ARMS: "+shop.gameObject.scene.name);}catch{ui.Remove();throw;}
    }
    void Build(){
        // A raycast target on the background stops clicks on empty panel space from reaching UI
        // behind it.
        gameObject.AddComponent<Image>().color=LoadoutTheme.Panel;GetComponent<Image>().raycastTarget=true;
        Label(transform,"LOADOUTS",10,5,327,30,23).color=LoadoutTheme.Accent;
        icons=new EquipmentIcons(shop);
        content=Rect("Content",transform,0,36,347,270).gameObject;
        // localRow is copied on each pass so every lambda keeps its own row; on page 2, row 3
        // selects slot 13.
        for(int i=0;i<5;i++){int localRow=i;rows.Add(MakeButton(content.transform,"Slot",10,i*34+4,122,30,()=>{selected=page*5+localRow;Refresh();}));}
        Label(content.transform,"REORDER SELECTED SLOT",10,174,122,13,9);
        moveUp=MakeButton(content.transform,"UP",10,188,55,24,()=>Move(-1));
        moveDown=MakeButton(content.transform,"DOWN",77,188,55,24,()=>Move(1));
        // Paging keeps the row position: selected 7 (page 1, row 2) becomes 2 on page 0. Refresh
        // disables these buttons at the first and last page.
        previous=MakeButton(content.transform,"<",10,219,55,24,()=>{page--;selected=page*5+selected%5;Refresh();});
        next=MakeButton(content.transform,">",77,219,55,24,()=>{page++;selected=page*5+selected%5;Refresh();});
        pageLabel=Label(content.transform,"",10,245,122,18,12);pageLabel.alignment=TextAlignmentOptions.Center;
        details=Label(content.transform,"",143,4,194,156,13);details.enableAutoSizing=true;details.fontSizeMin=10;details.fontSizeMax=13;
        apply=MakeButton(content.transform,"APPLY",143,191,194,28,Apply);
        save=MakeButton(content.transform,"SAVE CURRENT",143,225,194,28,Save);
        rename=MakeButton(transform,"RENAME",143,295,94,28,Rename);delete=MakeButton(transform,"DELETE",243,295,94,28,Delete);
        color=MakeButton(transform,"SLOT COLOR",10,305,122,24,ChooseColor);
        availability=Label(transform,"",10,331,327,16,10);availability.color=new Color(1,.75f,.25f);
        status=Label(transform,"",10,349,327,26,12);status.enableAutoSizing=true;status.fontSizeMin=9;status.fontSizeMax=12;
        // Created with zero width; the following lines copy ARMS's anchors, pivot and size.
        entry=MakeButton(arms.transform.parent,"LOADOUTS",0,0,0,30,Open);entry.Button.name="LoadoutsButton";
        var source=(RectTransform)arms.transform;var target=(RectTransform)entry.Button.transform;
        target.anchorMin=source.anchorMin;target.anchorMax=source.anchorMax;target.pivot=source.pivot;target.sizeDelta=source.sizeDelta;
        // Only direct sibling categories are scaled to 260/280 of their height, so a y of -280
        // becomes -260, freeing room for the new button. Their original positions are kept for
        // Remove.
        foreach(var category in arms.transform.parent.GetComponentsInChildren<ShopCategory>(true)){var categoryRect=category.transform as RectTransform;if(categoryRect&&category.transform.parent==arms.transform.parent){originalPositions[categoryRect]=categoryRect.anchoredPosition;categoryRect.anchoredPosition=new Vector2(categoryRect.anchoredPosition.x,categoryRect.anchoredPosition.y*(260f/280f));}}
        // Placed 32.5 units below ARMS and just after it in sibling order.
        target.anchoredPosition=source.anchoredPosition+new Vector2(0,-32.5f);target.SetSiblingIndex(arms.transform.GetSiblingIndex()+1);
        entry.Label.fontSize=fontSource.fontSize;
        // Every other native button now also deactivates this panel, so opening another category
        // closes LOADOUTS; a null list is treated as empty. Remove takes the panel out again.
        foreach(var native in arms.transform.parent.GetComponentsInChildren<ShopButton>(true)){if(native==entry.Shop)continue;nativeButtons.Add(native);native.toDeactivate=(native.toDeactivate??Array.Empty<GameObject>()).Concat(new[]{gameObject}).ToArray();}
        // OnEnable, Update and OnDisable all check this flag, so none of them touch the UI before
        // Build has finished.
        ready=true;
    }
    void Open(){
        // Does nothing while a dialog is open, the shop is gone or the shop is forced off.
        if(LoadoutDialog.IsOpen||!shop||shop.forcedOff)return;
        foreach(var panel in arms.toActivate.Concat(arms.toDeactivate).Distinct()){
            // Hides the panels that ARMS toggles, but never the Weapons panel, this panel or any
            // ancestor of it, because hiding those would also hide LOADOUTS.
            if(panel&&panel!=weapons.gameObject&&panel!=gameObject&&!transform.IsChildOf(panel.transform))panel.SetActive(false);
        }
        foreach(var controller in arms.transform.parent.GetComponentsInChildren<ShopButtonListController>(true))controller.ResetButtons();
        var back=arms.GetComponentInParent<ShopButtonListController>();if(back)back.ResetButtons();
        // The entry button stays disabled while the panel is open; OnDisable enables it again. A
        // store notice, when set, replaces the default hint.
        gameObject.SetActive(true);entry.Enable(false);SetStatus(Plugin.Store.Notice??"SAVE CURRENT fills empty slots. OVERWRITE replaces changed setups. SAVED means they match.");
    }
    void OnEnable(){if(ready)Refresh();}
    /// <summary>
    /// Throttles the save-button check to once every 0.3 s of unscaled time, so it still runs while
    /// the time scale is zero. It pauses while a dialog or a confirmation is open.
    /// </summary>
    void Update(){if(!ready||LoadoutDialog.IsOpen||confirmation||Time.unscaledTime<nextSaveCheck)return;nextSaveCheck=Time.unscaledTime+.3f;RefreshSaveAction(Plugin.Store.Get(selected));}
    /// <summary>
    /// Closes the dialog and confirmation and shows the hidden controls again.
    /// </summary>
    void OnDisable(){if(dialog){dialog.Close();dialog=null;}if(confirmation)Destroy(confirmation);if(content)content.SetActive(true);
        if(rename!=null)rename.Button.gameObject.SetActive(true);if(delete!=null)delete.Button.gameObject.SetActive(true);if(color!=null)color.Button.gameObject.SetActive(true);
        // If only a parent was hidden, the panel also turns itself off, so it reopens only through
        // Open.
        if(entry!=null&&entry.Button)entry.Enable(true);if(ready&&gameObject.activeSelf)gameObject.SetActive(false);}
    void Refresh(){
        var store=Plugin.Store;
        // Each row reads like "> 3. Name" for the selected slot and "4. Empty" for an unused one,
        // tinted with the slot's stored hex color.
        for(int i=0;i<5;i++){int slot=page*5+i;var l=store.Get(slot);rows[i].Label.text=(slot==selected?"> ":"")+(slot+1)+". "+(l?.Name??"Empty");rows[i].Label.color=Color.white;ColorUtility.TryParseHtmlString("#"+store.GetColor(slot),out var slotColor);LoadoutTheme.SlotColor(rows[i].Button,slotColor,slot==selected);}
        // Page 1 gives "SLOTS 6–10 / 20". The move buttons stop at slots 0 and 19, and nothing
        // that writes is enabled unless the store is writable.
        pageLabel.text="SLOTS "+(page*5+1)+"–"+(page*5+5)+" / 20";previous.Enable(page>0);next.Enable(page<3);moveUp.Enable(store.Writable&&selected>0);moveDown.Enable(store.Writable&&selected<19);color.Enable(store.Writable);
        var loadout=store.Get(selected);var grenadeMissing=EquipmentService.HasUnavailableGrenades(loadout,GrenadeLauncherCompatibility.IsLoaded);availability.text=grenadeMissing?"GL missing: uses standard rockets. Saved GL choices kept.":"";
        // With the grenade-launcher warning shown, the status starts at 349 with height 26;
        // without it, the status starts at 331 with height 44. Both end at 375.
        status.rectTransform.anchoredPosition=new Vector2(10,grenadeMissing?-349:-331);status.rectTransform.sizeDelta=new Vector2(327,grenadeMissing?26:44);
        // An empty slot shows a wrapped hint 156 high. A saved slot shows only its name 20 high,
        // leaving room for the preview below it.
        details.enableWordWrapping=loadout==null;details.rectTransform.sizeDelta=new Vector2(194,loadout==null?156:20);
        details.text=loadout==null ? "EMPTY SLOT\n\nConfigure weapons, variant order and arms normally, then choose SAVE CURRENT." : loadout.Name;
        RefreshPreview(loadout);
        apply.Enable(loadout!=null);
        RefreshSaveAction(loadout);
        rename.Enable(loadout!=null&&store.Writable);delete.Enable(loadout!=null&&store.Writable);
    }
    void RefreshSaveAction(Loadout saved){
        // The capture is passed through PrepareSave with the saved loadout, the same comparison
        // Save makes, so SAVED means that saving would change nothing. Any exception turns the
        // button into a disabled UNAVAILABLE.
        try{var current=EquipmentService.Capture(new GameEquipment(),"Current");bool same=saved!=null&&saved.SameEquipment(EquipmentService.PrepareSave(current,saved));
            save.Label.text=saved==null?"SAVE CURRENT":same?"SAVED":"OVERWRITE";save.Enable(Plugin.Store.Writable&&!same);
        }catch{save.Label.text="UNAVAILABLE";save.Enable(false);}
    }
    void RefreshPreview(Loadout current){
        // Deactivated at once because Destroy only takes effect later, so the old preview would
        // otherwise overlap the new one for a frame.
        if(preview){preview.SetActive(false);Destroy(preview);}
        if(current==null)return;
        preview=Rect("Saved equipment",content.transform,143,24,194,163).gameObject;
        Label(preview.transform,"SAVED CYCLE ORDER  >",0,0,194,16,11).color=LoadoutTheme.Accent;
        string[] names={"REV","SHOT","NAIL","RAIL","ROCKET","ARMS"};
        for(int type=0;type<6;type++){
            float y=18+type*21;
            Label(preview.transform,names[type],0,y+4,43,17,10);
            // The first five rows list the weapon type's slots in saved cycle order. The arms row
            // lists equipment indices 15 to 18 whose value is non-zero.
            var slots=type<5?Catalog.OrderedWeapons(current,type):Enumerable.Range(15,4).Where(index=>current.Equipment[index]!=0).ToArray();
            if(slots.Length==0)Label(preview.transform,"OFF",48,y+4,140,16,10);
            for(int item=0;item<slots.Length;item++){
                // Weapon chips are 46 wide and 49 apart, arms chips 34 wide and 37 apart; the
                // third weapon chip starts at 46+2*49 = 144.
                int equipmentSlot=slots[item];float x=type<5?46+item*49:46+item*37;var chip=Rect(Catalog.Keys[equipmentSlot],preview.transform,x,y,type<5?46:34,20);
                // Slots 12 to 14 map to GrenadeLauncherModes entries 0 to 2. missing marks a saved
                // grenade-launcher choice while that mod is not loaded.
                var flags=current.GrenadeLauncherModes;bool alt=equipmentSlot>=12&&equipmentSlot<15&&flags!=null&&flags[equipmentSlot-12];
                bool missing=alt&&!GrenadeLauncherCompatibility.IsLoaded;var sprite=icons.Get(equipmentSlot,current.Equipment[equipmentSlot]);
                if(sprite){var image=Rect("Icon",chip,type<5?10:0,0,31,19).gameObject.AddComponent<Image>();image.sprite=sprite;image.preserveAspect=true;image.color=missing?Color.gray:EquipmentIcons.ColorFor(equipmentSlot);image.raycastTarget=false;}
                else Label(chip,Catalog.Keys[equipmentSlot].ToUpperInvariant(),9,4,35,15,8);
                if(type<5)Label(chip,(item+1).ToString(),0,0,10,16,12).color=LoadoutTheme.Accent;
                // The badge reads GL! when that mod is missing, GL when the mode is saved, and ALT
                // when the equipment value is 2.
                if(alt||current.Equipment[equipmentSlot]==2){var altLabel=Label(chip,missing?"GL!":alt?"GL":"ALT",24,12,22,9,7);altLabel.color=missing?availability.color:Color.white;}
            }
        }
        Label(preview.transform,current.GrenadeLauncherModes==null?"1 > 2 > 3 = cycle    ALT = alternate":"1 > 2 > 3 = cycle  ALT / GL = alternate",0,146,194,16,9);
    }
    void SetStatus(string message){status.text=message;}
    /// <summary>
    /// Refresh runs only after a successful action. File-access errors get a fixed message; any
    /// other error shows its own message.
    /// </summary>
    void Run(Action action){try{action();Refresh();}catch(Exception exception){Plugin.Log.LogError(exception);SetStatus(exception is System.IO.IOException||exception is UnauthorizedAccessException?"Could not save presets. Existing slots are unchanged; see the BepInEx log.":exception.Message);}}
    /// <summary>
    /// After applying, the money displays and weapon-order controllers in the shop are refreshed so
    /// they show the new setup.
    /// </summary>
    void Apply(){Run(()=>{var loadout=Plugin.Store.Get(selected);if(loadout==null)return;SetStatus(EquipmentService.Apply(new GameEquipment(),loadout));foreach(var info in shop.GetComponentsInChildren<VariationInfo>())info.UpdateMoney();foreach(var controller in shop.GetComponentsInChildren<WeaponOrderController>())controller.ResetValues();});}
    /// <summary>
    /// If the setup already matches, nothing is saved. If the comparison fails, the error is logged
    /// and shown instead of saving.
    /// </summary>
    void Save(){var existing=Plugin.Store.Get(selected);try{if(existing!=null&&existing.SameEquipment(EquipmentService.PrepareSave(EquipmentService.Capture(new GameEquipment(),"Current"),existing))){SetStatus("This setup is already saved.");Refresh();return;}}catch(Exception exception){Plugin.Log.LogError(exception);SetStatus(exception.Message);Refresh();return;}
        // Keeps the slot's existing name, or names it by its 1-based number, for example "Loadout
        // 4" for slot 3.
        Action save=()=>Run(()=>{var current=Plugin.Store.Get(selected);string name=current?.Name??"Loadout "+(selected+1);Plugin.Store.Save(selected,EquipmentService.PrepareSave(EquipmentService.Capture(new GameEquipment(),name),current));SetStatus("Saved "+name+", including variant order.");});
        // Overwriting needs confirmation; an empty slot is saved at once.
        if(existing!=null)Confirm("Overwrite "+existing.Name+" with your current setup?"+(EquipmentService.HasUnavailableGrenades(existing,GrenadeLauncherCompatibility.IsLoaded)?" Saved grenade choices will be kept while the mod is missing.":""),save);else save();
    }
    /// <summary>
    /// Saving null clears the slot.
    /// </summary>
    void Delete(){Confirm("Delete "+Plugin.Store.Get(selected)?.Name+"?",()=>Run(()=>{Plugin.Store.Save(selected,null);SetStatus("Slot "+(selected+1)+" cleared.");}));}
    void Rename(){
        if(LoadoutDialog.IsOpen)return;
        // The slot is captured now, so the rename goes to the slot selected when the dialog
        // opened, even if the selection changes later.
        int slot=selected;
        dialog=LoadoutDialog.ShowRename(fontSource,Plugin.Store.Get(slot).Name,name=>Run(()=>{Plugin.Store.Rename(slot,name);SetStatus("Loadout renamed.");}));
    }
    /// <summary>
    /// Swaps with the neighbouring slot, and the selection and page follow it: slot 5 moved up
    /// becomes slot 4 on page 0.
    /// </summary>
    void Move(int offset){Run(()=>{int other=selected+offset;Plugin.Store.Swap(selected,other);selected=other;page=selected/5;SetStatus("Swapped slots. The selected setup and its color moved to slot "+(selected+1)+".");});}
    void ChooseColor(){if(LoadoutDialog.IsOpen)return;int slot=selected;dialog=LoadoutDialog.ShowColor(fontSource,Plugin.Store.GetColor(slot),value=>Run(()=>{Plugin.Store.SetColor(slot,value);SetStatus("Slot "+(slot+1)+" color saved.");}));}
    void Confirm(string prompt,Action confirmed){
        // Only one confirmation can show at a time. The slot content and the per-slot buttons are
        // hidden while it is open.
        if(confirmation)return;content.SetActive(false);rename.Button.gameObject.SetActive(false);delete.Button.gameObject.SetActive(false);color.Button.gameObject.SetActive(false);confirmation=Rect("Confirmation",transform,10,65,327,255).gameObject;
        var text=Label(confirmation.transform,prompt,10,10,307,110,20);text.enableAutoSizing=true;text.fontSizeMin=12;text.fontSizeMax=20;
        Action close=()=>{if(confirmation){confirmation.SetActive(false);Destroy(confirmation);confirmation=null;}content.SetActive(true);rename.Button.gameObject.SetActive(true);delete.Button.gameObject.SetActive(true);color.Button.gameObject.SetActive(true);};
        // The panel is closed and restored before the confirmed action runs, so the Refresh that
        // follows sees the normal layout.
        MakeButton(confirmation.transform,"CONFIRM",10,140,145,35,()=>{close();confirmed();});
        MakeButton(confirmation.transform,"CANCEL",172,140,145,35,close);
    }
    /// <summary>
    /// Rich text is off so loadout names show literally. Labels ignore raycasts so clicks reach the
    /// buttons beneath them.
    /// </summary>
    TMP_Text Label(Transform parent,string text,float x,float y,float width,float height,float size){var label=Rect("Label",parent,x,y,width,height).gameObject.AddComponent<TextMeshProUGUI>();label.font=fontSource.font;label.fontSharedMaterial=fontSource.fontSharedMaterial;label.fontSize=size;label.color=Color.white;label.richText=false;label.text=text;label.raycastTarget=false;label.alignment=TextAlignmentOptions.TopLeft;label.overflowMode=TextOverflowModes.Ellipsis;return label;}
    UiButton MakeButton(Transform parent,string text,float x,float y,float width,float height,Action action){
        var rect=Rect(text,parent,x,y,width,height);var image=rect.gameObject.AddComponent<Image>();var button=rect.gameObject.AddComponent<Button>();LoadoutTheme.Style(button,image);button.navigation=new Navigation{mode=Navigation.Mode.Automatic};
        var label=Label(rect,text,4,0,width-8,height,16);label.rectTransform.anchorMin=Vector2.zero;label.rectTransform.anchorMax=Vector2.one;label.rectTransform.offsetMin=new Vector2(4,0);label.rectTransform.offsetMax=new Vector2(-4,0);label.alignment=TextAlignmentOptions.Center;label.enableWordWrapping=false;
        // Each button also gets its own ShopButton, with empty panel lists and the ARMS sounds, so
        // the game's own pointer handling can trigger it.
        var shop=rect.gameObject.AddComponent<ShopButton>();shop.toActivate=Array.Empty<GameObject>();shop.toDeactivate=Array.Empty<GameObject>();shop.clickSound=arms.clickSound;shop.failSound=arms.failSound;
        // Button.onClick and PointerClickSuccess may both fire for one click; lastFrame lets the
        // action run once per frame. Clicks on disabled or hidden buttons, or while a dialog is
        // open, are ignored, and errors are logged and shown in the status line.
        int lastFrame=-1;Action invoke=()=>{if(lastFrame==Time.frameCount||!button.interactable||!button.gameObject.activeInHierarchy||LoadoutDialog.IsOpen)return;lastFrame=Time.frameCount;try{action();}catch(Exception exception){Plugin.Log.LogError(exception);if(status)SetStatus(exception.Message);}};
        button.onClick.AddListener(()=>invoke());shop.PointerClickSuccess+=invoke;
        return new UiButton(button,shop,label);
    }
    /// <summary>
    /// Anchors and pivot at the parent's top-left, with y measured downward: y = 36 puts the top
    /// edge 36 units below the parent's top.
    /// </summary>
    internal static RectTransform Rect(string name,Transform parent,float x,float y,float width,float height){
        var rect=(RectTransform)new GameObject(name,typeof(RectTransform)){layer=parent.gameObject.layer}.transform;
        rect.SetParent(parent,false);rect.pivot=rect.anchorMin=rect.anchorMax=new Vector2(0,1);rect.anchoredPosition=new Vector2(x,-y);rect.sizeDelta=new Vector2(width,height);
        return rect;
    }
    /// <summary>
    /// Null checks let this also undo a Build that failed partway, as Attach relies on.
    /// </summary>
    internal void Remove(){
        if(dialog)dialog.Close();
        foreach(var native in nativeButtons){if(native)native.toDeactivate=native.toDeactivate.Where(x=>x!=gameObject).ToArray();}
        foreach(var original in originalPositions){if(original.Key)original.Key.anchoredPosition=original.Value;}
        if(entry!=null&&entry.Button)Destroy(entry.Button.gameObject);if(shop&&shop.GetComponent<TerminalMarker>())Destroy(shop.GetComponent<TerminalMarker>());Destroy(gameObject);
    }
}}
