/*
 * Keeps one sort profile per chest for the active world, loaded lazily from a pipe-delimited text
 * file and written back to it. GetChestId reads the random ID stored on a chest's ZDO, or creates
 * one when asked and the local peer owns the chest. TryGet, Set and Remove look up profiles by
 * that ID. Each of them first calls EnsureLoaded, which reloads the dictionary whenever the world
 * ID changes, so profiles from one world never show up in another. Set drops entries equal to the
 * defaults, so the file holds only overrides, and Save rewrites the whole file through a temporary
 * file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace SonicChestFilters
{
  /// <summary>
  /// Stores dedicated per-container sort profiles in the active world's BepInEx
  /// config directory. ZDOs identify, but never store, the player's preferences.
  /// </summary>
  internal static class ChestSortProfileStore
  {
    private const string ChestIdKey = "com.jalvevel.valheim.sonicchestfilters.sort_id";
    /// <summary>
    /// Keyed by chest ID with ordinal comparison; holds entries only for the world in
    /// _loadedWorldId and is cleared on a world switch.
    /// </summary>
    private static readonly Dictionary<string, SortProfile> Profiles =
      new Dictionary<string, SortProfile>(StringComparer.Ordinal);
    private static string _loadedWorldId;
    private static bool _hasLoadedWorld;
    /// <summary>
    /// Each warning flag limits its log message to one per session, because these paths can run on
    /// every chest interaction.
    /// </summary>
    private static bool _warnedMissingWorld;
    private static bool _warnedMissingChest;

    /// <summary>
    /// Returns false both when no profile exists and when the store cannot load; in both cases
    /// profile is left as the default value.
    /// </summary>
    internal static bool TryGet(string chestId, out SortProfile profile)
    {
      profile = default(SortProfile);
      if (string.IsNullOrEmpty(chestId) || !EnsureLoaded()) return false;
      return Profiles.TryGetValue(chestId, out profile);
    }

    internal static bool Set(string chestId, SortProfile profile, SortProfile defaults)
    {
      if (string.IsNullOrEmpty(chestId) || !EnsureLoaded()) return false;
      // A profile equal to the defaults is removed instead of stored; if there was nothing to
      // remove, the file already matches, so the call reports success without writing.
      if (SameProfile(profile, defaults))
      {
        if (!Profiles.Remove(chestId)) return true;
      }
      else
      {
        Profiles[chestId] = profile;
      }
      return Save();
    }

    internal static bool Remove(string chestId)
    {
      if (string.IsNullOrEmpty(chestId) || !EnsureLoaded()) return false;
      // Saves only when an entry was actually removed; an unknown ID succeeds without touching
      // disk.
      return !Profiles.Remove(chestId) || Save();
    }

    /// <summary>
    /// With create false this only reads; with create true a missing ID is generated, but only when
    /// view.IsOwner() is true.
    /// </summary>
    internal static string GetChestId(Container chest, bool create = false)
    {
      if (chest == null) return null;
      ZNetView view = GameAccess.Get<ZNetView>(chest, "m_nview");
      ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
      if (zdo != null)
      {
        string id = zdo.GetString(ChestIdKey, string.Empty);
        // Returns the existing ID, or null when none is stored and creation was not asked for; an
        // empty stored string counts as no ID.
        if (!string.IsNullOrEmpty(id) || !create) return string.IsNullOrEmpty(id) ? null : id;
        if (view.IsOwner())
        {
          // "N" IDs are compact, contain only filename-safe characters, and
          // make the persisted file format unambiguous.
          id = Guid.NewGuid().ToString("N");
          zdo.Set(ChestIdKey, id);
          return id;
        }
      }
      else if (!create)
      {
        return null;
      }

      // Reached only when creation was requested and there is either no valid ZDO or this peer
      // does not own it.
      if (!_warnedMissingChest)
      {
        _warnedMissingChest = true;
        SonicChestFiltersPlugin.ModLogger?.LogWarning(
          "Cannot persist chest sort options because the open container has " +
          "no valid, locally owned ZDO.");
      }
      return null;
    }

    private static bool EnsureLoaded()
    {
      string worldId;
      if (!TryGetWorldId(out worldId))
      {
        if (!_warnedMissingWorld)
        {
          _warnedMissingWorld = true;
          SonicChestFiltersPlugin.ModLogger?.LogWarning(
            "Cannot persist chest sort options because the active world ID is unavailable.");
        }
        return false;
      }
      // The same world is already loaded, so the in-memory dictionary is kept and becomes the
      // source of truth after the first load.
      if (_hasLoadedWorld && string.Equals(_loadedWorldId, worldId, StringComparison.Ordinal)) return true;
      // The world is marked loaded before the file is read, so a missing file leaves an empty store
      // rather than causing repeated load attempts; an unreadable one is tried again next time.
      _loadedWorldId = worldId;
      _hasLoadedWorld = true;
      Profiles.Clear();
      string path = GetPath(worldId);
      if (!File.Exists(path)) return true;
      try
      {
        string[] lines = File.ReadAllLines(path);
        for (int i = 0; i < lines.Length; i++)
        {
          string[] p = lines[i].Split('|');
          int primary, secondary, tertiary;
          bool descending, merge;
          // Each line must be id|primary|secondary|tertiary|descending|merge; a line with five or
          // seven fields, an ID containing ':', or a field SortOptions rejects is skipped without
          // failing the load.
          if (p.Length != 6 || string.IsNullOrEmpty(p[0]) || p[0].IndexOf(':') >= 0 ||
              !int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out primary) ||
              !int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out secondary) ||
              !int.TryParse(p[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out tertiary) ||
              !bool.TryParse(p[4], out descending) || !bool.TryParse(p[5], out merge) ||
              !SortOptions.IsSelectableField((SortField)primary) ||
              !SortOptions.IsSelectableField((SortField)secondary) ||
              !SortOptions.IsSelectableField((SortField)tertiary)) continue;
          // If an ID appears twice in the file, the later line overwrites the earlier one.
          Profiles[p[0]] = new SortProfile
          {
            Primary = (SortField)primary,
            Secondary = (SortField)secondary,
            Tertiary = (SortField)tertiary,
            Descending = descending,
            MergeStacks = merge
          };
        }
      }
      catch (Exception ex)
      {
        // A read error leaves the world unloaded and returns false, so no Save overwrites the file
        // with the lines parsed so far.
        SonicChestFiltersPlugin.ModLogger?.LogWarning("Could not load world chest sort options: " + ex.Message);
        _hasLoadedWorld = false;
        return false;
      }
      return true;
    }

    /// <summary>
    /// Uses _loadedWorldId, so it depends on EnsureLoaded having succeeded first, which every
    /// caller checks.
    /// </summary>
    private static bool Save()
    {
      try
      {
        string path = GetPath(_loadedWorldId);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // An empty store deletes the file instead of writing an empty one, which matches the
        // no-file case in EnsureLoaded.
        if (Profiles.Count == 0)
        {
          if (File.Exists(path)) File.Delete(path);
          return true;
        }
        // Order lines by the opaque ID so writes are deterministic and diffs
        // remain isolated to the containers the player changed.
        List<string> lines = new List<string>(Profiles.Count);
        foreach (KeyValuePair<string, SortProfile> e in Profiles)
        {
          SortProfile p = e.Value;
          // bool.ToString writes True or False, which bool.TryParse reads back on load; the enum
          // fields are stored as invariant integers.
          lines.Add(string.Join("|", new string[] {
            e.Key,
            ((int)p.Primary).ToString(CultureInfo.InvariantCulture),
            ((int)p.Secondary).ToString(CultureInfo.InvariantCulture),
            ((int)p.Tertiary).ToString(CultureInfo.InvariantCulture),
            p.Descending.ToString(),
            p.MergeStacks.ToString()
          }));
        }
        lines.Sort(StringComparer.Ordinal);
        // Lines are written to a temporary file and then swapped into place, so a failed write
        // does not leave a half-written profile file at the real path.
        string temp = path + ".tmp";
        File.WriteAllLines(temp, lines);
        if (File.Exists(path)) File.Replace(temp, path, null);
        else File.Move(temp, path);
        return true;
      }
      catch (Exception ex)
      {
        SonicChestFiltersPlugin.ModLogger?.LogWarning("Could not save world chest sort options: " + ex.Message);
        return false;
      }
    }

    private static string GetPath(string worldId)
    {
      // Falls back to a folder under the BepInEx config path when the plugin has no data
      // directory; the world ID in the file name gives each world its own file.
      string dir = SonicChestFiltersPlugin.PinDataDirectory;
      if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Paths.ConfigPath, "SonicChestFilters");
      return Path.Combine(dir, "ChestSortProfiles_" + worldId + ".txt");
    }

    // Uses ZNet.GetWorldUID() first, then falls back to the world's private
    // m_uid field.
    private static bool TryGetWorldId(out string worldId)
    {
      worldId = null;
      try
      {
        Type zNetType = AccessTools.TypeByName("ZNet");
        if (zNetType == null) return false;
        // ZNet's instance is tried first as a static property and then as a static field, so
        // either member shape resolves.
        PropertyInfo instanceProperty = zNetType.GetProperty("instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        object instance = instanceProperty == null ? null : instanceProperty.GetValue(null, null);
        if (instance == null)
        {
          FieldInfo instanceField = zNetType.GetField("instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
          instance = instanceField == null ? null : instanceField.GetValue(null);
        }
        if (instance == null) return false;
        MethodInfo getWorldUid = AccessTools.Method(zNetType, "GetWorldUID");
        object uid = getWorldUid == null ? null : getWorldUid.Invoke(instance, null);
        if (uid != null)
        {
          worldId = Convert.ToString(uid, CultureInfo.InvariantCulture);
          if (!string.IsNullOrEmpty(worldId)) return true;
        }
        // m_world may be static or instance, and GetValue gets a null target in the static case.
        FieldInfo worldField = zNetType.GetField("m_world", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
        object world = worldField == null ? null : worldField.GetValue(worldField.IsStatic ? null : instance);
        FieldInfo uidField = world == null ? null : world.GetType().GetField("m_uid", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        object privateUid = uidField == null ? null : uidField.GetValue(world);
        if (privateUid == null) return false;
        worldId = Convert.ToString(privateUid, CultureInfo.InvariantCulture);
        return !string.IsNullOrEmpty(worldId);
      }
      catch (Exception ex)
      {
        SonicChestFiltersPlugin.ModLogger?.LogWarning("Could not read active world ID for chest sort options: " + ex.Message);
        return false;
      }
    }

    /// <summary>
    /// Compares all five settings one by one; Set uses this to tell whether a profile is just the
    /// defaults.
    /// </summary>
    private static bool SameProfile(SortProfile a, SortProfile b)
    {
      return a.Primary == b.Primary && a.Secondary == b.Secondary && a.Tertiary == b.Tertiary &&
        a.Descending == b.Descending && a.MergeStacks == b.MergeStacks;
    }
  }
}
