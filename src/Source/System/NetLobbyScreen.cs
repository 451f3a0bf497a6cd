using System;
using System.Collections.Generic;
using UnityEngine;

/// The network lobby as the shell's menus see it: the corner button that opens it, whether it is open, and
/// whether one was left parked (still connected, out of sight) to be resumed.
/// The lobby itself is a panel over the main menu: connecting with a callsign to the lobby server (its address a
/// setting, this machine's by default), the list of games, hosting and joining, the room with its players, chat,
/// the mech, faction, logo, team, spectator and ready choices, the host's map and rules, and Launch. Its NetLobby
/// is polled every frame from a driver that outlives the scene, so the lobby keeps running in the World scene
/// while a match is played; a match launched parks the lobby, and the shell's return brings it back with the
/// match's results.
public static class NetLobbyScreen {
	const int Margin = 4;

	/// The settings the lobby keeps between runs: the lobby server's address, and the callsign, which WindowTitle
	/// puts on the window at the start.
	const string AddressKey = "NetMek.Address";
	const string CallsignKey = "NetMek.Callsign";

	/// Whether the lobby is up.
	public static bool Open { get; private set; }

	/// Whether a lobby was put aside to come back to.
	public static bool Parked { get; private set; }

	static NetLobby s_lobby;
	static NetCatalog s_catalog;
	static Panel s_panel;
	static Driver s_driver;
	static string s_address;

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	static void ResetStatics() {
		Open = false;
		Parked = false;
		s_lobby = null;
		s_catalog = null;
		s_panel = null;
		s_driver = null;
		s_address = null;
	}

	/// The lobby server's address: the setting, this machine at the lobby's port unless changed.
	static string Address {
		get { return PlayerPrefs.GetString(AddressKey, "127.0.0.1:" + NetProtocol.DefaultPort); }
		set { PlayerPrefs.SetString(AddressKey, value); PlayerPrefs.Save(); }
	}

	/// A bevelled NETWORK button in the panel's top-right corner that runs the action when clicked. Destroying
	/// the object takes it away.
	public static GameObject CornerButton(Action p_clicked) {
		ShellView view = ShellView.Current;
		ShellMain shell = ShellMain.Instance;
		VfxFont font = shell != null ? shell.BodyFont : null;
		if (view == null || font == null) {
			return null;
		}
		const string caption = "NETWORK";
		int width = ShellChrome.Width(font, caption) + 12;
		int height = font.Height + 8;
		VfxImage image = new VfxImage(width, height, ShellChrome.ButtonFace);
		ShellChrome.Bevel(image, 0, 0, width, height, false);
		ShellChrome.Label(image, font, caption, 6, 4, ShellChrome.Text);
		ShellImage shown = ShellImage.Add(view.Overlay, image, ShellView.Width - Margin - width, Margin, "Net lobby button");
		Button button = shown.gameObject.AddComponent<Button>();
		button.area = new RectInt(ShellView.Width - Margin - width, Margin, width, height);
		button.clicked = p_clicked;
		return shown.gameObject;
	}

	/// Brings a parked lobby back.
	public static void Resume() {
		if (!Parked) {
			return;
		}
		Parked = false;
		Show(null);
	}

	/// Opens the lobby on a lobby server (null: the last one).
	public static void Show(string p_address) {
		ShellView view = ShellView.Current;
		ShellMain shell = ShellMain.Instance;
		if (view == null || shell == null || shell.BodyFont == null || s_panel != null) {
			return;
		}
		if (p_address != null) {
			s_address = p_address;
		}
		if (s_lobby == null) {
			s_lobby = new NetLobby();
			s_lobby.MatchStarted += Launch;
		}
		if (s_driver == null) {
			GameObject host = new GameObject("Net lobby driver");
			UnityEngine.Object.DontDestroyOnLoad(host);
			s_driver = host.AddComponent<Driver>();
		}
		VfxImage image = new VfxImage(ShellView.Width, ShellView.Height, ShellChrome.Face);
		ShellImage shown = ShellImage.Add(view.Overlay, image, 0, 0, "Net lobby");
		s_panel = shown.gameObject.AddComponent<Panel>();
		s_panel.Begin(shell, s_lobby, image, shown, s_address ?? Address);
		Open = true;
		// Back from a match: its results.
		NetResults results = s_lobby.TakeResults();
		if (results != null) {
			results.Show();
		}
	}

