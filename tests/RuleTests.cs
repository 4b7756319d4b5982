/*
 * Calls SpellBook's parser and checks the voice listener and the word carriers on a running Game,
 * so the roles Parse knows are the ones Game writes plus each test's own lines. The numbers
 * checked are derived in the comments below, one factor per word.
 */
using System.Linq;
using Magic;
using Photon.Pun;
using UnityEngine;
using Xunit;

/// <summary>The rules that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void ParseRules()
    {
        // Bolt gets a second word, so this run's active word may be either one.
        using var game = new Game("[Shape.Bolt]\nWords = bolt, spark\n");
        // A phrase with no known word gives no spell at all.
        Assert.Null(SpellBook.Parse("hello there"));

        // Another word of the role than this run's fizzles, and says which.
        var bolt = SpellBook.RoleById(SpellBook.Bolt)!;
        var other = SpellBook.ActiveWord(bolt) == "bolt" ? "spark" : "bolt";
        var wrong = SpellBook.Parse(other)!;
        Assert.Equal(Fizzle.UnknownWord, wrong.Fizzle);
        // Detail is 100 plus the word's place in the role's list: "bolt" gives 100 and "spark"
        // gives 101.
        Assert.Equal(100 + System.Array.IndexOf(bolt.Words, other), wrong.Detail);

        Assert.Equal(Fizzle.TwoShapes, SpellBook.Parse("fireball supernova")!.Fizzle);
        // A repeated shape is still one shape and does not fizzle.
        Assert.Equal(SpellBook.Fireball, SpellBook.Parse("fireball fireball")!.ShapeId);
        Assert.Equal(Fizzle.NoShape, SpellBook.Parse("haste scorch")!.Fizzle);

        // MaxWords counts known words only.
        Assert.Equal(SpellBook.Parse("fireball haste scorch")!.Stats, SpellBook.Parse("fireball um haste er scorch blast")!.Stats);

        // The second modifier's harmful parts weigh SecondWordCostMult more; costs are whole bars.
        var hasteFirst = SpellBook.Parse("fireball haste scorch")!;
        // Base charge 1.5 times haste's 0.5, times scorch's 1.15 as the second word, gives 0.8625
        // s; scorch first gives 1.5 × 1.1 × 0.5 = 0.825 s.
        Assert.Equal(1.5f * 0.5f * 1.15f, hasteFirst[Stat.ChargeSeconds], 4);
        Assert.Equal(4f, hasteFirst[Stat.EnergyCost]);
        var scorchFirst = SpellBook.Parse("fireball scorch haste")!;
        Assert.Equal(1.5f * 1.1f * 0.5f, scorchFirst[Stat.ChargeSeconds], 4);
        Assert.Equal(3f, scorchFirst[Stat.EnergyCost]);

        // Stats stay in their ranges, and no cast charges faster than MinChargeSeconds.
        Assert.Equal(5f, SpellBook.Parse("supernova blast")![Stat.BlastRadius]);
        Assert.Equal(0.2f, SpellBook.Parse("bolt haste")![Stat.ChargeSeconds]);
    }

    [Fact]
    public void ListenerWaitsForAShapeAndDropsUnsureWordsAndQuietSpeech()
    {
        using var game = new Game("[Voice]\nLog = true\nNoShapeSeconds = 3\n");
        var blast = game.Speech("blast");
        // With NoShapeSeconds = 3, a lone modifier waits for a shape, so nothing is reported at
        // 2.5 s; by 5.5 s it has been heard and has fizzled.
        Assert.DoesNotContain("heard", game.Run("/say " + blast, "/wait 2.5"));
        var late = game.Run("/wait 3");
        Assert.Contains("heard \"blast\" (no shape", late);
        Assert.Contains("[screen] A modifier needs a shape to shape.", late);

        var loudness = game.Host.Plugin.Config.Bind("Voice", "MinLoudness", 0f);
        // A loudness floor of 0.9 lies above this speech, so the word is heard but ignored and
        // nothing shoots.
        loudness.Value = 0.9f;
        var quiet = game.Run("/wait 1", "/say " + game.Speech("fireball"), "/wait 3");
        Assert.Contains("heard \"fireball\"", quiet);
        Assert.Contains("ignored, too quiet", quiet);
        Assert.DoesNotContain("shoots", quiet);

        loudness.Value = 0.02f;
        // The test expects the recogniser's confidence for this speech to fall below 0.95, so
        // nothing is heard.
        game.Host.Plugin.Config.Bind("Voice", "MinConfidence", 0f).Value = 0.95f;
        Assert.DoesNotContain("heard", game.Run("/say " + blast, "/wait 5"));
    }

    [Fact]
    public void CarriersAreNamedOrRandomAndWordsStopAtMaxTimesSaid()
    {
        const string haste = "[Modifier.Haste]\nWords = haste, swift\n";
        using (var game = new Game(haste + "[Lore]\nRandomCarriersPerLevel = 1\nMaxTimesSaid = 20\n"))
        {
            Assert.Contains("says", game.Run("/grab Yellow Scroll"));
            // With one random carrier per level, exactly one of these three valuables speaks,
            // while the named Yellow Scroll speaks as well.
            Assert.Equal(1, new[] { "Gold Watch", "Small Vase", "Old Clock" }.Count(v => game.Run("/grab " + v).Contains("says")));
        }
        using (var game = new Game(haste + "[Lore]\nMaxTimesSaid = 1\n"))
        {
            Assert.Contains("says", game.Run("/grab Yellow Scroll"));
            // With MaxTimesSaid = 1, the first carrier uses up the word, so a second carrier stays
            // silent.
            Assert.DoesNotContain("says", game.Run("/grab Crystal Ball"));
        }
        using (var game = new Game(haste + "[Lore]\nMaxTimesSaid = 1\n"))
        {
            // Saying the word inside a cast counts toward MaxTimesSaid too.
            game.Run("fireball " + SpellBook.ActiveWord(SpellBook.RoleById(SpellBook.Speed)!), "/wait 2");
            Assert.DoesNotContain("says", game.Run("/grab Crystal Ball"));
        }
        using (var game = new Game(haste))
        {
            // A remote grabber hears the word on its own machine.
            var other = new GameObject("Other");
            var view = other.AddComponent<PhotonView>();
            view.ViewID = 50;
            view.OwnerActorNr = 2;
            var avatar = other.AddComponent<PlayerAvatar>();
            avatar.photonView = view;
            other.AddComponent<PhysGrabber>().playerAvatar = avatar;
            PhotonNetwork.InRoom = true;
            Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None).First(o => o.name == "Crystal Ball").GrabPlayerAddRPC(50);
            // Instead of speaking, the host sends event 177 with the active word to actor 2; Log
            // covers everything printed since this game started.
            Assert.Contains("[photon] event 177 to actor 2: " + SpellBook.ActiveWord(SpellBook.RoleById(SpellBook.Speed)!), game.Log);
        }
    }
}
