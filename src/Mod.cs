/*
 * Publishes Discord Rich Presence for the game by hooking five game scripts once the RNSReloaded
 * controller reports ready. The player-update and adventure-update detours read game globals into
 * the shared currentPlayerData and currentAdventureData objects. The player-update and main-menu
 * detours then call UpdateDiscordPresence, which rebuilds the presence text, images and party from
 * those objects and sends it. A countdown throttles sending, and snapshots of the last-sent data
 * decide whether the text needs rebuilding. The encounter detours track the current encounter
 * name.
 */
using Reloaded.Hooks.Definitions;
using Reloaded.Mod.Interfaces;
using RNSReloaded.Interfaces;
using RNSReloaded.Interfaces.Structs;
using RabbitAndSteel_DicsordRPC.Template;
using DiscordRPC;
using DiscordRPC.Message;

namespace RabbitAndSteel_DicsordRPC;
public partial class Mod : ModBase
{
    private readonly IModLoader _modLoader;
    private readonly IReloadedHooks? _hooks;
    private readonly ILogger _logger;
    private readonly IMod _owner;
    private readonly IModConfig _modConfig;

    /// <summary>
    /// Weak references to the controllers, resolved again on each use; every game-reading helper
    /// throws NullReferenceException when the RNSReloaded target is no longer available.
    /// </summary>
    private WeakReference<IRNSReloaded>? rnsReloadedRef;
    private WeakReference<IReloadedHooks>? hooksRef;
    /// <summary>
    /// Subtracted from the ID that ScriptFindId returns before that ID is passed to GetScriptData
    /// in Ready.
    /// </summary>
    private const int SCRIPT_ID_OFFSET = 100000;
    /// <summary>
    /// Countdown lengths, in UpdateDiscordPresence calls, before the next presence send; a changed
    /// adventure waits longer than an unchanged one, and the menu waits longest.
    /// </summary>
    private const float UPDATE_CD_CHANGED = 100;
    private const float UPDATE_CD_NO_CHANGE = 50;
    private const float UPDATE_CD_MENU = 200;
    private const float UPDATE_CD_HALT = 9999999;
    private IHook<ScriptDelegate>? playerUpdateHook;
    private IHook<ScriptDelegate>? newFightHook;
    private IHook<ScriptDelegate>? phaseChangeHook;
    private IHook<ScriptDelegate>? mainMenuUpdateHook;
    private IHook<ScriptDelegate>? adventureUpdateHook;

    private const string CLIENT_ID = "1391426824914866236";
    private DiscordRpcClient? discord;
    private bool discordInit = false;
    /// <summary>
    /// Decremented once per UpdateDiscordPresence call. A send happens only when it reaches zero or
    /// below, so a value of 100 lets the 100th following call through.
    /// </summary>
    private float updateCooldown = 0;
    /// <summary>
    /// Copies of the data as it was last put into the presence. Null means nothing has been sent
    /// yet, so the next comparison counts as a change.
    /// </summary>
    private PlayerData? lastSentPlayerData;
    private AdventureData? lastSentAdventureData;
    private const string PORTRAIT_UNKNOWN = "portrait_unknown";
    /// <summary>
    /// Created in InitializeDiscordActivity only after the client initialises;
    /// UpdateDiscordPresence returns early before touching it when discordInit is false.
    /// </summary>
    RichPresence currentActivity;

    /// <summary>
    /// Set from the first argument of the encounter script and edited by the boss phase detour.
    /// </summary>
    private string currentEncounter = "";
    /// <summary>
    /// Mutated in place by the detours on every frame, which is why the last-sent copies must be
    /// separate objects.
    /// </summary>
    private PlayerData currentPlayerData = new PlayerData();
    private AdventureData currentAdventureData = new AdventureData();

    /// <summary>
    /// Messages flagged as debug are dropped and never reach the logger.
    /// </summary>
    public void LogMessage(string message,  bool isDebug = false)
    {
        if (!isDebug) { _logger.WriteLineAsync(message); }
    }

    /// <summary>
    /// Attempts to initialize a Discord SDK, allowing for RPC.
    /// </summary>
    public void TryInitDiscord()
    {
        try
        {
            // Any exception from construction, handler setup or Initialize lands in the catch
            // block, so a missing Discord client disables presence without stopping the mod.
            this.discord = new DiscordRPC.DiscordRpcClient(CLIENT_ID);
            discord.Logger = new DiscordRPC.Logging.ConsoleLogger(DiscordRPC.Logging.LogLevel.Trace, true);
            discord.OnReady += (sender, msg) => { LogMessage($"Connected to discord with user {msg.User.Username}", false); };
            // This handler logs with the debug flag, so the message is discarded by LogMessage.
            discord.OnPresenceUpdate += (sender, msg) => { LogMessage($"Presence has been updated!", true); };
            // After Initialize, the first presence is sent at once by InitializeDiscordActivity,
            // which also fixes the elapsed-time start.
            discord.Initialize();
            discordInit = (this.discord != null);
            if (discordInit) { InitializeDiscordActivity(); }

        }catch (Exception ex)
        {
            // Leaves discordInit false, so every later UpdateDiscordPresence call returns
            // immediately.
            discordInit = false;
            LogMessage($"Wasn't able to initialize Discord client. {ex}", false);
        }
    }

