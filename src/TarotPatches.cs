/*
 * Makes tarot rewards in co-op pass around every active player in turn, and adds extra tarot
 * pickups from chests when more than two players are present. For tarot interactions and tarot
 * shrines, the interact prefixes record the triggering player as owner and queue the other active
 * slots. The delay-effects prefixes replace grants to anyone but the owner with a short empty
 * wait. The postfixes wrap the owner's coroutine so that, once it ends and the choice overlay
 * closes, the next queued player is started on the same object. Owners and queues live in static
 * dictionaries keyed by Unity instance ID, cleared when a queue runs out or the object is
 * disabled. For chests, the reward-selection postfix stores a timed extra-card count that the
 * item-spawn prefix uses up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Lamb.UI;
using src.UINavigator;

namespace COTLMultiplayerTarotAddon
{
    internal static class TarotPatches
    {
        /// <summary>
        /// Upper bound on player slots. Slot indices run from 0 to 7, and both the queue rotation
        /// and every player count are clamped to this value.
        /// </summary>
        private const int MaxPlayers = 8;
        private const string ClauneckTarotRoomPath = "Assets/_Rooms/Reward Room Tarot.prefab";
        private const string CardsOnlyTarotRoomPath = "Assets/_Rooms/Special Free Tarot Cards.prefab";
        /// <summary>
        /// Seconds after a chest selects its reward during which a tarot spawn can still be linked
        /// to that chest by the fallback path in InventoryItem_Spawn_Prefix.
        /// </summary>
        private const float RecentChestRewardWindowSeconds = 8f;
        /// <summary>
        /// Largest distance in world units between the chest, or its remembered position, and a
        /// spawn point for the fallback path to treat that spawn as the chest's drop.
        /// </summary>
        private const float ChestTarotFallbackRadius = 6f;
        private static bool VERBOSE_LOGS = false; // Debug logging off by default.
        /// <summary>
        /// Set after the first room-policy log, so the message is written once per process rather
        /// than on every biome generation.
        /// </summary>
        private static bool _loggedTarotRoomPolicy = false;

        /// <summary>
        /// Owner of each Interaction_Tarot, keyed by GetInstanceID. The delay-effects prefix
        /// compares each grant against this entry to decide which one to keep.
        /// </summary>
        private static readonly Dictionary<int, PlayerFarming> TarotOwnerByInstance = new Dictionary<int, PlayerFarming>();
        /// <summary>
        /// Slots still waiting to pick from the same tarot interaction, in turn order after the
        /// current owner. An entry stays in place across chained turns and shrinks as
        /// WrapAndAdvanceTarotQueue dequeues from it.
        /// </summary>
        private static readonly Dictionary<int, Queue<int>> PendingTarotQueueByInstance = new Dictionary<int, Queue<int>>();
        /// <summary>
        /// Instances that have already logged the suppressed-grant message, so each interaction
        /// logs it at most once until its state is cleaned up.
        /// </summary>
        private static readonly HashSet<int> WarnedSuppressedDiscardByInstance = new HashSet<int>();
        /// <summary>
        /// Player who interacted with each Interaction_TarotCard. Its delay-effects prefix rebinds
        /// the granted card to this player.
        /// </summary>
        private static readonly Dictionary<int, PlayerFarming> TarotCardOwnerByInstance = new Dictionary<int, PlayerFarming>();
        /// <summary>
        /// Owner of each tarot shrine, overwritten at every interaction and at every chained turn,
        /// so it always names the player whose draw is in progress.
        /// </summary>
        private static readonly Dictionary<int, PlayerFarming> ShrineTarotOwnerByInstance = new Dictionary<int, PlayerFarming>();
        /// <summary>
        /// Shrine counterpart of PendingTarotQueueByInstance: the remaining slots that chain into
        /// another DrawCardRoutine on the same shrine.
        /// </summary>
        private static readonly Dictionary<int, Queue<int>> PendingShrineTarotQueueByInstance = new Dictionary<int, Queue<int>>();
        private static readonly HashSet<int> WarnedSuppressedShrineDiscardByInstance = new HashSet<int>();
        /// <summary>
        /// Extra card count prepared per chest instance, set only when the rolled reward is a tarot
        /// card. It is paired with the expiry stored in the next dictionary.
        /// </summary>
        private static readonly Dictionary<int, int> PendingChestTarotExtraByChest = new Dictionary<int, int>();
        /// <summary>
        /// Unscaled time after which a per-chest entry counts as stale: ten seconds after the
        /// reward was selected.
        /// </summary>
        private static readonly Dictionary<int, float> PendingChestTarotExpiryByChest = new Dictionary<int, float>();
        /// <summary>
        /// Chest-independent copy of the last prepared bonus. The spawn prefix reads it when
        /// Interaction_Chest.Instance is null or is a different chest. Zero means no bonus is
        /// pending.
        /// </summary>
        private static int PendingChestTarotExtraAny = 0;
        /// <summary>
        /// Unscaled time at which PendingChestTarotExtraAny lapses (six seconds after selection).
        /// -1 means no timer is set.
        /// </summary>
        private static float PendingChestTarotAnyExpiry = -1f;
        /// <summary>
        /// Chest that produced the chest-independent bonus, so the spawn path can clear that
        /// chest's per-chest records once the bonus is used. 0 means none.
        /// </summary>
        private static int PendingChestTarotSourceChestId = 0;
        /// <summary>
        /// Time window per chest, recorded whenever extras would be above zero, even if reading the
        /// reward failed or gave something other than a tarot card. Only the fallback path reads
        /// it.
        /// </summary>
        private static readonly Dictionary<int, float> RecentChestRewardWindowByChest = new Dictionary<int, float>();
        /// <summary>
        /// Chest position captured at selection time, used by the fallback when no chest instance
        /// is available at spawn.
        /// </summary>
        private static readonly Dictionary<int, Vector3> RecentChestRewardPositionByChest = new Dictionary<int, Vector3>();
        /// <summary>
        /// Chest that wrote the latest reward window. ClearRecentChestRewardState resets it
        /// together with RecentChestRewardAnyExpiry.
        /// </summary>
        private static int RecentChestRewardSourceChestId = 0;
        private static float RecentChestRewardAnyExpiry = -1f;
        /// <summary>
        /// Reflection handle for the non-public instance field Reward on Interaction_Chest. If the
        /// field is not found it is null, and TryGetChestReward then returns false.
        /// </summary>
        private static readonly System.Reflection.FieldInfo InteractionChestRewardField = typeof(Interaction_Chest).GetField("Reward", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        /// <summary>
        /// While InventoryItem_Spawn_Prefix spawns its extra cards, this flag makes any nested run
        /// of that prefix return at once, so the extras are not multiplied again.
        /// </summary>
        private static bool IsSpawningExtraChestTarot = false;

        // --- HARMONY PATCHES ---
        public static void BiomeGenerator_Generate_Prefix(MMBiomeGeneration.BiomeGenerator __instance)
        {
            // Runs before each biome generation, with the method name passed along for the warning
            // text.
            EnsureClauneckTarotRoomsOnly(__instance, "BiomeGenerator.Generate");
        }

        /// <summary>
        /// Writes one info line the first time it runs and does nothing on later calls. The
        /// try/catch only guards that logging.
        /// </summary>
        internal static void EnsureClauneckTarotRoomsOnly(MMBiomeGeneration.BiomeGenerator biomeGenerator, string reason)
        {
            try
            {
                if (!_loggedTarotRoomPolicy)
                {
                    _loggedTarotRoomPolicy = true;
                    TarotAddonPlugin.Log.LogInfo("[TarotRoom] Vanilla tarot-room behavior preserved (no tarot room path filtering).");
                }
            }
            catch (Exception ex)
            {
                TarotAddonPlugin.Log.LogWarning("[TarotRoom] Failed to enforce tarot room policy during " + reason + ": " + ex.Message);
            }
        }

        private static int RemoveDisallowedTarotRoomPaths(List<string> roomPaths)
        {
            return 0;
        }

        private static bool IsDisallowedTarotRoomPath(string candidate)
        {
            if (string.IsNullOrEmpty(candidate)) return false;
            string normalized = NormalizeRoomPath(candidate);
            if (string.Equals(normalized, NormalizeRoomPath(ClauneckTarotRoomPath), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return normalized.IndexOf("tarot", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string NormalizeRoomPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            return path.Replace('\\', '/').Trim();
        }

        /// <summary>
        /// Prefix on the tarot interaction: pins input to the player who interacted, records them
        /// as owner, and starts the turn queue on the first use.
        /// </summary>
        public static void InteractionTarot_OnInteract_Prefix(Interaction_Tarot __instance, StateMachine state)
        {
            if (__instance == null || state == null) return;
            // ResolvePlayerFromState falls back to PlayerFarming.Instance, so this is null only
            // when that is also null.
            PlayerFarming player = ResolvePlayerFromState(state);
            if (player == null) return;

            // The prefix runs before the vanilla method opens the card choice, so only this
            // player's input drives the overlay.
            TrySetAllowedInputPlayer(player);
            SetInteractionContext(__instance, player, state);

            int instanceId = __instance.GetInstanceID();
            // TriggerNextTarotInteraction calls OnInteract again for each chained player. The
            // queue already stored here stops that call from building a new rotation, and an
            // interaction already marked Activated gets no queue either.
            if (PendingTarotQueueByInstance.ContainsKey(instanceId) || __instance.Activated) return;
            // Example: slot 1 interacts while slots 0, 1 and 2 are active, so the queue becomes
            // [2, 0].
            Queue<int> queue = BuildTarotQueue(player);
            if (queue.Count > 0)
            {
                PendingTarotQueueByInstance[instanceId] = queue;
                if (VERBOSE_LOGS) TarotAddonPlugin.Log.LogInfo("[Tarot] Queue created for instance " + instanceId.ToString() + ".");
            }
        }

        // Keep the selected player as card owner.
        // Grants to any other player are suppressed so that
        // discarded cards are not assigned to other players.
        public static bool InteractionTarot_DelayEffectsRoutine_Prefix(
            Interaction_Tarot __instance,
            TarotCards.TarotCard card,
            float delay,
            ref PlayerFarming playerFarming,
            ref IEnumerator __result)
        {
            // If no owner can be found, the vanilla grant goes through unchanged.
            if (__instance == null) return true;
            PlayerFarming owner = GetTrackedTarotOwner(__instance);
            if (owner == null) return true;

            // A null target also differs from the non-null owner, so it is suppressed here as
            // well.
            if (playerFarming != owner)
            {
                int instanceId = __instance.GetInstanceID();
                if (WarnedSuppressedDiscardByInstance.Add(instanceId))
                {
                    TarotAddonPlugin.Log.LogInfo("[Tarot] Suppressed vanilla discard grant; P" + (owner.playerID + 1).ToString() + " keeps only the card they chose.");
                }

                // Returning false skips the vanilla coroutine. The replacement only waits, which
                // keeps a caller that yields on __result running for about the same time.
                __result = SuppressedDelayRoutine(delay);
                return false;
            }

            if (playerFarming == null) playerFarming = owner;
            return true;
        }

        public static void InteractionTarot_DelayEffectsRoutine_Postfix(
            Interaction_Tarot __instance,
            TarotCards.TarotCard card,
            float delay,
            PlayerFarming playerFarming,
            ref IEnumerator __result)
        {
            // Runs after the prefix let the owner's grant through. Wrapping only that coroutine
            // means the queue advances exactly once per chosen card.
            if (__instance == null || __result == null) return;
            PlayerFarming owner = GetTrackedTarotOwner(__instance);
            if (owner == null || playerFarming != owner) return;

            // Once the wrapped routine finishes, the next queued player is handed the same
            // interaction.
            __result = WrapAndAdvanceTarotQueue(__result, __instance, owner);
        }

        /// <summary>
        /// Drops all three per-instance records, so a re-enabled interaction starts with no owner,
        /// no queue and no logged warning.
        /// </summary>
        public static void InteractionTarot_OnDisable_Postfix(Interaction_Tarot __instance)
        {
            if (__instance == null) return;
            int instanceId = __instance.GetInstanceID();
            TarotOwnerByInstance.Remove(instanceId);
            PendingTarotQueueByInstance.Remove(instanceId);
            WarnedSuppressedDiscardByInstance.Remove(instanceId);
        }

        // Fallback for builds where Interaction_Tarot.OnInteract
        // is not called, but DoRoutine still handles the card pickup flow.
        public static void InteractionTarot_DoRoutine_Prefix(Interaction_Tarot __instance)
        {
            // Prefix for the DoRoutine path. It repeats the owner, input and context setup of the
            // interact prefix, and creates the queue only if none exists yet.
            if (__instance == null) return;

            int instanceId = __instance.GetInstanceID();
            // The owner comes from the dictionary first, then from the object's own playerFarming
            // member read by reflection.
            PlayerFarming owner = GetTrackedTarotOwner(__instance);
            if (owner == null) return; // Owner is unknown; do not modify chain state.
            StateMachine state = TryResolveInteractionState(__instance);
            // If no state can be read from the interaction, the owner's own state machine is
            // written back instead.
            if (state == null && owner != null) state = owner.state;
            TrySetAllowedInputPlayer(owner);
            SetInteractionContext(__instance, owner, state);

            // An existing queue means a chained turn is in progress and must keep its remaining
            // order.
            if (!PendingTarotQueueByInstance.ContainsKey(instanceId))
            {
                Queue<int> queue = BuildTarotQueue(owner);
                if (queue.Count > 0)
                {
                    PendingTarotQueueByInstance[instanceId] = queue;
                    TarotAddonPlugin.Log.LogInfo("[Tarot] Bootstrapped chained queue for P" + (owner.playerID + 1).ToString() + ".");
                }
            }
        }

        public static void Shrines_OnInteract_Prefix(Shrines __instance, StateMachine state)
        {
            // Only TAROT shrines are handled. Other shrine types pass through untouched.
            if (__instance == null || state == null || __instance.TypeOfShrine != Shrines.ShrineType.TAROT) return;

            PlayerFarming player = ResolvePlayerFromState(state);
            if (player == null) return;

            TrySetAllowedInputPlayer(player);
            SetInteractionContext(__instance, player, state);
            int instanceId = __instance.GetInstanceID();
            // Recorded before the queue check, so a chained call also updates the owner to the
            // player now drawing.
            ShrineTarotOwnerByInstance[instanceId] = player;

            // A queue already present means this call belongs to a chain that is in progress, so
            // it is not rebuilt. Unlike the tarot interaction, there is no Activated check here.
            if (PendingShrineTarotQueueByInstance.ContainsKey(instanceId)) return;

            Queue<int> queue = BuildTarotQueue(player);
            if (queue.Count > 0)
            {
                PendingShrineTarotQueueByInstance[instanceId] = queue;
                TarotAddonPlugin.Log.LogInfo("[ShrineTarot] Queue created for instance " + instanceId.ToString() + ".");
            }
        }

        /// <summary>
        /// Prefix on the shrine's card draw. It settles who draws, preferring the passed player,
        /// then the tracked owner, then the shrine's own playerFarming member, and writes that
        /// choice back through the ref argument.
        /// </summary>
        public static void Shrines_DrawCardRoutine_Prefix(Shrines __instance, ref PlayerFarming playerFarming)
        {
            if (__instance == null || __instance.TypeOfShrine != Shrines.ShrineType.TAROT) return;

            PlayerFarming resolved = playerFarming;
            if (resolved == null) resolved = GetTrackedShrineTarotOwner(__instance);
            if (resolved == null) resolved = TryResolveInteractionPlayer(__instance);
            if (resolved == null) return;

            playerFarming = resolved;
            TrySetAllowedInputPlayer(resolved);
            // The resolved player's own state is used, because the prefix receives no state
            // argument.
            SetInteractionContext(__instance, resolved, resolved.state);

            int instanceId = __instance.GetInstanceID();
            ShrineTarotOwnerByInstance[instanceId] = resolved;
            // Covers draws that did not pass through Shrines_OnInteract_Prefix, so a rotation
            // still exists.
            if (!PendingShrineTarotQueueByInstance.ContainsKey(instanceId))
            {
                Queue<int> queue = BuildTarotQueue(resolved);
                if (queue.Count > 0)
                {
                    PendingShrineTarotQueueByInstance[instanceId] = queue;
                    TarotAddonPlugin.Log.LogInfo("[ShrineTarot] Bootstrapped queue for P" + (resolved.playerID + 1).ToString() + ".");
                }
            }
        }

        // Same logic as the tarot interaction, for tarot shrines.
        public static bool Shrines_DelayEffectsRoutine_Prefix(
            Shrines __instance,
            TarotCards.TarotCard card,
            float delay,
            ref PlayerFarming playerFarming,
            ref IEnumerator __result)
        {
            if (__instance == null) return true;
            if (__instance.TypeOfShrine != Shrines.ShrineType.TAROT) return true;

            // The owner is the player set by the shrine interact or draw prefixes, or by the last
            // chained turn.
            PlayerFarming owner = GetTrackedShrineTarotOwner(__instance);
            if (owner == null) return true; // falls back to native behavior

            if (playerFarming != owner)
            {
                int instanceId = __instance.GetInstanceID();
                if (WarnedSuppressedShrineDiscardByInstance.Add(instanceId))
                {
                    TarotAddonPlugin.Log.LogInfo("[ShrineTarot] Suppressed vanilla discard grant; P" + (owner.playerID + 1).ToString() + " keeps only the card they chose.");
                }

                // Same replacement as for Interaction_Tarot: a grant to a different player becomes
                // a plain wait of 0.2 seconds plus delay.
                __result = SuppressedDelayRoutine(delay);
                return false;
            }

            if (playerFarming == null) playerFarming = owner;
            return true;
        }

        public static void Shrines_DelayEffectsRoutine_Postfix(
            Shrines __instance,
            TarotCards.TarotCard card,
            float delay,
            PlayerFarming playerFarming,
            ref IEnumerator __result)
        {
            // Only the owner's grant is wrapped, so the shrine chain moves on once per chosen
            // card.
            if (__instance == null || __result == null) return;
            if (__instance.TypeOfShrine != Shrines.ShrineType.TAROT) return;

            PlayerFarming owner = GetTrackedShrineTarotOwner(__instance);
            if (owner == null || playerFarming != owner) return;

            __result = WrapAndAdvanceShrineTarotQueue(__result, __instance, owner);
        }

        public static void Shrines_OnDisable_Postfix(Shrines __instance)
        {
            if (__instance == null) return;
            // Clears owner, queue and warning state for this shrine. A chain that is still running
            // then finds no queue and ends.
            CleanupShrineTarotState(__instance.GetInstanceID());
        }

        /// <summary>
        /// Records the buyer for a single tarot card pickup. There is no queue here, because each
        /// card goes to one player.
        /// </summary>
        public static void InteractionTarotCard_OnInteract_Prefix(Interaction_TarotCard __instance, StateMachine state)
        {
            if (__instance == null || state == null) return;

            PlayerFarming player = ResolvePlayerFromState(state);
            if (player == null) return;

            TrySetAllowedInputPlayer(player);
            SetInteractionContext(__instance, player, state);

            int instanceId = __instance.GetInstanceID();
            TarotCardOwnerByInstance[instanceId] = player;
        }

        /// <summary>
        /// Prefix on the card's DoRoutine. It falls back to the card's own playerFarming member
        /// when the interact prefix saw nothing, then stores the result for the delay-effects
        /// prefix.
        /// </summary>
        public static void InteractionTarotCard_DoRoutine_Prefix(Interaction_TarotCard __instance)
        {
            if (__instance == null) return;

            int instanceId = __instance.GetInstanceID();
            PlayerFarming owner;
            if (!TarotCardOwnerByInstance.TryGetValue(instanceId, out owner) || owner == null)
            {
                owner = TryResolveInteractionPlayer(__instance);
            }
            if (owner == null) return;

            StateMachine state = TryResolveInteractionState(__instance);
            // If no state can be read from the card, the owner's own state machine is written back
            // instead.
            if (state == null && owner != null) state = owner.state;

            TrySetAllowedInputPlayer(owner);
            SetInteractionContext(__instance, owner, state);
            TarotCardOwnerByInstance[instanceId] = owner;
        }

        // Ensure cards get assigned to the actual buyer.
        public static bool InteractionTarotCard_DelayEffectsRoutine_Prefix(Interaction_TarotCard __instance, ref PlayerFarming playerFarming)
        {
            if (__instance == null) return true;

            int instanceId = __instance.GetInstanceID();
            PlayerFarming owner;
            // A stored entry is used even if it is null. In that case owner stays null and the
            // vanilla recipient is kept.
            if (!TarotCardOwnerByInstance.TryGetValue(instanceId, out owner))
            {
                owner = TryResolveInteractionPlayer(__instance);
            }
            if (owner == null) return true;

            // Example: P1 bought the card, but the routine was called with P2 or null, so
            // playerFarming is set to P1 before the vanilla body runs.
            if (playerFarming == null || playerFarming != owner)
            {
                playerFarming = owner;
                if (VERBOSE_LOGS) TarotAddonPlugin.Log.LogInfo("[TarotCard] Rebound reward ownership to P" + (owner.playerID + 1).ToString() + ".");
            }
            return true;
        }

        /// <summary>
        /// Postfix on the chest's reward selection. It prepares the extra tarot count that
        /// InventoryItem_Spawn_Prefix later reads.
        /// </summary>
        public static void InteractionChest_SelectReward_Postfix(Interaction_Chest __instance)
        {
            if (__instance == null) return;

            int chestId = __instance.GetInstanceID();
            // Clears any count left from an earlier selection on the same chest, so a new roll
            // replaces the old bonus instead of adding to it.
            ClearPendingChestTarot(chestId);

            Vector3 chestPosition = Vector3.zero;
            bool hasChestPosition = false;
            // If the transform cannot be read, no position is stored, and the no-chest fallback
            // then skips its distance check.
            try
            {
                chestPosition = __instance.transform.position;
                hasChestPosition = true;
            }
            catch
            {
                // Ignore position errors.
            }

            // Counts players from several sources, so a co-op player missing from one of them is
            // still counted.
            int effectivePlayers = GetEffectivePlayerCountForChestTarot();

            // +1 card per player beyond two, at most two extra.
            int extraCards = Mathf.Clamp(effectivePlayers - 2, 0, 2);
            // Returning before anything is recorded leaves no chest state at all for games with
            // two players or fewer.
            if (extraCards <= 0) return;

            // Remember the chest for the time-window fallback.
            RecentChestRewardWindowByChest[chestId] = Time.unscaledTime + RecentChestRewardWindowSeconds;
            if (hasChestPosition) RecentChestRewardPositionByChest[chestId] = chestPosition;
            RecentChestRewardSourceChestId = chestId;
            // The chest-independent window is shorter (6 s) than the per-chest one (8 s).
            RecentChestRewardAnyExpiry = Time.unscaledTime + 6f;

            InventoryItem.ITEM_TYPE reward;
            // Reward is read by reflection. If that fails, only the window above is kept.
            if (TryGetChestReward(__instance, out reward))
            {
                TarotAddonPlugin.Log.LogInfo("[TarotCard] Chest reward rolled: " + reward.ToString());
                if (reward == InventoryItem.ITEM_TYPE.TRINKET_CARD)
                {
                    // Fills both the per-chest and the chest-independent records, so the spawn
                    // prefix finds the bonus whether or not Interaction_Chest.Instance still
                    // points at this chest.
                    PendingChestTarotExtraByChest[chestId] = extraCards;
                    PendingChestTarotExpiryByChest[chestId] = Time.unscaledTime + 10f;
                    PendingChestTarotExtraAny = extraCards;
                    PendingChestTarotAnyExpiry = Time.unscaledTime + 6f;
                    PendingChestTarotSourceChestId = chestId;
                    TarotAddonPlugin.Log.LogInfo("[TarotCard] Chest tarot bonus prepared: +" + extraCards.ToString() + " card(s) for effectivePlayers=" + effectivePlayers.ToString() + " (playersCount=" + PlayerFarming.playersCount.ToString() + ").");
                }
                else
                {
                    TarotAddonPlugin.Log.LogInfo("[TarotCard] Chest did not roll tarot card this time.");
                }
            }
        }

        public static void InteractionChest_OnDisableInteraction_Postfix(Interaction_Chest __instance)
        {
            if (__instance == null) return;
        }

        // Spawn extra tarot pickups alongside the original one,
        // so the pool grows with the number of players.
        public static void InventoryItem_Spawn_Prefix(InventoryItem.ITEM_TYPE type, int quantity, Vector3 position, float StartSpeed, Action<PickUp> result)
        {
            // Extra cards spawned by the loop below come back through here while this flag is set.
            if (IsSpawningExtraChestTarot) return;
            // Only tarot card drops with a positive quantity are multiplied. Every other item type
            // is left alone.
            if (type != InventoryItem.ITEM_TYPE.TRINKET_CARD || quantity <= 0) return;

            // Three sources are tried in order until one yields extras: the per-chest bonus, the
            // chest-independent bonus, and then the time-and-distance fallback.
            int extras = 0;
            int chestId = 0;
            Interaction_Chest currentChest = Interaction_Chest.Instance;
            if (currentChest != null)
            {
                chestId = currentChest.GetInstanceID();
                float expiry;
                // An expired per-chest entry is removed and extras stays 0, so the later paths
                // decide instead.
                if (PendingChestTarotExpiryByChest.TryGetValue(chestId, out expiry) && Time.unscaledTime > expiry)
                {
                    ClearPendingChestTarot(chestId);
                }
                else if (!PendingChestTarotExtraByChest.TryGetValue(chestId, out extras))
                {
                    extras = 0;
                }
            }

            // Used when the current chest has no bonus, for example when
            // Interaction_Chest.Instance is null or names another chest.
            if (extras <= 0 && PendingChestTarotExtraAny > 0)
            {
                if (PendingChestTarotAnyExpiry > 0f && Time.unscaledTime > PendingChestTarotAnyExpiry)
                {
                    ClearPendingChestTarotAny();
                }
                else
                {
                    extras = PendingChestTarotExtraAny;
                    // With no current chest, the source chest ID is used, so the cleanup after
                    // spawning clears the right entries.
                    if (chestId == 0) chestId = PendingChestTarotSourceChestId;
                }
            }

            // Fallback: no prepared bonus was found, so a chest that recently selected a reward
            // and is close to the spawn point is assumed to be the source.
            if (extras <= 0)
            {
                // Fallback: if interaction instance is unavailable at spawn time,
                // use recent chest reward window and spawn position proximity.
                Interaction_Chest chest = Interaction_Chest.Instance;
                if (chest != null)
                {
                    int instanceId = chest.GetInstanceID();
                    float until;
                    if (RecentChestRewardWindowByChest.TryGetValue(instanceId, out until))
                    {
                        // A lapsed window is removed, and no extras come from this chest.
                        if (Time.unscaledTime > until)
                        {
                            ClearRecentChestRewardState(instanceId);
                        }
                        else
                        {
                            bool nearbyOk = true;
                            try
                            {
                                // Example: chest at (0,0,0) and card spawned at (4,3,0) gives a
                                // distance of 5, within the 6-unit radius, so extras are granted.
                                float dist = Vector3.Distance(chest.transform.position, position);
                                nearbyOk = dist <= ChestTarotFallbackRadius;
                            }
                            catch
                            {
                                // If the chest's transform cannot be read, the spawn is treated as
                                // nearby.
                                nearbyOk = true;
                            }

                            if (nearbyOk)
                            {
                                int effectivePlayers = GetEffectivePlayerCountForChestTarot();
                                // The player count is taken again at spawn time, not reused from
                                // selection, so it reflects who is present now.
                                extras = Mathf.Clamp(effectivePlayers - 2, 0, 2);
                                if (extras > 0)
                                {
                                    chestId = instanceId;
                                    TarotAddonPlugin.Log.LogInfo("[TarotCard] Chest tarot fallback engaged: +" + extras.ToString() + " card(s) for effectivePlayers=" + effectivePlayers.ToString() + ".");
                                }
                            }
                        }
                    }
                }
                else if (RecentChestRewardAnyExpiry > 0f)
                {
                    if (Time.unscaledTime > RecentChestRewardAnyExpiry)
                    {
                        // The expired window drops only the remembered position. The per-chest
                        // window entry is left for the instance path or
                        // ClearRecentChestRewardState to remove.
                        if (RecentChestRewardSourceChestId != 0) RecentChestRewardPositionByChest.Remove(RecentChestRewardSourceChestId);
                        RecentChestRewardAnyExpiry = -1f;
                        RecentChestRewardSourceChestId = 0;
                    }
                    else
                    {
                        int chestIdFallback = RecentChestRewardSourceChestId;
                        bool nearbyOk = true;
                        Vector3 rememberedPosition;
                        // Without a remembered position, nearbyOk stays true and any spawn inside
                        // the window qualifies.
                        if (chestIdFallback != 0 && RecentChestRewardPositionByChest.TryGetValue(chestIdFallback, out rememberedPosition))
                        {
                            nearbyOk = Vector3.Distance(rememberedPosition, position) <= ChestTarotFallbackRadius;
                        }

                        if (nearbyOk)
                        {
                            int effectivePlayers = GetEffectivePlayerCountForChestTarot();
                            extras = Mathf.Clamp(effectivePlayers - 2, 0, 2);
                            if (extras > 0)
                            {
                                chestId = chestIdFallback;
                                TarotAddonPlugin.Log.LogInfo("[TarotCard] Chest tarot fallback(any) engaged: +" + extras.ToString() + " card(s) for effectivePlayers=" + effectivePlayers.ToString() + ".");
                            }
                        }
                    }
                }
            }

            // The prefix returns void, so the vanilla spawn always runs after it and produces the
            // base card. This method only ever adds cards.
            if (extras <= 0) return;

            try
            {
                IsSpawningExtraChestTarot = true;
                // Example: 4 players give extras = 2, so two more cards spawn here and three cards
                // land in total.
                for (int i = 0; i < extras; i++)
                {
                    // A small random offset, up to 0.35 on x and 0.2 on y, keeps the extra cards
                    // from stacking exactly on the base one.
                    Vector3 offset = new Vector3(UnityEngine.Random.Range(-0.35f, 0.35f), UnityEngine.Random.Range(-0.2f, 0.2f), 0f);
                    // The caller's StartSpeed and result callback are reused, so each extra pickup
                    // is handled the same way as the original.
                    InventoryItem.Spawn(type, 1, position + offset, StartSpeed, result);
                }
                // The bonus is used up by this drop, so later tarot spawns in the window get no extras.
                ClearPendingChestTarot(chestId);
                ClearPendingChestTarotAny();
                ClearRecentChestRewardState(chestId);
                TarotAddonPlugin.Log.LogInfo("[TarotCard] Chest tarot multiplied: base drop + " + extras.ToString() + " extra.");
            }
            catch (Exception ex)
            {
                // If a spawn throws, the consumption clears above are skipped. Only the expiry
                // pruning in finally then removes the records.
                TarotAddonPlugin.Log.LogWarning("[TarotCard] Failed chest tarot multiply: " + ex.Message);
            }
            finally
            {
                // The guard is always reset, even after an exception, or every later tarot spawn
                // would be ignored. Records whose time has passed are pruned here too.
                IsSpawningExtraChestTarot = false;
                if (chestId != 0)
                {
                    float expiry;
                    if (PendingChestTarotExpiryByChest.TryGetValue(chestId, out expiry) && Time.unscaledTime > expiry)
                    {
                        ClearPendingChestTarot(chestId);
                    }
                    float window;
                    if (RecentChestRewardWindowByChest.TryGetValue(chestId, out window) && Time.unscaledTime > window)
                    {
                        ClearRecentChestRewardState(chestId);
                    }
                }
                if (PendingChestTarotAnyExpiry > 0f && Time.unscaledTime > PendingChestTarotAnyExpiry)
                {
                    ClearPendingChestTarotAny();
                }
                if (RecentChestRewardAnyExpiry > 0f && Time.unscaledTime > RecentChestRewardAnyExpiry)
                {
                    if (RecentChestRewardSourceChestId != 0) RecentChestRewardPositionByChest.Remove(RecentChestRewardSourceChestId);
                    RecentChestRewardAnyExpiry = -1f;
                    RecentChestRewardSourceChestId = 0;
                }
            }
        }

        public static void InteractionTarotCard_OnDisable_Postfix(Interaction_TarotCard __instance)
        {
            if (__instance == null) return;
            CleanupTarotCardState(__instance.GetInstanceID());
        }

        private static void CleanupTarotCardState(int interactionId)
        {
            TarotCardOwnerByInstance.Remove(interactionId);
        }

        /// <summary>
        /// Reads the chest's non-public Reward field. It returns true only when the field exists
        /// and holds an ITEM_TYPE value, and otherwise leaves reward as NONE.
        /// </summary>
        private static bool TryGetChestReward(Interaction_Chest chest, out InventoryItem.ITEM_TYPE reward)
        {
            reward = InventoryItem.ITEM_TYPE.NONE;
            if (chest == null || InteractionChestRewardField == null) return false;

            try
            {
                object boxed = InteractionChestRewardField.GetValue(chest);
                if (boxed is InventoryItem.ITEM_TYPE)
                {
                    reward = (InventoryItem.ITEM_TYPE)boxed;
                    return true;
                }
            }
            catch
            {
                // Ignore reflection issues.
            }

            return false;
        }

        /// <summary>
        /// The player count is the largest of three estimates: PlayerFarming.playersCount, active
        /// player slots (taking the higher of the hierarchy scan and the relaxed scan), and Rewired
        /// slots with a keyboard or joystick.
        /// </summary>
        private static int GetEffectivePlayerCountForChestTarot()
        {
            int playersCount = Mathf.Clamp(PlayerFarming.playersCount, 0, MaxPlayers);
            HashSet<int> activeSlotsFromHierarchy = new HashSet<int>();
            int activeSlotsRelaxed = CountRelaxedActivePlayerSlots();
            if (CoopManager.AllPlayerGameObjects != null)
            {
                // Scans at most MaxPlayers entries of the co-op object array and counts those
                // active in the hierarchy.
                int len = Mathf.Min(CoopManager.AllPlayerGameObjects.Length, MaxPlayers);
                for (int i = 0; i < len; i++)
                {
                    GameObject go = CoopManager.AllPlayerGameObjects[i];
                    if (go != null && go.activeInHierarchy)
                    {
                        activeSlotsFromHierarchy.Add(i);
                    }
                }
            }

            int hierarchyCount = Mathf.Max(activeSlotsFromHierarchy.Count, activeSlotsRelaxed);
            int inputCount = 0;
            for (int slot = 0; slot < MaxPlayers; slot++)
            {
                if (HasInputAssignedToSlot(slot)) inputCount++;
            }

            // Example: playersCount 2, three active player objects, and two slots with devices
            // give 3, which means 1 extra chest card.
            int resolved = Mathf.Max(playersCount, hierarchyCount, inputCount);
            // Never below one, so callers always get a count from 1 to MaxPlayers.
            if (resolved <= 0) resolved = 1;
            return Mathf.Clamp(resolved, 1, MaxPlayers);
        }

        /// <summary>
        /// Counts distinct playerIDs among players that are in range, have a state, are active in
        /// the hierarchy and pass HasUsableInput. The HashSet counts a repeated ID once.
        /// </summary>
        private static int CountRelaxedActivePlayerSlots()
        {
            if (PlayerFarming.players == null) return 0;

            HashSet<int> slots = new HashSet<int>();
            for (int i = 0; i < PlayerFarming.players.Count; i++)
            {
                PlayerFarming player = PlayerFarming.players[i];
                if (player == null) continue;
                if (player.playerID < 0 || player.playerID >= MaxPlayers) continue;
                if (player.state == null) continue;
                if (player.gameObject == null) continue;
                if (!player.gameObject.activeInHierarchy) continue;
                if (!HasUsableInput(player)) continue;
                slots.Add(player.playerID);
            }
            return slots.Count;
        }

        /// <summary>
        /// True when the Rewired player for this slot has a keyboard or at least one joystick. Any
        /// exception counts as no input.
        /// </summary>
        private static bool HasInputAssignedToSlot(int slot)
        {
            try
            {
                Rewired.Player rewiredPlayer = Unify.Input.RewiredInputManager.GetPlayer(slot);
                if (rewiredPlayer == null || rewiredPlayer.controllers == null) return false;
                if (rewiredPlayer.controllers.hasKeyboard) return true;
                return rewiredPlayer.controllers.Joysticks != null && rewiredPlayer.controllers.Joysticks.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes only the per-chest bonus for this ID. The chest-independent fields are left to
        /// ClearPendingChestTarotAny.
        /// </summary>
        private static void ClearPendingChestTarot(int chestId)
        {
            PendingChestTarotExtraByChest.Remove(chestId);
            PendingChestTarotExpiryByChest.Remove(chestId);
        }

        /// <summary>
        /// Resets the chest-independent bonus to "none": 0 extras, expiry -1, source 0.
        /// </summary>
        private static void ClearPendingChestTarotAny()
        {
            PendingChestTarotExtraAny = 0;
            PendingChestTarotAnyExpiry = -1f;
            PendingChestTarotSourceChestId = 0;
        }

        /// <summary>
        /// Does nothing for ID 0. If this chest wrote the latest window, the chest-independent
        /// window is reset as well.
        /// </summary>
        private static void ClearRecentChestRewardState(int chestId)
        {
            if (chestId == 0) return;
            RecentChestRewardWindowByChest.Remove(chestId);
            RecentChestRewardPositionByChest.Remove(chestId);
            if (RecentChestRewardSourceChestId == chestId)
            {
                RecentChestRewardSourceChestId = 0;
                RecentChestRewardAnyExpiry = -1f;
            }
        }

        /// <summary>
        /// Replays the vanilla coroutine step by step, then passes the same interaction to the next
        /// queued player. SafeMoveNext turns an exception inside the original into a normal end of
        /// the routine.
        /// </summary>
        private static IEnumerator WrapAndAdvanceTarotQueue(IEnumerator original, Interaction_Tarot interaction, PlayerFarming owner)
        {
            while (SafeMoveNext(original))
            {
                yield return original.Current;
            }

            if (interaction == null) yield break;
            int id = interaction.GetInstanceID();
            Queue<int> queue;
            // No queue, or an empty one, means the last player in the rotation just chose, so all
            // state for the interaction is dropped.
            if (!PendingTarotQueueByInstance.TryGetValue(id, out queue) || queue == null || queue.Count == 0)
            {
                CleanupInteractionState(id);
                yield break;
            }

            // Waits until the previous player's choice overlay has closed before opening the next
            // one.
            yield return WaitForChoiceOverlayToSettle();

            // Example: slots 0, 1 and 2 are active and slot 0 starts, so the queue is [1, 2]. Slot
            // 1 is dequeued here. Its own grant is wrapped again by the postfix, which later
            // dequeues 2. After slot 2 chooses, the empty queue triggers cleanup.
            while (queue.Count > 0)
            {
                int nextSlot = queue.Dequeue();
                PlayerFarming next = GetActivePlayerBySlot(nextSlot);
                // Players who left or became inactive after the queue was built are skipped.
                if (next == null) continue;
                if (owner != null && next == owner) continue;
                // A disabled interaction ends the chain and drops its state.
                if (!interaction.isActiveAndEnabled) { CleanupInteractionState(id); yield break; }

                // Only one player is started per pass. The queue stays in the dictionary, and the
                // next player's wrapped routine continues the chain from it.
                TriggerNextTarotInteraction(interaction, next);
                yield break; // Stop the outer coroutine.
            }

            // Every remaining slot was skipped, so the chain ends.
            CleanupInteractionState(id);
        }

        /// <summary>
        /// Hands the interaction to the next player: pins input to them, records them as owner and
        /// their state on the object, then calls OnInteract again.
        /// </summary>
        private static void TriggerNextTarotInteraction(Interaction_Tarot interaction, PlayerFarming player)
        {
            if (interaction == null || player == null || player.state == null) return;
            try
            {
                TrySetAllowedInputPlayer(player);
                SetInteractionContext(interaction, player, player.state);
                // Resetting Activated lets the vanilla interaction run a second time on the same
                // object.
                interaction.Activated = false;
                TarotAddonPlugin.Log.LogInfo("[Tarot] Chained selection owner -> P" + (player.playerID + 1).ToString() + ".");
                interaction.OnInteract(player.state);
                if (VERBOSE_LOGS) TarotAddonPlugin.Log.LogInfo("[Tarot] Triggered chained interaction for P" + (player.playerID + 1).ToString() + ".");
            }
            catch (Exception ex)
            {
                TarotAddonPlugin.Log.LogWarning("[Tarot] Failed to trigger chained interaction: " + ex.Message);
                // If the call fails, the chain's state is dropped so later routines find no queue.
                CleanupInteractionState(interaction.GetInstanceID());
            }
        }

        /// <summary>
        /// Shrine version of WrapAndAdvanceTarotQueue, with the same order of wait, skips and
        /// single hand-off, using the shrine dictionaries.
        /// </summary>
        private static IEnumerator WrapAndAdvanceShrineTarotQueue(IEnumerator original, Shrines shrine, PlayerFarming owner)
        {
            while (SafeMoveNext(original))
            {
                yield return original.Current;
            }

            if (shrine == null) yield break;
            int id = shrine.GetInstanceID();
            Queue<int> queue;
            if (!PendingShrineTarotQueueByInstance.TryGetValue(id, out queue) || queue == null || queue.Count == 0)
            {
                CleanupShrineTarotState(id);
                yield break;
            }

            yield return WaitForChoiceOverlayToSettle();

            while (queue.Count > 0)
            {
                int nextSlot = queue.Dequeue();
                PlayerFarming next = GetActivePlayerBySlot(nextSlot);
                if (next == null) continue;
                if (owner != null && next == owner) continue;
                // A disabled shrine ends the chain and drops its state.
                if (!shrine.isActiveAndEnabled) { CleanupShrineTarotState(id); yield break; }

                TriggerNextShrineTarotInteraction(shrine, next);
                yield break; // Stop the outer coroutine.
            }

            CleanupShrineTarotState(id);
        }

        /// <summary>
        /// Starts a new card draw for the next player directly on the shrine, instead of through an
        /// interact call.
        /// </summary>
        private static void TriggerNextShrineTarotInteraction(Shrines shrine, PlayerFarming player)
        {
            if (shrine == null || player == null || player.state == null) return;
            int id = shrine.GetInstanceID();
            try
            {
                TrySetAllowedInputPlayer(player);
                SetInteractionContext(shrine, player, player.state);
                // The owner is set before the draw starts, so the delay-effects prefix keeps this
                // player's grant and suppresses others.
                ShrineTarotOwnerByInstance[id] = player;

                // DrawCardRoutine is invoked by name through Traverse with the player as its
                // argument. A null or non-IEnumerator result ends the chain.
                IEnumerator routine = Traverse.Create(shrine).Method("DrawCardRoutine", player).GetValue() as IEnumerator;
                if (routine == null)
                {
                    TarotAddonPlugin.Log.LogWarning("[ShrineTarot] Failed to resolve DrawCardRoutine for P" + (player.playerID + 1).ToString() + ".");
                    CleanupShrineTarotState(id);
                    return;
                }

                TarotAddonPlugin.Log.LogInfo("[ShrineTarot] Chained purchase owner -> P" + (player.playerID + 1).ToString() + ".");
                // Runs on the shrine's MonoBehaviour, so the draw stops if the shrine's GameObject
                // is deactivated.
                shrine.StartCoroutine(routine);
            }
            catch (Exception ex)
            {
                TarotAddonPlugin.Log.LogWarning("[ShrineTarot] Failed to trigger chained purchase: " + ex.Message);
                CleanupShrineTarotState(id);
            }
        }

        /// <summary>
        /// Builds the turn order as a rotation of slots starting just after the starter and
        /// wrapping at MaxPlayers. The starter's own slot is never included, because offsets stop
        /// at 7.
        /// </summary>
        private static Queue<int> BuildTarotQueue(PlayerFarming starter)
        {
            Queue<int> queue = new Queue<int>();
            if (starter == null) return queue;
            // An out-of-range playerID is clamped into 0 to 7 before rotating.
            int starterSlot = Mathf.Clamp(starter.playerID, 0, MaxPlayers - 1);
            for (int offset = 1; offset < MaxPlayers; offset++)
            {
                // Example: starter slot 6 with slots 0, 2, 6 and 7 active visits 7, 0, 1, 2, 3, 4,
                // 5, giving the queue [7, 0, 2].
                int slot = (starterSlot + offset) % MaxPlayers;
                EnqueueSlotIfActive(queue, slot);
            }
            return queue;
        }

        /// <summary>
        /// After the choice overlay shows, reads which player the navigator is restricted to and
        /// passes that player, or null, to TarotChoiceOwnerBanner.Attach.
        /// </summary>
        public static void TarotChoiceOverlay_Show_Postfix(UITarotChoiceOverlayController __instance)
        {
            if (__instance == null) return;

            PlayerFarming owner = null;
            try
            {
                owner = MonoSingleton<UINavigatorNew>.Instance != null ? MonoSingleton<UINavigatorNew>.Instance.AllowInputOnlyFromPlayer : null;
            }
            catch
            {
            }

            TarotChoiceOwnerBanner.Attach(__instance, owner);
        }

        /// <summary>
        /// Activity is checked only when the queue is built. The wrap routines check it again at
        /// dequeue.
        /// </summary>
        private static void EnqueueSlotIfActive(Queue<int> queue, int slot)
        {
            if (queue == null) return;
            PlayerFarming player = GetActivePlayerBySlot(slot);
            if (player != null) queue.Enqueue(slot);
        }

        /// <summary>
        /// Looks first in PlayerFarming.players for a player with this ID, a state and an active
        /// GameObject. If none matches, it falls back to the co-op object in that slot.
        /// </summary>
        private static PlayerFarming GetActivePlayerBySlot(int slot)
        {
            if (PlayerFarming.players != null)
            {
                for (int i = 0; i < PlayerFarming.players.Count; i++)
                {
                    PlayerFarming p = PlayerFarming.players[i];
                    if (p == null) continue;
                    if (p.playerID != slot) continue;
                    if (p.state == null) continue;
                    if (p.gameObject == null) continue;
                    if (!p.gameObject.activeInHierarchy) continue;
                    return p;
                }
            }

            try
            {
                if (CoopManager.AllPlayerGameObjects != null &&
                    slot >= 0 && slot < CoopManager.AllPlayerGameObjects.Length)
                {
                    GameObject go = CoopManager.AllPlayerGameObjects[slot];
                    if (go != null && go.activeInHierarchy)
                    {
                        // The fallback searches the slot object and then its children, including
                        // inactive ones. It does not require a state machine.
                        return go.GetComponent<PlayerFarming>() ?? go.GetComponentInChildren<PlayerFarming>(true);
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Polls once per frame, for at most 1.75 real seconds, until no active tarot choice
        /// overlay is found, then pauses another 0.15 seconds.
        /// </summary>
        private static IEnumerator WaitForChoiceOverlayToSettle()
        {
            // Real time is used, so the wait still ends if the game's time scale is zero while the
            // overlay is open.
            float deadline = Time.realtimeSinceStartup + 1.75f;
            while (Time.realtimeSinceStartup < deadline)
            {
                UITarotChoiceOverlayController overlay = UnityEngine.Object.FindObjectOfType<UITarotChoiceOverlayController>();
                if (overlay == null || overlay.gameObject == null || !overlay.gameObject.activeInHierarchy)
                    break;
                yield return null;
            }

            yield return new WaitForSecondsRealtime(0.15f);
        }

        private static int GetPreferredVanillaOwnerSlot(PlayerFarming directStarter)
        {
            if (directStarter != null && directStarter.playerID == 1)
                return 1;

            if (GetActivePlayerBySlot(0) != null)
                return 0;

            return 1;
        }

        /// <summary>
        /// Finds the player who owns a state machine: first a component on the same object, then
        /// the game's lookup on its GameObject, and finally PlayerFarming.Instance.
        /// </summary>
        private static PlayerFarming ResolvePlayerFromState(StateMachine state)
        {
            if (state == null) return null;
            PlayerFarming candidate = state.GetComponent<PlayerFarming>();
            if (candidate != null) return candidate;
            try
            {
                if (state.gameObject != null)
                    return PlayerFarming.GetPlayerFarmingComponent(state.gameObject);
            }
            catch
            {
            }
            return PlayerFarming.Instance;
        }

        /// <summary>
        /// Returns the cached owner. If none is cached, it reads the interaction's own player
        /// member and caches any non-null result.
        /// </summary>
        private static PlayerFarming GetTrackedTarotOwner(Interaction_Tarot interaction)
        {
            if (interaction == null) return null;

            PlayerFarming owner;
            int id = interaction.GetInstanceID();
            if (TarotOwnerByInstance.TryGetValue(id, out owner) && owner != null)
                return owner;

            owner = TryResolveInteractionPlayer(interaction);
            if (owner != null)
                TarotOwnerByInstance[id] = owner;
            return owner;
        }

        /// <summary>
        /// Same lookup-then-cache rule as GetTrackedTarotOwner, using the shrine owner dictionary.
        /// </summary>
        private static PlayerFarming GetTrackedShrineTarotOwner(Shrines shrine)
        {
            if (shrine == null) return null;

            int id = shrine.GetInstanceID();
            PlayerFarming owner;
            if (ShrineTarotOwnerByInstance.TryGetValue(id, out owner) && owner != null)
                return owner;

            owner = TryResolveInteractionPlayer(shrine);
            if (owner != null)
                ShrineTarotOwnerByInstance[id] = owner;
            return owner;
        }

        /// <summary>
        /// Writes the player and state into the game object's own members by name, then records the
        /// player as owner in the dictionary that matches the object's runtime type.
        /// </summary>
        private static void SetInteractionContext(object interaction, PlayerFarming player, StateMachine state)
        {
            if (interaction == null) return;

            if (player != null)
                TrySetInteractionPlayer(interaction, player);
            if (state != null)
                TrySetInteractionState(interaction, state);

            Interaction_Tarot tarotInteraction = interaction as Interaction_Tarot;
            if (tarotInteraction != null && player != null)
                TarotOwnerByInstance[tarotInteraction.GetInstanceID()] = player;

            Interaction_TarotCard tarotCardInteraction = interaction as Interaction_TarotCard;
            if (tarotCardInteraction != null && player != null)
                TarotCardOwnerByInstance[tarotCardInteraction.GetInstanceID()] = player;

            Shrines shrineInteraction = interaction as Shrines;
            if (shrineInteraction != null && player != null)
                ShrineTarotOwnerByInstance[shrineInteraction.GetInstanceID()] = player;
        }

        /// <summary>
        /// Ends all tracking of one tarot interaction: owner, remaining queue and warning flag.
        /// </summary>
        private static void CleanupInteractionState(int interactionId)
        {
            TarotOwnerByInstance.Remove(interactionId);
            PendingTarotQueueByInstance.Remove(interactionId);
            WarnedSuppressedDiscardByInstance.Remove(interactionId);
        }

        /// <summary>
        /// Shrine counterpart of CleanupInteractionState.
        /// </summary>
        private static void CleanupShrineTarotState(int interactionId)
        {
            ShrineTarotOwnerByInstance.Remove(interactionId);
            PendingShrineTarotQueueByInstance.Remove(interactionId);
            WarnedSuppressedShrineDiscardByInstance.Remove(interactionId);
        }

        /// <summary>
        /// Yields once on a scaled-time wait. Example: delay 0.5 gives a 0.7-second pause, with no
        /// card granted.
        /// </summary>
        private static IEnumerator SuppressedDelayRoutine(float delay)
        {
            // Keep call-shape compatibility with vanilla coroutine.
            yield return new WaitForSeconds(0.2f + delay);
        }

        // Avoid picking "Player 2" only because they exist,
        // but without a real device/input, which would lock the game on selection.
        private static bool HasUsableInput(PlayerFarming player)
        {
            // Exceptions count as usable input here, unlike HasInputAssignedToSlot, where they
            // count as none.
            if (player == null) return false;
            try
            {
                // The lamb player is always counted, with no device check.
                if (player.isLamb) return true;
                if (player.rewiredPlayer == null || player.rewiredPlayer.controllers == null) return false;
                return player.rewiredPlayer.controllers.hasKeyboard || player.rewiredPlayer.controllers.joystickCount > 0;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Restricts UI navigation to this player and switches off the any-player override. Each
        /// chained turn calls this before a choice opens.
        /// </summary>
        private static void TrySetAllowedInputPlayer(PlayerFarming player)
        {
            if (player == null) return;
            try
            {
                UINavigatorNew navigator = MonoSingleton<UINavigatorNew>.Instance;
                if (navigator == null) return;
                navigator.AllowInputOnlyFromPlayer = player;
                navigator.TemporarilyAllowInputOnlyFromAnyPlayer = false;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns false for a null iterator or on an exception, which is logged. Callers treat
        /// either case as the end of the wrapped routine.
        /// </summary>
        private static bool SafeMoveNext(IEnumerator iterator)
        {
            if (iterator == null) return false;
            try
            {
                return iterator.MoveNext();
            }
            catch (Exception ex)
            {
                TarotAddonPlugin.Log.LogWarning("[Tarot] Coroutine iteration failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns null when the field is missing, holds a different type, or reading it throws.
        /// </summary>
        private static T TryGetField<T>(object instance, string fieldName) where T : class
        {
            if (instance == null || string.IsNullOrEmpty(fieldName)) return null;
            try { return Traverse.Create(instance).Field(fieldName).GetValue() as T; }
            catch { return null; }
        }

        private static T TryGetProperty<T>(object instance, string propertyName) where T : class
        {
            if (instance == null || string.IsNullOrEmpty(propertyName)) return null;
            try { return Traverse.Create(instance).Property(propertyName).GetValue() as T; }
            catch { return null; }
        }

        /// <summary>
        /// Checks that the field exists before writing. A missing name returns false, so the caller
        /// moves on to the next candidate name.
        /// </summary>
        private static bool TrySetField(object instance, string fieldName, object value)
        {
            if (instance == null || string.IsNullOrEmpty(fieldName)) return false;
            try
            {
                Traverse field = Traverse.Create(instance).Field(fieldName);
                if (!field.FieldExists()) return false;
                field.SetValue(value);
                return true;
            }
            catch { return false; }
        }

        private static bool TrySetProperty(object instance, string propertyName, object value)
        {
            if (instance == null || string.IsNullOrEmpty(propertyName)) return false;
            try
            {
                Traverse property = Traverse.Create(instance).Property(propertyName);
                if (!property.PropertyExists()) return false;
                property.SetValue(value);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Tries four member names in fixed order and returns the first non-null PlayerFarming
        /// found. Null means none of them exists or holds one.
        /// </summary>
        private static PlayerFarming TryResolveInteractionPlayer(object interaction)
        {
            if (interaction == null) return null;

            PlayerFarming player = TryGetProperty<PlayerFarming>(interaction, "playerFarming");
            if (player != null) return player;

            player = TryGetField<PlayerFarming>(interaction, "playerFarming");
            if (player != null) return player;

            player = TryGetField<PlayerFarming>(interaction, "_playerFarming");
            if (player != null) return player;

            return TryGetField<PlayerFarming>(interaction, "<playerFarming>k__BackingField");
        }

        /// <summary>
        /// State counterpart of TryResolveInteractionPlayer, tried in the same order.
        /// </summary>
        private static StateMachine TryResolveInteractionState(object interaction)
        {
            if (interaction == null) return null;

            StateMachine state = TryGetProperty<StateMachine>(interaction, "state");
            if (state != null) return state;

            state = TryGetField<StateMachine>(interaction, "state");
            if (state != null) return state;

            state = TryGetField<StateMachine>(interaction, "_state");
            if (state != null) return state;

            return TryGetField<StateMachine>(interaction, "<state>k__BackingField");
        }

        /// <summary>
        /// Stops at the first member that accepts the write, so only one member is changed.
        /// </summary>
        private static void TrySetInteractionPlayer(object interaction, PlayerFarming player)
        {
            if (interaction == null) return;
            if (TrySetProperty(interaction, "playerFarming", player)) return;
            if (TrySetField(interaction, "playerFarming", player)) return;
            if (TrySetField(interaction, "_playerFarming", player)) return;
            TrySetField(interaction, "<playerFarming>k__BackingField", player);
        }

        /// <summary>
        /// Uses the same write order as TrySetInteractionPlayer, with the state machine as the
        /// value.
        /// </summary>
        private static void TrySetInteractionState(object interaction, StateMachine state)
        {
            if (interaction == null) return;
            if (TrySetProperty(interaction, "state", state)) return;
            if (TrySetField(interaction, "state", state)) return;
            if (TrySetField(interaction, "_state", state)) return;
            TrySetField(interaction, "<state>k__BackingField", state);
        }
    }
}