	/// The match has started: the lobby is parked, still connected, and the match loads the world.
	static void Launch() {
		Parked = true;
		Close();
		NetMatch.Launch(s_lobby);
	}

	static void Close() {
		Open = false;
		if (s_panel != null) {
			UnityEngine.Object.Destroy(s_panel.gameObject);
		}
		s_panel = null;
	}

	/// The catalog of this machine's mechs and missions, built once, its keys handed to the lobby.
	static NetCatalog Catalog() {
		if (s_catalog == null) {
			s_catalog = NetCatalog.Build(GameFiles.Edition);
			NetFactions.Use(s_catalog);
			s_lobby.SetCatalog(s_catalog.ChassisKeys(), s_catalog.MissionKeys());
		}
		return s_catalog;
	}

	/// Keeps the lobby and the voice going every frame, in whatever scene is up.
	sealed class Driver : MonoBehaviour {
		void Update() {
			NetLobby lobby = s_lobby;
			if (lobby == null) {
				return;
			}
			lobby.Poll();
			bool room = lobby.State == NetLobby.Phase.Room || lobby.State == NetLobby.Phase.InMatch;
			VoiceConfig.Settings voice = VoiceConfig.Live;
			if (room && voice.enabled && !VoiceConfig.UsesVivox(voice)) {
				MekNetVoice.Start(lobby, voice);
				MekNetVoice.Tick(voice);
				bool team = Held("voice_talk");
				bool all = Held("voice_broadcast");
				bool talking = lobby.State == NetLobby.Phase.InMatch && (team || all);
				if (talking != MekNetVoice.TransmittingNow) {
					MekNetVoice.Transmit(talking, team && !all);
				}
			} else if (MekNetVoice.Running) {
				MekNetVoice.Stop();
			}
		}

		void OnApplicationQuit() {
			s_lobby?.Shutdown();
		}

		/// Whether a voice key is held: the voice keys are bindings of their own, with no simulation input behind them.
		static bool Held(string p_action) {
			foreach (ControlBindings.Binding binding in ControlBindings.Current[p_action].slots) {
				if (!binding.IsEmpty && ControlBindings.Resolve(binding.path) is UnityEngine.InputSystem.Controls.ButtonControl key
					&& key.isPressed && (ControlBindings.ModsHeld() & binding.mods) == binding.mods) {
					return true;
				}
			}
			return false;
		}
	}

	/// The lobby's panel: drawn again whenever the lobby changes or the player acts, and read from the shell's
	/// mouse; its text fields are typed in with the shell's text edit.
	sealed class Panel : MonoBehaviour {
		const int Left = 12;
		const int RowGap = 4;
		const int ListRows = 8;
		const int ChatLines = 6;
		const float RedrawSeconds = 0.5f;

		ShellMain shell;
		NetLobby lobby;
		VfxFont font;
		VfxImage image;
		ShellImage shown;
		readonly List<(RectInt area, Action click)> hits = new List<(RectInt, Action)>();
		readonly List<string> chat = new List<string>();
		string status = "";
		string address;
		string callsign;
		string gameName = "";
		string gamePassword = "";
		string joinPassword = "";
		int maxPlayers = NetProtocol.MaxPlayersLimit;
		int selectedGame = -1;
		int chassisIndex = -1;
		int variantIndex;
		int mapIndex = -1;
		int factionIndex = -1;
		/// The faction logo asked for: an emblem still downloading is taken when it arrives.
		bool logoAsked;
		bool editing;
		bool dirty = true;
		float lastDrawn;

