/*
 * Installs Harmony hooks on the game's tarot, chest, item-spawn, biome-generation, shrine and
 * tarot-choice-overlay methods, and supplies a component that labels the tarot choice overlay with
 * the player who is choosing. Awake resolves each target method by name and parameter types and
 * passes it to PatchIfFound, which builds the hooks from static handler methods on TarotPatches,
 * named by string. A target that cannot be found only logs a warning, so the plugin still loads.
 * TarotChoiceOwnerBanner.Attach gets or adds the banner on an overlay, reads its two private co-op
 * indicator fields by reflection, then builds or refreshes one colored label. After that,
 * LateUpdate keeps those indicators hidden and the label on top for as long as the overlay exists.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using MMBiomeGeneration;
using TMPro;
using UnityEngine;

namespace COTLMultiplayerTarotAddon
{
    /// <summary>
    /// As a hard dependency, BepInEx loads this plugin only when the plugin with this GUID is
    /// present, and loads that plugin first.
    /// </summary>
    [BepInDependency("com.zalvedex.multiplayerexpansion", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin("com.zalvedex.tarotaddon", "COTL Multiplayer Tarot Addon 8P", "0.3.2")]
    public sealed class TarotAddonPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static so that the static handlers in TarotPatches can log through it. It is null until
        /// Awake assigns it.
        /// </summary>
        internal static ManualLogSource Log;
        private Harmony _harmony;

        /// <summary>
        /// EnsureClauneckTarotRoomsOnly runs before any hook is installed.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            _harmony = new Harmony("com.zalvedex.tarotaddon");

            TarotPatches.EnsureClauneckTarotRoomsOnly(null, "Awake");

            // Each line pairs a target with handler names on TarotPatches: a null name means no
            // hook of that kind, and the final string only labels the warning when the target is
            // missing.
            PatchIfFound(AccessTools.Method(typeof(Interaction_Tarot), "OnInteract", new[] { typeof(StateMachine) }), "InteractionTarot_OnInteract_Prefix", null, "Interaction_Tarot.OnInteract(StateMachine)");
            PatchIfFound(AccessTools.Method(typeof(Interaction_Tarot), "DelayEffectsRoutine", new[] { typeof(TarotCards.TarotCard), typeof(float), typeof(PlayerFarming) }), "InteractionTarot_DelayEffectsRoutine_Prefix", "InteractionTarot_DelayEffectsRoutine_Postfix", "Interaction_Tarot.DelayEffectsRoutine");
            // Named arguments leave the prefix out, so this target gets only a postfix.
            PatchIfFound(AccessTools.Method(typeof(Interaction_Tarot), "OnDisable", null), postfix: "InteractionTarot_OnDisable_Postfix", originalLabel: "Interaction_Tarot.OnDisable");
            PatchIfFound(AccessTools.Method(typeof(Interaction_Tarot), "DoRoutine", null), "InteractionTarot_DoRoutine_Prefix", null, "Interaction_Tarot.DoRoutine()");
            PatchIfFound(AccessTools.Method(typeof(Interaction_TarotCard), "OnInteract", new[] { typeof(StateMachine) }), "InteractionTarotCard_OnInteract_Prefix", null, "Interaction_TarotCard.OnInteract(StateMachine)");
            PatchIfFound(AccessTools.Method(typeof(Interaction_TarotCard), "DoRoutine"), "InteractionTarotCard_DoRoutine_Prefix", null, "Interaction_TarotCard.DoRoutine()");
            PatchIfFound(AccessTools.Method(typeof(Interaction_TarotCard), "DelayEffectsRoutine", new[] { typeof(PlayerFarming) }), "InteractionTarotCard_DelayEffectsRoutine_Prefix", null, "Interaction_TarotCard.DelayEffectsRoutine(PlayerFarming)");
            PatchIfFound(AccessTools.Method(typeof(Interaction_TarotCard), "OnDisable"), null, "InteractionTarotCard_OnDisable_Postfix", "Interaction_TarotCard.OnDisable");
            PatchIfFound(AccessTools.Method(typeof(Interaction_Chest), "SelectReward"), null, "InteractionChest_SelectReward_Postfix", "Interaction_Chest.SelectReward()");
            // Type.EmptyTypes restricts the lookup to the parameterless overload.
            PatchIfFound(AccessTools.Method(typeof(Interaction_Chest), "OnDisableInteraction", Type.EmptyTypes), null, "InteractionChest_OnDisableInteraction_Postfix", "Interaction_Chest.OnDisableInteraction()");
            PatchIfFound(AccessTools.Method(typeof(InventoryItem), "Spawn", new[] { typeof(InventoryItem.ITEM_TYPE), typeof(int), typeof(Vector3), typeof(float), typeof(Action<PickUp>) }), "InventoryItem_Spawn_Prefix", null, "InventoryItem.Spawn(ITEM_TYPE,int,Vector3,float,Action<PickUp>)");
            PatchIfFound(AccessTools.Method(typeof(BiomeGenerator), "Generate", Type.EmptyTypes), "BiomeGenerator_Generate_Prefix", null, "BiomeGenerator.Generate()");
            PatchIfFound(AccessTools.Method(typeof(Shrines), "OnInteract", new[] { typeof(StateMachine) }), "Shrines_OnInteract_Prefix", null, "Shrines.OnInteract(StateMachine)");
            PatchIfFound(AccessTools.Method(typeof(Shrines), "DrawCardRoutine", new[] { typeof(PlayerFarming) }), "Shrines_DrawCardRoutine_Prefix", null, "Shrines.DrawCardRoutine(PlayerFarming)");
            PatchIfFound(AccessTools.Method(typeof(Shrines), "DelayEffectsRoutine", new[] { typeof(TarotCards.TarotCard), typeof(float), typeof(PlayerFarming) }), "Shrines_DelayEffectsRoutine_Prefix", "Shrines_DelayEffectsRoutine_Postfix", "Shrines.DelayEffectsRoutine(TarotCard,float,PlayerFarming)");
            PatchIfFound(AccessTools.Method(typeof(Lamb.UI.UITarotChoiceOverlayController), "Show", new[] { typeof(TarotCards.TarotCard), typeof(TarotCards.TarotCard), typeof(bool) }), null, "TarotChoiceOverlay_Show_Postfix", "UITarotChoiceOverlayController.Show");
            PatchIfFound(AccessTools.Method(typeof(Shrines), "OnDisable", Type.EmptyTypes), null, "Shrines_OnDisable_Postfix", "Shrines.OnDisable()");

            Log.LogInfo("Tarot addon 8P loaded.");
        }

        /// <summary>
        /// Lets one missing game method be skipped, with a warning, instead of stopping the
        /// remaining patches in Awake.
        /// </summary>
        private void PatchIfFound(MethodInfo original, string prefix = null, string postfix = null, string originalLabel = null)
        {
            if (original == null)
            {
                Log.LogWarning("[Tarot] Skipped patch (method missing): " + (originalLabel ?? "unknown"));
                return;
            }
            HarmonyMethod pre = null;
            HarmonyMethod post = null;
            // An empty string is treated the same as null, so no HarmonyMethod is built for that
            // side.
            if (!string.IsNullOrEmpty(prefix))
            {
                pre = new HarmonyMethod(typeof(TarotPatches), prefix);
            }
            if (!string.IsNullOrEmpty(postfix))
            {
                post = new HarmonyMethod(typeof(TarotPatches), postfix);
            }
            // The patch takes effect immediately.
            _harmony.Patch(original, prefix: pre, postfix: post);
        }
    }

    /// <summary>
    /// Replaces the overlay's two per-card co-op owner icons with a single text banner naming the
    /// choosing player in that player's color.
    /// </summary>
    internal sealed class TarotChoiceOwnerBanner : MonoBehaviour
    {
        /// <summary>
        /// Both fields are looked up once per type load. If a field is missing, the matching
        /// indicator stays null and hiding it is skipped.
        /// </summary>
        private static readonly FieldInfo Indicator1Field = AccessTools.Field(typeof(Lamb.UI.UITarotChoiceOverlayController), "coopIndicator_card1");
        private static readonly FieldInfo Indicator2Field = AccessTools.Field(typeof(Lamb.UI.UITarotChoiceOverlayController), "coopIndicator_card2");

        private Lamb.UI.UITarotChoiceOverlayController _overlay;
        private CoopIndicatorIcon _indicator1;
        private CoopIndicatorIcon _indicator2;
        private TextMeshProUGUI _label;

        /// <summary>
        /// Repeated calls on the same overlay reuse the existing component and label, so only the
        /// text and color change. A null owner is shown as player 1.
        /// </summary>
        public static void Attach(Lamb.UI.UITarotChoiceOverlayController overlay, PlayerFarming owner)
        {
            if (overlay == null) return;
            TarotChoiceOwnerBanner banner = overlay.GetComponent<TarotChoiceOwnerBanner>();
            if (banner == null)
            {
                banner = overlay.gameObject.AddComponent<TarotChoiceOwnerBanner>();
            }
            banner._overlay = overlay;
            // The `as` cast yields null when the field holds anything other than a
            // CoopIndicatorIcon, which disables hiding for that icon.
            banner._indicator1 = Indicator1Field != null ? Indicator1Field.GetValue(overlay) as CoopIndicatorIcon : null;
            banner._indicator2 = Indicator2Field != null ? Indicator2Field.GetValue(overlay) as CoopIndicatorIcon : null;
            banner.CreateOrRefreshLabel(owner);
            banner.HideVanillaOwnerIcons();
        }

        /// <summary>
        /// Runs every frame after Update, so indicators switched back on during the frame are
        /// turned off again before rendering. Making the label the last sibling keeps it drawn
        /// above any siblings added after it.
        /// </summary>
        private void LateUpdate()
        {
            HideVanillaOwnerIcons();
            if (_label != null)
            {
                _label.transform.SetAsLastSibling();
            }
        }

        /// <summary>
        /// The activeSelf checks avoid calling SetActive on objects that are already inactive.
        /// </summary>
        private void HideVanillaOwnerIcons()
        {
            if (_indicator1 != null && _indicator1.gameObject.activeSelf)
            {
                _indicator1.gameObject.SetActive(false);
            }
            if (_indicator2 != null && _indicator2.gameObject.activeSelf)
            {
                _indicator2.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The label object is built only on the first call. Later calls just rewrite its text and
        /// color.
        /// </summary>
        private void CreateOrRefreshLabel(PlayerFarming owner)
        {
            if (_overlay == null) return;
            if (_label == null)
            {
                GameObject go = new GameObject("ZALVEDEX Tarot Owner Label", typeof(RectTransform), typeof(TextMeshProUGUI));
                go.transform.SetParent(_overlay.transform, false);
                RectTransform rect = go.GetComponent<RectTransform>();
                // Anchor and pivot at the top center place the label's top edge 38 units below the
                // overlay's top, in a 900 by 72 box.
                rect.anchorMin = new Vector2(0.5f, 1f);
                rect.anchorMax = new Vector2(0.5f, 1f);
                rect.pivot = new Vector2(0.5f, 1f);
                rect.anchoredPosition = new Vector2(0f, -38f);
                rect.sizeDelta = new Vector2(900f, 72f);
                _label = go.GetComponent<TextMeshProUGUI>();
                // Passing true includes inactive children in the search, so the overlay's font can
                // be borrowed even when its text objects are hidden.
                TextMeshProUGUI source = _overlay.GetComponentInChildren<TextMeshProUGUI>(true);
                if (source != null)
                {
                    _label.font = source.font;
                    _label.fontSharedMaterial = source.fontSharedMaterial;
                }
                _label.fontSize = 38f;
                _label.fontStyle = FontStyles.Bold;
                _label.alignment = TextAlignmentOptions.Center;
                _label.color = Color.white;
                _label.outlineColor = Color.black;
                _label.outlineWidth = 0.20f;
                // With raycasting off, the label does not intercept pointer input meant for the
                // cards beneath it.
                _label.raycastTarget = false;
            }

            // playerID is zero-based. For example, playerID 2 gives "PLAYER 3", and the color
            // index goes back to 2, which is orange.
            int playerNumber = owner != null ? owner.playerID + 1 : 1;
            _label.text = "PLAYER " + playerNumber + " - CHOOSE YOUR TAROT CARD";
            _label.color = GetPlayerColor(playerNumber - 1);
        }

        /// <summary>
        /// Holds eight colors indexed by zero-based player ID. Out-of-range IDs are clamped, so 9
        /// gives the last color (pink) and -1 gives the first (red). The array is built anew on
        /// every call.
        /// </summary>
        private static Color GetPlayerColor(int playerID)
        {
            Color[] colors = new[]
            {
                new Color(1.00f, 0.30f, 0.30f, 1f),
                new Color(0.70f, 0.45f, 1.00f, 1f),
                new Color(1.00f, 0.65f, 0.15f, 1f),
                new Color(0.45f, 0.75f, 1.00f, 1f),
                new Color(0.30f, 1.00f, 0.40f, 1f),
                new Color(1.00f, 0.90f, 0.20f, 1f),
                new Color(0.20f, 1.00f, 1.00f, 1f),
                new Color(1.00f, 0.40f, 0.80f, 1f)
            };
            return colors[Mathf.Clamp(playerID, 0, colors.Length - 1)];
        }
    }
}