    /// <summary>
    /// Changes the rich presence contents based on the gathered player and saveInfo data.
    /// </summary>
    private void UpdateDiscordPresence(UpdateType updateType)
    {
        if (!discordInit) { return; }

        // Cooldown
        updateCooldown--;
        // Because the decrement comes before the check, a cooldown of 50 produces a send on the
        // 50th call after it was set, and a cooldown of 0 sends on the next call.
        if  (!discordInit || updateCooldown > 0) { return; }

        // Past this point the presence is sent on every call, even when an adventure update found
        // nothing changed; in that case the previous activity is sent again.
        if (updateType != UpdateType.Menu && updateType != UpdateType.Adventure)
        {
            LogMessage("Aborting this Rich Presence update cycle. Invalid UpdateType passed to UpdateDiscordPresence", false);
            return;
        }

        // Basic intro/exit screens
        if (updateType == UpdateType.Menu)
        {
            // Clearing the assets, state and party removes the adventure lines and images that
            // were left over from a run, and clearing the last-sent snapshots rebuilds them on return.
            currentActivity.Assets = null;
            currentActivity.State = null;
            currentActivity.Party = null;
            lastSentPlayerData = null;
            lastSentAdventureData = null;
            currentActivity.Details = "Glazing into future with hope...";
            // The menu detour runs every frame, so this keeps the menu text from being pushed each
            // frame.
            updateCooldown = UPDATE_CD_MENU;
        }

        // Main code for collating the data and printing the progress
        if (updateType == UpdateType.Adventure)
        {
            // The unchanged interval is used unless the comparison below finds a difference, which
            // replaces it with the longer changed interval.
            updateCooldown = UPDATE_CD_NO_CHANGE;
            // Either snapshot being null, as at startup or after a menu visit, makes this true and
            // forces a full rebuild.
            bool changed = (currentPlayerData.IsDifferentFrom(lastSentPlayerData) || currentAdventureData.IsDifferentFrom(lastSentAdventureData));
            if (changed)
            {
                updateCooldown = UPDATE_CD_CHANGED;
                // Line 1
                currentActivity.Details = $"{GetAdventureFlavorText()} " +
                    $"on {currentAdventureData.Difficulty}.";

                // Line 2
                currentActivity.State = $"Playing as {currentPlayerData.CharacterName} " +
                    $"LV{currentPlayerData.Level} " +
                    $"with {currentPlayerData.Health}HP.";

                // Images
                var smallImgKey = GetCharacterPortraitKeyByPlayerID(currentPlayerData.PlayerID);
                var smallImgString = GetCharacterNameByPlayerID(currentPlayerData.PlayerID);
                // The large image uses the "_small" form of the stage codename, while the hover
                // text uses the plain stage title.
                var largeImgKey = GetStageCodename(true);
                var largeImgString = GetStageTitle();

                currentActivity.Assets =
                    new DiscordRPC.Assets()
                    {
                        SmallImageKey = smallImgKey,
                        SmallImageText = smallImgString,
                        LargeImageKey = largeImgKey,
                        LargeImageText = largeImgString,
                    };

                // The game value is a double and is truncated here; a count of zero or less leaves
                // no party shown.
                var playerCount = (int)GetPlayerCount();
                if (playerCount > 0)
                {
                    
                    // The party ID is fixed and the maximum is fixed at 4, so only Size changes
                    // between updates.
                    currentActivity.Party =
                        new DiscordRPC.Party()
                        {
                            ID = "game_session",
                            Size = playerCount,
                            Max = 4
                        };
                }
                else
                {
                    currentActivity.Party = null;
                }

                //Finally
                lastSentPlayerData = new PlayerData
                {
                    PlayerID = currentPlayerData.PlayerID,
                    CharacterID = currentPlayerData.CharacterID,
                    CharacterName = currentPlayerData.CharacterName,
                    Level = currentPlayerData.Level,
                    Health = currentPlayerData.Health,
                };

                // New objects are built instead of keeping references, because the current data
                // objects keep being changed in place and a shared reference would always compare
                // equal.
                lastSentAdventureData = new AdventureData
                {
                    isGameOver = currentAdventureData.isGameOver,
                    Difficulty = currentAdventureData.Difficulty,
                    StageCodename = currentAdventureData.StageCodename,
                    enemyCount = currentAdventureData.enemyCount,
                    enemyTitle = currentAdventureData.enemyTitle,
                };
            }
        }

        // Set the rich presence
        discord.SetPresence(currentActivity);

    }


    /// <summary>
    /// Performs the one-time initialization for the rich presence (the Detailed value)
    /// </summary>
    private void InitializeDiscordActivity()
    {
        // The start timestamp is set only here, so the elapsed time shown covers the whole
        // session, across menus and runs.
        currentActivity = new RichPresence();
        currentActivity.Details = "Standing on the outskirts of the kingdom";
        currentActivity.Timestamps = new DiscordRPC.Timestamps()
        {
            Start = DateTime.UtcNow
        };
        discord.SetPresence(currentActivity);
    }



