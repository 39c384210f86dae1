using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using qol.Utilities;
using Object = UnityEngine.Object;

namespace qol.CommandProcessing.Core;

public class CommandContext
{
    public readonly QOLPlugin plugin;
    public readonly ManualLogSource logger;

    public CommandContext(QOLPlugin plugin, ManualLogSource logger)
    {
        this.plugin = plugin;
        this.logger = logger;
    }

    // The failures below throw: the dispatcher logs them with the line.
    public GameObject FindObject(string path) =>
        PathLookup.Find(path, true) ?? throw new ArgumentException($"no object at '{path}'");

    // "path:Component" gives that component of the object at path; a bare name an object by path, else an asset by name.
    public object FindTarget(string spec)
    {
        int colon = spec.IndexOf(':');
        if (colon >= 0)
        {
            string type = spec.Substring(colon + 1);
            return FindObject(spec.Substring(0, colon)).GetComponents<Component>().FirstOrDefault(c => c.GetType().Name == type)
                ?? throw new ArgumentException($"no {type} on '{spec.Substring(0, colon)}'");
        }
        return (object)PathLookup.Find(spec, true) ?? AssetNamed<ScriptableObject>(spec)
            ?? throw new ArgumentException($"no object at '{spec}' and no asset named '{spec}'");
    }

    public T FindAsset<T>(string name) where T : Object =>
        AssetNamed<T>(name) ?? throw new ArgumentException($"no {typeof(T).Name} named '{name}'");

    private static T AssetNamed<T>(string name) where T : Object => Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(o => o.name == name);

    // A comma-separated list of mount names; "empty" leaves that slot without a weapon.
    public List<WeaponMount> FindMounts(string list) =>
        list.Split(',').Select(n => n.Trim() == "empty" ? null : FindAsset<WeaponMount>(n.Trim())).ToList();
}
