/*
 * Disables each currently enabled action and later restores exactly that set. Suspend snapshots
 * the enabled actions before disabling them and restores them if a disable throws; Release
 * restores once and gathers all restore failures.
 */
using System;using System.Collections.Generic;using System.Linq;
namespace TerminalLoadouts.Core{
internal sealed class ActionSuspension<T>{
    readonly T[] enabled;readonly Action<T> restore;bool released;
    ActionSuspension(T[] enabled,Action<T> restore){this.enabled=enabled;this.restore=restore;}
    internal static ActionSuspension<T> Suspend(IEnumerable<T> actions,Func<T,bool> isEnabled,Action<T> disable,Action<T> restore){
        var suspension=new ActionSuspension<T>(actions.Where(isEnabled).ToArray(),restore);
        try{foreach(var action in suspension.enabled)disable(action);}catch{suspension.Release();throw;}
        return suspension;
    }
    internal void Release(){
        // The flag is set before restoring, so a second call does nothing, even when the first one
        // threw.
        if(released)return;released=true;var failures=new List<Exception>();
        foreach(var action in enabled)
            try{restore(action);}catch(Exception exception){failures.Add(exception);}
        if(failures.Count>0)throw new AggregateException("Some gameplay input actions could not be restored.",failures);
    }
}
}