    /// <summary>
    /// Used by Startup with a filled context. Ready is subscribed before Discord starts, and if the
    /// RNSReloaded controller cannot be resolved, no hooks are ever installed.
    /// </summary>
    public Mod(ModContext context)
    {
        _modLoader = context.ModLoader;
        _hooks = context.Hooks;
        _logger = context.Logger;
        _owner = context.Owner;
        _modConfig = context.ModConfig;
        rnsReloadedRef = _modLoader.GetController<IRNSReloaded>();
        hooksRef = _modLoader.GetController<IReloadedHooks>();
        // Hooks are created in Ready, not here, because the game scripts can only be looked up
        // once RNSReloaded signals it is ready.
        if (rnsReloadedRef.TryGetTarget(out var rnsReloaded)) { rnsReloaded.OnReady += Ready; }
        updateCooldown = 0;
        // Discord is started even if the RNSReloaded reference is missing; presence then stays at
        // the initial text.
        TryInitDiscord();
    }

    /// <summary>
    /// Leaves the context-derived fields unset; Startup uses this only as a placeholder until
    /// StartEx builds the real instance.
    /// </summary>
    public Mod()
    {
    }

    /// <summary>
    /// Builds the first presence line from live game reads. It matches on the first enemy title
    /// only, and the fighting case lists up to two. For example, two enemies A and B give "Fighting
    /// vs A and B".
    /// </summary>
    public string GetAdventureFlavorText()
    {
        if (currentAdventureData.isGameOver)
        {
            // GetCurrentEnemyTitles returns null when the enemy count is below one, which
            // IsNullOrEmpty treats as having no killer to name.
            if (!string.IsNullOrEmpty(GetCurrentEnemyTitles(true))) { return $"Defeated by {GetCurrentEnemyTitles(true)}"; }
            else { return "Falling to their demise...";  }
        }
        else
        {
            // The training case requires both hallway index 0 and that exact title, so a Training
            // Dummy met elsewhere falls through to the fighting text.
            if ((GetCurrentHallwayNum() == 0) && (GetCurrentEnemyTitles(true) == "Training Dummy")) { return $"Practicing with {GetCurrentEnemyTitles(true)}"; }
            if (GetCurrentEnemyTitles(true) == "Fullmoon Treasuresphere") { return $"Looting {GetCurrentEnemyTitles(true)}"; }
            if (GetCurrentEnemyTitles(true) == "Asha, the Shoopkeeper Cat") { return $"Shopping with {GetCurrentEnemyTitles(true)}"; }
            // This value is compared against the enemy title list, so a dialogue scene is
            // recognised through that list.
            if (GetCurrentEnemyTitles(true) == "npc_dialog") { return $"Talking with strangers in {GetStageTitle()}"; }
            // The last two cases are chosen by whether any enemy is present, not by the encounter
            // name.
            if (string.IsNullOrEmpty(GetCurrentEnemyTitles(true))) { return $"Exploring {GetStageTitle()}"; }
            else { return $"Fighting vs {GetCurrentEnemyTitles(false)}"; }
        }
    }

    /// <returns>Current hallway index</returns>
    public unsafe double GetCurrentHallwayNum()
    {
        // The hallwayCurrent global is truncated to a whole number but still returned as a double.
        if (rnsReloadedRef.TryGetTarget(out var rnsReloaded))
        {
            CInstance* globalInstance = rnsReloaded.GetGlobalInstance();
            RValue* valuePointer = rnsReloaded.FindValue(globalInstance, "hallwayCurrent");
            var num = rnsReloaded.utils.RValueToDouble(valuePointer);
            return (int)num;
        }
        throw new NullReferenceException("Discord Rich Prescence mod not loaded properly - can't get RnsReloaded reference");
    }

    /// <summary>
    /// Bands are half-open: 0.5 gives "⬤Cute", 1.0 gives "■Normal", 2.9 gives "◆Hard", and 3 or
    /// above gives "☾Lunar".
    /// </summary>
    public string GetDifficultyText(double diffVar, bool showSymbols = true)
    {
        string symbol = "";
        string text = "";
        if (diffVar < 1) { symbol = "⬤"; text = "Cute"; }
        else if (diffVar < 2) { symbol = "■"; text = "Normal"; }
        else if (diffVar < 3) { symbol = "◆"; text = "Hard"; }
        else { symbol = "☾"; text = "Lunar"; }
        if (!showSymbols) { return text; }
        return symbol + text;
    }

    /// <param name="isSmall">Is this query used for portrait? If so, append "_small" to end of name</param>
    /// <returns>The code name of the current hallway</returns>
    public unsafe string GetStageCodename(bool isSmall = false)
    {
        if (rnsReloadedRef.TryGetTarget(out var rnsReloaded))
        {
            CInstance* globalInstance = rnsReloaded.GetGlobalInstance();
            RValue* valuePointer = rnsReloaded.FindValue(globalInstance, "stageCurrent");
            var num = rnsReloaded.utils.RValueToDouble(valuePointer);
            var stageNum = (int)num;
            // A stage number with no table entry falls back to "hw_unknown" without the "_small"
            // suffix, even when isSmall is set. For example, stage 3 with isSmall gives
            // "hw_arsenal_small".
            if (HallwayCodenames.ContainsKey(stageNum)) 
            { 
                string codename = HallwayCodenames[stageNum];
                if (!isSmall) { return codename; }
                else { return codename + "_small"; }
            }
            else { return HallwayCodenames[0]; }
        }
        throw new NullReferenceException("Discord Rich Prescence mod not loaded properly - can't get RnsReloaded reference");
    }

