/*
 * BepInEx entry point that checks the host API and refuses to run next to a conflicting companion
 * plugin id. It initializes every subsystem with one shared Harmony instance. Any failure in that
 * chain unpatches everything, so no partial hooks remain. Update then re-registers crystal items
 * every two seconds until the current database holds the expected recipes, and OnDestroy removes
 * the patches.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using PassiveTree.Loot;
using PathofValheimanLevelPlus.Compatibility;
using UnityEngine;
namespace PathofValheimanLevelPlus {
  [BepInPlugin(Id, "PathofValheiman_LevelPlus", Version), BepInDependency("treextr.pathofvalheiman", BepInDependency.DependencyFlags.HardDependency), BepInDependency("Therzie.Warfare", BepInDependency.DependencyFlags.SoftDependency), BepInDependency("Therzie.Armory", BepInDependency.DependencyFlags.SoftDependency), BepInDependency("Therzie.Wizardry", BepInDependency.DependencyFlags.SoftDependency), BepInDependency("Therzie.Monstrum", BepInDependency.DependencyFlags.SoftDependency)]
  public sealed class Plugin : BaseUnityPlugin {
    public const string Id = "belnevan.pov.levelplus", Version = "1.2.5";
    internal static ManualLogSource Log;
    internal static Harmony Hooks;
    internal static string Assets;
    /// <summary>
    /// ready belongs to the instance; Start copies it into readyInstance so Active can be read
    /// statically.
    /// </summary>
    private bool ready; private float nextRegistration; private ObjectDB registered; private static bool readyInstance;
    private void Awake() {
      Log = Logger; Assets = Path.Combine(Path.GetDirectoryName(Info.Location), "assets"); Hooks = new Harmony(Id);
      try {
        if (!PovBridge.HasCompatibleApi(out string incompatible)) throw new NotSupportedException("PoV 연결 구조를 확인하지 못했습니다: " + incompatible);
        if (Chainloader.PluginInfos.ContainsKey("belnevan.pov.companion")) throw new InvalidOperationException("기존 pov_rotp와 동시에 활성화할 수 없습니다. 별도 프로필에서 사용하세요.");
        OptionalEquipment.Initialize(Hooks, Config);
        // Subsystems start in this order, and a throw from any of them lands in the catch below.
        Progression.ProgressionSystem.Initialize(Hooks); CrystalSystem.Initialize(Hooks, Logger, Assets); CrystalRegistration.Initialize(Hooks); NativeGearUpgrade.Initialize(Hooks); TooltipBridge.Initialize(Hooks);
        ready = true; Logger.LogInfo("LevelPlus 1.2.5 초기화 완료. 설치본의 실제 게임 검증은 별도로 필요합니다.");
      } catch (Exception failure) { Hooks.UnpatchSelf(); OptionalEquipment.Shutdown(); Logger.LogError("LevelPlus 연결 실패로 패치를 해제했습니다: " + failure); }
    }
    /// <summary>
    /// Clears both flags before unpatching, so Update and Active stop reporting readiness.
    /// </summary>
    private void OnDestroy() { ready = false; readyInstance = false; OptionalEquipment.Shutdown(); if (Hooks != null) Hooks.UnpatchSelf(); }
    private void Update() {
      // Throttled on unscaled time, so it keeps running while the game is paused.
      if (!ready || ObjectDB.instance == null || Time.unscaledTime < nextRegistration) return;
      nextRegistration = Time.unscaledTime + 2f; OptionalEquipment.EnsureRegistered();
      // Work is skipped only when the same database instance already has at least six recipes
      // whose names start with "LP_Recipe". A new database or missing recipes trigger registration
      // again.
      if (registered == ObjectDB.instance && registered.m_recipes.FindAll(recipe => recipe != null && recipe.name.StartsWith("LP_Recipe")).Count >= 6) return;
      CrystalRegistration.Register(ObjectDB.instance); registered = ObjectDB.instance;
    }
    public static bool Active => readyInstance;
    private void Start() { readyInstance = ready; }
  }
}
