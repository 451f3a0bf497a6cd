/*
 * Runs the interactive mech customization screen. Open builds the screen, sorts the game's weapon
 * and for-sale lists into per-tab category lists, and copies the current mech into backup. Each
 * Tick sends a click, in order, to the open side panel (engine, armor or crit assignment), the
 * item list, the critical-slot list, or a menu button. Add and remove edit mech.Variant.Criticals
 * and record inventory moves in taken and returned. Settle then either reverts from backup and
 * undoes those moves, or commits a pristine copy and charges funds in mode 1. OnClose merges the
 * category lists back into the game.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Edits one mech at a time: mech is the live object being changed and backup is a copy taken when
/// it became current. Cost, Revert and Settle all compare against or restore from backup.
/// </summary>
public sealed class MercsCustomize : MercsScreen
{
	/// <summary>
	/// Indices into Buttons, matching the hit code Tick switches on. Indices 2–6 are the five tabs
	/// and 12–19 the body-part hotspots; Tick handles those by number.
	/// </summary>
	private const int ExitButton = 0;
	private const int PreviousButton = 7;
	private const int NextButton = 8;
	private const int RemoveButton = 9;
	private const int AddButton = 10;
	private const int InnerSphereButton = 20;
	private const int ClanButton = 21;
	private const int NameButton = 22;
	/// <summary>
	/// Tab indices follow TabPictures order. Tabs 0–3 read categories[tab]; tab 4 reads Game.Ammo
	/// directly (see TabList).
	/// </summary>
	private const int MissileTab = 0;
	private const int EnergyTab = 1;
	private const int ProjectileTab = 2;
	private const int EquipmentTab = 3;
	private const int AmmoTab = 4;
	/// <summary>
	/// Layout anchors for the item list, critical list and side panel. The drawing and hit-test
	/// methods repeat these values as literals, so moving an area means editing both.
	/// </summary>
	private const int ListLeft = 460;
	private const int ListTop = 92;
	private const int ListWidth = 156;
	private const int CritLeft = 255;
	private const int CritTop = 90;
	private const int CritWidth = 100;
	private const int PanelLeft = 460;
	private const int PanelValue = 560;
	private const int PanelTop = 232;
	/// <summary>
	/// Raw critical values written into slots during Endo Steel / Ferro-Fibrous assignment.
	/// StartAssign stores one as assignId, AssignOne copies it into empty slots, and RemoveItem
	/// matches slots by value / 10.
	/// </summary>
	private const int EndoSteelId = 9000;
	private const int FerroFibrousId = 9500;
	/// <summary>
	/// Clickable rectangles in hit-code order. Moving an entry changes which action Tick runs for
	/// that area.
	/// </summary>
	private static readonly MenuButton[] Buttons = new MenuButton[23]
	{
		new MenuButton(502, 432, 604, 473, 0, 0, ""),
		new MenuButton(399, 432, 501, 473, 0, 0, ""),
		new MenuButton(8, 8, 100, 44, 0, 0, ""),
		new MenuButton(101, 8, 190, 44, 0, 0, ""),
		new MenuButton(191, 8, 280, 44, 0, 0, ""),
		new MenuButton(281, 8, 369, 44, 0, 0, ""),
		new MenuButton(370, 8, 462, 44, 0, 0, ""),
		new MenuButton(28, 384, 124, 431, 0, 0, ""),
		new MenuButton(125, 384, 219, 431, 0, 0, ""),
		new MenuButton(281, 378, 386, 418, 0, 0, ""),
		new MenuButton(485, 378, 590, 418, 0, 0, ""),
		new MenuButton(18, 434, 234, 472, 0, 0, ""),
		new MenuButton(104, 122, 135, 157, 0, 0, ""),
		new MenuButton(164, 121, 218, 228, 0, 0, ""),
		new MenuButton(18, 121, 67, 228, 0, 0, ""),
		new MenuButton(99, 156, 140, 229, 0, 0, ""),
		new MenuButton(135, 101, 163, 156, 0, 0, ""),
		new MenuButton(74, 101, 104, 156, 0, 0, ""),
		new MenuButton(143, 228, 231, 381, 0, 0, ""),
		new MenuButton(7, 228, 107, 381, 0, 0, ""),
		new MenuButton(223, 431, 335, 474, 0, 0, ""),
		new MenuButton(346, 431, 458, 474, 0, 0, ""),
		new MenuButton(23, 55, 217, 87, 0, 0, "")
	};

	/// <summary>
	/// Maps a hotspot hit code minus 12 to a location index. For example, hit 13 gives
	/// HotspotLocations[1] = 5.
	/// </summary>
	private static readonly int[] HotspotLocations = new int[8] { 0, 5, 4, 2, 3, 1, 7, 6 };
	/// <summary>
	/// Per-location video names and positions, indexed by location 0–7; parts[] holds the matching
	/// video handles.
	/// </summary>
	private static readonly string[] Parts = new string[8] { "head", "rtor", "ctor", "ltor", "rarm", "larm", "rleg", "lleg" };
	private static readonly int[] PartX = new int[8] { 105, 75, 88, 120, 26, 154, 11, 129 };
	private static readonly int[] PartY = new int[8] { 122, 108, 154, 107, 126, 126, 173, 173 };
	private static readonly string[] TabPictures = new string[5] { "bcmiss", "bcenrg", "bcproj", "bcequp", "bcammo" };
	private static readonly int[] TabX = new int[5] { 15, 105, 194, 284, 373 };
	/// <summary>
	/// Entries 7 and 8 (FASTER, SLOWER) are the clickable ones. DrawEngine draws them one extra row
	/// down in the lit colour, and PanelClick tests those same positions.
	/// </summary>
	private static readonly string[] EngineLabels = new string[9] { "ENGINE", "Rating", "Type", "Manufacturer", "Mass", "Walking Speed", "Running Speed", "FASTER", "SLOWER" };
	/// <summary>
	/// Entries 5 and 6 (ADD, DELETE) are clickable and drawn lit. ArmorRowTop inserts an extra
	/// blank row above them.
	/// </summary>
	private static readonly string[] ArmorLabels = new string[7] { "ARMOR", "Factor", "Allocated", "Mass", "Type", "ADD", "DELETE" };
	/// <summary>
	/// The mech edited when Game.Mode is 2. If it is null, Open registers the screen and leaves
	/// without setting up editing.
	/// </summary>
	public static MercsMech InstantMech;

	private MercsMech mech;
	private MercsMech backup;
	/// <summary>
	/// Position of mech in game.Mechs. SwitchMech wraps it at both ends.
	/// </summary>
	private int index;
	private int tab;
	/// <summary>
	/// categories holds the four inventory lists for tabs 0–3 and stock holds the for-sale items,
	/// both filled by Split. While the screen is open, the moved items live only here and not in
	/// the game lists.
	/// </summary>
	private readonly List<MercsItem>[] categories = new List<MercsItem>[4];
	private readonly List<MercsItem>[] stock = new List<MercsItem>[4];
	/// <summary>
	/// taken holds items pulled from inventory when fitted (mercenary mode only). returned holds
	/// items pushed into inventory by removal or heat-sink upgrade. Revert reverses both lists; an
	/// accepted Settle clears them.
	/// </summary>
	private readonly List<MercsItem> taken = new List<MercsItem>();
	private readonly List<MercsItem> returned = new List<MercsItem>();
	/// <summary>
	/// Overlay text handles. Draw clears and rebuilds every one of them on each call.
	/// </summary>
	private readonly List<ShellImage> texts = new List<ShellImage>();
	private readonly int[] parts = new int[8];
	private readonly int[] tabs = new int[5];
	/// <summary>
	/// One flag per slot of the shown location. Every slot holding the same raw value is flagged
	/// together, so any flagged slot identifies the whole item.
	/// </summary>
	private readonly bool[] critSelected = new bool[12];
	private int exit;
	private int @add;
	private int @remove;
	private int previous;
	private int next;
	/// <summary>
	/// Location whose part video is currently highlighted. It stays -1 until ShowParts or
	/// ShowLocation records one.
	/// </summary>
	private int shownLocation = -1;
	/// <summary>
	/// Index into rows, or -1 when no list row is selected.
	/// </summary>
	private int selectedRow = -1;
	/// <summary>
	/// Draw gives assigning priority over enginePanel, and the armor panel replaces the critical
	/// list. Add and the panel toggles keep at most one of engine and armor open.
	/// </summary>
	private bool enginePanel;
	private bool armorPanel;
	/// <summary>
	/// Set while the rename editor is active, so Draw leaves the name area empty for it.
	/// </summary>
	private bool nameHidden;
	/// <summary>
	/// Set while a confirmation dialog or text edit is pending. Tick ignores all input until the
	/// callback clears it.
	/// </summary>
	private bool busy;
	private bool assigning;
	/// <summary>
	/// assignId is 9000 or 9500; assignLeft counts slots still to place. RemoveItem gives one back
	/// when an assigned slot is removed mid-assignment.
	/// </summary>
	private int assignId;
	private int assignLeft;
	/// <summary>
	/// Video handles created only in mode 2. They stay -1 otherwise.
	/// </summary>
	private int innerSphere = -1;
	private int clan = -1;
	/// <summary>
	/// Deep copy of the variant taken at the start of AddItem, so Undo can restore the fields
	/// AddItem changes before placement.
	/// </summary>
	private MekVariant snapshot;
	private readonly List<Row> rows = new List<Row>();
	private ShellSample exitSound;
	private ShellSample click;
	private ShellSample select;
	private ShellSample acceptSound;
	private ShellSample locationSound;
	private VfxFont font;
	private VfxFont nameFont;
	/// <summary>
	/// Location reads the selection stored on the variant itself, so it follows the mech when
	/// SwitchMech or Revert replaces it.
	/// </summary>
	private bool Instant => Game.Mode == 2;
	private bool Mercenary => Game.Mode == 1;
	private int Location => mech.Variant.SelectedLocation;

	private MercsCustomize(ShellMain shell) : base(shell, 0xc02f)
	{
	}

	/// <summary>
	/// Runs at Unity subsystem registration, so the static mech does not survive into a new play
	/// session when domain reload is skipped.
	/// </summary>
	[UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
	private static void ResetStatics()
	{
		InstantMech = null;
	}

	/// <summary>
	/// Setup order matters: the background goes first, then an early exit when there is nothing to
	/// edit, then sounds, buttons and videos. Next the mech is chosen and backup copied, and only
	/// then are inventory lists split and the first tab drawn. Register runs on every path.
	/// </summary>
	public static void Open(ShellMain shell, int from)
	{
		MercsGame game = MercsGame.Current;
		// Tick runs Settle whenever Field23BA is set outside Instant mode, so it is cleared here
		// before the first Tick.
		game.Field23BA = false;
		MercsCustomize screen = new MercsCustomize(shell);
		screen.Background(game.Mode == 2 ? 23 : 25);
		// With no mechs, the dialog sends the screen back to PreviousScreen. mech stays null, so
		// Tick returns immediately, and categories stay null, so OnClose skips Merge.
		if (game.Mode != 2 && game.Mechs.Count == 0)
		{
			ShellDialog.ShowMessage("You have no mechs to customize.#Ok", delegate
			{
				screen.Go(game.PreviousScreen);
			});
			screen.Register();
			return;
		}
		screen.exitSound = screen.Sample(56, 40, false, false);
		screen.click = screen.Sample(52, 50, false, false);
		screen.select = screen.Sample(51, 50, false, false);
		screen.Sample(101, 10, true, true);
		screen.acceptSound = screen.Sample(102, 50, false, false);
		screen.locationSound = screen.Sample(50, 40, false, false);
		screen.Buttons(Buttons, -1, 7);
		// Buttons 20 and 21 only act in Instant mode (Tick checks Instant), and mode 1 also
		// disables them here.
		screen.Menu?.DisableButton(11);
		if (game.Mode == 1)
		{
			screen.Menu?.DisableButton(20);
			screen.Menu?.DisableButton(21);
		}
		screen.font = MercsShell.Font(shell, 11);
		screen.nameFont = MercsShell.Font(shell, 6);
		for (int i = 0; i < 5; i++)
		{
			screen.tabs[i] = screen.Video(TabPictures[i], TabX[i], 12, 97, 0, null);
		}
		screen.exit = screen.Video("bcexit", 509, 440, 33, 0, null);
		screen.add = screen.Video("bcadd", 496, 382, 33, 0, null);
		screen.remove = screen.Video("bcrem", 291, 382, 33, 0, null);
		screen.previous = screen.Video("bcprev", 41, 393, 33, 0, null);
		screen.next = screen.Video("bcnext", 131, 395, 33, 0, null);
		for (int j = 0; j < 8; j++)
		{
			screen.parts[j] = screen.Video(Parts[j], PartX[j], PartY[j], 33, 0, null);
		}
		if (game.Mode == 2)
		{
			screen.mech = InstantMech;
		}
		else
		{
			screen.index = 0;
			screen.mech = game.Mechs[0];
			// Location indexes arrays of eight (parts, Armor, Criticals rows), so an out-of-range
			// stored selection is reset to 0.
			if (screen.mech.Variant.SelectedLocation < 0 || screen.mech.Variant.SelectedLocation > 7)
			{
				screen.mech.Variant.SelectedLocation = 0;
			}
			MercsMechLab.Recompute(screen.mech);
		}
		if (screen.mech == null)
		{
			screen.Register();
			screen.Go(49193);
			return;
		}
		// Taken before any edit. Cost(mech, backup) prices the changes against it, and Revert
		// copies it back.
		screen.backup = screen.mech.Copy();
		screen.ShowParts();
		screen.Split(game);
		// Pseudo equipment item with Id 9. Add opens the armor panel for it instead of fitting
		// anything, and Merge skips Id 9 in category 3 so it never reaches game.Weapons.
		screen.categories[3].Add(new MercsItem
		{
			Id = 9,
			Kind = 2
		});
		if (game.Mode == 2)
		{
			// Instant mode starts with the Inner Sphere inventory (flag 1) and that button's frame
			// set to 1. InstantInventory rebuilds the category lists through Split.
			screen.innerSphere = screen.Video("mlbi", 236, 440, 97, 0, null);
			ShellVideo.SetFrame(screen.innerSphere, 1);
			screen.InstantInventory(1);
			screen.clan = screen.Video("mlbc", 359, 440, 97, 0, null);
		}
		ShellVideo.SetFrame(screen.tabs[0], 1);
		screen.ShowTab(0);
		screen.Draw();
		screen.Register();
		// Only mode 1 tracks repairs against a pristine copy, so the warning is shown only there.
		if (game.Mode == 1 && Damaged(screen.mech))
		{
			ShellDialog.ShowMessage("Warning: Customizing prevents future repairs.#Ok", null);
		}
	}

	/// <summary>
	/// Compares the mech with its pristine copy in PristineMechs, matched by Id. Any difference in
	/// front, rear or internal armor at any location counts as a change. A critical slot counts
	/// only where the pristine value is non-negative and differs. Without a pristine copy the
	/// result is false.
	/// </summary>
	private static bool Damaged(MercsMech mech)
	{
		MercsMech pristine = MercsMechs.Find(MercsGame.Current.PristineMechs, mech.Id);
		if (pristine == null)
		{
			return false;
		}
		for (int i = 0; i < 8; i++)
		{
			MekVariant.ArmorLocation current = mech.Variant.Armor[i];
			MekVariant.ArmorLocation original = pristine.Variant.Armor[i];
			if (current.Front != original.Front || current.Rear != original.Rear || current.Internal != original.Internal)
			{
				return true;
			}
			for (int j = 0; j < 12; j++)
			{
				if (pristine.Variant.Criticals[i, j] >= 0 && mech.Variant.Criticals[i, j] != pristine.Variant.Criticals[i, j])
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Recreates all eight lists, then removes from the game lists exactly the items Place
	/// accepted: Kind 2, or a non-negative Category. Each item is therefore held in one place until
	/// Merge. Items with Category -1 or -2 stay in the game lists.
	/// </summary>
	private void Split(MercsGame game)
	{
		for (int i = 0; i < 4; i++)
		{
			categories[i] = new List<MercsItem>();
			stock[i] = new List<MercsItem>();
		}
		foreach (MercsItem item in game.Weapons)
		{
			Place(item, categories);
		}
		foreach (MercsItem item in game.ItemsForSale)
		{
			Place(item, stock);
		}
		game.Weapons.RemoveAll(item => item.Kind == 2 || MercsArmsDealer.Category(item.Id) >= 0);
		game.ItemsForSale.RemoveAll(item => item.Kind == 2 || MercsArmsDealer.Category(item.Id) >= 0);
	}

	/// <summary>
	/// Kind 2 items always go to index 3 whatever their Category. Category -2 is reported in a
	/// dialog and the item is not placed.
	/// </summary>
	private static void Place(MercsItem item, List<MercsItem>[] lists)
	{
		if (item.Kind == 2)
		{
			lists[3].Add(item);
			return;
		}
		int category = MercsArmsDealer.Category(item.Id);
		if (category >= 0)
		{
			lists[category].Add(item);
		}
		else if (category == -2)
		{
			ShellDialog.ShowMessage("unknown weapon in inventory: " + item.Id + " Type: " + MercsItems.KindOf(item.Id) + " ID: " + MercsItems.IdOf(MercsItems.KindOf(item.Id), item.Id) + " #Ok", null);
		}
	}

	/// <summary>
	/// Puts every category item back into game.Weapons, except the armor pseudo item (Id 9 in list
	/// 3), and every stock item back into ItemsForSale. The lists themselves are not cleared.
	/// </summary>
	private void Merge(MercsGame game)
	{
		for (int i = 0; i < 4; i++)
		{
			foreach (MercsItem item in categories[i])
			{
				if (i != 3 || item.Id != 9)
				{
					game.Weapons.Add(item);
				}
			}
			game.ItemsForSale.AddRange(stock[i]);
		}
	}

	/// <summary>
	/// Replaces the game's weapons and ammo with one fresh entry per weapon whose InnerSphere flag
	/// matches innerSphereFlag. Ammo is added only where MechLab lists a positive AmmoPerTon.
	/// Eleven equipment items, ids 0–10, are also added. Split then moves everything into the
	/// category lists.
	/// </summary>
	private void InstantInventory(int innerSphereFlag)
	{
		MercsGame game = Game;
		game.Weapons.Clear();
		game.Ammo.Clear();
		for (int i = 0; i < 4; i++)
		{
			categories[i]?.Clear();
		}
		for (int i = 0; i < MercsData.Weapons.Length; i++)
		{
			if (MercsData.Weapons[i].InnerSphere == innerSphereFlag)
			{
				game.Weapons.Add(new MercsItem
				{
					Id = i,
					Kind = 0,
					Field0A = -1,
					Field0E = 3039,
					Field12 = 100
				});
			}
		}
		for (int i = 0; i < MercsData.Weapons.Length; i++)
		{
			// The bound check keeps MechLab.Weapons indexing valid when it is shorter than
			// MercsData.Weapons.
			if (MercsData.Weapons[i].InnerSphere == innerSphereFlag && i < MechLab.Weapons.Length && MechLab.Weapons[i].AmmoPerTon > 0)
			{
				game.Ammo.Add(new MercsItem
				{
					Id = i,
					Kind = 1,
					Field0A = i,
					Field0E = 1,
					Field12 = 3039,
					Field16 = 100
				});
			}
		}
		for (int i = 0; i < 11; i++)
		{
			game.Weapons.Add(new MercsItem
			{
				Id = i,
				Kind = 2
			});
		}
		Split(game);
	}

	private List<MercsItem> TabList(int which)
	{
		return which == 4 ? Game.Ammo : categories[which];
	}

	/// <summary>
	/// Rebuilds rows with one entry per distinct Id, in order of first appearance; Count is the
	/// number of items with that Id. The selection is kept by Id: if the selected row had Id 5 and
	/// Id 5 lands at index 1, selectedRow becomes 1, and if Id 5 is gone it stays -1. Price comes
	/// from the first item with that Id.
	/// </summary>
	private void ShowTab(int which)
	{
		int keep = selectedRow >= 0 && selectedRow < rows.Count ? rows[selectedRow].Id : int.MinValue;
		tab = which;
		rows.Clear();
		selectedRow = -1;
		List<MercsItem> source = TabList(which);
		HashSet<int> seen = new HashSet<int>();
		foreach (MercsItem item in source)
		{
			if (!seen.Add(item.Id))
			{
				continue;
			}
			int count = 0;
			foreach (MercsItem other in source)
			{
				if (other.Id == item.Id)
				{
					count++;
				}
			}
			rows.Add(new Row
			{
				Id = item.Id,
				Count = Mercenary ? count : 99999999,
				Price = item.Price,
				Kind = which == 4 ? 1 : which == 3 ? 2 : 0
			});
		}
		for (int i = 0; i < rows.Count; i++)
		{
			if (rows[i].Id == keep)
			{
				selectedRow = i;
			}
		}
	}

	/// <summary>
	/// Number of slots the row's item needs. Ammo always needs 1. Equipment comes from
	/// EquipmentCriticals, or -1 when the Id is out of range; Draw shows -1 as "-".
	/// </summary>
	private int Criticals(Row row)
	{
		if (tab == 4)
		{
			return 1;
		}
		if (tab == 3)
		{
			return row.Id >= 0 && row.Id < MercsMechLab.EquipmentCriticals.Length ? MercsMechLab.EquipmentCriticals[row.Id] : -1;
		}
		return MercsMechLab.WeaponCriticals(row.Id);
	}

	/// <summary>
	/// Repair levels only matter in mercenary mode; every other mode treats each location as level
	/// 0.
	/// </summary>
	private int Level(int location)
	{
		return Mercenary ? MercsRepairLevels.Level(mech, location) : 0;
	}

	/// <summary>
	/// Level 3 sets flag bit 32 on the part video instead of choosing a frame. Otherwise the frame
	/// is the level, plus 3 for the selected location; for example, level 1 selected uses frame 4.
	/// </summary>
	private void ShowParts()
	{
		for (int i = 0; i < 8; i++)
		{
			int level = Level(i);
			if (level == 3)
			{
				ShellVideo.SetFlags(parts[i], 32, 32);
				continue;
			}
			ShellVideo.SetFrame(parts[i], Location == i ? level + 3 : level);
			ShellVideo.Show(parts[i]);
			if (Location == i)
			{
				shownLocation = i;
			}
		}
	}

	/// <summary>
	/// Restores the previously highlighted part to its unselected frame (or flag 32 at level 3),
	/// then highlights the new location with frame level + 3. When nothing was shown yet, it only
	/// records the location.
	/// </summary>
	private void ShowLocation(bool sound)
	{
		if (sound)
		{
			locationSound?.Start();
		}
		if (shownLocation != -1)
		{
			int level = Level(shownLocation);
			if (level == 3)
			{
				ShellVideo.SetFlags(parts[shownLocation], 32, 32);
			}
			else
			{
				ShellVideo.SetFrame(parts[shownLocation], level);
				ShellVideo.Show(parts[shownLocation]);
			}
			ShellVideo.SetFrame(parts[Location], Level(Location) + 3);
			ShellVideo.Show(parts[Location]);
		}
		shownLocation = Location;
	}

	/// <summary>
	/// Falls back to 1 when no font loaded. Draw and the hit tests stop early without a font
	/// anyway.
	/// </summary>
	private int RowHeight => font == null ? 1 : font.Height;

	/// <summary>
	/// Rebuilds the whole overlay from current state: funds, name, mass line, item list, then the
	/// side panel and the critical list or armor allocation. Any state change needs a Draw call to
	/// become visible.
	/// </summary>
	private void Draw()
	{
		MercsFunds.Clear(texts);
		if (font == null)
		{
			return;
		}
		MercsGame game = Game;
		MekVariant variant = mech.Variant;
		byte[] plain = MercsShell.Colors(22);
		byte[] green = MercsShell.Colors(17);
		int countRight = Mercenary ? 561 : 611;
		// The money block appears only in modes other than 0 and 2. With a weapon or ammo-tab row
		// selected it prices the row at 50000 per critical; for example, 3 criticals gives 150000,
		// and a negative count prices at 0. Otherwise it shows Cost against backup.
		if (game.Mode != 0 && game.Mode != 2)
		{
			VfxFont money = MercsShell.Font(Shell, 7);
			int price = selectedRow >= 0 && selectedRow < rows.Count && tab != 4 && tab != 3 ? Math.Max(0, MercsMechLab.WeaponCriticals(rows[selectedRow].Id)) * 50000 : MercsMechLab.Cost(mech, backup);
			if (money != null)
			{
				AddPair(money, "Funds:", 10, game.Funds, green);
				AddPair(money, "Price:", 23, price, green);
				AddPair(money, "Bal:", 36, game.Funds - price, green);
			}
		}
		if (!nameHidden && nameFont != null)
		{
			string name = MercsMechStats.Name(mech);
			// Drops characters from the end until the name fits 188 pixels, then centres it on x =
			// 120.
			while (name.Length > 0 && nameFont.TextWidth(name) > 188)
			{
				name = name.Substring(0, name.Length - 1);
			}
			texts.Add(ShellText.AddOverlayText(nameFont, 120 - nameFont.TextWidth(name) / 2, 63, name, green));
		}
		texts.Add(ShellText.AddOverlayText(font, 258, 352, "Mass: " + Tons(variant.UsedMass) + " TMax: " + Tons(variant.MaxMass) + " T", plain));
		if (rows.Count == 0)
		{
			// Instant mode always has its generated inventory, so the empty message is only for
			// other modes.
			if (!Instant)
			{
				texts.Add(ShellText.AddOverlayText(font, 460, 92, "None in stock", plain));
			}
		}
		else
		{
			texts.Add(ShellText.AddOverlayText(font, 460, 92, "Weapon:", green));
			Right(tab == 4 ? "Crits/Ton" : "Crits", countRight, 92, green);
			if (Mercenary)
			{
				Right("In Stock", 611, 92, green);
			}
			for (int i = 0; i < rows.Count; i++)
			{
				Row row = rows[i];
				int y = 92 + RowHeight * (i + 1);
				byte[] colors = i == selectedRow ? green : plain;
				// Equipment Ids 0–11 take their name from MercsEquipment.Kinds; other Ids show an
				// error label. Weapon Ids outside MercsData.Weapons show an empty name.
				string name = tab == 3 ? row.Id >= 0 && row.Id <= 11 ? MercsEquipment.Kinds[row.Id].Item1 + ":" : "BAD EQUIP!! " + row.Id : (row.Id >= 0 && row.Id < MercsData.Weapons.Length ? MercsData.Weapons[row.Id].Name : "") + ":";
				texts.Add(ShellText.AddOverlayText(font, 460, y, name, colors));
				int criticals = Criticals(row);
				Right(criticals < 0 ? "-" : criticals.ToString(), countRight, y, colors);
				if (Mercenary)
				{
					Right(row.Count.ToString(), 611, y, colors);
				}
			}
		}
		// The assignment panel takes the engine panel's place. The armor panel returns before
		// DrawCriticals because its allocation table occupies the critical-list area.
		if (assigning)
		{
			DrawAssign(green);
		}
		else if (enginePanel)
		{
			DrawEngine(plain, green);
		}
		if (armorPanel)
		{
			DrawArmor(plain, green);
			return;
		}
		DrawCriticals(plain, green);
	}

	/// <summary>
	/// Formats hundredths as tons with two decimals: 1250 gives "12.50" and 5 gives "0.05".
	/// </summary>
	private static string Tons(int value)
	{
		return (value / 100) + "." + ((value / 10) % 10) + (value % 10);
	}

	/// <summary>
	/// Label starts at x 490 and the value is right-aligned to x 620.
	/// </summary>
	private void AddPair(VfxFont small, string label, int top, int value, byte[] colors)
	{
		texts.Add(ShellText.AddOverlayText(small, 490, top, label, colors));
		string text = MercsFunds.Format(value);
		texts.Add(ShellText.AddOverlayText(small, 620 - small.TextWidth(text), top, text, colors));
	}

	private void Right(string text, int right, int y, byte[] colors)
	{
		texts.Add(ShellText.AddOverlayText(font, right - font.TextWidth(text), y, text, colors));
	}

	/// <summary>
	/// The location header sits at y 90, and slot 0 starts two rows below it. With RowHeight 10,
	/// slot 0 is at 90 + 2*11 = 112.
	/// </summary>
	private int CritRowTop(int slot)
	{
		return 90 + (slot + 2) * (RowHeight + 1);
	}

	/// <summary>
	/// Locations 0, 6 and 7 show and accept only slots 0–5; the others use all 12.
	/// </summary>
	private bool SixSlots(int location)
	{
		switch (location)
		{
			case 0:
			case 6:
			case 7:
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// Slots holding a negative value are reset to 0 in the variant as they are drawn, so drawing
	/// also normalizes the slot data.
	/// </summary>
	private void DrawCriticals(byte[] plain, byte[] lit)
	{
		texts.Add(ShellText.AddOverlayText(font, 255, 90, MechLab.LocationNames[Location], lit));
		for (int i = 0; i < 12; i++)
		{
			if (i <= 5 || !SixSlots(Location))
			{
				int raw = mech.Variant.Criticals[Location, i];
				if (raw < 0)
				{
					mech.Variant.Criticals[Location, i] = raw = 0;
				}
				texts.Add(ShellText.AddOverlayText(font, 255, CritRowTop(i), CriticalName(raw), critSelected[i] ? lit : plain));
			}
		}
	}

	/// <summary>
	/// Decodes a slot value with its top bit masked off. Below 7000 it is a weapon: index value/100
	/// and instance value%100, so 1203 is weapon 12 "#3". From 7000 to 9999 it is equipment,
	/// matched by 50-wide block, so 8503 matches an entry of 8500. From 10000 up it is ammo with
	/// index (value-10000)/10000, so 40101 is ammo for weapon 3.
	/// </summary>
	private static string CriticalName(int raw)
	{
		int value = raw & 0x7FFFFFFF;
		if (value == 0)
		{
			return "-";
		}
		if (value < 7000)
		{
			return (value / 100 < MercsData.Weapons.Length ? MercsData.Weapons[value / 100].Name : "") + " #" + (value % 100);
		}
		if (value < 10000)
		{
			// Scans entries 22 down to 0, so the highest-indexed entry in the same 50-block wins.
			for (int i = 22; i >= 0; i--)
			{
				if (MercsData.Equipment[i].Item1 / 50 == value / 50)
				{
					return MercsData.Equipment[i].Item2;
				}
			}
			// Values 9550–9559 that match no table entry are labelled as CASE.
			return value / 10 == 955 ? "CASE: " + value : "BAD CRITICAL " + value;
		}
		int ammo = (value - 10000) / 10000;
		return "Ammo (" + (ammo < MercsData.Weapons.Length ? MercsData.Weapons[ammo].Name : "") + ")";
	}

	private int AssignRowTop(int i)
	{
		return 232 + (RowHeight + 1) * (i + 2);
	}

	/// <summary>
	/// One clickable line per slot still to assign. PanelClick tests the same rows.
	/// </summary>
	private void DrawAssign(byte[] lit)
	{
		texts.Add(ShellText.AddOverlayText(font, 460, 232, "Assign Crits", lit));
		for (int i = 0; i < assignLeft; i++)
		{
			texts.Add(ShellText.AddOverlayText(font, 460, AssignRowTop(i), assignId == 9000 ? "Endo Steel (1)" : "Ferro-Fibrous (1)", lit));
		}
	}

	/// <summary>
	/// Row 0 is the header at 232. Rows 1 and up skip one blank row, so row 1 sits at 232 +
	/// 2*(RowHeight+1).
	/// </summary>
	private int EngineRowTop(int i)
	{
		return i == 0 ? 232 : 232 + (RowHeight + 1) * (i + 1);
	}

	private void DrawEngine(byte[] plain, byte[] lit)
	{
		MekVariant variant = mech.Variant;
		for (int i = 0; i < EngineLabels.Length; i++)
		{
			texts.Add(ShellText.AddOverlayText(font, 460, i >= 7 ? EngineRowTop(i) + RowHeight + 1 : EngineRowTop(i), EngineLabels[i], i >= 7 ? lit : plain));
		}
		// Engine values of 10000 and up mean XL; Engine % 10000 indexes MechLab.Engines for both
		// forms.
		texts.Add(ShellText.AddOverlayText(font, 560, EngineRowTop(1), MechLab.Engines[variant.Engine % 10000].Rating + (variant.Engine < 10000 ? "" : "XL"), plain));
		texts.Add(ShellText.AddOverlayText(font, 560, EngineRowTop(2), variant.Engine < 10000 ? "Std" : "XL", lit));
		texts.Add(ShellText.AddOverlayText(font, 560, EngineRowTop(3), MechLab.Engines[variant.Engine % 10000].Name, plain));
		texts.Add(ShellText.AddOverlayText(font, 560, EngineRowTop(4), (variant.ArmorMass / 100) + "." + ((variant.ArmorMass / 10) % 10) + (variant.ArmorMass % 10) + " T", plain));
		// Speed units are converted at 10.8 kph each, so walking speed 5 shows "54.0 kph".
		texts.Add(ShellText.AddOverlayText(font, 560, EngineRowTop(5), (variant.WalkingSpeed * 10.8).ToString("0.0") + " kph", plain));
		texts.Add(ShellText.AddOverlayText(font, 560, EngineRowTop(6), (variant.RunningSpeed * 10.8).ToString("0.0") + " kph", plain));
		if (GameplayOptions.MoonBunnyEdition)
		{
			texts.Add(ShellText.AddOverlayText(font, 460, EngineRowTop(7), "SLDF Damper", plain));
			texts.Add(ShellText.AddOverlayText(font, 560, EngineRowTop(7), DamperText, lit));
		}
	}

	/// <summary>
	/// Header at 232, rows 1–4 after one blank row, and the ADD/DELETE rows 5–6 after a second
	/// blank row.
	/// </summary>
	private int ArmorRowTop(int i)
	{
		return i == 0 ? 232 : i > 4 ? 232 + (RowHeight + 1) * (i + 2) : 232 + (RowHeight + 1) * (i + 1);
	}

	private int AllocationTop(int i)
	{
		return 232 + (RowHeight + 1) * (i + 2);
	}

	/// <summary>
	/// The right panel shows totals, with the selected location's front and rear values two rows
	/// below DELETE. The left area lists every location's maximum and current armor. A negative
	/// Rear means the location has no rear armor and shows "--".
	/// </summary>
	private void DrawArmor(byte[] plain, byte[] lit)
	{
		MekVariant variant = mech.Variant;
		for (int i = 0; i < ArmorLabels.Length; i++)
		{
			texts.Add(ShellText.AddOverlayText(font, 460, ArmorRowTop(i), ArmorLabels[i], i >= 5 ? lit : plain));
		}
		texts.Add(ShellText.AddOverlayText(font, 560, ArmorRowTop(1), variant.ArmorFactor.ToString(), plain));
		texts.Add(ShellText.AddOverlayText(font, 560, ArmorRowTop(2), variant.ArmorAllocated.ToString(), plain));
		texts.Add(ShellText.AddOverlayText(font, 560, ArmorRowTop(3), Tons(variant.ArmorMass) + " T", plain));
		texts.Add(ShellText.AddOverlayText(font, 560, ArmorRowTop(4), variant.FerroFibrous == 0 ? "Std" : "Ferro-F", plain));
		MekVariant.ArmorLocation location = variant.Armor[Location];
		int y = ArmorRowTop(6) + 2 * (RowHeight + 1);
		texts.Add(ShellText.AddOverlayText(font, 570, y, "~" + location.Front, plain));
		texts.Add(ShellText.AddOverlayText(font, 600, y, location.Rear < 0 ? "~--" : "~" + location.Rear, plain));
		texts.Add(ShellText.AddOverlayText(font, 259, 232, "ARMOR ALLOCATION", plain));
		for (int i = 0; i < 8; i++)
		{
			MekVariant.ArmorLocation item = variant.Armor[i];
			int top = AllocationTop(i);
			texts.Add(ShellText.AddOverlayText(font, 259, top, MechLab.LocationNames[i] + " (" + item.MaxArmor + ")", plain));
			texts.Add(ShellText.AddOverlayText(font, 379, top, item.Rear < 0 ? "~" + item.Front : "~" + item.Front + "/" + item.Rear, plain));
		}
	}

	private void Snapshot()
	{
		snapshot = MercsMechs.DeepCopy(mech.Variant);
	}

	/// <summary>
	/// Restores only the scalar engine, heat-sink, jump-jet and CASE fields plus the Weapons and
	/// Ammo arrays. Criticals are not restored, so slot writes must be undone by whoever made them;
	/// PlaceCriticals clears its own partial placement on failure.
	/// </summary>
	private void Undo()
	{
		MekVariant variant = mech.Variant;
		MekVariant source = snapshot;
		variant.Case = source.Case;
		Array.Copy(source.Ammo, variant.Ammo, variant.Ammo.Length);
		Array.Copy(source.Weapons, variant.Weapons, variant.Weapons.Length);
		variant.WalkingSpeed = source.WalkingSpeed;
		variant.RunningSpeed = source.RunningSpeed;
		variant.JumpJets = source.JumpJets;
		variant.Engine = source.Engine;
		variant.EngineRating = source.EngineRating;
		variant.EngineMass = source.EngineMass;
		variant.XlSlots = source.XlSlots;
		variant.MassLessEngine = source.MassLessEngine;
		variant.JumpJetUnitMass = source.JumpJetUnitMass;
		variant.JumpJetMass = source.JumpJetMass;
		variant.HeatSinkType = source.HeatSinkType;
		variant.HeatSinkMass = source.HeatSinkMass;
		variant.ExternalHeatSinks = source.ExternalHeatSinks;
		variant.CaseMass = source.CaseMass;
	}

	/// <summary>
	/// Returns the smallest positive instance number not used by any slot, in any location, in the
	/// group picked by sameGroup. If slots hold 8001 and 8002 it returns 3; if only 8002, it
	/// returns 1. The whole array is rescanned for each candidate.
	/// </summary>
	private int NextNumber(Func<int, bool> sameGroup, Func<int, int> number)
	{
		int i = 0;
		bool found;
		do
		{
			i++;
			found = false;
			foreach (int raw in mech.Variant.Criticals)
			{
				if (sameGroup(raw) && number(raw) == i)
				{
					found = true;
					break;
				}
			}
		}
		while (found);
		return i;
	}

	/// <summary>
	/// Fills empty (0) slots in slot order and is all-or-nothing. For the two Arrow IV groups it
	/// spills into the paired location (1↔4, 3↔5). For example, 5 needed with 3 free in location 1
	/// and 1 free in location 4 places 4 and then clears all of them. A failure always leaves no
	/// slot holding raw.
	/// </summary>
	private bool PlaceCriticals(int location, int raw, int count)
	{
		MekVariant variant = mech.Variant;
		if (raw < 1)
		{
			return false;
		}
		for (int i = 0; count != 0 && i < 12; i++)
		{
			if (variant.Criticals[location, i] == 0)
			{
				variant.Criticals[location, i] = raw;
				count--;
			}
		}
		// Drops the instance number, so 3401 and 3499 both give group 3400.
		int group = raw - raw % 100;
		int counterpart = location == 1 ? 4 : location == 3 ? 5 : location == 4 ? 1 : location == 5 ? 3 : -1;
		if ((group == 3400 || group == 6500) && counterpart >= 0)
		{
			if (count != 0)
			{
				for (int j = 0; count != 0 && j < 12; j++)
				{
					if (variant.Criticals[counterpart, j] == 0)
					{
						variant.Criticals[counterpart, j] = raw;
						count--;
					}
				}
			}
			if (count != 0)
			{
				for (int j = 0; j < 12; j++)
				{
					if (variant.Criticals[location, j] == raw)
					{
						variant.Criticals[location, j] = 0;
					}
					if (variant.Criticals[counterpart, j] == raw)
					{
						variant.Criticals[counterpart, j] = 0;
					}
				}
				return false;
			}
			return true;
		}
		if (count != 0)
		{
			for (int j = 0; j < 12; j++)
			{
				if (variant.Criticals[location, j] == raw)
				{
					variant.Criticals[location, j] = 0;
				}
			}
			return false;
		}
		return true;
	}

	/// <summary>
	/// Places the slots, then in mercenary mode takes one matching item out of inventory and
	/// records it in taken for Revert. Weapons are searched in categories 0, 1, 2 in that order,
	/// and ammo in Game.Ammo. Equipment is matched by its table group: heat sinks 8000 to Id 1 or
	/// 2, 9550 to 5, 8500 to 6, 7000 to 10. Placement still succeeds when no inventory item
	/// matches.
	/// </summary>
	private bool Fit(int location, int raw, int count)
	{
		if (!PlaceCriticals(location, raw, count))
		{
			return false;
		}
		if (!Mercenary)
		{
			return true;
		}
		int kind = MercsItems.KindOf(raw);
		int id = MercsItems.IdOf(kind, raw);
		MercsItem taken = null;
		if (kind == 0)
		{
			foreach (int category in new[] { 0, 1, 2 })
			{
				if (taken == null)
				{
					taken = categories[category].Find(it => it.Id == id);
					if (taken != null)
					{
						categories[category].Remove(taken);
					}
				}
			}
			if (taken != null)
			{
				taken.Kind = 0;
			}
		}
		else if (kind == 1)
		{
			taken = Game.Ammo.Find(it => it.Id == id);
			if (taken != null)
			{
				Game.Ammo.Remove(taken);
				taken.Kind = 1;
			}
		}
		else if (kind == 2 && id >= 0)
		{
			Predicate<MercsItem> match = MercsData.Equipment[id].Item1 switch
			{
				8000 => it => it.Kind == 2 && (it.Id == 1 || it.Id == 2),
				9550 => it => it.Kind == 2 && it.Id == 5,
				8500 => it => it.Kind == 2 && it.Id == 6,
				7000 => it => it.Kind == 2 && it.Id == 10,
				_ => null
			};
			if (match != null && (taken = categories[3].Find(match)) != null)
			{
				categories[3].Remove(taken);
			}
		}
		if (taken != null)
		{
			this.taken.Add(taken);
		}
		return true;
	}

	/// <summary>
	/// Snapshots the variant, builds the raw slot value, applies pre-placement stat changes, checks
	/// location rules, and then fits. Failures show a dialog and call Undo for those stat changes.
	/// Success recomputes the mech and sets Repaired, which Settle treats as "has changes".
	/// </summary>
	private bool AddItem(Row row)
	{
		MekVariant v = mech.Variant;
		int critical = -1;
		Snapshot();
		int raw;
		if (row.Kind == 0)
		{
			critical = MercsMechLab.WeaponCriticals(row.Id);
			// Weapon raw is Id*100 plus a free instance number: Id 12 with no copies fitted gives
			// 1201. 0 means the Weapons array is full.
			raw = AddWeapon(row.Id * 100);
		}
		else if (row.Kind == 1)
		{
			critical = 1;
			// Ammo raw is Id*10000 + 10100 plus an instance number, so Id 3 gives 40101 first;
			// CriticalName maps that back to weapon 3.
			raw = AddAmmo(row.Id * 10000 + 10100);
		}
		else
		{
			critical = row.Id >= 0 && row.Id < MercsMechLab.EquipmentCriticals.Length ? MercsMechLab.EquipmentCriticals[row.Id] : -1;
			switch (row.Id)
			{
				case 0:
					if (assigning)
					{
						return false;
					}
					raw = 7850;
					break;
				case 1:
				case 2:
					raw = 8000;
					break;
				// Upgrade and downgrade convert existing sinks and return immediately, without
				// using a slot or Fit.
				case 3:
					if (v.HeatSinkType != 1)
					{
						ShellDialog.ShowMessage("Heat sinks need no upgrade.#Ok", null);
						return false;
					}
					UpgradeHeatSinks();
					return true;
				case 4:
					if (v.HeatSinkType != 2)
					{
						ShellDialog.ShowMessage("Heat sinks need no downgrade#Ok", null);
						return false;
					}
					DowngradeHeatSinks();
					return true;
				case 5:
					raw = 9550;
					break;
				case 6:
					raw = 8500;
					break;
				case 7:
					if (assigning)
					{
						return false;
					}
					// Ferro-Fibrous and Endo Steel enter assignment mode instead of placing now: 7
					// slots when Repairable is 0, otherwise 14. The user then clicks to place them
					// one at a time.
					return StartAssign(FerroFibrousId, mech.Repairable == 0 ? 7 : 14);
				case 8:
					if (assigning)
					{
						return false;
					}
					return StartAssign(EndoSteelId, mech.Repairable == 0 ? 7 : 14);
				case 9:
					if (assigning)
					{
						return false;
					}
					raw = -1;
					break;
				case 10:
					raw = 7000;
					break;
				default:
					return false;
			}
			// If no heat-sink slot exists yet, the sink type follows the item added (Id 1 gives
			// type 1, Id 2 gives type 2); otherwise a mismatched type is refused. A double sink
			// takes 3 slots, or 2 when Repairable is 0. Mass grows by 100 hundredths (one ton)
			// before placement; Undo restores HeatSinkMass if placement fails.
			if (raw == 8000)
			{
				bool found = false;
				foreach (int existing in v.Criticals)
				{
					if (existing / 100 == 80)
					{
						found = true;
						break;
					}
				}
				if (!found)
				{
					v.HeatSinkType = row.Id == 1 ? 1 : 2;
				}
				if (row.Id == 1)
				{
					if (v.HeatSinkType == 2)
					{
						ShellDialog.ShowMessage("Double heat sinks must first be downgraded.#Ok", null);
						return false;
					}
				}
				else
				{
					if (v.HeatSinkType != 2)
					{
						ShellDialog.ShowMessage("Single heat sinks must first be upgraded.#Ok", null);
						return false;
					}
					critical = 3 - (mech.Repairable != 0 ? 0 : 1);
				}
				v.HeatSinkMass += 100;
				MercsMechLab.UpdateHeatSinks(mech);
				MercsMechLab.UpdateTotals(mech);
				raw = 8000 + NextNumber(r => r / 100 == 80, r => r % 100);
			}
			else if (raw == 7000)
			{
				int[,] array = v.Criticals;
				int upperBound = array.GetUpperBound(0);
				int upperBound2 = array.GetUpperBound(1);
				for (int j = array.GetLowerBound(0); j <= upperBound; j++)
				{
					for (int k = array.GetLowerBound(1); k <= upperBound2; k++)
					{
						if (array[j, k] / 10 == 700)
						{
							ShellDialog.ShowMessage("MASC already present!#Ok", null);
							return false;
						}
					}
				}
				critical = 1;
				v.EquipmentMass = mech.MascSlots * 100;
				v.Masc = 1;
			}
			else if (raw == 8500)
			{
				// Jump jets cannot exceed walking speed. The counter is raised before numbering,
				// and Undo restores JumpJets if placement fails.
				if (v.WalkingSpeed <= v.JumpJets)
				{
					return false;
				}
				v.JumpJets++;
				int ji = NextNumber(r => r / 100 == 85, r => r % 100);
				MercsMechLab.UpdateJumpJets(mech);
				MercsMechLab.UpdateTotals(mech);
				raw = ji + 8500;
			}
			else if (raw == 9550)
			{
				// At most one CASE per location, detected by a slot in 9550–9559. Mass grows by 50
				// only when Repairable is 1, and the instance number comes from the last digit,
				// giving 9551–9559.
				for (int i = 0; i < 12; i++)
				{
					if (v.Criticals[Location, i] / 10 == 955)
					{
						ShellDialog.ShowMessage("Case already present in this piece.#Ok", null);
						return false;
					}
					mech.LocationFlags[Location] |= 256;
				}
				v.Case = 1;
				if (mech.Repairable == 1)
				{
					v.CaseMass += 50;
				}
				MercsMechLab.UpdateTotals(mech);
				raw = 9550 + NextNumber(r => r / 10 == 955, r => r % 10);
			}
		}
		if (raw == 0)
		{
			ShellDialog.ShowMessage("Insufficient criticals|for item placement.#Ok", null);
			Undo();
			return false;
		}
		// Jump jets are refused in locations 0, 4 and 5, and Arrow IV groups are allowed only in
		// locations 1, 3, 4 and 5, before any slot is written.
		int location = Location;
		if (location >= 0)
		{
			int group = raw - raw % 100;
			if (group == 8500 && location is 0 or 4 or 5)
			{
				ShellDialog.ShowMessage("Jump Jets may only|be assigned to torso|or leg sections.#Ok", null);
				Undo();
				return false;
			}
			bool arrow = location is 1 or 3 or 4 or 5;
			if (group == 3400 && !arrow)
			{
				ShellDialog.ShowMessage("Arrow IV (C) may only|be assigned to left/right torso|or arm sections.#Ok", null);
				Array.Copy(snapshot.Ammo, v.Ammo, v.Ammo.Length);
				Array.Copy(snapshot.Weapons, v.Weapons, v.Weapons.Length);
				return false;
			}
			if (group == 6500 && !arrow)
			{
				ShellDialog.ShowMessage("Arrow IV may only|be assigned to left/right torso|or arm sections|#Ok", null);
				Undo();
				return false;
			}
			if (!Fit(location, raw, critical))
			{
				ShellDialog.ShowMessage("Insufficient criticals|for item placement.#Ok", null);
				Undo();
				return false;
			}
		}
		MercsMechLab.Recompute(mech);
		mech.Repaired = true;
		return true;
	}

	private int AddWeapon(int group)
	{
		// Numbers instances per weapon type, counting only weapon-range slots (1–6999) in the same
		// hundred block.
		int number = NextNumber(r => r > 0 && r < 7000 && r / 100 == group / 100, r => r % 100);
		int raw = group + number;
		int[] weapons = mech.Variant.Weapons;
		for (int i = 0; i < weapons.Length; i++)
		{
			if (weapons[i] == -1)
			{
				weapons[i] = raw;
				mech.WeaponFlags[i] = -1;
				return raw;
			}
		}
		return 0;
	}

	private int AddAmmo(int group)
	{
		// Matches slots in the same hundred block as group. With group 40100, slot 40101 gives
		// (10000-40101)/100 = -301, the same as the group's -301, while weapon slots give positive
		// values and never match.
		int number = NextNumber(r => (10000 - r) / 100 == (10000 - group) / 100, r => r % 100);
		int raw = group + number;
		int[] ammo = mech.Variant.Ammo;
		for (int i = 0; i < ammo.Length; i++)
		{
			if (ammo[i] == -1)
			{
				// Caps each ammo type at 20 instances; instance 21 returns 0 and AddItem reports
				// it as insufficient criticals.
				if (raw % 100 > 20)
				{
					return 0;
				}
				ammo[i] = raw;
				return raw;
			}
		}
		return 0;
	}

	/// <summary>
	/// Clears every heat-sink slot and switches the type to 2. For each cleared slot it adds one
	/// equipment Id 2 item to categories[3] and returned, so Revert can take them back out.
	/// </summary>
	private void UpgradeHeatSinks()
	{
		MekVariant v = mech.Variant;
		int upgraded = 0;
		for (int location = 0; location < 8; location++)
		{
			for (int slot = 0; slot < 12; slot++)
			{
				if (v.Criticals[location, slot] / 100 == 80)
				{
					upgraded++;
					v.Criticals[location, slot] = 0;
				}
			}
		}
		v.HeatSinkType = 2;
		mech.Repaired = true;
		for (; upgraded > 0; upgraded--)
		{
			MercsItem item = new MercsItem
			{
				Id = 2,
				Kind = 2,
				Price = MercsData.Equipment[2].Item3,
				Field0A = -1,
				Field0E = -1,
				Field12 = -1
			};
			categories[3].Add(item);
			returned.Add(item);
		}
		ShellDialog.ShowMessage("Upgraded heat sinks have been placed in inventory#Ok", null);
	}

	/// <summary>
	/// For each heat-sink slot, clears every other slot with the same instance number, shrinking
	/// each multi-slot sink to the first slot found in scan order. For example, 8001 in three slots
	/// leaves one and counts 2 removed. The type changes only when something was removed.
	/// </summary>
	private void DowngradeHeatSinks()
	{
		MekVariant v = mech.Variant;
		int removed = 0;
		for (int location = 0; location < 8; location++)
		{
			for (int slot = 0; slot < 12; slot++)
			{
				int raw = v.Criticals[location, slot];
				if (raw / 100 != 80)
				{
					continue;
				}
				for (int l2 = 0; l2 < 8; l2++)
				{
					for (int s2 = 0; s2 < 12; s2++)
					{
						if (location == l2 && s2 == slot)
						{
							continue;
						}
						if (v.Criticals[l2, s2] / 100 == 80 && v.Criticals[l2, s2] % 100 == raw % 100)
						{
							v.Criticals[l2, s2] = 0;
							removed++;
						}
					}
				}
			}
		}
		if (removed == 0)
		{
			ShellDialog.ShowMessage("No Heat sinks to downgrade.#Ok", null);
			return;
		}
		ShellDialog.ShowMessage("Heat sinks have been downgraded#Ok", null);
		v.HeatSinkType = 1;
	}

	/// <summary>
	/// Counts empty slots over all eight locations. If enough are free, it closes the other panels
	/// and starts assignment with count slots left to place.
	/// </summary>
	private bool StartAssign(int id, int count)
	{
		int free = 0;
		int[,] array = mech.Variant.Criticals;
		int upperBound = array.GetUpperBound(0);
		int upperBound2 = array.GetUpperBound(1);
		for (int i = array.GetLowerBound(0); i <= upperBound; i++)
		{
			for (int j = array.GetLowerBound(1); j <= upperBound2; j++)
			{
				if (array[i, j] == 0)
				{
					free++;
				}
			}
		}
		if (free < count)
		{
			ShellDialog.ShowMessage("Not enough free criticals on mech#Ok", null);
			return false;
		}
		enginePanel = false;
		armorPanel = false;
		assigning = true;
		assignId = id;
		assignLeft = count;
		return true;
	}

	/// <summary>
	/// Writes assignId into the first empty slot of the selected location. When the last slot is
	/// placed, assignment ends, the mech is recomputed and the EndoSteel or FerroFibrous flag is
	/// set.
	/// </summary>
	private void AssignOne()
	{
		if (assignLeft < 1)
		{
			return;
		}
		for (int i = 0; i < 12; i++)
		{
			if (mech.Variant.Criticals[Location, i] == 0)
			{
				mech.Variant.Criticals[Location, i] = assignId;
				assignLeft--;
				select?.Start();
				if (assignLeft < 1)
				{
					assigning = false;
					MercsMechLab.Recompute(mech);
					if (assignId == 9000)
					{
						mech.Variant.EndoSteel = 1;
					}
					else
					{
						mech.Variant.FerroFibrous = 1;
					}
				}
				return;
			}
		}
		ShellDialog.ShowMessage("Insufficient criticals|for item placement.#Ok", null);
	}

	/// <summary>
	/// Removes every slot holding this exact value in all locations, then returns the matching item
	/// to inventory and records it in returned. Values in 7300–7999, such as the 7850 slots
	/// ToggleXl writes, are refused. Endo Steel / Ferro-Fibrous are handled separately and produce
	/// no inventory item.
	/// </summary>
	private void RemoveItem(int raw)
	{
		MekVariant v = mech.Variant;
		int group = raw / 100 * 100;
		if (group > 7299 && group < 8000)
		{
			ShellDialog.ShowMessage("Selected critical|can not be removed.#Ok", null);
			return;
		}
		if (raw <= 0)
		{
			return;
		}
		int kind = MercsItems.KindOf(raw);
		int id = MercsItems.IdOf(kind, raw);
		if (kind == 2 && id >= 0)
		{
			int gid = MercsData.Equipment[id].Item1;
			if (gid == 9000 || gid == 9500)
			{
				// Outside assignment, the whole structure is cleared at once: every slot in the
				// same ten-block, such as 9000–9009, plus its flag. During assignment only one
				// slot in this location is cleared, and it goes back to assignLeft.
				if (!assigning)
				{
					for (int i = 0; i < 8; i++)
					{
						for (int j = 0; j < 12; j++)
						{
							if (v.Criticals[i, j] / 10 == gid / 10)
							{
								v.Criticals[i, j] = 0;
							}
						}
					}
					if (gid == 9000)
					{
						v.EndoSteel = 0;
					}
					else
					{
						v.FerroFibrous = 0;
					}
					MercsMechLab.UpdateTotals(mech);
				}
				else
				{
					for (int j = 0; j < 12; j++)
					{
						if (v.Criticals[Location, j] == gid)
						{
							v.Criticals[Location, j] = 0;
							assignLeft++;
							break;
						}
					}
				}
				return;
			}
		}
		int removed = 0;
		for (int i = 0; i < 8; i++)
		{
			for (int j = 0; j < 12; j++)
			{
				if (v.Criticals[i, j] == raw)
				{
					v.Criticals[i, j] = 0;
					removed++;
				}
			}
		}
		if (removed == 0)
		{
			return;
		}
		// MASC slots are 7000–7009; removing one resets the MASC flag and equipment mass.
		if (raw / 10 == 700)
		{
			v.Masc = 0;
			v.EquipmentMass = 0;
			MercsMechLab.UpdateTotals(mech);
		}
		MercsItem item;
		if (kind == 0)
		{
			for (int i = 0; i < v.Weapons.Length; i++)
			{
				if (v.Weapons[i] == raw)
				{
					v.Weapons[i] = -1;
					mech.WeaponFlags[i] = -1;
				}
			}
			MercsMechLab.UpdateWeaponMass(mech);
			MercsMechLab.UpdateAmmoMass(mech);
			MercsMechLab.UpdateTotals(mech);
			item = new MercsItem
			{
				Id = id,
				Kind = 0,
				Field0A = -1,
				Field0E = -1,
				Field12 = 100
			};
			MercsItems.SetWeaponPrice(item);
			Place(item, categories);
		}
		else if (kind == 1)
		{
			for (int i = 0; i < v.Ammo.Length; i++)
			{
				if (v.Ammo[i] == raw)
				{
					v.Ammo[i] = -1;
				}
			}
			MercsMechLab.UpdateWeaponMass(mech);
			MercsMechLab.UpdateAmmoMass(mech);
			MercsMechLab.UpdateTotals(mech);
			item = new MercsItem
			{
				Id = id,
				Kind = 1,
				Field0E = 1,
				Field12 = -1,
				Field16 = 100
			};
			MercsItems.SetAmmoPrice(item);
			Game.Ammo.Add(item);
		}
		else if (kind == 2 && id >= 0)
		{
			int gid = MercsData.Equipment[id].Item1;
			item = new MercsItem
			{
				Kind = 2,
				Field0A = -1,
				Field0E = -1,
				Field12 = -1
			};
			if (gid == 8000)
			{
				// A returned heat sink takes the Id of the mech's current sink type, and its mass
				// is reversed.
				item.Id = v.HeatSinkType == 2 ? 2 : 1;
				v.HeatSinkMass -= 100;
				MercsMechLab.UpdateHeatSinks(mech);
				MercsMechLab.UpdateTotals(mech);
			}
			else if (gid == 7000)
			{
				item.Id = 10;
			}
			else if (gid == 8500)
			{
				item.Id = 6;
				if (v.JumpJets != 0)
				{
					v.JumpJets--;
				}
				MercsMechLab.UpdateJumpJets(mech);
				MercsMechLab.UpdateTotals(mech);
			}
			else if (gid == 9550 || raw / 10 == 955)
			{
				item.Id = 5;
				if (mech.Repairable == 1)
				{
					v.CaseMass -= 50;
					// Clears bit 256, the same bit AddItem sets on a location when CASE is added.
					mech.LocationFlags[Location] &= 0xFEFF;
				}
				MercsMechLab.UpdateTotals(mech);
			}
			else
			{
				return;
			}
			MercsItems.SetEquipmentPrice(item);
			categories[3].Add(item);
		}
		else
		{
			return;
		}
		returned.Add(item);
	}

	/// <summary>
	/// Reads "Yes" while DamperRemoved is 0. ToggleDamper flips it between 0 and 1.
	/// </summary>
	private string DamperText => mech.Variant.DamperRemoved == 0 ? "Yes" : "No";

	private void ToggleDamper()
	{
		mech.Variant.DamperRemoved ^= 1;
		MercsMechLab.UpdateTotals(mech);
		mech.Repaired = true;
	}

	/// <summary>
	/// Switching to XL adds 10000 to Engine and fills slots 0–2 of locations 3 and 1 with 7850. Any
	/// item already there is removed and returned to inventory first. Switching back subtracts
	/// 10000 and clears every 7850 slot in those two locations.
	/// </summary>
	private void ToggleXl()
	{
		MekVariant v = mech.Variant;
		if (v.Engine < 10000)
		{
			v.Engine += 10000;
			foreach (int location in new[] { 3, 1 })
			{
				for (int slot = 0; slot < 3; slot++)
				{
					if (v.Criticals[location, slot] > 0)
					{
						RemoveItem(v.Criticals[location, slot]);
					}
					v.Criticals[location, slot] = 7850;
				}
			}
		}
		else
		{
			v.Engine -= 10000;
			for (int i = 0; i < 12; i++)
			{
				if (v.Criticals[1, i] == 7850)
				{
					v.Criticals[1, i] = 0;
				}
				if (v.Criticals[3, i] == 7850)
				{
					v.Criticals[3, i] = 0;
				}
			}
		}
		MercsMechLab.UpdateEngine(mech);
		MercsMechLab.UpdateTotals(mech);
		mech.Repaired = true;
	}

	/// <summary>
	/// The engine index comes from rating = walking speed × tons. For example, a 50-ton mech
	/// (MaxMass 5000) going from walk 4 to 5 gives ((5*50*5)+4)/5 = 250 and index (250-10)/5 = 48.
	/// Ratings outside 10–400 are ignored, and the XL offset is kept.
	/// </summary>
	private void ChangeSpeed(int step)
	{
		MekVariant v = mech.Variant;
		if (step < 0 && v.WalkingSpeed == 0)
		{
			return;
		}
		int tmp = ((v.WalkingSpeed + step) * (v.MaxMass / 100) * 5 + 4) / 5;
		if (tmp < 10 || tmp > 400)
		{
			return;
		}
		int engine = (tmp - 10) / 5;
		if (v.Engine > 9999)
		{
			engine += 10000;
		}
		v.Engine = engine;
		MercsMechLab.UpdateEngine(mech);
		MercsMechLab.UpdateHeatSinks(mech);
		MercsMechLab.UpdateJumpJets(mech);
		MercsMechLab.UpdateTotals(mech);
		mech.Repaired = true;
	}

	/// <summary>
	/// Every armor edit ends here, refreshing damage scales, marking the mech changed and redrawing
	/// the part highlight.
	/// </summary>
	private void ArmorChanged()
	{
		MercsMechLab.UpdateDamageScales(mech);
		mech.Repaired = true;
		ShowLocation(false);
	}

	/// <summary>
	/// While unallocated points remain, adds one point up to MaxArmor (front plus rear when a rear
	/// exists). A full location instead moves one point from rear to front: with max 20, front 15
	/// and rear 5, it becomes 16/5→16/4. Once every point is allocated, it only moves points from
	/// rear.
	/// </summary>
	private void FrontUp()
	{
		MekVariant v = mech.Variant;
		MekVariant.ArmorLocation location = v.Armor[Location];
		if (v.ArmorAllocated < v.ArmorFactor)
		{
			if (location.Rear < 0)
			{
				if (location.Front < location.MaxArmor)
				{
					location.Front++;
					v.ArmorAllocated++;
				}
			}
			else if (location.Rear + location.Front < location.MaxArmor)
			{
				location.Front++;
				v.ArmorAllocated++;
			}
			else if (location.Rear != 0)
			{
				location.Front++;
				location.Rear--;
			}
		}
		else if (location.Rear >= 1)
		{
			location.Front++;
			location.Rear--;
		}
		ArmorChanged();
	}

	/// <summary>
	/// Mirror of FrontUp. Locations with no rear armor (negative Rear) are left alone.
	/// </summary>
	private void RearUp()
	{
		MekVariant v = mech.Variant;
		MekVariant.ArmorLocation location = v.Armor[Location];
		if (location.Rear < 0)
		{
			return;
		}
		if (v.ArmorAllocated < v.ArmorFactor)
		{
			if (location.Rear + location.Front < location.MaxArmor)
			{
				location.Rear++;
				v.ArmorAllocated++;
			}
			else if (location.Front != 0)
			{
				location.Front--;
				location.Rear++;
			}
		}
		else if (location.Front >= 1)
		{
			location.Front--;
			location.Rear++;
		}
		ArmorChanged();
	}

	/// <summary>
	/// Each point taken off returns to the unallocated pool through ArmorAllocated.
	/// </summary>
	private void FrontDown()
	{
		MekVariant.ArmorLocation location = mech.Variant.Armor[Location];
		if (location.Front > 0)
		{
			location.Front--;
			mech.Variant.ArmorAllocated--;
		}
		ArmorChanged();
	}

	private void RearDown()
	{
		MekVariant.ArmorLocation location = mech.Variant.Armor[Location];
		if (location.Rear > 0)
		{
			location.Rear--;
			mech.Variant.ArmorAllocated--;
		}
		ArmorChanged();
	}

	/// <summary>
	/// Steps are in hundredths, so 50 is half a ton. A decrease is skipped only when armor mass is
	/// exactly 0; UpdateArmor then recomputes from the new mass.
	/// </summary>
	private void ArmorMass(int step)
	{
		MekVariant v = mech.Variant;
		if (step > 0 || v.ArmorMass != 0)
		{
			v.ArmorMass += step;
		}
		MercsMechLab.UpdateArmor(mech);
		MercsMechLab.UpdateTotals(mech);
		ArmorChanged();
	}

	/// <summary>
	/// Copies backup again, so backup stays usable for later reverts, and keeps the current
	/// location selection. Items in taken go back to inventory and items in returned are removed
	/// from it. The lists themselves are cleared later by Settle's finish callback.
	/// </summary>
	private void Revert()
	{
		int location = mech.Variant.SelectedLocation;
		MercsMech fresh = backup.Copy();
		mech.Variant = fresh.Variant;
		mech.WeaponFlags = fresh.WeaponFlags;
		mech.LocationFlags = fresh.LocationFlags;
		mech.Variant.SelectedLocation = location;
		mech.Repaired = false;
		foreach (MercsItem item in taken)
		{
			if (item.Kind == 1)
			{
				Game.Ammo.Add(item);
			}
			else if (item.Kind == 0 || item.Kind == 2)
			{
				Place(item, categories);
			}
			else
			{
				ShellDialog.ShowMessage("Unknown item flag#Ok", null);
			}
		}
		foreach (MercsItem item in returned)
		{
			if (item.Kind == 1)
			{
				Game.Ammo.Remove(item);
			}
			else
			{
				foreach (List<MercsItem> category in categories)
				{
					category.Remove(item);
				}
			}
		}
	}

	/// <summary>
	/// Replaces the pristine entry with the same Id by a copy of the current mech. Damaged compares
	/// against this copy from then on.
	/// </summary>
	private void Commit()
	{
		MercsGame game = Game;
		MercsMech existing = MercsMechs.Find(game.PristineMechs, mech.Id);
		if (existing != null)
		{
			game.PristineMechs.Remove(existing);
		}
		MercsMech copy = mech.Copy();
		game.PristineMechs.Add(copy);
		mech.Field814 = 1;
		copy.Field814 = 1;
	}

	/// <summary>
	/// Calls done(true) at once when nothing changed. Otherwise it asks for confirmation and sets
	/// busy so Tick ignores input meanwhile. An answer of 1 reverts. Accepting is refused with
	/// done(false), keeping the edits, if the mech is over its maximum tonnage. In mode 1 the cost
	/// is checked and deducted after the OK; mode 0 commits free; other modes finish without
	/// committing.
	/// </summary>
	private void Settle(Action<bool> done)
	{
		Draw();
		if (!mech.Repaired)
		{
			done(true);
			return;
		}
		busy = true;
		ShellDialog.ShowMessage("Accept customizations?#Yes|No", delegate(int answer)
		{
			// A successful finish clears taken and returned, so a later Revert on the next mech
			// cannot move these items again.
			Action<bool> finish = delegate(bool ok)
			{
				if (ok)
				{
					taken.Clear();
					returned.Clear();
				}
				busy = false;
				done(ok);
			};
			if (answer == 1)
			{
				click?.Start();
				Revert();
				finish(true);
				return;
			}
			MercsMechLab.Recompute(mech);
			MekVariant v = mech.Variant;
			if (v.MaxMass < v.UsedMass)
			{
				busy = false;
				ShellDialog.ShowMessage("Mech exceeds|Defined Maximum Tonnage.#Ok", delegate
				{
					done(false);
				});
				return;
			}
			MercsGame game = Game;
			if (game.Mode == 1)
			{
				int cost = MercsMechLab.Cost(mech, backup);
				if (game.Funds < cost)
				{
					// An answer of 0 reverts and ends as success; any other answer keeps the edits
					// and reports failure, so the caller stays on this mech.
					ShellDialog.ShowMessage("Insufficient Funds!|Undo customizations?#Yes|No", delegate(int undo)
					{
						click?.Start();
						if (undo != 0)
						{
							busy = false;
							done(false);
						}
						else
						{
							Revert();
							finish(true);
						}
					});
					return;
				}
				acceptSound?.Start();
				Commit();
				ShellDialog.ShowMessage("Customization cost " + MercsFunds.Format(cost) + " CBills#Ok", delegate
				{
					game.Funds -= cost;
					game.InProgress = true;
					mech.Repaired = false;
					finish(true);
				});
			}
			else
			{
				if (game.Mode == 0)
				{
					acceptSound?.Start();
					Commit();
					game.InProgress = true;
					mech.Repaired = false;
				}
				finish(true);
			}
		});
	}

	/// <summary>
	/// List rows start one row below the header at 92. With RowHeight 10, row 0 spans y 102–111, so
	/// y 105 returns 0. Returns -1 outside x 460–615 or when no row is hit.
	/// </summary>
	private int ListRowAt(int x, int y)
	{
		if (font == null || x < 460 || x >= 616)
		{
			return -1;
		}
		for (int i = 0; i < rows.Count; i++)
		{
			int top = 92 + RowHeight * (i + 1);
			if (y >= top && y < top + RowHeight)
			{
				return i;
			}
		}
		return -1;
	}

	/// <summary>
	/// Returns -1 for the location header (which cycles the location in Tick), -2 for no hit, or
	/// the slot index. Slots hidden on six-slot locations are filtered out by Tick, not here.
	/// </summary>
	private int CritRowAt(int x, int y)
	{
		if (font == null || x < 255 || x >= 355)
		{
			return -2;
		}
		if (y >= 90 && y < 90 + RowHeight)
		{
			return -1;
		}
		for (int i = 0; i < 12; i++)
		{
			if (y >= CritRowTop(i) && y < CritRowTop(i) + RowHeight)
			{
				return i;
			}
		}
		return -2;
	}

	private bool Inside(int x, int y, int left, int top, string text)
	{
		return font != null && x >= left && x < left + font.TextWidth(text) && y >= top && y < top + RowHeight;
	}

	/// <summary>
	/// Returns true when a click was used by the open panel. Assignment rows use the width of the
	/// longer label for both material names. The four armor arrow boxes are fixed 30×34 rectangles
	/// next to the front and rear values.
	/// </summary>
	private bool PanelClick(int x, int y)
	{
		if (assigning)
		{
			for (int i = 0; i < assignLeft; i++)
			{
				if (Inside(x, y, 460, AssignRowTop(i), "Ferro-Fibrous (1)"))
				{
					AssignOne();
					return true;
				}
			}
			return false;
		}
		if (enginePanel)
		{
			if (Inside(x, y, 560, EngineRowTop(2), mech.Variant.Engine < 10000 ? "Std" : "XL"))
			{
				ToggleXl();
				return true;
			}
			if (GameplayOptions.MoonBunnyEdition && Inside(x, y, 560, EngineRowTop(7), DamperText))
			{
				ToggleDamper();
				return true;
			}
			// These positions match where DrawEngine puts labels 7 and 8, one row below their
			// EngineRowTop.
			if (Inside(x, y, 460, EngineRowTop(7) + RowHeight + 1, "FASTER"))
			{
				ChangeSpeed(1);
				return true;
			}
			if (Inside(x, y, 460, EngineRowTop(8) + RowHeight + 1, "SLOWER"))
			{
				ChangeSpeed(-1);
				return true;
			}
		}
		if (armorPanel)
		{
			if (Inside(x, y, 460, ArmorRowTop(5), "ADD"))
			{
				ArmorMass(50);
				return true;
			}
			if (Inside(x, y, 460, ArmorRowTop(6), "DELETE"))
			{
				ArmorMass(-50);
				return true;
			}
			if (x >= 567 && x < 597 && y >= 324 && y < 358)
			{
				FrontUp();
				return true;
			}
			if (x >= 597 && x < 627 && y >= 324 && y < 358)
			{
				RearUp();
				return true;
			}
			if (x >= 567 && x < 597 && y >= 358 && y < 392)
			{
				FrontDown();
				return true;
			}
			if (x >= 597 && x < 627 && y >= 358 && y < 392)
			{
				RearDown();
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// The armor panel shares the critical-selection flags, so they are cleared only when that
	/// panel closes.
	/// </summary>
	private void ClosePanels()
	{
		enginePanel = false;
		if (armorPanel)
		{
			Array.Clear(critSelected, 0, 12);
		}
		armorPanel = false;
	}

	/// <summary>
	/// Refuses destroyed locations (Internal 0) and requires a selected row. Equipment Id 0 opens
	/// the engine panel and Id 9 the armor panel; everything else is fitted. The tab is then
	/// rebuilt because inventory counts may have changed.
	/// </summary>
	private void Add()
	{
		if (mech.Variant.Armor[Location].Internal == 0)
		{
			ShellDialog.ShowMessage("Cannot add items to|destroyed piece!#Ok", null);
			return;
		}
		if (selectedRow < 0 || selectedRow >= rows.Count)
		{
			ShellDialog.ShowMessage("Select item to add first#Ok", null);
			return;
		}
		Row row = rows[selectedRow];
		if (tab == 3 && row.Id == 0)
		{
			armorPanel = false;
			assigning = false;
			enginePanel = true;
		}
		else if (tab == 3 && row.Id == 9)
		{
			enginePanel = false;
			armorPanel = true;
		}
		else
		{
			ClosePanels();
			AddItem(row);
		}
		MercsMechLab.Recompute(mech);
		ShowTab(tab);
	}

	private void Remove()
	{
		// All flagged slots hold the same value, so the first flagged one identifies the item, and
		// RemoveItem clears all its slots.
		int slot = Array.IndexOf(critSelected, true);
		if (slot < 0 || mech.Variant.Criticals[Location, slot] < 1)
		{
			ShellDialog.ShowMessage("Select critical to remove first#Ok", null);
			return;
		}
		RemoveItem(mech.Variant.Criticals[Location, slot]);
		mech.Repaired = true;
		Array.Clear(critSelected, 0, 12);
		MercsMechLab.Recompute(mech);
		ShowTab(tab);
	}

	/// <summary>
	/// Settle runs first. On success the index moves, wrapping so that 0 with step -1 goes to the
	/// last mech, and a fresh backup is taken. On failure the same mech is shown again and its old
	/// backup is kept, so its edits are still priced and revertible against the original.
	/// </summary>
	private void SwitchMech(int step)
	{
		Settle(delegate(bool ok)
		{
			MercsGame game = Game;
			if (ok)
			{
				index += step;
				if (index < 0)
				{
					index = game.Mechs.Count - 1;
				}
				if (index >= game.Mechs.Count)
				{
					index = 0;
				}
			}
			ClosePanels();
			assigning = false;
			mech = game.Mechs[index];
			if (mech.Variant.SelectedLocation < 0 || mech.Variant.SelectedLocation > 7)
			{
				mech.Variant.SelectedLocation = 0;
			}
			ShowParts();
			MercsMechLab.Recompute(mech);
			ShowLocation(false);
			if (ok)
			{
				backup = mech.Copy();
			}
			Array.Clear(critSelected, 0, 12);
			ShowTab(tab);
			Draw();
			ShellVideo.SetFrame(step < 0 ? previous : next, 0);
			if (game.Mode == 1 && Damaged(mech))
			{
				ShellDialog.ShowMessage("Warning: Customizing prevents future repairs.#Ok", null);
			}
		});
	}

	/// <summary>
	/// The name is hidden so the editor draws alone, and busy blocks Tick until the editor reports
	/// back. Result 1 accepts, and the new name is also copied into the pristine entry so it is not
	/// lost.
	/// </summary>
	private void Rename()
	{
		nameHidden = true;
		Draw();
		busy = true;
		ShellTextEdit.Begin(Shell, nameFont, 27, 63, mech.Variant.VariantName, MercsShell.Colors(17), 18, 197, delegate(int result, string text)
		{
			busy = false;
			if (result == 1)
			{
				mech.Variant.VariantName = text;
				mech.Field814 = 1;
				MercsMech pristine = MercsMechs.Find(Game.PristineMechs, mech.Id);
				if (pristine != null)
				{
					pristine.Variant.VariantName = text;
					pristine.Field814 = 1;
				}
			}
			nameHidden = false;
			Draw();
		});
	}

	/// <summary>
	/// A click is tried in priority order: panel, item list, critical list, then menu buttons. The
	/// first handler that uses it redraws and returns. Field23BA triggers a Settle outside Instant
	/// mode before any input is read.
	/// </summary>
	protected override void Tick(float deltaTime)
	{
		if (busy || Menu == null || mech == null)
		{
			return;
		}
		MercsGame game = Game;
		if (game.Field23BA && !Instant)
		{
			game.Field23BA = false;
			Settle(delegate(bool ok)
			{
				if (!ok)
				{
					ShellVideo.SetFrame(exit, 0);
				}
			});
			return;
		}
		// Hit is read before the click check so the returned code reflects this frame's pointer.
		int hit = Hit();
		if (!Clicked)
		{
			return;
		}
		int mouseX = Shell.Mouse.X;
		int mouseY = Shell.Mouse.Y;
		bool doubleClicked = Shell.Mouse.DoubleClicked;
		if (PanelClick(mouseX, mouseY))
		{
			Draw();
			return;
		}
		int row = ListRowAt(mouseX, mouseY);
		if (!assigning && row >= 0)
		{
			if (!armorPanel)
			{
				Array.Clear(critSelected, 0, 12);
			}
			// Selecting equipment rows with Id 9 or above keeps open panels, so the armor panel
			// stays up while its own row is chosen.
			if (tab != 3 || rows[row].Id < 9)
			{
				ClosePanelsForList();
			}
			selectedRow = row;
			select?.Start();
			if (doubleClicked)
			{
				Add();
			}
			Draw();
			return;
		}
		if (!armorPanel)
		{
			int critical = CritRowAt(mouseX, mouseY);
			// Clicking the location header cycles through locations 0–7, going from 7 back to 0.
			if (critical == -1)
			{
				Array.Clear(critSelected, 0, 12);
				mech.Variant.SelectedLocation = (Location + 1) % 8;
				ShowLocation(true);
				Draw();
				return;
			}
			// Clicking a slot selects every slot holding the same item and clears the list
			// selection; a double click removes that item.
			if (critical >= 0 && (critical <= 5 || !SixSlots(Location)))
			{
				selectedRow = -1;
				int raw = mech.Variant.Criticals[Location, critical];
				if (raw > 0)
				{
					Array.Clear(critSelected, 0, 12);
					for (int i = 0; i < 12; i++)
					{
						if (mech.Variant.Criticals[Location, i] == raw)
						{
							critSelected[i] = true;
						}
					}
					select?.Start();
				}
				if (doubleClicked)
				{
					Remove();
				}
				Draw();
				return;
			}
		}
		switch (hit)
		{
			case ExitButton:
				ShellVideo.SetFrame(exit, 1);
				exitSound?.Start();
				Action leave = delegate
				{
					if (game.Mode == 0)
					{
						Go(49206);
					}
					else if (game.Mode == 1)
					{
						Go(49202);
					}
					else
					{
						MercsMechs.Write(mech);
						Go(49193);
					}
				};
				// Instant mode skips confirmation and writes the mech before leaving. Other modes
				// leave only after a successful Settle and otherwise reset the exit button frame.
				if (Instant)
				{
					leave();
				}
				else
				{
					Settle(delegate(bool ok)
					{
						if (ok)
						{
							leave();
						}
						else
						{
							ShellVideo.SetFrame(exit, 0);
						}
					});
				}
				break;
			case 2:
			case 3:
			case 4:
			case 5:
			case 6:
			{
				// Tab hit codes 2–6 map to tabs 0–4. Switching to the equipment tab keeps any open
				// panel, since its rows can open them.
				int which = hit - 2;
				foreach (int id in tabs)
				{
					ShellVideo.SetFrame(id, 0);
				}
				ShellVideo.SetFrame(tabs[which], 1);
				click?.Start();
				if (which != 3)
				{
					ClosePanels();
				}
				ShowTab(which);
				Draw();
				break;
			}
			case PreviousButton:
			case NextButton:
				if (!Instant && game.Mechs.Count != 1)
				{
					ShellVideo.SetFrame(hit == PreviousButton ? previous : next, 1);
					click?.Start();
					SwitchMech(hit == PreviousButton ? -1 : 1);
				}
				break;
			case 9:
				click?.Start();
				ShellVideo.SetFrame(remove, 1);
				Remove();
				ShellVideo.SetFrame(remove, 0);
				Draw();
				break;
			case 10:
				click?.Start();
				ShellVideo.SetFrame(add, 1);
				Add();
				ShellVideo.SetFrame(add, 0);
				Draw();
				break;
			case 20:
			case 21:
				// Reloads the inventory for Inner Sphere (20, flag 1) or Clan (21, flag 0). Split
				// recreates the category lists, so the armor pseudo item is added again.
				if (Instant)
				{
					ShellVideo.SetFrame(innerSphere, hit == 20 ? 1 : 0);
					ShellVideo.SetFrame(clan, hit == 21 ? 1 : 0);
					InstantInventory(hit == 20 ? 1 : 0);
					categories[3].Add(new MercsItem
					{
						Id = 9,
						Kind = 2
					});
					click?.Start();
					ShowTab(tab);
					Draw();
				}
				break;
			case 22:
				Rename();
				break;
			default:
				if (hit >= 12 && hit <= 19)
				{
					mech.Variant.SelectedLocation = HotspotLocations[hit - 12];
					ShowLocation(true);
					if (!armorPanel)
					{
						Array.Clear(critSelected, 0, 12);
					}
					Draw();
				}
				break;
		}
	}

	/// <summary>
	/// Unlike ClosePanels, this leaves critSelected alone; the list-click path clears it separately
	/// when the armor panel is closed.
	/// </summary>
	private void ClosePanelsForList()
	{
		enginePanel = false;
		armorPanel = false;
	}

	/// <summary>
	/// categories[0] is set only once Split has run. If Open stopped early, there is nothing to
	/// merge back.
	/// </summary>
	protected override void OnClose()
	{
		if (categories[0] != null)
		{
			Merge(Game);
		}
		MercsFunds.Clear(texts);
	}

	/// <summary>
	/// One line of the item list: an Id, how many items share it, the first item's price, and the
	/// Row.Kind AddItem uses to choose weapon, ammo or equipment handling.
	/// </summary>
	private sealed class Row
	{
		public int Id;
		public int Count;
		public int Price;
		public int Kind;
	}
}