    /// <returns>The title of the current hallway</returns>
    public string GetStageTitle()
    {
        if (rnsReloadedRef.TryGetTarget(out var rnsReloaded))
        {
            // Uses the plain codename, because HallwayTitles has no keys with the "_small" suffix.
            string codename = GetStageCodename();
            if (HallwayTitles.ContainsKey(codename)) { return HallwayTitles[codename]; }
            else { return HallwayTitles["hw_unknown"]; }
        }
        throw new NullReferenceException("Discord Rich Prescence mod not loaded properly - can't get RnsReloaded reference");
    }

    /// <returns>Current playerCount in accordance to RNS</returns>
    public unsafe double GetPlayerCount()
    {
        if (rnsReloadedRef.TryGetTarget(out var rnsReloaded))
        {
            CInstance* globalInstance = rnsReloaded.GetGlobalInstance();
            RValue* valuePointer = rnsReloaded.FindValue(globalInstance, "playerNum");

            // Entry 0 of the playerNum global is read as the player count, and entry 1 is read by
            // GetActiveEnemyCount.
            RValue* playerCountPointer = rnsReloaded.ArrayGetEntry(valuePointer, 0);
            var valuePlayerNum = rnsReloaded.utils.RValueToDouble(playerCountPointer);

            return valuePlayerNum;
        }
        throw new NullReferenceException("Discord Rich Prescence mod not loaded properly - can't get RnsReloaded reference");
    }

    /// <returns>Current active enemy count in accordance to RNS</returns>
    public unsafe int GetActiveEnemyCount()
    {
        if (rnsReloadedRef.TryGetTarget(out var rnsReloaded))
        {
            CInstance* globalInstance = rnsReloaded.GetGlobalInstance();
            RValue* valuePointer = rnsReloaded.FindValue(globalInstance, "playerNum");

            // The same playerNum global as GetPlayerCount, read at index 1 and truncated to an
            // int.
            RValue* enemyCountPointer = rnsReloaded.ArrayGetEntry(valuePointer, 1);
            var valueEnemyNum = rnsReloaded.utils.RValueToDouble(enemyCountPointer);

            return (int)valueEnemyNum;
        }
        throw new NullReferenceException("Discord Rich Prescence mod not loaded properly - can't get RnsReloaded reference");
    }


    /// <returns>Pointer to a character in the player array variable whose ID matches passed id</returns>
    private unsafe RValue* GetPlayer(double id)
    {
        if (rnsReloadedRef.TryGetTarget(out var rnsReloaded))
        {
            CInstance* globalInstance = rnsReloaded.GetGlobalInstance();
            RValue* valuePointer = rnsReloaded.FindValue(globalInstance, "player");
            
            // Goes through two array levels: entry 0 of the player global, then the element at the
            // truncated player index.
            RValue* playerArrayPointer = rnsReloaded.ArrayGetEntry(valuePointer, 0);
            RValue* singlePlayerPointer = rnsReloaded.ArrayGetEntry(playerArrayPointer, (int)id);

            return singlePlayerPointer;
        }
        throw new NullReferenceException("Discord Rich Prescence mod not loaded properly - can't get RnsReloaded reference");
    }

    /// <returns>The ID of the first player found in the store</returns>
    private double GetFirstLocalPlayerID()
    {
        // Always answers player index 0, so every presence field describes the player in slot 0.
        return 0;
    }

    /// <returns>difficulty in string text</returns>
    public unsafe string GetCurrentDifficulty()
    {
        if (rnsReloadedRef.TryGetTarget(out var rnsReloaded))
        {
            CInstance* globalInstance = rnsReloaded.GetGlobalInstance();
            RValue* valuePointer = rnsReloaded.FindValue(globalInstance, "saveInfo");

            // Entry 8 of saveInfo is what this method turns into difficulty text through
            // GetDifficultyText.
            RValue* difficultyPointer = rnsReloaded.ArrayGetEntry(valuePointer, 8);
            var difficultyValue = rnsReloaded.utils.RValueToDouble(difficultyPointer);
            return GetDifficultyText(difficultyValue);
        }
        throw new NullReferenceException("Discord Rich Prescence mod not loaded properly - can't get RnsReloaded reference");
    }


    /// <param name="id">ID of the player in the player array</param>
    /// <returns>ID of the current playercharacter in the index corresponding to the passed ID variable</returns>
    private unsafe double GetPlayerCharacterID(double id)
    {
        if (rnsReloadedRef.TryGetTarget(out var rnsReloaded))
        {
            RValue* singlePlayerPointer = GetPlayer(id);
            // The player entry is dereferenced as an object and its allyId variable is read as the
            // character ID.
            RValue* playerCharPointer = rnsReloaded.FindValue(singlePlayerPointer->Object, "allyId");
            var ret = rnsReloaded.utils.RValueToDouble(playerCharPointer);
            return ret;
        }
        throw new NullReferenceException("Discord Rich Prescence mod not loaded properly - can't get RnsReloaded reference");
    }

