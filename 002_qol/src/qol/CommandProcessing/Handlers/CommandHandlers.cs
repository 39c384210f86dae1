/*
 * Each class is one config command: the dispatcher matches its Keyword and passes ArgCount
 * arguments, the last holding the rest of the line. Handlers resolve names through CommandContext,
 * whose lookups throw on a miss, so a bad name fails only its own line. Field writes go through
 * the plugin's FieldProcessorRegistry. New weapon mounts go into QOLPlugin.customWeapons, which
 * LoadCustomWeapons later adds to the encyclopedia, and livery renames go into
 * QOLPlugin.newAircraftName.
 */
using System;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using NuclearOption.SavedMission;
using UnityEngine;
using qol.CommandProcessing.Core;
using qol.FieldModification.Processors;
using Object = UnityEngine.Object;

namespace qol.CommandProcessing.Handlers;

// field <object[:Component] or asset> <field> <value>
public class FieldModifyHandler : ICommandHandler
{
    public string Keyword => "field";
    public int ArgCount => 3;
    /// <summary>
    /// The target may be a component, a scene object or a named ScriptableObject; the first
    /// registered processor that accepts the target and field converts the text.
    /// </summary>
    public void Handle(string[] args, CommandContext context) =>
        context.plugin.FieldProcessorRegistry.Set(context.FindTarget(args[0]), args[1], args[2]);
}

// hardpoint <aircraft> <index> <mount>[,<mount>...]
public class HardpointSetHandler : ICommandHandler
{
    public string Keyword => "hardpoint";
    public int ArgCount => 3;
    public void Handle(string[] args, CommandContext context)
    {
        WeaponManager manager = context.FindObject(args[0]).GetComponentInChildren<WeaponManager>(true)
            ?? throw new ArgumentException($"no WeaponManager in '{args[0]}'");
        // The index is a zero-based position in hardpointSets, parsed with the invariant culture,
        // and an index out of range throws. The parsed list replaces the existing options, with
        // "empty" giving a null slot.
        manager.hardpointSets[int.Parse(args[1], CultureInfo.InvariantCulture)].weaponOptions = context.FindMounts(args[2]);
    }
}

// transform <object> position|rotation|scale <x,y,z>
public class TransformHandler : ICommandHandler
{
    public string Keyword => "transform";
    public int ArgCount => 3;
    public void Handle(string[] args, CommandContext context)
    {
        Transform transform = context.FindObject(args[0]).transform;
        // Exactly three comma-separated numbers are needed. All three values are local to the
        // parent, and rotation is given in Euler degrees.
        float[] v = VectorProcessor.Floats(args[2], 3, 3);
        var value = new Vector3(v[0], v[1], v[2]);
        switch (args[1].ToLowerInvariant())
        {
            case "position": transform.localPosition = value; break;
            case "rotation": transform.localEulerAngles = value; break;
            case "scale": transform.localScale = value; break;
            default: throw new ArgumentException($"'{args[1]}' is not position, rotation or scale");
        }
    }
}

// weapon <new name> <existing mount>
public class WeaponHandler : ICommandHandler
{
    public string Keyword => "weapon";
    public int ArgCount => 2;
    public void Handle(string[] args, CommandContext context)
    {
        // The new name must not belong to any loaded WeaponMount, so a later first-match lookup by
        // that name cannot land on a different mount.
        if (Resources.FindObjectsOfTypeAll<WeaponMount>().Any(m => m.name == args[0]))
            throw new ArgumentException($"a WeaponMount named '{args[0]}' exists already");
        // The copy starts with the source mount's serialized fields. Here it is only recorded;
        // LoadCustomWeapons is what puts it into the encyclopedia.
        WeaponMount mount = Object.Instantiate(context.FindAsset<WeaponMount>(args[1]));
        mount.name = args[0];
        QOLPlugin.customWeapons.Add(mount);
    }
}

// mount <mount> <field> <value>
public class MountModHandler : ICommandHandler
{
    public string Keyword => "mount";
    public int ArgCount => 3;
    public void Handle(string[] args, CommandContext context) =>
        context.plugin.FieldProcessorRegistry.Set(context.FindAsset<WeaponMount>(args[0]), args[1], args[2]);
}

// addcomponent <object> <Component type>
public class AddComponentHandler : ICommandHandler
{
    public string Keyword => "addcomponent";
    public int ArgCount => 2;
    public void Handle(string[] args, CommandContext context)
    {
        GameObject target = context.FindObject(args[0]);
        // Unity spreads its components over module assemblies, so every loaded assembly is searched.
        Type type = AccessTools.AllTypes().FirstOrDefault(t => (t.Name == args[1] || t.FullName == args[1]) && typeof(Component).IsAssignableFrom(t))
            ?? throw new ArgumentException($"no component type '{args[1]}'");
        target.AddComponent(type);
    }
}

// livery <aircraft name in a livery> <new aircraft name>
public class LiveryNameHandler : ICommandHandler
{
    public string Keyword => "livery";
    public int ArgCount => 2;
    /// <summary>
    /// A second line for the same livery aircraft name overwrites the first.
    /// </summary>
    public void Handle(string[] args, CommandContext context) => QOLPlugin.newAircraftName[args[0]] = args[1];
}

// loadout <aircraft> <mount or empty>[,...]
public class DefaultLoadoutHandler : ICommandHandler
{
    public string Keyword => "loadout";
    public int ArgCount => 2;
    public void Handle(string[] args, CommandContext context)
    {
        Aircraft aircraft = context.FindObject(args[0]).GetComponentInChildren<Aircraft>(true)
            ?? throw new ArgumentException($"no Aircraft in '{args[0]}'");
        // The loadouts belong to the aircraft's definition, so the change reaches every aircraft
        // sharing that definition, not only this object.
        var loadouts = ((AircraftDefinition)aircraft.definition).aircraftParameters.loadouts;
        // An aircraft with no loadouts gets one here, so index 0 always exists below.
        if (loadouts.Count == 0)
            loadouts.Add(new Loadout());
        loadouts[0].weapons = context.FindMounts(args[1]);
    }
}
