/*
 * Applies the effects of an equipped Odin's Mantle to the player, using Harmony patches on game
 * methods and status effects that are added or removed on each poll. Initialize first applies the
 * attribute-marked patch classes through PatchAll. It then looks up optional game methods by
 * reflection and patches each one it finds; when a lookup fails, it logs a warning and leaves the
 * other effects in place. Update is meant to be polled repeatedly; it reads the equipped mantle,
 * resolves its MantleEffect flags and keeps two status effects in step with them. Patches that
 * scale a persistent field put the base value back before the next scaling, so the multipliers
 * never compound. Diagnostic lines are logged only when their text differs from the last one
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace OdinsMantle
{
    internal static class MantleEffectController
    {
        /// <summary>
        /// Status effect names, passed to EnsureEffect only for its warning text; all lookups use
        /// the hashes below.
        /// </summary>
        private const string SlowFallEffect = "SlowFall";
        private const string MantleFrostEffect = "SetEffect_WolfArmor";
        /// <summary>
        /// Computed once at type initialization; SEMan and ObjectDB are queried with these ints
        /// rather than with the names.
        /// </summary>
        private static readonly int SlowFallHash = StableHashCode(SlowFallEffect);
        private static readonly int MantleFrostHash = StableHashCode(MantleFrostEffect);
        /// <summary>
        /// Equipped state from the previous Update, so the effects are removed once when the mantle
        /// comes off rather than on every later poll.
        /// </summary>
        private static bool mantleWasEquipped;
        /// <summary>
        /// One-shot flags passed by ref to EnsureEffect, so each missing effect is warned about at
        /// most once.
        /// </summary>
        private static bool warnedSlowFall;
        private static bool warnedMantleFrost;

        /// <summary>
        /// Builds an int hash from two accumulators: characters at even indexes feed hash1, and
        /// characters at odd indexes feed hash2. For "ab", hash1 folds in 'a' and hash2 folds in
        /// 'b', and both are combined at the end. The same string always gives the same value,
        /// which the static hash fields rely on.
        /// </summary>
        private static int StableHashCode(string value)
        {
            // Shifts, additions and the final multiply overflow by design; unchecked makes them
            // wrap even if the project is compiled with overflow checking.
            unchecked
            {
                int hash1 = 5381;
                int hash2 = hash1;

                // Steps two characters at a time and stops at the end of the string or at the
                // first '\0'; an empty string returns the starting seeds combined.
                for (int i = 0; i < value.Length && value[i] != '\0'; i += 2)
                {
                    hash1 = ((hash1 << 5) + hash1) ^ value[i];
                    // For an odd length, or a '\0' in an odd slot, the last character goes only
                    // into hash1.
                    if (i == value.Length - 1 || value[i + 1] == '\0')
                    {
                        break;
                    }

                    hash2 = ((hash2 << 5) + hash2) ^ value[i + 1];
                }

                return hash1 + (hash2 * 1566083941);
            }
        }

        /// <summary>
        /// Must run once before any patch takes effect. PatchAll picks up only the classes with a
        /// HarmonyPatch attribute; the other nested patch classes have none and are attached by the
        /// TryInstall methods. Each TryInstall step is independent, so one failure does not block
        /// the rest. Both MooseRunStaminaPatch and CallerEitrRegenPatch end up on
        /// Player.UpdateStats(float).
        /// </summary>
        internal static void Initialize()
        {
            var harmony = new Harmony("com.odinsmantle.valheim.effects");
            harmony.PatchAll(typeof(MantleEffectController).Assembly);
            TryInstallWildRunPatch(harmony);
            TryInstallArmorPatch(harmony);
            TryInstallUpgradeDataPatch(harmony);
            TryInstallCallerEitrPatch(harmony);
            TryInstallEitrReadDiagnostics(harmony);
            TryInstallCallerDodgePatch(harmony);
        }

        private static void TryInstallArmorPatch(Harmony harmony)
        {
            // Player is tried first. Its lookup also returns inherited public and protected
            // members, so Character is the fallback for a method declared private there.
            foreach (Type type in new[] { typeof(Player), typeof(Character) })
            {
                MethodInfo method = type.GetMethod(
                    "GetBodyArmor",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                    null,
                    Type.EmptyTypes,
                    null);

                // The postfix takes ref float __result, so only a parameterless method that
                // returns float is accepted.
                if (method == null || method.ReturnType != typeof(float))
                {
                    continue;
                }

                MethodInfo postfix = typeof(SharedArmorBonusPatch)
                    .GetMethod("Postfix", BindingFlags.NonPublic | BindingFlags.Static);
                if (postfix == null)
                {
                    continue;
                }

                harmony.Patch(method, postfix: new HarmonyMethod(postfix));
                Debug.Log($"[OdinsMantle] Shared armor bonus patched {method.DeclaringType.FullName}.GetBodyArmor().");
                // Stops at the first match, so only one method receives the flat armor postfix.
                return;
            }

            // Reached only when neither type yielded a usable method or postfix.
            Debug.LogWarning("[OdinsMantle] Shared armor bonus unavailable: no compatible GetBodyArmor() method was found. Other mantle effects remain enabled.");
        }

        private static void TryInstallWildRunPatch(Harmony harmony)
        {
            foreach (Type type in new[] { typeof(Player), typeof(Character) })
            {
                MethodInfo method = type.GetMethod(
                    "GetRunSpeedFactor",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                    null,
                    Type.EmptyTypes,
                    null);

                if (method == null || method.ReturnType != typeof(float))
                {
                    continue;
                }

                // Same search as the armor patch, with the WildRunPatch postfix.
                MethodInfo postfix = typeof(WildRunPatch).GetMethod("Postfix", BindingFlags.NonPublic | BindingFlags.Static);
                if (postfix == null)
                {
                    continue;
                }

                harmony.Patch(method, postfix: new HarmonyMethod(postfix));
                Debug.Log($"[OdinsMantle] Wild Run patched {method.DeclaringType.FullName}.GetRunSpeedFactor().");
                return;
            }

            Debug.LogWarning("[OdinsMantle] Wild Run is unavailable on this Valheim build: no compatible GetRunSpeedFactor() method was found. Other mantle effects remain enabled.");
        }

        /// <summary>
        /// Runs per poll for the local player only. It finds the mantle, logs a diagnostic line
        /// when the state changes, then adds or removes SlowFall and the frost effect to match the
        /// resolved flags.
        /// </summary>
        internal static void Update()
        {
            Player player = Player.m_localPlayer;
            // Any missing piece, such as no local player yet, makes the poll a no-op and leaves
            // mantleWasEquipped untouched.
            if (player == null || player.GetInventory() == null || player.GetSEMan() == null)
            {
                return;
            }

            ItemDrop.ItemData mantle = player.GetInventory().GetEquippedItems()
                .FirstOrDefault(item => FusionTransaction.IsPrefab(item, "OdinsMantle"));
            if (mantle == null)
            {
                // Removal happens only on the equipped-to-unequipped transition, so while no
                // mantle is worn these effects are not stripped on every poll.
                if (mantleWasEquipped)
                {
                    player.GetSEMan().RemoveStatusEffect(SlowFallHash, false);
                    player.GetSEMan().RemoveStatusEffect(MantleFrostHash, false);
                }

                mantleWasEquipped = false;
                return;
            }

            mantleWasEquipped = true;
            List<string> sources = FusionData.GetSources(mantle);
            MantleEffect effects = FusionEffectResolver.Resolve(mantle);
            bool wantsFeatherFall = (effects & MantleEffect.FeatherFall) != 0;
            // Builds a snapshot of quality, sources, flags and SlowFall availability; it is
            // compared with the previous snapshot so the log does not repeat on each poll.
            string diagnostic = $"quality={mantle.m_quality}; sources={(sources.Count == 0 ? "(none)" : string.Join("|", sources.ToArray()))}; effects={effects}; wantsFeatherFall={wantsFeatherFall}; slowFallStatusExists={ObjectDB.instance != null && ObjectDB.instance.GetStatusEffect(SlowFallHash) != null}; slowFallActive={player.GetSEMan().HaveStatusEffect(SlowFallHash)}";
            if (!string.Equals(diagnostic, lastEffectDiagnosticState, StringComparison.Ordinal))
            {
                Debug.Log("[OdinsMantle][EffectDiag] " + diagnostic);
                lastEffectDiagnosticState = diagnostic;
            }

            // While the mantle is worn, an unwanted effect is removed on every poll, whatever its
            // source.
            if (wantsFeatherFall)
            {
                EnsureEffect(player, SlowFallHash, SlowFallEffect, ref warnedSlowFall);
            }
            else
            {
                player.GetSEMan().RemoveStatusEffect(SlowFallHash, false);
            }

            if ((effects & MantleEffect.FrostResistance) != 0)
            {
                EnsureEffect(player, MantleFrostHash, MantleFrostEffect, ref warnedMantleFrost);
            }
            else
            {
                player.GetSEMan().RemoveStatusEffect(MantleFrostHash, false);
            }
        }

        /// <summary>
        /// Adds the status effect only when the player lacks it. If ObjectDB is not loaded or has
        /// no effect with that hash, it logs a warning once through the caller's flag and does
        /// nothing else, so it retries on later polls.
        /// </summary>
        private static void EnsureEffect(Player player, int hash, string effectName, ref bool warned)
        {
            if (player.GetSEMan().HaveStatusEffect(hash))
            {
                return;
            }

            if (ObjectDB.instance == null || ObjectDB.instance.GetStatusEffect(hash) == null)
            {
                if (!warned)
                {
                    Debug.LogWarning($"[OdinsMantle] Could not find vanilla status effect '{effectName}'.");
                    warned = true;
                }

                return;
            }

            player.GetSEMan().AddStatusEffect(hash, false);
        }

        /// <summary>
        /// Returns the first equipped item whose prefab is OdinsMantle. On false, mantle is null;
        /// every patch below uses this method as its gate.
        /// </summary>
        internal static bool IsMantleEquipped(Player player, out ItemDrop.ItemData mantle)
        {
            mantle = null;
            if (player == null || player.GetInventory() == null)
            {
                return false;
            }

            mantle = player.GetInventory().GetEquippedItems()
                .FirstOrDefault(item => FusionTransaction.IsPrefab(item, "OdinsMantle"));
            return mantle != null;
        }

        internal static bool HasFireWeakness(ItemDrop.ItemData mantle)
        {
            // Tests one flag of the resolved effect set.
            return (FusionEffectResolver.Resolve(mantle) & MantleEffect.FireWeakness) != 0;
        }

        /// <summary>
        /// Attaches a prefix and postfix to InventoryGui.DoCrafting(Player), which pass an
        /// UpgradeState between them to carry fusion data across an upgrade.
        /// </summary>
        private static void TryInstallUpgradeDataPatch(Harmony harmony)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            MethodInfo doCrafting = typeof(InventoryGui)
                .GetMethod("DoCrafting", flags, null, new[] { typeof(Player) }, null);

            // A missing method, or one with a non-void return, skips only this patch.
            if (doCrafting == null || doCrafting.ReturnType != typeof(void))
            {
                Debug.LogWarning("[OdinsMantle] Could not find InventoryGui.DoCrafting(Player); fusion-data preservation patch was not installed.");
                return;
            }

            MethodInfo prefix = typeof(UpgradeDataPatch).GetMethod("Prefix", BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo postfix = typeof(UpgradeDataPatch).GetMethod("Postfix", BindingFlags.NonPublic | BindingFlags.Static);
            harmony.Patch(doCrafting, new HarmonyMethod(prefix), new HarmonyMethod(postfix));
            Debug.Log("[OdinsMantle] Fusion-data preservation patched InventoryGui.DoCrafting(Player).");
        }

        /// <summary>
        /// Attaches the prefix and postfix that scale the eitr regeneration field. Both the method
        /// and the float field must exist. The field is stored only after patching, and the patch
        /// methods do nothing while EitrRegenField is null.
        /// </summary>
        private static void TryInstallCallerEitrPatch(Harmony harmony)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            MethodInfo updateStats = typeof(Player)
                .GetMethod("UpdateStats", flags, null, new[] { typeof(float) }, null);
            // Searched through base types, because the field may be private on an ancestor of
            // Player.
            FieldInfo eitrRegenField = FindInstanceField(typeof(Player), "m_eiterRegen");

            if (updateStats == null || updateStats.ReturnType != typeof(void) || eitrRegenField == null || eitrRegenField.FieldType != typeof(float))
            {
                Debug.LogWarning("[OdinsMantle] Caller Eitr regeneration patch not installed: Player.UpdateStats(float) or Player.m_eiterRegen was not found. Other effects remain enabled.");
                return;
            }

            MethodInfo prefix = typeof(CallerEitrRegenPatch).GetMethod("Prefix", BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo postfix = typeof(CallerEitrRegenPatch).GetMethod("Postfix", BindingFlags.NonPublic | BindingFlags.Static);
            harmony.Patch(updateStats, new HarmonyMethod(prefix), new HarmonyMethod(postfix));
            CallerEitrRegenPatch.EitrRegenField = eitrRegenField;
            Debug.Log("[OdinsMantle] Caller Eitr regeneration patched Player.UpdateStats(float) using " + eitrRegenField.DeclaringType.FullName + "." + eitrRegenField.Name + " (prevents repeated multiplier application).");
        }

        /// <summary>
        /// Attaches a logging postfix to each known eitr getter name on Player, Character and
        /// Humanoid, counting how many were found. These getters are only observed; their results
        /// are never changed.
        /// </summary>
        private static void TryInstallEitrReadDiagnostics(Harmony harmony)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            Type[] owners = new[] { typeof(Player), typeof(Character), typeof(Humanoid) };
            string[] methodNames = new[] { "GetEitrRegen", "GetEitrRegenRate", "GetEitrRegenPerSecond", "GetEitrRegenMultiplier", "GetEitrRegenModifier" };
            HashSet<MethodBase> patched = new HashSet<MethodBase>();
            MethodInfo postfix = typeof(EitrReadDiagnosticPatch).GetMethod("Postfix", BindingFlags.NonPublic | BindingFlags.Static);
            int found = 0;

            foreach (Type owner in owners)
            {
                foreach (string methodName in methodNames)
                {
                    MethodInfo method = owner.GetMethod(methodName, flags, null, Type.EmptyTypes, null);
                    // Skips abstract methods, which have no body to patch, open generics, and any
                    // method already in patched.
                    if (method == null || method.ReturnType != typeof(float) || method.IsAbstract || method.ContainsGenericParameters || !patched.Add(method))
                    {
                        continue;
                    }

                    harmony.Patch(method, postfix: new HarmonyMethod(postfix));
                    Debug.Log("[OdinsMantle][EitrDiag] Observing " + method.DeclaringType.FullName + "." + method.Name + "().");
                    found++;
                }
            }

            // The only effect is a warning; the caller eitr patch is installed separately and does
            // not depend on these getters.
            if (found == 0)
            {
                Debug.LogWarning("[OdinsMantle][EitrDiag] No known Eitr-regeneration getter found. The field diagnostics still run; inspect the game assembly for the consumer method.");
            }
        }

        private static void TryInstallCallerDodgePatch(Harmony harmony)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            // Humanoid is tried first, then Player and Character; only the first compatible method
            // is patched.
            foreach (Type type in new[] { typeof(Humanoid), typeof(Player), typeof(Character) })
            {
                MethodInfo method = type.GetMethod("GetDodgeStaminaUse", flags, null, Type.EmptyTypes, null);
                if (method == null || method.ReturnType != typeof(float))
                {
                    continue;
                }

                MethodInfo postfix = typeof(CallerDodgeStaminaPatch).GetMethod("Postfix", BindingFlags.NonPublic | BindingFlags.Static);
                harmony.Patch(method, postfix: new HarmonyMethod(postfix));
                Debug.Log("[OdinsMantle] Caller dodge stamina patched " + method.DeclaringType.FullName + ".GetDodgeStaminaUse().");
                return;
            }

            Debug.LogWarning("[OdinsMantle] Caller dodge stamina patch not installed: no compatible GetDodgeStaminaUse() method was found. Other effects remain enabled.");
        }

        /// <summary>
        /// Walks from the given type up through each base type with DeclaredOnly, because GetField
        /// on a derived type does not return private fields declared on a base class. For Player,
        /// the search continues through Character and its ancestors until a match or null.
        /// </summary>
        private static FieldInfo FindInstanceField(Type type, string fieldName)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly;
            for (Type current = type; current != null; current = current.BaseType)
            {
                FieldInfo field = current.GetField(fieldName, flags);
                if (field != null)
                {
                    return field;
                }
            }

            return null;
        }

        /// <summary>
        /// Log guard shared by the eitr and dodge patches. It compares only against the single last
        /// message, so alternating messages from the two patches are each logged again.
        /// </summary>
        private static void DebugCallerState(string state)
        {
            if (string.Equals(lastCallerDiagnosticState, state, StringComparison.Ordinal))
            {
                return;
            }

            lastCallerDiagnosticState = state;
            Debug.Log("[OdinsMantle][CallerDiag] " + state);
        }

        private static string lastEffectDiagnosticState = string.Empty;
        private static string lastCallerDiagnosticState = string.Empty;

        /// <summary>
        /// Keeps the fused-cloak list on a mantle through a crafting-station upgrade. The prefix
        /// captures it from the item being upgraded, and the postfix writes it onto the upgraded
        /// item.
        /// </summary>
        private static class UpgradeDataPatch
        {
            /// <summary>
            /// The custom-data key the sources are stored under; the value is copied unchanged and
            /// never parsed here.
            /// </summary>
            private const string SourcesKey = "OdinsMantle_FusedCloaks";
            private sealed class UpgradeState
            {
                public ItemDrop.ItemData OriginalItem;
                public string Sources;
                public int OriginalQuality;
                public Player Player;
            }

            /// <summary>
            /// Resolved once; if the game has no such field, the prefix always leaves __state null
            /// and the patch does nothing.
            /// </summary>
            private static readonly FieldInfo UpgradeItemField = typeof(InventoryGui)
                .GetField("m_craftUpgradeItem", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

            private static void Prefix(InventoryGui __instance, Player player, out UpgradeState __state)
            {
                __state = null;
                if (__instance == null || UpgradeItemField == null)
                {
                    return;
                }

                // Only a mantle with a non-blank sources entry is captured; any other craft passes
                // through with __state null.
                var item = UpgradeItemField.GetValue(__instance) as ItemDrop.ItemData;
                if (item == null || !FusionTransaction.IsPrefab(item, "OdinsMantle") || item.m_customData == null ||
                    !item.m_customData.TryGetValue(SourcesKey, out string sources) || string.IsNullOrWhiteSpace(sources))
                {
                    return;
                }

                // Falls back to the local player when DoCrafting received null, so the postfix can
                // still search an inventory.
                __state = new UpgradeState
                {
                    OriginalItem = item,
                    Sources = sources,
                    OriginalQuality = item.m_quality,
                    Player = player != null ? player : Player.m_localPlayer
                };
                Debug.Log($"[OdinsMantle] Captured fusion data before DoCrafting: {sources}; quality={item.m_quality}");
            }

            /// <summary>
            /// Receives the prefix's state; null means there is nothing to restore.
            /// </summary>
            private static void Postfix(UpgradeState __state)
            {
                if (__state == null)
                {
                    return;
                }

                try
                {
                    Player player = __state.Player != null ? __state.Player : Player.m_localPlayer;
                    Inventory inventory = player != null ? player.GetInventory() : null;
                    if (inventory == null)
                    {
                        Debug.LogWarning("[OdinsMantle] DoCrafting finished, but player inventory was unavailable for fusion-data restoration.");
                        return;
                    }

                    List<ItemDrop.ItemData> items = inventory.GetAllItems();
                    // First looks for the original object at a higher quality, which covers an
                    // in-place upgrade.
                    ItemDrop.ItemData upgraded = items.FirstOrDefault(item => ReferenceEquals(item, __state.OriginalItem));
                    if (upgraded == null || upgraded.m_quality <= __state.OriginalQuality)
                    {
                        // DoCrafting replaces the item object. Match by the next quality only when the original
                        // reference is gone, then restore the opaque fusion metadata on that one matching mantle.
                        var candidates = items.Where(item => FusionTransaction.IsPrefab(item, "OdinsMantle") && item.m_quality == __state.OriginalQuality + 1).ToList();
                        // Exactly one candidate is required. For example, if quality 2 was
                        // upgraded and two quality 3 mantles exist, neither is chosen and the data
                        // is left alone.
                        if (candidates.Count == 1)
                        {
                            upgraded = candidates[0];
                        }
                    }

                    // A craft that did not raise the quality, such as one cancelled or refused,
                    // leaves the metadata untouched.
                    if (upgraded == null || upgraded.m_quality <= __state.OriginalQuality)
                    {
                        Debug.Log("[OdinsMantle] DoCrafting did not produce an upgraded mantle in this call; fusion metadata was left unchanged.");
                        return;
                    }

                    if (upgraded.m_customData == null)
                    {
                        upgraded.m_customData = new Dictionary<string, string>();
                    }

                    // Overwrites any value already under the key with the captured string.
                    upgraded.m_customData[SourcesKey] = __state.Sources;
                    Debug.Log($"[OdinsMantle] Restored fusion data after DoCrafting: {__state.Sources}; quality={upgraded.m_quality}");
                }
                catch (Exception ex)
                {
                    // Logged rather than rethrown, so a failure here does not propagate out of the
                    // patched DoCrafting.
                    Debug.LogError("[OdinsMantle] Fusion-data restoration after DoCrafting failed: " + ex);
                }
            }
        }

        /// <summary>
        /// Adds a flat 11 armor to the patched GetBodyArmor result when the mantle resolves the
        /// ArmorBonus effect. For example, 30 becomes 41. The shared-source check only feeds the
        /// log.
        /// </summary>
        private static class SharedArmorBonusPatch
        {
            /// <summary>
            /// Applies to every Player instance, not only the local one.
            /// </summary>
            private static void Postfix(Character __instance, ref float __result)
            {
                Player player = __instance as Player;
                if (player == null)
                {
                    return;
                }

                ItemDrop.ItemData mantle;
                if (!IsMantleEquipped(player, out mantle) || mantle == null)
                {
                    // Routed through the change-only logger, so it is written once per change of
                    // state and not on every armor query.
                    LogDiagnosticState("No Odin's Mantle detected as equipped.");
                    return;
                }

                List<string> sources = FusionData.GetSources(mantle);
                bool sharedBonusActive = sources.Any(FusionEffectResolver.IsSharedArmorBonusSource);
                bool hasArmorEffect = FusionEffectResolver.HasEffect(mantle, MantleEffect.ArmorBonus);
                float before = __result;
                if (hasArmorEffect)
                {
                    __result += 11f;
                }

                string sourceText = sources == null || sources.Count == 0 ? "(none)" : string.Join("|", sources.ToArray());
                LogDiagnosticState(string.Format(
                    "Mantle detected; quality={0}; sources={1}; hasSharedArmorSource={2}; armorEffect={3}; armorBefore={4:0.##}; armorAfter={5:0.##}",
                    mantle.m_quality,
                    sourceText,
                    sharedBonusActive,
                    hasArmorEffect,
                    before,
                    __result));
            }

            /// <summary>
            /// Holds the last armor diagnostic, kept separate from the other loggers.
            /// </summary>
            private static string lastDiagnosticState = string.Empty;

            private static void LogDiagnosticState(string state)
            {
                if (string.Equals(lastDiagnosticState, state, StringComparison.Ordinal))
                {
                    return;
                }

                lastDiagnosticState = state;
                Debug.Log("[OdinsMantle][AshenDiagnostic] " + state);
            }
        }

        private static class WildRunPatch
        {
            /// <summary>
            /// Multiplies the run speed factor by one plus the configured percent. With the default
            /// 10, a factor of 1.0 becomes 1.1.
            /// </summary>
            private static void Postfix(Character __instance, ref float __result)
            {
                Player player = __instance as Player;
                if (player == null)
                {
                    return;
                }

                ItemDrop.ItemData mantle;
                if (!IsMantleEquipped(player, out mantle) || !FusionEffectResolver.HasEffect(mantle, MantleEffect.WildRun))
                {
                    return;
                }

                // Falls back to 10 when the config entry is not bound; a zero or negative setting
                // leaves the factor unchanged.
                float bonus = Plugin.WildRunSpeedBonusPercent == null ? 10f : Plugin.WildRunSpeedBonusPercent.Value;
                if (bonus > 0f)
                {
                    __result *= 1f + (bonus / 100f);
                }
            }
        }

        private static class EitrReadDiagnosticPatch
        {
            /// <summary>
            /// Observes the local player only, logging the getter's result beside the current eitr
            /// field value.
            /// </summary>
            private static void Postfix(Character __instance, ref float __result)
            {
                Player player = __instance as Player;
                if (player == null || player != Player.m_localPlayer)
                {
                    return;
                }

                ItemDrop.ItemData mantle;
                bool callerFusionActive = IsMantleEquipped(player, out mantle) && FusionEffectResolver.HasEffect(mantle, MantleEffect.EitrRegenBenefit);
                // Uses NaN when the field was not resolved, which also marks the line
                // INVALID_VALUE. Between UpdateStats calls the field may hold the 1.2-scaled value
                // set by CallerEitrRegenPatch.
                float upstreamField = CallerEitrRegenPatch.EitrRegenField != null ? (float)CallerEitrRegenPatch.EitrRegenField.GetValue(player) : float.NaN;
                string state = "getter=" + __instance.GetType().Name +
                    "; result=" + __result.ToString("0.####") +
                    "; m_eiterRegen=" + upstreamField.ToString("0.####") +
                    "; callerFusionActive=" + callerFusionActive;
                if (float.IsNaN(__result) || float.IsInfinity(__result) || float.IsNaN(upstreamField) || float.IsInfinity(upstreamField))
                {
                    state += "; INVALID_VALUE";
                }

                // Logs only when the composed line differs from the previous one.
                if (state == lastState)
                {
                    return;
                }

                lastState = state;
                Debug.Log("[OdinsMantle][EitrDiag] " + state);
            }

            private static string lastState = string.Empty;
        }


        /// <summary>
        /// Raises eitr regeneration by 20% without compounding. The postfix scales the field after
        /// UpdateStats and records base and adjusted values; the next prefix puts the base back if
        /// the field still holds the adjusted value. For example, a base of 2 becomes 2.4, is reset
        /// to 2, then scaled to 2.4 again instead of 2.88. One player at a time is tracked.
        /// </summary>
        private static class CallerEitrRegenPatch
        {
            internal static FieldInfo EitrRegenField;
            private static Player lastPlayer;
            private static float lastBaseValue;
            private static float lastAdjustedValue;
            private static bool hasAppliedBonus;

            private static void Prefix()
            {
                if (EitrRegenField == null || !hasAppliedBonus || lastPlayer == null)
                {
                    return;
                }

                // Restore the original value before vanilla regeneration reads it. If Valheim
                // recalculated the value meanwhile, the current adjusted value must equal the
                // previous adjusted value; never multiply again from a field we did not observe.
                float current = (float)EitrRegenField.GetValue(lastPlayer);
                // Tolerance for float noise: the larger of 0.001 or 0.01% of the adjusted value.
                // For an adjusted 2.4 that is max(0.001, 0.00024) = 0.001.
                float allowance = Math.Max(0.001f, Math.Abs(lastAdjustedValue) * 0.0001f);
                if (Math.Abs(current - lastAdjustedValue) <= allowance)
                {
                    EitrRegenField.SetValue(lastPlayer, lastBaseValue);
                    DebugCallerState("Eitr field restored before UpdateStats; restored=" + lastBaseValue.ToString("0.####"));
                }
                else
                {
                    // The field is left as found, and the next postfix treats that value as the
                    // new base.
                    DebugCallerState("Eitr field changed externally before restore; current=" + current.ToString("0.####") + "; expectedAdjusted=" + lastAdjustedValue.ToString("0.####") + "; expectedBase=" + lastBaseValue.ToString("0.####"));
                }

                // Cleared on both branches, so a stored base is restored at most once.
                hasAppliedBonus = false;
                lastPlayer = null;
            }

            /// <summary>
            /// Has no local-player check; the field of whichever Player is updated gets scaled and
            /// becomes the tracked one.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance == null || EitrRegenField == null)
                {
                    return;
                }

                ItemDrop.ItemData mantle;
                if (!IsMantleEquipped(__instance, out mantle) || !FusionEffectResolver.HasEffect(mantle, MantleEffect.EitrRegenBenefit))
                {
                    return;
                }

                float baseValue = (float)EitrRegenField.GetValue(__instance);
                // Zero, negative and non-finite bases are skipped, and nothing is recorded for the
                // next prefix to restore.
                if (baseValue <= 0f || float.IsNaN(baseValue) || float.IsInfinity(baseValue))
                {
                    return;
                }

                float adjusted = baseValue * 1.2f;
                EitrRegenField.SetValue(__instance, adjusted);
                DebugCallerState("Eitr UpdateStats field observed; base=" + baseValue.ToString("0.####") + "; adjusted=" + adjusted.ToString("0.####") + "; callerFusionActive=true");
                lastPlayer = __instance;
                lastBaseValue = baseValue;
                lastAdjustedValue = adjusted;
                hasAppliedBonus = true;
                DebugCallerState("Eitr regeneration +20% active; base=" + baseValue.ToString("0.##") + "; adjusted=" + adjusted.ToString("0.##"));
            }
        }

        private static class CallerDodgeStaminaPatch
        {
            /// <summary>
            /// Scales the returned dodge cost for the local player only. It changes a return value,
            /// not a field, so nothing needs restoring. For example, a cost of 20 becomes 18.
            /// </summary>
            private static void Postfix(Humanoid __instance, ref float __result)
            {
                Player player = __instance as Player;
                if (player == null || player != Player.m_localPlayer || __result <= 0f)
                {
                    return;
                }

                ItemDrop.ItemData mantle;
                if (!IsMantleEquipped(player, out mantle) || !FusionEffectResolver.HasEffect(mantle, MantleEffect.DodgeStaminaBenefit))
                {
                    return;
                }

                float original = __result;
                __result *= 0.9f; // 10% less stamina used by dodges.
                DebugCallerState("Dodge stamina -10% active; base=" + original.ToString("0.##") + "; adjusted=" + __result.ToString("0.##"));
            }
        }

        /// <summary>
        /// Installed by PatchAll through its attribute. The ___m_character parameter is Harmony's
        /// injection of the Attack's private field.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "GetAttackStamina", new Type[] { })]
        private static class AshenAttackStaminaPatch
        {
            // Cuts the attack stamina cost of the local player by the mantle's resolved
            // multiplier.
            private static void Postfix(Attack __instance, Humanoid ___m_character, ref float __result)
            {
                if (__result <= 0f || ___m_character == null || ___m_character != Player.m_localPlayer)
                {
                    return;
                }

                var player = ___m_character as Player;
                ItemDrop.ItemData mantle;
                if (player == null || !IsMantleEquipped(player, out mantle) || !FusionEffectResolver.HasEffect(mantle, MantleEffect.AttackStaminaBenefit))
                {
                    return;
                }

                // Applied only below 1, so this can never raise the cost; a multiplier of 0.85
                // turns 20 into 17.
                float multiplier = FusionEffectResolver.GetAttackStaminaMultiplier(mantle);
                if (multiplier < 1f)
                {
                    __result *= multiplier;
                }
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateStats", new Type[] { typeof(float) })]
        private static class MooseRunStaminaPatch
        {
            // Change-only log guard, separate from the other diagnostic fields.
            private static string lastDiagnosticState = string.Empty;
            // The player whose drain was reduced, and the value to put back; both are set in
            // Postfix and consumed in Prefix.
            private static Player reducedPlayer;
            private static float baseDrain;

            /// <summary>
            /// The drain is a persistent field, so this puts back the base that the previous
            /// Postfix cut. The cut is applied once, and it is gone once the mantle is off.
            /// </summary>
            private static void Prefix(Player __instance, ref float ___m_runStaminaDrain)
            {
                // The check is against the stored player, not the local one, so the reduced
                // player's drain is restored even once the mantle is off.
                if (__instance != null && __instance == reducedPlayer)
                {
                    ___m_runStaminaDrain = baseDrain;
                    reducedPlayer = null;
                }
            }

            // This runs on every UpdateStats, after Prefix has restored the base. For example, a
            // drain of 10 becomes 8.
            private static void Postfix(Player __instance, ref float ___m_runStaminaDrain)
            {
                // Only the local player's drain is reduced.
                if (__instance == null || __instance != Player.m_localPlayer)
                {
                    return;
                }

                ItemDrop.ItemData mantle;
                if (!IsMantleEquipped(__instance, out mantle) || !FusionEffectResolver.HasMooseRunStaminaBenefit(mantle))
                {
                    return;
                }

                float originalDrain = ___m_runStaminaDrain;
                // Moose Hide: running uses 20% less stamina per second.
                ___m_runStaminaDrain = ___m_runStaminaDrain * 0.8f;
                // Recorded so the next Prefix can undo this cut. A drain of 15 is lowered to 12
                // here and reset to 15 before the following UpdateStats.
                reducedPlayer = __instance;
                baseDrain = originalDrain;

                string diagnostic = string.Format(
                    "Moose run stamina reduction active; baseDrain={0:0.##}; adjustedDrain={1:0.##}",
                    originalDrain,
                    ___m_runStaminaDrain);
                // Logs once per distinct base and adjusted pair.
                if (!string.Equals(lastDiagnosticState, diagnostic, StringComparison.Ordinal))
                {
                    lastDiagnosticState = diagnostic;
                    Debug.Log("[OdinsMantle][MooseDiag] " + diagnostic);
                }
            }
        }

        /// <summary>
        /// Lowers the local player's block stamina drain by 20% only while BlockAttack runs. The
        /// prefix saves the field in __state, and the postfix writes it back. For example, 10 drops
        /// to 8 during the call and returns to 10.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class AshenBlockStaminaPatch
        {
            private static void Prefix(Humanoid __instance, ref float __state)
            {
                // Zero signals the postfix that nothing was changed.
                __state = 0f;
                if (__instance == null || __instance != Player.m_localPlayer)
                {
                    return;
                }

                var player = __instance as Player;
                ItemDrop.ItemData mantle;
                if (player == null || !IsMantleEquipped(player, out mantle) || !FusionEffectResolver.HasEffect(mantle, MantleEffect.BlockStaminaBenefit))
                {
                    return;
                }

                __state = __instance.m_blockStaminaDrain;
                __instance.m_blockStaminaDrain *= 0.8f;
            }

            private static void Postfix(Humanoid __instance, float __state)
            {
                // A saved drain of zero is not restored, which matches the prefix: zero times 0.8
                // left the field unchanged anyway.
                if (__instance != null && __state > 0f)
                {
                    __instance.m_blockStaminaDrain = __state;
                }
            }
        }

        /// <summary>
        /// Raises the fire part of incoming damage by half, before Character.Damage processes the
        /// hit, for any Player wearing a mantle with FireWeakness; the local-player check used
        /// elsewhere is absent.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage", new[] { typeof(HitData) })]
        private static class FireWeaknessPatch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                var player = __instance as Player;
                if (player == null || hit == null)
                {
                    return;
                }

                ItemDrop.ItemData mantle;
                if (!IsMantleEquipped(player, out mantle) || !HasFireWeakness(mantle))
                {
                    return;
                }

                // Changes the HitData object itself, so 20 fire damage arrives as 30 in the
                // original method.
                hit.m_damage.m_fire *= 1.5f;
            }
        }
    }
}