		public void Begin(ShellMain p_shell, NetLobby p_lobby, VfxImage p_image, ShellImage p_shown, string p_address) {
			shell = p_shell;
			lobby = p_lobby;
			font = p_shell.BodyFont;
			image = p_image;
			shown = p_shown;
			address = p_address;
			callsign = PlayerPrefs.GetString(CallsignKey, PilotRoster.CurrentPilot != null ? PilotRoster.CurrentPilot.Callsign : "");
			lobby.Changed += Changed;
			lobby.Status += Said;
			lobby.Chat += Chatted;
			NetFactions.Downloaded += Arrived;
			// The mech, faction and map the lobby holds (back from a match), else none yet.
			List<NetCatalog.Chassis> all = Catalog().AllChassis;
			chassisIndex = all.FindIndex(c => c.Key == lobby.MechKey);
			variantIndex = chassisIndex < 0 ? 0 : Math.Max(0, all[chassisIndex].Variants.FindIndex(v => v.Label == lobby.MechVariant));
			factionIndex = Array.IndexOf(NetFactions.Selectable, lobby.Faction);
			mapIndex = Catalog().Missions.FindIndex(m => m.Key == lobby.MapKey);
		}

		void OnDestroy() {
			if (lobby != null) {
				lobby.Changed -= Changed;
				lobby.Status -= Said;
				lobby.Chat -= Chatted;
			}
			NetFactions.Downloaded -= Arrived;
		}

		void Changed() {
			dirty = true;
		}

		void Said(string p_line) {
			status = p_line;
			dirty = true;
		}

		void Chatted(string p_sender, string p_text) {
			chat.Add(p_sender + ": " + p_text);
			if (chat.Count > ChatLines) {
				chat.RemoveAt(0);
			}
			dirty = true;
		}

		void Arrived(int p_faction) {
			if (logoAsked && p_faction == lobby.Faction) {
				lobby.SetLogo(NetFactions.Logo(p_faction));
				dirty = true;
			}
		}

		void Update() {
			if (!editing && shell.Mouse.LeftPressed) {
				Vector2Int at = new Vector2Int(shell.Mouse.X, shell.Mouse.Y);
				foreach ((RectInt area, Action click) in hits.ToArray()) {
					if (area.Contains(at)) {
						click();
						dirty = true;
						break;
					}
				}
			}
			if (dirty || Time.unscaledTime - lastDrawn >= RedrawSeconds) {
				Draw();
			}
		}

		// ------------------------------------------------------------------
		// Drawing: each control is drawn where it goes and its click kept.
		// ------------------------------------------------------------------

		int LineHeight => font.Height + RowGap * 2;

		void Text(int p_x, int p_y, string p_text, int p_color = ShellChrome.Text) {
			ShellChrome.Label(image, font, (p_text ?? "").Replace("&", "&&"), p_x, p_y, p_color);
		}

		int Button(int p_x, int p_y, string p_caption, Action p_click, bool p_enabled = true) {
			int width = ShellChrome.Width(font, p_caption) + 12;
			int height = font.Height + 6;
			ShellChrome.Fill(image, p_x, p_y, width, height, ShellChrome.ButtonFace);
			ShellChrome.Bevel(image, p_x, p_y, width, height, false);
			ShellChrome.Label(image, font, p_caption, p_x + 6, p_y + 3, p_enabled ? ShellChrome.Text : ShellChrome.GrayText);
			if (p_enabled) {
				hits.Add((new RectInt(p_x, p_y, width, height), p_click));
			}
			return p_x + width + 6;
		}

