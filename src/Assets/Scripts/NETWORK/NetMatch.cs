using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>The state of the running network match, kept across the scene change from the lobby to the world.</summary>
public static class NetMatch
{
  public static bool Active { get; private set; }

  /// <summary>The lobby the match was launched from.</summary>
  public static NetLobby Lobby { get; private set; }

  /// <summary>The handoff command line as launched.</summary>
  public static string CmdLine { get; private set; }

  /// <summary>The lobby's match map, cleared when the match ends.</summary>
  public static AssetSource Map { get; private set; }

  [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
  private static void ResetStatics() { Active = false; Lobby = null; CmdLine = null; Map = null; }

  /// <summary>Builds the handoff, sets the team logos and loads the world scene.</summary>
  public static void Launch(NetLobby lobby)
  {
    Lobby = lobby;
    Map = lobby.MatchMap;
    CmdLine = NetHandoff.Write(lobby.Match, lobby.LocalSlot, lobby.MatchCode, lobby.MatchTeamMode);
    // The logos are set before the world scene loads, so the CELs that scene loads can already be
    // replaced.
    NetLogoCels.Set(Decals(lobby));
    Active = true;
    Debug.Log($"NetMatch: {CmdLine}, {lobby.Match.Count} slots, local {lobby.LocalSlot}, {(lobby.MatchTeamMode ? "team" : "free-for-all")}");
    SceneManager.LoadScene("World");
  }

  /// <summary>Takes the lobby's match map again, once it has arrived.</summary>
  public static void MapReceived() => Map = Lobby?.MatchMap;

  /// <summary>Ends the match and goes back to the shell.</summary>
  public static void Return()
  {
    if (!Active)
      return;

    // Active is cleared first, so a second call to Return does nothing.
    Active = false;
    Map = null;
    AssetSource.UseMap(null);
    Lobby?.LeaveMatch();
    NetLogoCels.Clear();
    // The match state is torn down before this check, so a self-test run starts from a cleared
    // state.
    if (Lockstep.StartSelfTest())
      return; // a self-test run does not go back to the shell

    ShellMain.ReturnFromNetMatch();
  }

  /// <summary>The index of the human player, -1 if there is none.</summary>
  public static int LocalPlayerIndex(SceneModel p_world)
  {
    SceneModel.Player local = p_world.Players.Find(p => p.Ai == 0);
    // Only a player with Ai 0 counts as human. If there is none, the result is -1.
    return local?.Index ?? -1;
  }

  /// <summary>One logo per team, or per slot in free-for-all; the first slot with a faction decides.</summary>
  private static NetFactions.Picture[] Decals(NetLobby lobby)
  {
    NetFactions.Picture[] decals = new NetFactions.Picture[NetLogoCels.Ids.Length];
    for (int n = 0; n < lobby.Match.Count; n++)
    {
      NetLobby.MatchSlot slot = lobby.Match[n];
      // In free-for-all each slot index picks a logo. Slots at or past Ids.Length get none.
      int team = lobby.MatchTeamMode ? slot.Team : n;
      // The faction's decal, else the player's own logo.
      if (team >= 0 && team < decals.Length && decals[team] == null && slot.Faction != NetProtocol.NoFaction)
        decals[team] = NetFactions.Decal(slot.Faction) ?? lobby.LogoOf(slot.Name);
    }
    return decals;
  }
}