    /// <param name="playerId">ID of the player in the player array</param>
    /// <returns>Name of the player's character, "Unknown" for an ID with no name</returns>
    public string GetCharacterNameByPlayerID(double playerId)
    {
        // The ID is truncated before lookup, and IDs outside 0–13 fall back to "Unknown".
        int characterId = (int)GetPlayerCharacterID(playerId);
        if (CharacterNames.ContainsKey(characterId)) { return CharacterNames[characterId]; }
        else { return "Unknown"; }
    }

    /// <param name="playerId">ID of the player in the player array</param>
    /// <returns>Portrait image key of the player's character</returns>
    public string GetCharacterPortraitKeyByPlayerID(double playerId)
    {
        // For example, characterId 2 asks for ElementAt(3), one place past its own index because
        // PORTRAIT_UNKNOWN is listed first.
        int characterId = (int)GetPlayerCharacterID(playerId);
        // The portraits follow PORTRAIT_UNKNOWN in the order of CharacterNames.
        if (CharacterNames.ContainsKey(characterId)) { return CharacterPortraits.ElementAt(characterId + 1); }
        else { return PORTRAIT_UNKNOWN; }
    }

    /// <summary>
    /// Reads a global variable stored as a number or a bool.
    /// </summary>
    /// <returns>Whether the global held such a value</returns>
    public unsafe bool TryGetGlobalValue<T>(string name, out T value)
    {
        // Set before the lookup so the out value is defined on the false path.
        value = default!;
        if (rnsReloadedRef.TryGetTarget(out var rnsReloaded))
        {
            CInstance* globalInstance = rnsReloaded.GetGlobalInstance();
            RValue* valuePointer = rnsReloaded.FindValue(globalInstance, name);

            // Only numeric and bool values are accepted; any other stored type returns false and
            // leaves value at its default.
            switch (valuePointer->Type)
            {
                case RValueType.Real:
                case RValueType.Int32:
                case RValueType.Int64:
                case RValueType.Bool:
                    // All accepted values pass through a double first. For T as bool, any nonzero
                    // reading such as 1.0 becomes true and 0.0 becomes false.
                    value = (T)Convert.ChangeType(rnsReloaded.utils.RValueToDouble(valuePointer), typeof(T));
                    return true;
                default:
                    return false;
            }
        }
        throw new NullReferenceException("Discord Rich Prescence mod not loaded properly - can't get RnsReloaded reference");
    }

    /// <param name="index">Index of the enemy in the enemy list</param>
    /// <returns>Title of that enemy</returns>
    private unsafe string GetCurrentEnemyTitle(int index)
    {
        if (rnsReloadedRef.TryGetTarget(out var rnsReloaded))
        {
            CInstance* globalInstance = rnsReloaded.GetGlobalInstance();
            RValue* valuePointer = rnsReloaded.FindValue(globalInstance, "playerName");
            // Entry 1 of the playerName global is used as the enemy title list, indexed by enemy
            // position.
            RValue* enemyListPointer = rnsReloaded.ArrayGetEntry(valuePointer, 1);

            return rnsReloaded.GetString(rnsReloaded.ArrayGetEntry(enemyListPointer, index));
        }
        throw new NullReferenceException("Discord Rich Prescence mod not loaded properly - can't get RnsReloaded reference");
    }

    /// <summary>
    /// Relies on currentAdventureData.enemyCount being current, so AdventureUpdateDetour stores the
    /// count before calling this.
    /// </summary>
    private string GetCurrentEnemyTitles(bool forceSingle = false)
    {
        // If there's an RNSReloaded reference
        if (rnsReloadedRef.TryGetTarget(out var rnsReloaded))
        {
            // A count below one returns null, not an empty string, and callers check with
            // IsNullOrEmpty.
            if (currentAdventureData.enemyCount < 1) { return null; }
            else if (currentAdventureData.enemyCount > 1 && !forceSingle)
            {
                // Only the first two titles are joined: three enemies still give "A and B".
                string concatenatedTitles = GetCurrentEnemyTitle(0);
                concatenatedTitles += $" and {GetCurrentEnemyTitle(1)}";
                return concatenatedTitles;
            }
            return GetCurrentEnemyTitle(0);
        }
        throw new NullReferenceException("Discord Rich Prescence mod not loaded properly - can't get RnsReloaded reference");
    }

    private unsafe double GetPlayerHP(double playerId)
    {
        if (rnsReloadedRef.TryGetTarget(out var rnsReloaded))
        {
            CInstance* globalInstance = rnsReloaded.GetGlobalInstance();
            RValue* valuePointer = rnsReloaded.FindValue(globalInstance, "playerHp");

            // Like GetPlayer, this reads entry 0 first and then indexes by player, while
            // GetPlayerLV indexes playerLv directly.
            RValue* playerHpPointer = rnsReloaded.ArrayGetEntry(valuePointer, 0);
            RValue* valuePlayerHpPointer = rnsReloaded.ArrayGetEntry(playerHpPointer, (int)playerId);

            // Non-numeric values read as 0 HP rather than throwing.
            switch (valuePlayerHpPointer->Type)
            {
                case RValueType.Real:
                    return valuePlayerHpPointer->Real;
                case RValueType.Int32:
                    return valuePlayerHpPointer->Int32;
                case RValueType.Int64:
                    return valuePlayerHpPointer->Int64;
                default:
                    return 0;
            }
        }
        throw new NullReferenceException("Discord Rich Prescence mod not loaded properly - can't get RnsReloaded reference");
    }