		/// A text field: a click types into it, Enter keeps what was typed.
		void Field(int p_x, int p_y, int p_width, string p_value, int p_max, bool p_hidden, Action<string> p_set) {
			int height = font.Height + 6;
			ShellChrome.Fill(image, p_x, p_y, p_width, height, ShellChrome.CheckFace);
			ShellChrome.Bevel(image, p_x, p_y, p_width, height, true);
			Text(p_x + 3, p_y + 3, p_hidden ? new string('*', p_value.Length) : p_value);
			hits.Add((new RectInt(p_x, p_y, p_width, height), () => {
				editing = true;
				ShellTextEdit.Begin(shell, font, p_x + 3, p_y + 3, p_value, null, p_max, p_width - 6, (result, text) => {
					editing = false;
					dirty = true;
					if (result == ShellTextEdit.Accepted) {
						p_set(text);
					}
				});
			}));
		}

		/// A labelled value with < and > to step it.
		void Choice(int p_x, int p_y, string p_label, string p_value, Action<int> p_step, bool p_enabled = true) {
			Text(p_x, p_y + 3, p_label);
			int x = Button(p_x + 110, p_y, "<", () => p_step(-1), p_enabled);
			x = Button(x, p_y, ">", () => p_step(1), p_enabled);
			Text(x, p_y + 3, p_value);
		}

		void Check(int p_x, int p_y, string p_label, bool p_on, Action<bool> p_set, bool p_enabled = true) {
			int size = font.Height;
			ShellChrome.Fill(image, p_x, p_y, size, size, ShellChrome.CheckFace);
			ShellChrome.Frame(image, p_x, p_y, size, size, ShellChrome.CheckBorder, ShellChrome.CheckBorder);
			if (p_on) {
				ShellChrome.Fill(image, p_x + 2, p_y + 2, size - 4, size - 4, ShellChrome.Text);
			}
			Text(p_x + size + 4, p_y, p_label, p_enabled ? ShellChrome.Text : ShellChrome.GrayText);
			if (p_enabled) {
				hits.Add((new RectInt(p_x, p_y, size + 4 + ShellChrome.Width(font, p_label), size), () => p_set(!p_on)));
			}
		}

		void Row(int p_y, string p_text, bool p_selected, Action p_click) {
			int width = ShellView.Width - Left * 2;
			if (p_selected) {
				ShellChrome.Fill(image, Left, p_y - 1, width, font.Height + 2, ShellChrome.Hot);
			}
			Text(Left + 2, p_y, p_text, p_selected ? ShellChrome.Face : ShellChrome.Text);
			if (p_click != null) {
				hits.Add((new RectInt(Left, p_y - 1, width, font.Height + 2), p_click));
			}
		}

		void Draw() {
			dirty = false;
			lastDrawn = Time.unscaledTime;
			hits.Clear();
			ShellChrome.Fill(image, 0, 0, image.Width, image.Height, ShellChrome.Face);
			ShellChrome.Bevel(image, 0, 0, image.Width, image.Height, false);
			Text(Left, 8, "NETWORK LOBBY" + (lobby.Callsign != null && lobby.State != NetLobby.Phase.Offline ? " - " + lobby.Callsign : ""));
			int y = 8 + LineHeight;
			switch (lobby.State) {
				case NetLobby.Phase.Offline:
				case NetLobby.Phase.Connecting:
					DrawOffline(y);
					break;
				case NetLobby.Phase.Lobby:
				case NetLobby.Phase.Joining:
					DrawLobby(y);
					break;
				default:
					DrawRoom(y);
					break;
			}
			string line = status.StartsWith("!") ? status.Substring(1) : status;
			if (lobby.MapPending) {
				line = "Receiving the map: " + Mathf.RoundToInt(lobby.MapProgress * 100) + "%";
			}
			Text(Left, ShellView.Height - LineHeight, line, status.StartsWith("!") ? ShellChrome.Hot : ShellChrome.Text);
			shown.Refresh();
		}

