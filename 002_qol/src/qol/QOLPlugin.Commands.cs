using System.Collections.Generic;
using System.Reflection;

namespace qol;

public partial class QOLPlugin
{
    // ConfigLoadContext is private to QOLPlugin: this is how ConfigLoader.Process reaches its LoadConfig.
    internal void LoadConfig(Assembly assembly) => new ConfigLoadContext { plugin = this, assembly = assembly }.LoadConfig();

    // WeaponMounts that weapon lines of the command config define; LoadCustomWeapons adds them to the encyclopedia.
    internal static readonly List<WeaponMount> customWeapons = new List<WeaponMount>();
}