    private unsafe double GetPlayerLV(double playerId)
    {
        if (rnsReloadedRef.TryGetTarget(out var rnsReloaded))
        {
            CInstance* globalInstance = rnsReloaded.GetGlobalInstance();
            RValue* valuePointer = rnsReloaded.FindValue(globalInstance, "playerLv");

            // Indexed by player directly, with no inner array; non-numeric values read as level 0.
            RValue* playerLvPointer = rnsReloaded.ArrayGetEntry(valuePointer, (int)playerId);

            switch (playerLvPointer->Type)
            {
                case RValueType.Real:
                    return playerLvPointer->Real;
                case RValueType.Int32:
                    return playerLvPointer->Int32;
                case RValueType.Int64:
                    return playerLvPointer->Int64;
                default:
                    return 0;
            }
        }
        throw new NullReferenceException("Discord Rich Prescence mod not loaded properly - can't get RnsReloaded reference");
    }

    /// <summary>
    /// Initializes detour hooks once RNSReloaded reports ready and the hook controller exists.
    /// </summary>
    private unsafe void Ready()
    {
        // All five hooks are created only when both the RNSReloaded and hook controllers resolve;
        // otherwise no detour ever runs.
        if (rnsReloadedRef != null)
        {
            if (rnsReloadedRef.TryGetTarget(out var rnsReloaded) && hooksRef != null && hooksRef.TryGetTarget(out var hooks))
            {
                // Each block follows the same steps: find the script by name, remove the offset to
                // get its data, take the function address, then detour it.
                int playerUpdateScriptNumber = rnsReloaded.ScriptFindId("scr_player_update_control");
                CScript* playerUpdateScriptPointer = rnsReloaded.GetScriptData(playerUpdateScriptNumber - SCRIPT_ID_OFFSET);
                CScriptRef* playerUpdateFunctionPointer = playerUpdateScriptPointer->Functions;
                playerUpdateHook = hooks.CreateHook<ScriptDelegate>(PlayerUpdateDetour, (nint)playerUpdateFunctionPointer->Function);
                // Activate installs the detour and Enable turns it on; Suspend and Resume later
                // toggle only the enabled state.
                playerUpdateHook.Activate();  playerUpdateHook.Enable();

                int newFightScriptNumber = rnsReloaded.ScriptFindId("scrdt_encounter");
                CScript* newFightScriptPointer = rnsReloaded.GetScriptData(newFightScriptNumber - SCRIPT_ID_OFFSET);
                CScriptRef* newFightFunctionPointer = newFightScriptPointer->Functions;
                newFightHook = hooks.CreateHook<ScriptDelegate>(NewFightDetour, (nint)newFightFunctionPointer->Function);
                newFightHook.Activate();  newFightHook.Enable();

                int bossPhaseChangeScriptNumber = rnsReloaded.ScriptFindId("scrbp_boss_heal");
                CScript* bossPhaseScriptPointer = rnsReloaded.GetScriptData(bossPhaseChangeScriptNumber - SCRIPT_ID_OFFSET);
                CScriptRef* bossPhaseFunctionPointer = bossPhaseScriptPointer->Functions;
                phaseChangeHook = hooks.CreateHook<ScriptDelegate>(PhaseChangeDetour, (nint)bossPhaseFunctionPointer->Function);
                phaseChangeHook.Activate();  phaseChangeHook.Enable();

                int mainMenuScriptNumber = rnsReloaded.ScriptFindId("scr_gamecontrol_update_mainmenu");
                CScript* mainMenuScriptPointer = rnsReloaded.GetScriptData(mainMenuScriptNumber - SCRIPT_ID_OFFSET);
                CScriptRef* mainMenuFunctionPointer = mainMenuScriptPointer->Functions;
                mainMenuUpdateHook = hooks.CreateHook<ScriptDelegate>(MainMenuUpdateDetour, (nint)mainMenuFunctionPointer->Function);
                mainMenuUpdateHook.Activate(); mainMenuUpdateHook.Enable();

                int adventureScriptNumber = rnsReloaded.ScriptFindId("scr_gamecontrol_update_adventure");
                CScript* adventureScriptPointer = rnsReloaded.GetScriptData(adventureScriptNumber - SCRIPT_ID_OFFSET);
                CScriptRef* adventureFunctionPointer = adventureScriptPointer->Functions;
                adventureUpdateHook = hooks.CreateHook<ScriptDelegate>(AdventureUpdateDetour, (nint)adventureFunctionPointer->Function);
                adventureUpdateHook.Activate(); adventureUpdateHook.Enable();
            }
        }
    }

    /// <summary>
    /// Detour for an update within adventure mode.
    /// </summary>
    private unsafe RValue* AdventureUpdateDetour(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        // The original runs first, so the enemy count and titles read below reflect this frame's
        // update.
        returnValue = adventureUpdateHook!.OriginalFunction(self, other, returnValue, argc, argv);
        // The count must be stored before the titles are read, because GetCurrentEnemyTitles
        // decides what to join from this stored count.
        currentAdventureData.enemyCount = GetActiveEnemyCount();
        currentAdventureData.enemyTitle = GetCurrentEnemyTitles();
        return returnValue;
    }