		void DrawOffline(int p_y) {
			Text(Left, p_y + 3, "Callsign");
			Field(Left + 110, p_y, 160, callsign, NetProtocol.MaxCallsign, false, text => {
				callsign = text;
				PlayerPrefs.SetString(CallsignKey, text);
			});
			p_y += LineHeight;
			Text(Left, p_y + 3, "Lobby server");
			Field(Left + 110, p_y, 240, address, 64, false, text => {
				address = text;
				Address = text;
			});
			p_y += LineHeight * 2;
			int x = Button(Left, p_y, "CONNECT", () => lobby.Connect(address, callsign, 0), lobby.State == NetLobby.Phase.Offline);
			Button(x, p_y, "BACK", Back);
		}

		void DrawLobby(int p_y) {
			Text(Left, p_y, "Game                            Host             Players  Region");
			p_y += font.Height + RowGap;
			for (int i = 0; i < lobby.Games.Count && i < ListRows; i++) {
				NetLobby.GameInfo game = lobby.Games[i];
				int index = i;
				Row(p_y, string.Format("{0,-32}{1,-17}{2}/{3}{4,-4}{5}", game.Name, game.Host, game.Players, game.MaxPlayers,
					game.Locked ? " *" : "", NetProtocol.RegionShortNames[game.Region]), index == selectedGame, () => selectedGame = index);
				p_y += font.Height + 2;
			}
			if (lobby.Games.Count == 0) {
				Text(Left + 2, p_y, "No games are being hosted.", ShellChrome.GrayText);
			}
			p_y = 8 + LineHeight * 2 + ListRows * (font.Height + 2) + RowGap;
			bool lobbyPhase = lobby.State == NetLobby.Phase.Lobby;
			bool chosen = selectedGame >= 0 && selectedGame < lobby.Games.Count;
			int x = Button(Left, p_y, "REFRESH", lobby.RefreshGames, lobbyPhase);
			x = Button(x, p_y, "JOIN", () => lobby.JoinGame(lobby.Games[selectedGame], joinPassword), lobbyPhase && chosen);
			Text(x, p_y + 3, "Password");
			Field(x + 70, p_y, 140, joinPassword, NetProtocol.MaxPassword, true, text => joinPassword = text);
			p_y += LineHeight * 2;
			Text(Left, p_y, "Host a game");
			p_y += LineHeight;
			Text(Left, p_y + 3, "Name");
			Field(Left + 110, p_y, 240, gameName, NetProtocol.MaxGameName, false, text => gameName = text);
			p_y += LineHeight;
			Choice(Left, p_y, "Players", maxPlayers.ToString(), step => maxPlayers = Mathf.Clamp(maxPlayers + step, 2, NetProtocol.MaxPlayersLimit));
			p_y += LineHeight;
			Text(Left, p_y + 3, "Password");
			Field(Left + 110, p_y, 140, gamePassword, NetProtocol.MaxPassword, true, text => gamePassword = text);
			p_y += LineHeight * 2;
			x = Button(Left, p_y, "HOST", () => lobby.HostGame(gameName.Length > 0 ? gameName : lobby.Callsign + "'s game", maxPlayers, gamePassword, lobby.Region), lobbyPhase);
			x = Button(x, p_y, "DISCONNECT", lobby.Disconnect);
			Button(x, p_y, "BACK", Back);
		}

