/*
 * Each test starts a fresh Game on its own temp folder and config, drives the host with typed
 * lines and "/wait" steps through Run, and checks what was printed meanwhile. The tests share
 * static state: the captured console, SpellBook's words and PhotonNetwork's room flags, which
 * Game.Dispose puts back to out of a room and master client. Test parallelisation is switched off
 * for the assembly, so games never overlap.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using Magic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

/// <summary>One test a job, from the example's start.</summary>
public class JobTests
{
    [Fact]
    public void StartWritesEverySettingDropsOldOnesAndLoadsSpeech()
    {
        // Game puts its own role sections before these lines, so "Foo" is the single unknown
        // setting that "removed 1 old settings" counts.
        using var game = new Game("[General]\nFoo = 1\n");
        var config = File.ReadAllText(game.ConfigPath);
        Assert.DoesNotContain("Foo", config);
        foreach (var setting in new[] { "TTSSpeed = 1.6", "MinConfidence = 0.65", "MaxWords = 3", "WhisperVolume = 0.4", "EnergyCostAdd = 1" })
            Assert.Contains(setting, config);
        Assert.Contains("removed 1 old settings", game.Log);
        // Game's constructor already pumped up to 100 frames of 0.1 s until "speech " appeared, so
        // a speech line is in the log by now.
        Assert.Contains("speech ready", game.Log);
        Assert.DoesNotContain("failed", game.Log);
        Assert.DoesNotContain("not found", game.Log);
    }

    [Fact]
    public void TypedSpellCastsOnlyWithTheWandInHand()
    {
        // The expected figures rest on this Damage override and not on the fireball's 120 seen in
        // other tests.
        using var game = new Game("[Shape.Fireball]\nDamage = 150\n");
        Assert.Contains("damage 240, blast 48 within 0.88 m, speed 16.5, lifetime 6 s, knockback 11, size 1.2, battery 1/4",
            game.Run("fireball scorch", "/wait 2"));
        // "hello there" is no spell phrase, so nothing may shoot.
        Assert.DoesNotContain("shoots", game.Run("/wait 2.5", "hello there", "/wait 1.7"));
        // With the wand dropped, even a valid phrase must not shoot.
        Assert.DoesNotContain("shoots", game.Run("/drop", "fireball", "/wait 1.7"));
    }

    [Fact]
    public void FizzlesFireTheFizzleSpellAndShowTheCasterWhy()
    {
        using var game = new Game();
        // Scorch alone has no shape, so the fizzle spell fires with its own stats and the caster
        // sees the reason on screen.
        var noShape = game.Run("scorch", "/wait 0.4");
        Assert.Contains("damage 10, blast 20 within 5 m", noShape);
        Assert.Contains("[screen] A modifier needs a shape to shape.", noShape);
        Assert.Contains("[screen] Two shapes can't share one spell.", game.Run("/wait 1.2", "fireball bolt", "/wait 0.4"));
        // Two fizzles have left two bars; fireball and scorch cost three.
        Assert.Contains("[screen] Not enough charge for that spell.", game.Run("/wait 1.2", "fireball scorch", "/wait 0.4"));
    }

    [Fact]
    public void TriggerCastsAPlainFireballOnlyWithTriggerCastsOn()
    {
        // Separate games, so each starts from its own TriggerCasts setting; the second one uses
        // the default.
        using (var game = new Game("[General]\nTriggerCasts = true\n"))
            Assert.Contains("damage 120, blast 30 within 0.8 m", game.Run("/trigger", "/wait 1.7"));
        using (var game = new Game())
            Assert.DoesNotContain("shoots", game.Run("/trigger", "/wait 1.7"));
    }

    [Fact]
    public void InARoomTheHostSendsTheSpellAndEachWandFiresWhatItDecodes()
    {
        using var game = new Game();
        // Set after the game has started; Game.Dispose puts it back.
        PhotonNetwork.InRoom = true;
        var events = new List<EventData>();
        PhotonNetwork.NetworkingClient.EventReceived += events.Add;
        Assert.Contains("damage 120", game.Run("fireball", "/wait 1.7"));
        // Single requires exactly one event with code 178 for this cast; its payload is an
        // object[] of a number and the encoded spell.
        var sent = (object[])events.Single(e => e.Code == 178).CustomData!;
        Assert.Equal(2, sent[0]);
        // Decoding the sent floats must give back the plain fireball's damage of 120.
        Assert.Equal(120f, Spell.Decode((float[])sent[1])![Stat.Damage]);

        // A spell that the host sends reaches this player's copy of the wand.
        var spell = SpellBook.PlainFireball();
        // Damage 77 tells the received spell apart from any fireball parsed locally.
        spell[Stat.Damage] = 77f;
        PhotonNetwork.RaiseEvent(178, new object[] { 2, spell.Encode() },
            new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
        Assert.Contains("damage 77", game.Run("/wait 1.7"));
    }

    [Fact]
    public void SpeechFromTheLocalVoiceCastsWithTheWandInHand()
    {
        using var game = new Game("[Voice]\nLog = true\n");
        var fireball = game.Speech("fireball");
        // The recogniser reports an utterance only once speech is followed by silence, so the wait
        // leaves room for the trailing pause.
        var heard = game.Run("/say " + fireball, "/wait 4");
        Assert.Contains("voice cast: \"fireball\"", heard);
        Assert.Contains("damage 120", heard);
        // Volume 0.005 scales every sample to half a percent of its size, and such faint speech
        // must cast nothing.
        Assert.DoesNotContain("voice cast", game.Run("/say " + game.Speech("fireball", 0.005f), "/wait 3"));
        // A frame that the old voice still sends after a new voice is made is dropped.
        var old = (Photon.Voice.LocalVoiceFramed<short>)game.Host.Player.voiceChat.localVoice!;
        // An empty buffer at 16000 Hz and one channel makes a new voice; the 441 samples pushed on
        // the old one afterwards must be dropped.
        game.Host.Player.voiceChat.Hear([], 16000, 1);
        old.PushData(new short[441]);
        Assert.DoesNotContain("voice cast", game.Run("/drop", "/say " + fireball, "/wait 3"));
    }

    [Fact]
    public void NewRunRerollsTheWordsOnTheHostAndSettingsMoveTheWordsVersion()
    {
        // Eight words give the rerolls room to land on different ones.
        using var game = new Game("[Modifier.Haste]\nWords = haste, swift, quick, dash, hurry, fleet, zip, gust\n");
        var haste = SpellBook.RoleById(SpellBook.Speed)!;
        var words = new HashSet<string>();
        for (var i = 0; i < 8; i++)
        {
            game.Run("/level", "/run");
            words.Add(SpellBook.ActiveWord(haste));
        }
        Assert.True(words.Count > 1);

        // As a client that is not the master, the same eight runs must leave the word as it was.
        PhotonNetwork.InRoom = true;
        PhotonNetwork.IsMasterClient = false;
        var word = SpellBook.ActiveWord(haste);
        for (var i = 0; i < 8; i++)
            game.Run("/level", "/run");
        Assert.Equal(word, SpellBook.ActiveWord(haste));

        // WordsVersion must move when a Words setting changes and again on "/reload".
        var version = SpellBook.WordsVersion;
        haste.WordsEntry.Value = "haste";
        Assert.NotEqual(version, SpellBook.WordsVersion);
        version = SpellBook.WordsVersion;
        game.Run("/reload");
        Assert.NotEqual(version, SpellBook.WordsVersion);
    }

    [Fact]
    public void FirstGrabOfACarrierWhispersARotatingWordQuietly()
    {
        using var game = new Game("[Modifier.Haste]\nWords = haste, swift\n");
        var word = SpellBook.ActiveWord(SpellBook.RoleById(SpellBook.Speed)!);
        // Volume 0.4 is the default WhisperVolume written at start.
        Assert.Contains($"says \"{word}\" at speed 1, volume 0.4", game.Run("/grab Crystal Ball"));
        var source = game.Host.Player.voiceChat.ttsAudioSource;
        game.Run("/wait 0.3");
        // After 0.3 s the TTS source is still at whisper volume; after 1.8 s in all it is back to
        // 1.
        Assert.Equal(0.4f, source.volume, 3);
        game.Run("/wait 1.5");
        Assert.Equal(1f, source.volume, 3);
        // Only the first grab of a carrier says the word.
        Assert.DoesNotContain("says", game.Run("/grab Crystal Ball"));
    }

    [Fact]
    public void SpellPhrasesAreSpokenAtTtsSpeed()
    {
        using var game = new Game("[General]\nTTSSpeed = 2.5\n");
        Assert.Contains("says \"fireball\" at speed 2.5,", game.Run("fireball"));
        // TTSSpeed applies to spell phrases only; other speech stays at speed 1.
        Assert.Contains("says \"hello there\" at speed 1,", game.Run("hello there"));
    }
}