    /// <summary>
    /// Detour for when the controller object of a player character object updates, aka every frame except resetscreens.
    /// Mainly used for player info collection.
    /// </summary>
    private unsafe RValue* PlayerUpdateDetour(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        // Flagged as debug, so this and the other debug logs below are discarded by LogMessage.
        LogMessage("Player controller detour started", true);

        // The game's own player update runs before any reads, so the values gathered are the ones
        // it just wrote.
        returnValue = playerUpdateHook.OriginalFunction(self, other, returnValue, argc, argv);
        if (rnsReloadedRef != null)
        {
            if (rnsReloadedRef.TryGetTarget(out var rnsReloaded))
            {
                // Collect all related variables
                var firstLocalPlayerId = GetFirstLocalPlayerID();
                var encounterName = currentEncounter;
                // The character ID is read twice per frame, once here and again inside
                // GetCharacterNameByPlayerID.
                var pCharacterID = GetPlayerCharacterID(firstLocalPlayerId);
                var pCharacterName = GetCharacterNameByPlayerID(firstLocalPlayerId);
                var playerHP = GetPlayerHP(firstLocalPlayerId);
                var playerLV = GetPlayerLV(firstLocalPlayerId);
                var currentDifficulty = GetCurrentDifficulty();
                var currentStageCodename = GetStageCodename();
                bool isGameOver = false;
                // When gameOver holds a non-numeric value, isGameOver stays false.
                if (TryGetGlobalValue<bool>("gameOver", out var gameOverFlag)) { LogMessage($"Got gameOver value out of TryGetGlobalValue: {gameOverFlag}", true);  isGameOver = gameOverFlag; }

                LogMessage($"Parsing data for player {firstLocalPlayerId}!", true);
                LogMessage($"Current encounter: " + encounterName, true);
                LogMessage($"PlayerHP: {playerHP}", true);
                LogMessage($"Player LV: {playerLV}", true);
                LogMessage($"Player character: " + pCharacterName, true);
                LogMessage($"Current difficulty: " + currentDifficulty, true);
                LogMessage($"Current stage: " + currentStageCodename, true);
                LogMessage($"Is Game Over? {isGameOver}", true);

                // Store in local vars for transfer to struct
                currentPlayerData.PlayerID = firstLocalPlayerId;
                // The shared objects are overwritten in place; the snapshot comparison in
                // UpdateDiscordPresence decides whether this frame changes the presence.
                currentPlayerData.CharacterID = pCharacterID;
                currentPlayerData.CharacterName = pCharacterName;
                currentPlayerData.Level = playerLV;
                currentPlayerData.Health = playerHP;

                currentAdventureData.Difficulty = currentDifficulty;
                currentAdventureData.StageCodename = currentStageCodename;
                currentAdventureData.isGameOver = isGameOver;

                // Called every player-update frame; the countdown inside decides whether anything
                // is actually sent.
                UpdateDiscordPresence(UpdateType.Adventure);
            }
        }
        LogMessage($"Update cooldown value: {updateCooldown}", true);
        LogMessage("Player controller detour ending", true);
        return returnValue;
    }

    private unsafe RValue* MainMenuUpdateDetour(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        // Runs before the original script, unlike the adventure detours, and only clears or sends
        // the presence.
        UpdateDiscordPresence(UpdateType.Menu);
        returnValue = mainMenuUpdateHook!.OriginalFunction(self, other, returnValue, argc, argv);
        return returnValue;
    }

    /// <summary>
    /// Detour for the start of an encounter, whose name is the script's first argument.
    /// </summary>
    private unsafe RValue* NewFightDetour(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        // Records the encounter name from argv[0] before the original script runs; if the
        // RNSReloaded reference is gone, the previous name is kept.
        if (rnsReloadedRef.TryGetTarget(out var rnsReloaded)) { currentEncounter = rnsReloaded.GetString(argv[0]); }
        returnValue = newFightHook!.OriginalFunction(self, other, returnValue, argc, argv);
        return returnValue;
    }

    private unsafe RValue* PhaseChangeDetour(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        // Every "0" character in the stored name becomes "1", so a name with two zeros has both
        // replaced.
        currentEncounter = currentEncounter.Replace("0", "1");
        returnValue = phaseChangeHook.OriginalFunction(self, other, returnValue, argc, argv);
        return returnValue;
    }

    /// <summary>
    /// The null-conditional calls cover the case where Ready never ran and no hooks exist.
    /// </summary>
    public override void Suspend()
    {
        playerUpdateHook?.Disable();
        newFightHook?.Disable();
        phaseChangeHook?.Disable();
        mainMenuUpdateHook?.Disable();
        adventureUpdateHook?.Disable();
    }

    public override void Resume()
    {
        playerUpdateHook?.Enable();
        newFightHook?.Enable();
        phaseChangeHook?.Enable();
        mainMenuUpdateHook?.Enable();
        adventureUpdateHook?.Enable();
    }

    /// <summary>
    /// Reports that suspending is not supported, even though Suspend and Resume toggle the hooks.
    /// </summary>
    public override bool CanSuspend() => false;

    /// <summary>
    /// Called when the mod is being unloaded.
    /// </summary>
    public override void Unload() { }

    public override bool CanUnload() => false;