		void DrawRoom(int p_y) {
			NetCatalog catalog = Catalog();
			ChooseDefaults(catalog);
			Text(Left, p_y, (lobby.RoomName ?? "") + (lobby.Hosting ? " (hosting)" : "") + (lobby.TeamMode ? " - teams" : " - free for all"));
			p_y += font.Height + RowGap;
			foreach (NetLobby.RoomPlayer player in lobby.Room) {
				string state = player.Spectator ? "watching" : player.IsHost ? "host" : player.Ready ? "ready" : "";
				string flags = (player.Unshared ? " (not shared)" : "") + (player.Banned ? " (banned)" : "");
				Row(p_y, string.Format("{0,-16}{1,-26}{2,-10}{3,-8}{4,-9}{5}", player.Callsign, player.Mech + flags,
					NetProtocol.FactionShortName(player.Faction), lobby.TeamMode && !player.Spectator ? NetProtocol.TeamNames[NetProtocol.CheckTeam(player.Team)] : "",
					state, player.PingMs >= 0 ? player.PingMs + " ms" : ""), player.IsSelf, null);
				p_y += font.Height + 2;
			}
			p_y = 8 + LineHeight + font.Height + RowGap + NetProtocol.MaxSlots * (font.Height + 2) + RowGap;

			// The player's own choices.
			NetCatalog.Chassis chassis = chassisIndex >= 0 && chassisIndex < catalog.AllChassis.Count ? catalog.AllChassis[chassisIndex] : null;
			Choice(Left, p_y, "Mech", chassis != null ? chassis.Name + " (" + chassis.Tons + " t)" : "none", step => StepMech(catalog, step, 0));
			Choice(Left + 320, p_y, "Variant", chassis != null ? chassis.Variants[variantIndex].Label : "", step => StepMech(catalog, 0, step), chassis != null);
			p_y += LineHeight;
			int[] factions = NetFactions.Selectable;
			Choice(Left, p_y, "Faction", NetProtocol.FactionName(lobby.Faction), step => StepFaction(factions, step), factions.Length > 0);
			Check(Left + 360, p_y + 3, "Faction logo", lobby.Logo != null, TakeLogo, lobby.Faction != NetProtocol.NoFaction);
			p_y += LineHeight;
			int x = Left;
			if (lobby.TeamMode) {
				x = Button(x, p_y, "TEAM A", () => lobby.RequestTeam(NetProtocol.TeamA), !lobby.Spectator && lobby.Team != NetProtocol.TeamA);
				x = Button(x, p_y, "TEAM B", () => lobby.RequestTeam(NetProtocol.TeamB), !lobby.Spectator && lobby.Team != NetProtocol.TeamB);
			}
			Check(x + 6, p_y + 3, "Spectator", lobby.Spectator, lobby.SetSpectator);
			if (!lobby.Hosting) {
				Check(x + 120, p_y + 3, "Ready", lobby.Ready, lobby.SetReady, !lobby.Spectator);
			}
			p_y += LineHeight;

			// The host's map and rules; a joiner sees them.
			List<NetCatalog.Mission> maps = catalog.Missions;
			bool host = lobby.Hosting;
			Choice(Left, p_y, "Map", lobby.MapName ?? "", step => StepMap(maps, step), host && maps.Count > 0);
			Check(Left + 420, p_y + 3, "Teams", lobby.TeamMode, on => lobby.SetSettings(lobby.MapName, lobby.MapCode, lobby.TonnageLimit, lobby.MapKey, on), host);
			p_y += LineHeight;
			Choice(Left, p_y, "Tonnage", lobby.TonnageLimit + " t", step => lobby.SetSettings(lobby.MapName, lobby.MapCode,
				lobby.TonnageLimit + step * NetProtocol.TonnageStep, lobby.MapKey, lobby.TeamMode), host);
			Check(Left + 320, p_y + 3, "Regenerate", lobby.Regenerate, on => lobby.SetMatchRules(on, lobby.SpawnProtection), host);
			Check(Left + 440, p_y + 3, "Spawn protection", lobby.SpawnProtection, on => lobby.SetMatchRules(lobby.Regenerate, on), host);
			p_y += LineHeight;
			if (SoccerField.IsSoccerMap(lobby.MapCode)) {
				Choice(Left, p_y, "Soccer", lobby.SoccerMinutes + " min", step => lobby.SetMatchRules(lobby.Regenerate, lobby.SpawnProtection, lobby.SoccerMinutes + step), host);
			}
			Check(Left + 320, p_y + 3, "Inner Sphere mechs", lobby.IsMechsOnly, on => lobby.SetTechRules(on, lobby.IsTechOnly), host);
			Check(Left + 470, p_y + 3, "IS tech", lobby.IsTechOnly, on => lobby.SetTechRules(lobby.IsMechsOnly, on), host);
			p_y += LineHeight;

			// Chat.
			foreach (string line in chat) {
				Text(Left, p_y, line);
				p_y += font.Height + 2;
			}
			p_y += (ChatLines - chat.Count) * (font.Height + 2);
			Field(Left, p_y, ShellView.Width - Left * 2, "", NetProtocol.MaxChat, false, lobby.SendChat);
			p_y += LineHeight;
			string blocked = host ? lobby.LaunchBlocked() : null;
			x = Left;
			if (host) {
				x = Button(x, p_y, "LAUNCH", () => lobby.StartMatch(), blocked == null);
			}
			x = Button(x, p_y, "LEAVE", lobby.LeaveRoom);
			if (blocked != null) {
				Text(x, p_y + 3, blocked, ShellChrome.GrayText);
			}
		}

