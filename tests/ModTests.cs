using System.Text.Json.Nodes;
using Host;
using Xunit;

// Each mod's Discord client finds the Discord stand-in through the process-wide XDG_RUNTIME_DIR, so the
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public class ModTests
{
    private const string PLAYER_UPDATE = "scr_player_update_control";
    private const string ADVENTURE_UPDATE = "scr_gamecontrol_update_adventure";
    private const string MENU_UPDATE = "scr_gamecontrol_update_mainmenu";
    /// <summary>
    /// The five scripts the ready test expects hooked; Game makes a script for any name on its
    /// first lookup, so none of them needs declaring.
    /// </summary>
    private static readonly string[] SCRIPTS = [PLAYER_UPDATE, "scrdt_encounter", "scrbp_boss_heal", MENU_UPDATE, ADVENTURE_UPDATE];

    // One local Heavyblade, LV2 with 5HP, on Normal in the Kingdom Outskirts, at hallway 0 with the Training Dummy.
    private const string ADVENTURE = """
        {"stageCurrent": 1, "hallwayCurrent": 0, "saveInfo": [0, 0, 0, 0, 0, 0, 0, 0, 1], "playerNum": [1, 1],
         "player": [[{"allyId": 2}]], "playerHp": [[5]], "playerLv": [2], "playerName": [["You"], ["Training Dummy"]], "gameOver": false}
        """;

    /// <returns>A session whose mod has sent its first presence, with the adventure's globals set and the game ready.</returns>
    private static Session Start()
    {
        var session = new Session();
        // Next waits up to ten seconds and gives null if no presence came, which fails here rather
        // than later.
        Assert.NotNull(session.Discord.Next());
        session.Game.Set(ADVENTURE);
        // Raising ready after the globals are set is what puts the hooks in place; before it,
        // Game.Run reaches the script bodies directly, as the ready test checks.
        session.Game.RaiseReady();
        return session;
    }

    private static void Run(Session session, string script, int times)
    {
        for (int i = 0; i < times; i++) { session.Game.Run(script); }
    }

    /// <summary>Sets the globals, runs an adventure update and then player updates, and returns the next presence.</summary>
    private static JsonNode Play(Session session, string globals, int playerUpdates = 100)
    {
        session.Game.Set(globals);
        session.Game.Run(ADVENTURE_UPDATE);
        Run(session, PLAYER_UPDATE, playerUpdates);
        // Next gives null after ten seconds without a presence, so a missing presence shows up as
        // an exception wherever a caller reads the result.
        return session.Discord.Next()!;
    }

    [Fact]
    public void StartConnectsToDiscordAndSendsTheFirstPresence()
    {
        var session = new Session();

        var first = session.Discord.Next()!;
        Assert.Equal("Standing on the outskirts of the kingdom", (string?)first["details"]);
        Assert.NotNull(first["timestamps"]?["start"]);
        Assert.Equal("1391426824914866236", (string?)session.Discord.Handshake?["client_id"]);
        Assert.Contains("Connected to discord with user standin", session.Loader.Lines);
    }

    [Fact]
    public void ReadyHooksTheFiveScriptsAndKeepsTheirOriginals()
    {
        var session = new Session();
        Assert.NotNull(session.Discord.Next());
        session.Game.Set(ADVENTURE);

        // Before ready each call reaches the script itself, and after it each reaches a detour and
        // still gets a bool back, so (false, true) turns into (true, true); the string argument
        // goes in as a string value in the call's argv.
        foreach (var script in SCRIPTS) { Assert.Equal((false, true), session.Game.Run(script, "enc_dummy0")); }
        session.Game.RaiseReady();
        foreach (var script in SCRIPTS) { Assert.Equal((true, true), session.Game.Run(script, "enc_dummy0")); }
    }

    [Fact]
    public void MainMenuClearsTheAdventureFromThePresence()
    {
        var session = Start();
        // One player update after an adventure update puts an adventure presence first, so the
        // menu presence that follows is a change.
        Play(session, "{}", 1);

        Run(session, MENU_UPDATE, 100);

        var menu = session.Discord.Next()!;
        Assert.Equal("Glazing into future with hope...", (string?)menu["details"]);
        Assert.Null(menu["state"]);
        Assert.Null(menu["assets"]);
        Assert.Null(menu["party"]);
    }

    [Fact]
    public void AdventureShowsThePlayerTheStageAndTheParty()
    {
        var session = Start();

        // The first playerNum entry is 2, and the party size expected is [2,4].
        var presence = Play(session, """{"playerNum": [2, 1]}""", 1);

        Assert.Equal("Practicing with Training Dummy on ■Normal.", (string?)presence["details"]);
        Assert.Equal("Playing as Heavyblade LV2 with 5HP.", (string?)presence["state"]);
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse("""
            {"large_image": "hw_outskirts_small", "large_text": "Kingdom Outskirts", "small_image": "portrait_hblade", "small_text": "Heavyblade"}
            """), presence["assets"]));
        Assert.Equal("game_session", (string?)presence["party"]?["id"]);
        Assert.Equal("[2,4]", presence["party"]?["size"]?.ToJsonString());
    }

    [Fact]
    public void SuspendedModIgnoresTheGameUntilResumed()
    {
        var session = Start();

        session.Mod.Suspend();
        session.Game.Run(ADVENTURE_UPDATE);
        // Detoured false means Route returned the script's own address, so the call went straight
        // to its body while the mod was suspended.
        Assert.Equal((false, true), session.Game.Run(PLAYER_UPDATE));
        session.Mod.Resume();

        Assert.Equal("Playing as Heavyblade LV2 with 4HP.", (string?)Play(session, """{"playerHp": [[4]]}""", 1)["state"]);
    }

    [Fact]
    public void FlavourTextFollowsTheEncounter()
    {
        var session = Start();
        (string Globals, string Details)[] cases =
        [
            ("""{"hallwayCurrent": 1}""", "Fighting vs Training Dummy"),
            ("""{"playerName": [["You"], ["Fullmoon Treasuresphere"]]}""", "Looting Fullmoon Treasuresphere"),
            ("""{"playerName": [["You"], ["Asha, the Shoopkeeper Cat"]]}""", "Shopping with Asha, the Shoopkeeper Cat"),
            ("""{"playerName": [["You"], ["npc_dialog"]]}""", "Talking with strangers in Kingdom Outskirts"),
            ("""{"playerNum": [1, 0]}""", "Exploring Kingdom Outskirts"),
            // A game-over flag that is no number or bool doesn't count.
            ("""{"playerNum": [1, 3], "playerName": [["You"], ["A", "B", "C"]], "gameOver": "yes"}""", "Fighting vs A and B"),
            ("""{"playerNum": [1, 1], "gameOver": true}""", "Defeated by A"),
            ("""{"playerNum": [1, 0]}""", "Falling to their demise..."),
        ];
        // The cases run in order on one session, and each keeps the globals earlier ones set: the
        // game-over case gets its opponent A from the three names set just before it.
        for (int i = 0; i < cases.Length; i++)
        {
            // A new HP each time makes every case a change, and every presence new to the client, which
            // skips one equal to the last it knows of.
            session.Game.Set($$"""{"playerHp": [[{{i}}]]}""");
            Assert.Equal($"{cases[i].Details} on ■Normal.", (string?)Play(session, cases[i].Globals)["details"]);
        }
    }

    [Fact]
    public void DifficultyTextFollowsTheThresholds()
    {
        var session = Start();
        (double Difficulty, string Text)[] cases = [(0.9, "⬤Cute"), (1, "■Normal"), (1.9, "■Normal"), (2, "◆Hard"), (3, "☾Lunar"), (7, "☾Lunar")];
        for (int i = 0; i < cases.Length; i++)
        {
            // The 0.0 format gives each difficulty a fraction, such as 1.0, so Game.Set stores it
            // as a real in the ninth saveInfo entry, while playerHp follows i to make each case a
            // change.
            var presence = Play(session, $$"""{"playerHp": [[{{i}}]], "saveInfo": [0, 0, 0, 0, 0, 0, 0, 0, {{cases[i].Difficulty:0.0}}]}""");
            Assert.Equal($"Practicing with Training Dummy on {cases[i].Text}.", (string?)presence["details"]);
        }
    }

    [Fact]
    public void CooldownsHoldBackUpdatesAndOnlyChangesAreRebuilt()
    {
        var session = Start();
        var first = Play(session, "{}", 1);

        // 100 updates after a change the check comes back, finds no change, since the hallway is not
        // compared, and comes back 50 updates later.
        Run(session, PLAYER_UPDATE, 100);
        session.Game.Set("""{"hallwayCurrent": 1}""");
        Run(session, PLAYER_UPDATE, 50);
        // HP 4 is overwritten by 3 before the next check, so the presence expected shows 3HP and
        // none with 4HP is looked for.
        session.Game.Set("""{"playerHp": [[4]]}""");
        Run(session, PLAYER_UPDATE, 49);
        var presence = Play(session, """{"playerHp": [[3]]}""", 1);
        // The client sends an unchanged presence again when Discord's late answer to an earlier one has
        // replaced its copy of the last.
        while (JsonNode.DeepEquals(presence, first)) { presence = session.Discord.Next()!; }
        Assert.Equal("Fighting vs Training Dummy on ■Normal.", (string?)presence["details"]);
        Assert.Equal("Playing as Heavyblade LV2 with 3HP.", (string?)presence["state"]);

        // Likewise HP 2 lasts only the 99 updates before HP 1 is set, so the presence after them
        // shows 1HP.
        session.Game.Set("""{"playerHp": [[2]]}""");
        Run(session, PLAYER_UPDATE, 99);
        Assert.Equal("Playing as Heavyblade LV2 with 1HP.", (string?)Play(session, """{"playerHp": [[1]]}""", 1)["state"]);

        // The menu waits 200 updates.
        Run(session, MENU_UPDATE, 100);
        Assert.Equal("Glazing into future with hope...", (string?)session.Discord.Next()!["details"]);
        // After the menu presence, HP 8 is set and replaced by 7 within 200 player updates, and
        // only 7HP is expected.
        session.Game.Set("""{"playerHp": [[8]]}""");
        Run(session, PLAYER_UPDATE, 199);
        Assert.Equal("Playing as Heavyblade LV2 with 7HP.", (string?)Play(session, """{"playerHp": [[7]]}""", 1)["state"]);
    }

    [Fact]
    public void UnknownValuesFallBack()
    {
        var session = Start();

        // Stage 99 and ally 20 have no name or image of their own, and a first playerNum entry of
        // 0 leaves the presence without a party.
        var unknown = Play(session, """{"stageCurrent": 99, "player": [[{"allyId": 20}]], "playerNum": [0, 1]}""", 1);
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse("""
            {"large_image": "hw_unknown", "large_text": "Unknown", "small_image": "portrait_unknown", "small_text": "Unknown"}
            """), unknown["assets"]));
        Assert.Equal("Playing as Unknown LV2 with 5HP.", (string?)unknown["state"]);
        Assert.Null(unknown["party"]);

        (string Globals, string State)[] kinds =
        [
            ("""{"playerHp": [[2.5]], "playerLv": [5000000000]}""", "LV5000000000 with 2.5HP."),
            ("""{"playerHp": [[5000000000]], "playerLv": [3.5]}""", "LV3.5 with 5000000000HP."),
            ("""{"playerHp": [["full"]], "playerLv": [true]}""", "LV0 with 0HP."),
        ];
        // Each case runs a full Play on the same session: reals and int64s appear as written,
        // while a string HP and a bool level both show as 0.
        foreach (var (globals, state) in kinds)
        {
            Assert.Equal($"Playing as Unknown {state}", (string?)Play(session, globals)["state"]);
        }
    }
}