    /// <summary>
    /// Declared with new, so it hides rather than overrides the base Disposing; a call made through
    /// a ModBase reference reaches the base method.
    /// </summary>
    public new Action Disposing => () =>
    {
    };

    /// <summary>
    /// Keys are the truncated allyId values read by GetPlayerCharacterID; these names also appear
    /// in the second presence line and the small image text.
    /// </summary>
    private static readonly Dictionary<int, string> CharacterNames = new Dictionary<int, string>()
    {
        { 0, "Wizard" },
        { 1, "Assassin" },
        { 2, "Heavyblade" },
        { 3, "Dancer" },
        { 4, "Druid" },
        { 5, "Spellsword" },
        { 6, "Sniper" },
        { 7, "Bruiser" },
        { 8, "Defender" },
        { 9, "Ancient" },
        { 10, "Hammermaid" },
        { 11, "Pyromancer" },
        { 12, "Grenadier" },
        { 13, "Shadow" },
    };

    /// <summary>
    /// Looked up by position through ElementAt, not by key, as in
    /// GetCharacterPortraitKeyByPlayerID.
    /// </summary>
    private static readonly HashSet<string> CharacterPortraits = new HashSet<string>()
    {
        PORTRAIT_UNKNOWN,
        "portrait_wizard",
        "portrait_assassin",
        "portrait_hblade",
        "portrait_dancer",
        "portrait_druid",
        "portrait_spsword",
        "portrait_sniper",
        "portrait_bruiser",
        "portrait_defender",
        "portrait_ancient",
        "portrait_hammer",
        "portrait_pyro",
        "portrait_gunner",
        "portrait_shadow",
    };

    /// <summary>
    /// Keys are the truncated stageCurrent values; entry 0 also serves as the fallback for unlisted
    /// stages.
    /// </summary>
    private static readonly Dictionary<int, string> HallwayCodenames = new Dictionary<int, string>()
    {
        { 0, "hw_unknown" },
        { 1, "hw_outskirts" },
        { 2, "hw_nest" },
        { 3, "hw_arsenal" },
        { 4, "hw_lighthouse" },
        { 5, "hw_streets" },
        { 6, "hw_lakeside" },
        { 7, "hw_keep" },
        { 8, "hw_pinnacle" },
        { 9, "hw_geode" },
        { 10, "hw_sanct" },
        { 11, "hw_depths" },
        { 12, "hw_aurum" },
        { 13, "hw_darkhall" },
        { 14, "hw_reflection" },
    };

    /// <summary>
    /// Keyed by codename from HallwayCodenames, with "hw_unknown" as the fallback key in
    /// GetStageTitle.
    /// </summary>
    private static readonly Dictionary<string, string> HallwayTitles = new Dictionary<string, string>()
    {
        { "hw_unknown", "Unknown" },
        { "hw_outskirts", "Kingdom Outskirts" },
        { "hw_nest", "Scholar's Nest" },
        { "hw_arsenal", "King's Arsenal" },
        { "hw_lighthouse", "Red Darkhouse" },
        { "hw_streets", "Churchmouse Streets" },
        { "hw_lakeside", "Emerald Lakeside" },
        { "hw_keep", "The Pale Keep" },
        { "hw_pinnacle", "Moonlit Pinnacle" },
        { "hw_geode", "Crack In The Geode" },
        { "hw_sanct", "Subterra Sanctum" },
        { "hw_depths", "Darkhouse Depths" },
        { "hw_aurum", "Atelier Aurum" },
        { "hw_darkhall", "Looping Hallway" },
        { "hw_reflection", "Reflecting Pool" },
    };

    /// <summary>
    /// Data structure that contains all required info about the player's status. 
    /// </summary>
        public class PlayerData
        {
            // Character info
            public double PlayerID { get; set; }
            public double CharacterID { get; set; }
            public string CharacterName { get; set; }
            public double Level { get; set; }
            public double Health { get; set; }

            public bool IsDifferentFrom(PlayerData other) { 
                // A null argument means no earlier snapshot, so this counts as a change.
                if (other == null) { return true; }
                return (
                        PlayerID != other.PlayerID ||
                        CharacterID != other.CharacterID ||
                        CharacterName != other.CharacterName ||
                        Level != other.Level ||
                        Health != other.Health
                    ); }
        }


    /// <summary>
    /// Data structure that contains all required info about the current adventure.
    /// </summary>
    public class AdventureData
    {
        // Enemy info
        public int enemyCount { get; set; }
        public string? enemyTitle { get; set; }

        // Additional data
        public string Difficulty { get; set; }
        public string StageCodename { get; set; }

        public bool isGameOver { get; set; }
        public bool IsDifferentFrom(AdventureData other)
        {
            // Same null rule as PlayerData, and the same field-by-field inequality test, with
            // strings compared by value.
            if (other == null) { return true; }
            return (
                    enemyCount != other.enemyCount ||
                    enemyTitle != other.enemyTitle ||
                    Difficulty != other.Difficulty ||
                    StageCodename != other.StageCodename ||
                    isGameOver != other.isGameOver
                );
        }
    }

    /// <summary>
    /// Any value other than these two makes UpdateDiscordPresence log and return without sending.
    /// </summary>
    private enum UpdateType
    {
        Menu = 0,
        Adventure = 1,
    }
}
