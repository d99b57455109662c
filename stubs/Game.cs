// Stand-in for the game's own types, which cannot be had here. It plays the game's side
// plainly, as the plug-in's calls and comments describe it: players seated in slots, the UI
// navigator, the tarot room, the shrines, the tarot card for sale, the chest, item spawns, the
// tarot choice overlay and the biome generator. A player keeps the tarot cards given to it.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class StateMachine : MonoBehaviour
{
}

public class PlayerFarming : MonoBehaviour
{
    public static readonly List<PlayerFarming> players = new List<PlayerFarming>();
    public static PlayerFarming Instance;
    public int playerID;
    public bool isLamb;
    public StateMachine state;
    public Rewired.Player rewiredPlayer;

    /// <summary>
    /// Stand-in only: the tarot cards this player holds.
    /// </summary>
    public readonly List<TarotCards.TarotCard> HeldCards = new List<TarotCards.TarotCard>();

    public static int playersCount
    {
        get { return players.Count; }
    }

    public static PlayerFarming GetPlayerFarmingComponent(GameObject gameObject)
    {
        return gameObject.GetComponent<PlayerFarming>();
    }

    private void OnEnable()
    {
        players.Add(this);
    }

    private void OnDisable()
    {
        players.Remove(this);
    }
}

public static class CoopManager
{
    public static readonly GameObject[] AllPlayerGameObjects = new GameObject[8];

    /// <summary>
    /// Seats a player in a slot (0 to 7), as the game does when one joins. Slot 0 is the Lamb.
    /// </summary>
    public static PlayerFarming SpawnPlayer(int slot)
    {
        GameObject go = new GameObject("Player " + (slot + 1), typeof(StateMachine), typeof(PlayerFarming));
        PlayerFarming player = go.GetComponent<PlayerFarming>();
        player.playerID = slot;
        player.state = go.GetComponent<StateMachine>();
        player.rewiredPlayer = Unify.Input.RewiredInputManager.GetPlayer(slot);
        player.isLamb = slot == 0;
        if (player.isLamb) PlayerFarming.Instance = player;
        AllPlayerGameObjects[slot] = go;
        return player;
    }
}

public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    public static T Instance { get; private set; }

    private void Awake()
    {
        Instance = (T)this;
    }
}

public class CoopIndicatorIcon : MonoBehaviour
{
}

public class TarotCards
{
    private static readonly string[] Deck = { "The Fool", "The Magician", "The Star", "The Moon", "The Sun", "The World", "Strength", "Temperance", "Judgement" };
    private static int _drawn;

    /// <summary>
    /// Stand-in only: draws the next card of a fixed deck.
    /// </summary>
    public static TarotCard Draw()
    {
        return new TarotCard(Deck[_drawn++ % Deck.Length]);
    }

    public class TarotCard
    {
        private readonly string _name;

        public TarotCard(string name)
        {
            _name = name;
        }

        public override string ToString()
        {
            return _name;
        }
    }
}

public class InventoryItem
{
    public enum ITEM_TYPE
    {
        NONE,
        GOLD,
        TRINKET_CARD
    }

    /// <summary>
    /// Creates quantity pickups of that type at that position and hands each to result.
    /// </summary>
    public static void Spawn(ITEM_TYPE type, int quantity, Vector3 position, float StartSpeed, Action<PickUp> result)
    {
        for (int i = 0; i < quantity; i++)
        {
            PickUp pickUp = new GameObject("PickUp " + type).AddComponent<PickUp>();
            pickUp.type = type;
            pickUp.transform.position = position;
            if (result != null) result(pickUp);
        }
    }
}

public class PickUp : MonoBehaviour
{
    public InventoryItem.ITEM_TYPE type;
}

public class Interaction : MonoBehaviour
{
    public bool Activated { get; set; }
    public PlayerFarming playerFarming { get; set; }
    public StateMachine state { get; set; }

    /// <summary>
    /// Records the state and its player; each interaction returns first when already Activated.
    /// </summary>
    public virtual void OnInteract(StateMachine state)
    {
        this.state = state;
        playerFarming = state.GetComponent<PlayerFarming>();
    }

    /// <summary>
    /// The tarot choice of the tarot room and the tarot shrine: the overlay shows two cards, the
    /// chooser takes the first a frame later, then, as the game does in co-op, the effects
    /// routine runs for the chosen card with the chooser and for the other card with another
    /// active player.
    /// </summary>
    protected IEnumerator ChooseTarotRoutine(PlayerFarming chooser, Func<TarotCards.TarotCard, float, PlayerFarming, IEnumerator> delayEffectsRoutine)
    {
        TarotCards.TarotCard chosen = TarotCards.Draw();
        TarotCards.TarotCard other = TarotCards.Draw();
        Lamb.UI.UITarotChoiceOverlayController overlay = Lamb.UI.UITarotChoiceOverlayController.Open();
        overlay.Show(chosen, other, false);
        yield return null;
        overlay.gameObject.SetActive(false);
        StartCoroutine(delayEffectsRoutine(chosen, 0.5f, chooser));
        PlayerFarming otherPlayer = PlayerFarming.players.Find(p => p != chooser);
        if (otherPlayer != null) StartCoroutine(delayEffectsRoutine(other, 0.5f, otherPlayer));
    }

    protected static IEnumerator GiveCardRoutine(TarotCards.TarotCard card, float delay, PlayerFarming player)
    {
        yield return new WaitForSeconds(delay);
        player.HeldCards.Add(card);
    }
}

