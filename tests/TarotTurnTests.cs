/*
 * Runs the tarot interactions through World's helpers and checks the order in which slots receive
 * cards. Seat spawns players in the given slots and Make builds components. PlayTurns starts an
 * event, runs 400 frames, lists the recipients in order and asserts that input was locked to each
 * one as its card arrived. The tests cover the order that follows the starter, skipped inactive
 * slots, cancelling by disabling, the DoRoutine path, the banner, shrines and bought cards.
 */
using Lamb.UI;
using TMPro;
using UnityEngine;
using Xunit;

public sealed class TarotTurnTests : World
{
    [Fact]
    public void EachPlayerChoosesInTurnAfterTheStarter()
    {
        PlayerFarming[] p = Seat(0, 1, 2);
        Interaction_Tarot tarot = Make<Interaction_Tarot>();
        // Slot 1 starts with seats 0, 1 and 2, so the order wraps: 1, 2, then 0.
        Assert.Equal(new[] { 1, 2, 0 }, PlayTurns(() => tarot.OnInteract(p[1].state)));
    }

    [Fact]
    public void TurnsGoToTheActiveSlotsOnly()
    {
        PlayerFarming[] p = Seat(0, 2, 5);
        // Slot 2 starts with seats 0, 2 and 5, so slots 3 and 4 are passed over and the turn wraps
        // from 5 to 0.
        Assert.Equal(new[] { 2, 5, 0 }, PlayTurns(() => Make<Interaction_Tarot>().OnInteract(p[1].state)));
        Assert.Equal(new[] { 2, 0 }, PlayTurns(() =>
        {
            Make<Interaction_Tarot>().OnInteract(p[1].state);
            // Slot 5 is deactivated before any frame runs, so it drops out of the rotation.
            p[2].gameObject.SetActive(false);
        }));
        p[0].gameObject.SetActive(false);
        // Slot 5 is still inactive from the step above, so with slot 0 also off only the starter
        // gets a card.
        Assert.Equal(new[] { 2 }, PlayTurns(() => Make<Interaction_Tarot>().OnInteract(p[1].state)));
    }

    [Fact]
    public void DisablingTheTarotStopsTheTurnsAndTakenAgainItStartsAfresh()
    {
        PlayerFarming[] p = Seat(0, 1, 2);
        Interaction_Tarot tarot = Make<Interaction_Tarot>();
        tarot.OnInteract(p[0].state);
        // Frames run until input moves to slot 1, which shows that slot 0 has chosen; the
        // 100-frame cap keeps the loop finite.
        for (int frame = 0; frame < 100 && Navigator.AllowInputOnlyFromPlayer != p[1]; frame++) Frames.Run(0f);
        tarot.gameObject.SetActive(false);
        Assert.Equal(new int[0], PlayTurns(() => { }));
        // Only slot 0 was served before the tarot was disabled.
        Assert.Equal(new[] { 1, 0, 0 }, new[] { p[0].HeldCards.Count, p[1].HeldCards.Count, p[2].HeldCards.Count });

        tarot.gameObject.SetActive(true);
        // The new cycle starts from slot 2 and wraps to 0 and 1 instead of resuming the cancelled
        // one.
        tarot.Activated = false;
        Assert.Equal(new[] { 2, 0, 1 }, PlayTurns(() => tarot.OnInteract(p[2].state)));
    }

    [Fact]
    public void DoRoutineSetsUpTheTurnsWhenOnInteractWasNotSeen()
    {
        PlayerFarming[] p = Seat(0, 1, 2);
        Interaction_Tarot tarot = Make<Interaction_Tarot>();
        tarot.playerFarming = p[0];
        // OnInteract is skipped, so the routine sets up the turns from playerFarming's slot 0.
        Assert.Equal(new[] { 0, 1, 2 }, PlayTurns(() => tarot.StartCoroutine(tarot.DoRoutine())));
    }

    [Fact]
    public void TheBannerNamesTheChooserInTheirColourAndKeepsTheOwnerIconsHidden()
    {
        PlayerFarming[] p = Seat(0, 1);
        UITarotChoiceOverlayController overlay = Make<UITarotChoiceOverlayController>();
        CoopIndicatorIcon icon = overlay.GetComponentInChildren<CoopIndicatorIcon>(true);
        Navigator.AllowInputOnlyFromPlayer = p[1];
        overlay.Show(TarotCards.Draw(), TarotCards.Draw(), false);
        int children = overlay.transform.childCount;
        // The banner label is read as the overlay's last child.
        TextMeshProUGUI label = overlay.transform.GetChild(children - 1).GetComponent<TextMeshProUGUI>();
        // The player number is one-based, so slot 1 shows as 2.
        Assert.Equal("PLAYER 2 - CHOOSE YOUR TAROT CARD", label.text);
        Assert.Equal(new Color(0.70f, 0.45f, 1.00f, 1f), label.color);
        Assert.False(icon.gameObject.activeSelf);

        PlayerFarming far = Make<PlayerFarming>();
        far.playerID = 9;
        Navigator.AllowInputOnlyFromPlayer = far;
        overlay.Show(TarotCards.Draw(), TarotCards.Draw(), false);
        // An equal child count shows that the second Show reuses the label rather than adding
        // another; id 9 becomes 10.
        Assert.Equal(children, overlay.transform.childCount);
        Assert.Equal("PLAYER 10 - CHOOSE YOUR TAROT CARD", label.text);
        Assert.Equal(new Color(1.00f, 0.40f, 0.80f, 1f), label.color);

        icon.gameObject.SetActive(true);
        Frames.Run(0f);
        // Activating the owner icon by hand is undone within one frame.
        Assert.False(icon.gameObject.activeSelf);
    }

    [Fact]
    public void ATarotShrineGivesEachPlayerADrawInTurn()
    {
        PlayerFarming[] p = Seat(0, 1, 2, 3);
        Shrines shrine = Make<Shrines>();
        shrine.TypeOfShrine = Shrines.ShrineType.TAROT;
        Assert.Equal(new[] { 0, 1, 2, 3 }, PlayTurns(() => shrine.OnInteract(p[0].state)));
        // With four seats, starting at slot 2 gives 2, 3, then wraps to 0 and 1.
        Assert.Equal(new[] { 2, 3, 0, 1 }, PlayTurns(() => shrine.OnInteract(p[2].state)));
    }

    [Fact]
    public void AnotherShrineStartsNoTurns()
    {
        PlayerFarming[] p = Seat(0, 1);
        Shrines shrine = Make<Shrines>();
        shrine.TypeOfShrine = Shrines.ShrineType.BLESSING;
        Assert.Empty(PlayTurns(() => shrine.OnInteract(p[0].state)));
        Assert.Null(Navigator.AllowInputOnlyFromPlayer);
    }

    [Fact]
    public void ABoughtCardGoesToTheBuyer()
    {
        PlayerFarming[] p = Seat(0, 1, 2);
        // A bought card goes only to the buyer in slot 2.
        Assert.Equal(new[] { 2 }, PlayTurns(() => Make<Interaction_TarotCard>().OnInteract(p[2].state)));
        Interaction_TarotCard card = Make<Interaction_TarotCard>();
        Assert.Equal(new[] { 2 }, PlayTurns(() =>
        {
            card.OnInteract(p[2].state);
            // Changing playerFarming after the purchase does not redirect the card.
            card.playerFarming = p[0];
        }));
    }
}
