/*
 * Registers the crystal items whenever the game's item database may have been built or rebuilt. It
 * also registers just before the scene is asked for its prefab names or for a crystal prefab by
 * name. Every hook leads into Register, which forwards only once the database already holds the
 * "Amber" item, so early calls do nothing. These hooks can call registration many times during one
 * session.
 */
using HarmonyLib;
using UnityEngine;

namespace PathofValheimanLevelPlus {
  internal static class CrystalRegistration {
    internal static void Initialize(Harmony harmony) {
      // Both ObjectDB.Awake and CopyOtherDB get a last-priority postfix, so registration runs
      // after other postfixes on those methods have filled the database.
      foreach (string method in new[] { "Awake", "CopyOtherDB" })
        harmony.Patch(AccessTools.Method(typeof(ObjectDB), method), postfix: new HarmonyMethod(typeof(CrystalRegistration), nameof(ObjectDbReady)) { priority = Priority.Last });
      harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), postfix: new HarmonyMethod(typeof(CrystalRegistration), nameof(SceneReady)) { priority = Priority.Last });
      harmony.Patch(AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.GetPrefabNames)), prefix: new HarmonyMethod(typeof(CrystalRegistration), nameof(SceneReady)));
      harmony.Patch(AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.GetPrefab), new[] { typeof(string) }), prefix: new HarmonyMethod(typeof(CrystalRegistration), nameof(BeforePrefabLookup)));
      // Covers a database that already exists when Initialize runs, since no Awake postfix will
      // fire for it.
      Register(ObjectDB.instance);
    }
    internal static void Register(ObjectDB db) {
      // The "Amber" lookup acts as a readiness gate, so a null or still-empty database is ignored.
      if (db != null && db.GetItemPrefab("Amber") != null) CrystalSystem.Register(db);
    }
    private static void ObjectDbReady(ObjectDB __instance) { Register(__instance); }
    private static void SceneReady() { Register(ObjectDB.instance); }
    /// <summary>
    /// Harmony passes the requested prefab name as __0. Only crystal prefab names trigger
    /// registration, so ordinary lookups cost just this check.
    /// </summary>
    private static void BeforePrefabLookup(string __0) { if (!string.IsNullOrEmpty(__0) && CrystalSystem.IsCrystalPrefab(__0)) Register(ObjectDB.instance); }
  }
}