public class Interaction_Tarot : Interaction
{
    public override void OnInteract(StateMachine state)
    {
        if (Activated) return;
        base.OnInteract(state);
        Activated = true;
        StartCoroutine(DoRoutine());
    }

    public IEnumerator DoRoutine()
    {
        return ChooseTarotRoutine(playerFarming, DelayEffectsRoutine);
    }

    private IEnumerator DelayEffectsRoutine(TarotCards.TarotCard card, float delay, PlayerFarming playerFarming)
    {
        return GiveCardRoutine(card, delay, playerFarming);
    }

    private void OnDisable()
    {
    }
}

public class Shrines : Interaction
{
    public ShrineType TypeOfShrine;

    public enum ShrineType
    {
        TAROT,
        BLESSING
    }

    /// <summary>
    /// A tarot shrine draws a card; a shrine of another type is simply used up.
    /// </summary>
    public override void OnInteract(StateMachine state)
    {
        if (Activated) return;
        base.OnInteract(state);
        if (TypeOfShrine == ShrineType.TAROT) StartCoroutine(DrawCardRoutine(playerFarming));
        else Activated = true;
    }

    private IEnumerator DrawCardRoutine(PlayerFarming playerFarming)
    {
        return ChooseTarotRoutine(playerFarming, DelayEffectsRoutine);
    }

    private IEnumerator DelayEffectsRoutine(TarotCards.TarotCard card, float delay, PlayerFarming playerFarming)
    {
        return GiveCardRoutine(card, delay, playerFarming);
    }

    private void OnDisable()
    {
    }
}

public class Interaction_TarotCard : Interaction
{
    public TarotCards.TarotCard Card = TarotCards.Draw();

    public override void OnInteract(StateMachine state)
    {
        if (Activated) return;
        base.OnInteract(state);
        StartCoroutine(DoRoutine());
    }

    private IEnumerator DoRoutine()
    {
        yield return null;
        yield return DelayEffectsRoutine(playerFarming);
    }

    private IEnumerator DelayEffectsRoutine(PlayerFarming playerFarming)
    {
        return GiveCardRoutine(Card, 0.5f, playerFarming);
    }

    private void OnDisable()
    {
    }
}

public class Interaction_Chest : Interaction
{
    public static Interaction_Chest Instance;

    /// <summary>
    /// Stand-in only: what the scene put in the chest, and the pickups it dropped.
    /// </summary>
    public InventoryItem.ITEM_TYPE Contents;
    public readonly List<PickUp> Drops = new List<PickUp>();
    private InventoryItem.ITEM_TYPE Reward;

    public override void OnInteract(StateMachine state)
    {
        if (Activated) return;
        base.OnInteract(state);
        Instance = this;
        SelectReward();
        InventoryItem.Spawn(Reward, 1, transform.position, 3f, Drops.Add);
        OnDisableInteraction();
    }

    private void SelectReward()
    {
        Reward = Contents;
    }

    public void OnDisableInteraction()
    {
        Activated = true;
    }
}

namespace Lamb.UI
{
    public class UITarotChoiceOverlayController : MonoBehaviour
    {
        private static UITarotChoiceOverlayController _open;
        private TMPro.TextMeshProUGUI _cardsText;
        private CoopIndicatorIcon coopIndicator_card1;
        private CoopIndicatorIcon coopIndicator_card2;

        /// <summary>
        /// Stand-in only: the one overlay the game opens for every tarot choice.
        /// </summary>
        public static UITarotChoiceOverlayController Open()
        {
            if (_open == null) _open = new GameObject("Tarot Choice Overlay").AddComponent<UITarotChoiceOverlayController>();
            return _open;
        }

        private void Awake()
        {
            _cardsText = AddChild<TMPro.TextMeshProUGUI>("Cards");
            _cardsText.font = new TMPro.TMP_FontAsset();
            coopIndicator_card1 = AddChild<CoopIndicatorIcon>("Owner Icon 1");
            coopIndicator_card2 = AddChild<CoopIndicatorIcon>("Owner Icon 2");
        }

        private T AddChild<T>(string childName) where T : Component
        {
            GameObject child = new GameObject(childName, typeof(T));
            child.transform.SetParent(transform, false);
            return child.GetComponent<T>();
        }

        /// <summary>
        /// With more than one player, the two co-op owner icons are turned on.
        /// </summary>
        public void Show(TarotCards.TarotCard card1, TarotCards.TarotCard card2, bool instant)
        {
            gameObject.SetActive(true);
            _cardsText.text = card1 + " | " + card2;
            bool coop = PlayerFarming.playersCount > 1;
            coopIndicator_card1.gameObject.SetActive(coop);
            coopIndicator_card2.gameObject.SetActive(coop);
        }
    }
}

namespace MMBiomeGeneration
{
    public class BiomeGenerator : MonoBehaviour
    {
        /// <summary>
        /// The stand-in world has no biome to generate.
        /// </summary>
        public void Generate()
        {
        }
    }
}

namespace src.UINavigator
{
    public class UINavigatorNew : MonoSingleton<UINavigatorNew>
    {
        public PlayerFarming AllowInputOnlyFromPlayer;
        public bool TemporarilyAllowInputOnlyFromAnyPlayer;
    }
}

namespace Unify.Input
{
    public static class RewiredInputManager
    {
        private static readonly Rewired.Player[] Players = new Rewired.Player[8];

        public static Rewired.Player GetPlayer(int playerId)
        {
            if (Players[playerId] == null) Players[playerId] = new Rewired.Player();
            return Players[playerId];
        }
    }
}