		/// A first mech and, for the host, a first map, so that a room can launch as it opens.
		void ChooseDefaults(NetCatalog p_catalog) {
			if (chassisIndex < 0 && p_catalog.AllChassis.Count > 0) {
				StepMech(p_catalog, 1, 0);
			}
			if (lobby.Hosting && mapIndex < 0 && string.IsNullOrEmpty(lobby.MapCode) && p_catalog.Missions.Count > 0) {
				StepMap(p_catalog.Missions, 1);
			}
		}

		void StepMech(NetCatalog p_catalog, int p_chassisStep, int p_variantStep) {
			int count = p_catalog.AllChassis.Count;
			if (count == 0) {
				return;
			}
			if (p_chassisStep != 0) {
				chassisIndex = (chassisIndex + p_chassisStep + count) % count;
				variantIndex = 0;
			}
			NetCatalog.Chassis chassis = p_catalog.AllChassis[chassisIndex];
			variantIndex = (variantIndex + p_variantStep + chassis.Variants.Count) % chassis.Variants.Count;
			NetCatalog.Variant variant = chassis.Variants[variantIndex];
			lobby.SetMechConfig(p_catalog.ReadConfig(variant), variant.Game, variant.Edition);
			lobby.SetMech(chassis.Name, variant.Label, chassis.Tons, lobby.Faction, chassis.Key, variant.File);
		}

		/// From none, > takes the first faction and < the last.
		void StepFaction(int[] p_factions, int p_step) {
			factionIndex = (Math.Max(factionIndex, p_step < 0 ? 0 : -1) + p_step + p_factions.Length) % p_factions.Length;
			lobby.SetFaction(p_factions[factionIndex]);
			if (lobby.Logo != null || logoAsked) {
				TakeLogo(true);
			}
		}

		/// The faction's emblem as the logo, or none; one not here yet is asked for.
		void TakeLogo(bool p_on) {
			logoAsked = p_on;
			lobby.SetLogo(p_on ? NetFactions.Logo(lobby.Faction) : null);
		}

		void StepMap(List<NetCatalog.Mission> p_maps, int p_step) {
			mapIndex = (mapIndex + p_step + p_maps.Count) % p_maps.Count;
			NetCatalog.Mission map = p_maps[mapIndex];
			lobby.SetMapSource(map.Game, map.Edition);
			lobby.SetSettings(NetCatalog.MapLabel(map.Name, map.Game, map.Edition), map.Id, lobby.TonnageLimit, map.Key, map.Team ?? lobby.TeamMode);
		}

		/// Back to the main menu: the lobby is left (a room too) and closed.
		void Back() {
			lobby.Shutdown();
			Parked = false;
			Close();
		}
	}

	/// The corner button's click, read from the shell's mouse.
	sealed class Button : MonoBehaviour {
		public RectInt area;
		public Action clicked;

		void Update() {
			ShellMain shell = ShellMain.Instance;
			if (shell == null || !shell.Mouse.LeftPressed || !area.Contains(new Vector2Int(shell.Mouse.X, shell.Mouse.Y))) {
				return;
			}
			clicked?.Invoke();
		}
	}
}
