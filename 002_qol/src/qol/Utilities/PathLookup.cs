using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace qol.Utilities;

// Finds a GameObject by "root/child/..." among every loaded object, prefabs included; OnSceneLoaded clears the cache.
public static class PathLookup
{
    private static readonly Dictionary<(string, bool), GameObject> cache = new Dictionary<(string, bool), GameObject>();

    public static GameObject Find(string path, bool includeInactive)
    {
        if (cache.TryGetValue((path, includeInactive), out GameObject found) && found != null)
            return found;
        int slash = path.IndexOf('/');
        string first = slash < 0 ? path : path.Substring(0, slash);
        // Root objects are tried before nested ones of the same name.
        foreach (GameObject candidate in Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == first).OrderBy(g => g.transform.parent != null))
        {
            Transform t = slash < 0 ? candidate.transform : candidate.transform.Find(path.Substring(slash + 1));
            if (t != null && (includeInactive || t.gameObject.activeInHierarchy))
                return cache[(path, includeInactive)] = t.gameObject;
        }
        // Not cached: the object may be loaded later.
        return null;
    }

    public static void ClearCache() => cache.Clear();
}
