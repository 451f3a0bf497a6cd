/*
 * Saves and loads a MercsGame in one of ten slot files, and runs the screen where the player picks
 * a slot, names it and saves or loads. MercsSaveGame writes an 8-byte signature and then walks the
 * game by reflection, storing each instance field by name with its byte length. Read can therefore
 * skip names the type no longer has, and fields absent from the file keep their defaults.
 * MercsSaveScreen peeks every slot once when it opens so it can show the names. On Load it
 * installs the read game as MercsGame.Current and goes to the game's stored CurrentScreen; on Save
 * it writes the current game and then leaves to Quit, the main menu, or the screen it came from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

public static class MercsSaveGame
{
    /// <summary>
    /// Slot numbers run from 0 to Slots - 1, and Path turns each into its own file name, e.g. slot
    /// 3 into mersave3.sav; the screen keeps one Slot entry and one button row per number.
    /// </summary>
    public const int Slots = 10;
    /// <summary>Fixed 8-byte signature at the start of every save.</summary>
    const string Magic = "MKMERCS1";

    public static string Path(int slot) => GameFiles.SimFile("mersave" + slot + ".sav");

    /// <summary>
    /// Returns false only when writing the file fails with an IO or access error; other exceptions
    /// propagate once the finally block has put the screen fields back.
    /// </summary>
    public static bool Save(int slot, MercsGame game)
    {
        // While the game is written, CurrentScreen is swapped for PreviousScreen and InProgress is
        // cleared. The file therefore records the screen the save screen was opened from, which
        // Dispatch stores in PreviousScreen for SaveLoad, and a loaded game resumes there.
        var previousScreen = game.PreviousScreen;
        var currentScreen = game.CurrentScreen;
        var inProgress = game.InProgress;
        game.CurrentScreen = previousScreen;
        game.InProgress = false;
        try
        {
            // The whole save is built in memory and written with one call, so an exception while
            // serializing leaves the slot's existing file untouched.
            using var directBytes = new MemoryStream();
            // leaveOpen is true so the stream can still be read after the writer is disposed,
            // which flushes it.
            using (var writer = new BinaryWriter(directBytes, Encoding.UTF8, true))
            {
                writer.Write(Encoding.ASCII.GetBytes(Magic));
                WriteObject(writer, game);
            }
            File.WriteAllBytes(Path(slot), directBytes.ToArray());
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { game.InProgress = inProgress; return false; }
        finally
        {
            // The screen fields are restored in every case; InProgress is put back only on
            // failure, so after a successful save it stays false.
            game.CurrentScreen = currentScreen;
            game.PreviousScreen = previousScreen;
        }
    }

    /// <summary>
    /// Deserializes the whole file just to get the slot label, without Load's follow-up steps;
    /// returns null for a missing or unreadable slot.
    /// </summary>
    public static (string Name, int Month, int Year)? Peek(int slot)
    {
        var game = Read(slot);
        return game == null ? default((string, int, int)?) : (game.SaveName, game.Month, game.Year);
    }

    public static MercsGame Load(int slot)
    {
        var game = Read(slot);
        if (game == null) return null;
        // A freshly loaded game is not in progress, so loading another slot straight afterwards
        // skips the "Lose current game?" question in Tick.
        game.InProgress = false;
        game.Record.Take();
        MercsDamage.Collect(game);
        // The unsigned casts also reject negative indices: a NextMission of -1 becomes 4294967295,
        // which is never below the array length.
        if (game.Mode == 1 && !game.NewCampaign && (uint)game.NextMission < (uint)game.ContractSeeds.Length)
        {
            // Reseeding before MakeContract makes its random draws start from the seed stored for
            // the next mission.
            MercsRandom.Seed(game.ContractSeeds[game.NextMission]);
            MercsRandomMissions.MakeContract(game, game.RandomDigit, game.SuccessPay, game.FailPay, false, false);
        }
        return game;
    }

    /// <summary>Missing or corrupt data returns null.</summary>
    static MercsGame Read(int slot)
    {
        // Every exception in the filter becomes null, e.g. EndOfStreamException (an IOException)
        // on a truncated file, or ArgumentOutOfRangeException when ReadBytes gets a negative
        // stored length.
        try
        {
            var path = Path(slot);
            if (!File.Exists(path)) return null;
            using var reader = new BinaryReader(new MemoryStream(File.ReadAllBytes(path)), Encoding.UTF8);
            // A file shorter than the signature gives fewer bytes, so it fails this comparison
            // instead of throwing.
            if (Encoding.ASCII.GetString(reader.ReadBytes(Magic.Length)) != Magic) return null;
            // Mode starts at 1, so a file without a Mode field still loads with that value.
            var game = new MercsGame { Mode = 1 };
            ReadObject(reader, game);
            return game;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or InvalidCastException or FormatException or MissingMemberException or OutOfMemoryException) { return null; }
    }

    /// <summary>
    /// Returns public and non-public instance fields; their order is not relied on, because
    /// ReadObject matches fields by name.
    /// </summary>
    static IEnumerable<FieldInfo> Fields(Type type) { foreach (var f in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)) yield return f; }

    /// <summary>
    /// The object is written as an Int32 field count, then each field's name as a length-prefixed
    /// string, an Int32 byte length, and that many bytes.
    /// </summary>
    static void WriteObject(BinaryWriter writer, object value)
    {
        var properties = new List<(string Name, byte[] Bytes)>();
        foreach (var field in Fields(value.GetType()))
        {
            // Each field goes to its own buffer first so its length is known before its bytes,
            // which lets a reader skip the field.
            using var bytes = new MemoryStream();
            using (var each = new BinaryWriter(bytes, Encoding.UTF8, true))
            {
                WriteValue(each, field.FieldType, field.GetValue(value));
                each.Flush();
                properties.Add((field.Name, bytes.ToArray()));
            }
        }
        writer.Write(properties.Count);
        foreach (var (name, bytes) in properties)
        {
            writer.Write(name);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }
    }

    /// <summary>
    /// Names the type lacks are skipped using their stored length; fields the file lacks keep
    /// whatever target already holds.
    /// </summary>
    static void ReadObject(BinaryReader reader, object target)
    {
        var fields = new Dictionary<string, FieldInfo>();
        foreach (var field in Fields(target.GetType())) fields[field.Name] = field;
        var count = reader.ReadInt32();
        for (var property = 0; property < count; property++)
        {
            var name = reader.ReadString();
            // If the stream ends early, ReadBytes returns fewer bytes; the field's reader then
            // hits end of stream and Read reports the slot as unreadable.
            var bytes = reader.ReadBytes(reader.ReadInt32());
            if (!fields.TryGetValue(name, out var field)) continue;
            using var each = new BinaryReader(new MemoryStream(bytes), Encoding.UTF8);
            // The present value is passed in so that arrays of matching shape, lists and nested
            // objects are filled in place.
            var before = field.GetValue(target);
            var value = ReadValue(each, field.FieldType, before);
            // SetValue is skipped when ReadValue hands back the same reference it was given, which
            // is the in-place case.
            if (value != before) field.SetValue(target, value);
        }
    }

    static void WriteValue(BinaryWriter writer, Type type, object value)
    {
        if (type == typeof(int)) { writer.Write((int)value); return; }
        if (type == typeof(bool)) { writer.Write((bool)value); return; }
        if (type == typeof(short)) { writer.Write((short)value); return; }
        if (type == typeof(ushort)) { writer.Write((ushort)value); return; }
        if (type == typeof(byte)) { writer.Write((byte)value); return; }
        // A null string is written as empty, so it reads back as "" rather than null.
        if (type == typeof(string)) { writer.Write((string)value ?? ""); return; }
        if (type.IsArray)
        {
            var array = (Array)value;
            // An array is written as a presence flag, its rank and each dimension's length, then
            // its elements in foreach order, which for a multi-dimensional array runs the last
            // index fastest.
            writer.Write(array != null);
            if (array == null) return;
            writer.Write(array.Rank);
            for (var d = 0; d < array.Rank; d++) writer.Write(array.GetLength(d));
            var elementType = type.GetElementType();
            foreach (var element in array) WriteValue(writer, elementType, element);
        }
        else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            var list = (System.Collections.IList)value;
            var elementType = type.GetGenericArguments()[0];
            // A list has no presence flag, only its count and then its elements.
            writer.Write(list.Count);
            foreach (var element in list) WriteValue(writer, elementType, element);
        }
        else
        {
            // Any other type is written as a presence flag and, if present, a nested object in
            // WriteObject's format.
            writer.Write(value != null);
            if (value != null) WriteObject(writer, value);
        }
    }

    /// <summary>
    /// Mirrors WriteValue branch for branch; current is the field's present value, reused where the
    /// shape allows.
    /// </summary>
    static object ReadValue(BinaryReader reader, Type type, object current)
    {
        if (type == typeof(int)) return reader.ReadInt32();
        if (type == typeof(bool)) return reader.ReadBoolean();
        if (type == typeof(short)) return reader.ReadInt16();
        if (type == typeof(ushort)) return reader.ReadUInt16();
        if (type == typeof(byte)) return reader.ReadByte();
        if (type == typeof(string)) return reader.ReadString();
        if (type.IsArray)
        {
            if (!reader.ReadBoolean()) return null;
            var rank = reader.ReadInt32();
            var lengths = new int[rank];
            for (var d = 0; d < rank; d++) lengths[d] = reader.ReadInt32();
            var elementType = type.GetElementType();
            var array = current as Array;
            // The old array is reused only if its rank and every dimension length match the file;
            // otherwise a new array of the stored shape is made.
            var reusable = array != null && array.Rank == rank;
            for (var d = 0; reusable && d < rank; d++) reusable = array.GetLength(d) == lengths[d];
            if (!reusable) array = Array.CreateInstance(elementType, lengths);
            var size = 1;
            foreach (var length in lengths) size *= length;
            var indices = new int[rank];
            for (var i = 0; i < size; i++)
            {
                var rest = i;
                // Turns the flat position into indices with the last dimension fastest, matching
                // the write order: for lengths [2,3] and i = 4, indices[1] = 4 % 3 = 1, rest
                // becomes 1, and indices[0] = 1, giving [1,1].
                for (var d = rank - 1; d >= 0; d--) { indices[d] = rest % lengths[d]; rest /= lengths[d]; }
                // Each element's old value is passed down so nested arrays or objects inside it
                // can be reused too.
                array.SetValue(ReadValue(reader, elementType, array.GetValue(indices)), indices);
            }
            return array;
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            // An existing list is cleared and refilled; a null field gets a new list of the
            // field's type.
            var list = (System.Collections.IList)(current as System.Collections.IList ?? (System.Collections.IList)Activator.CreateInstance(type));
            list.Clear();
            var elementType = type.GetGenericArguments()[0];
            var count = reader.ReadInt32();
            // List elements are read with no current value, so each nested object is created
            // fresh.
            for (var i = 0; i < count; i++) list.Add(ReadValue(reader, elementType, null));
            return list;
        }
        if (!reader.ReadBoolean()) return null;
        // With no current value a new instance is made, and non-public constructors are allowed.
        var value = current ?? Activator.CreateInstance(type, true);
        if (type.IsValueType)
        {
            var boxed = value;
            // For a struct, value is a box; ReadObject sets fields on that box through reflection,
            // and the box is returned for the caller to store.
            ReadObject(reader, boxed);
            return boxed;
        }
        ReadObject(reader, value);
        return value;
    }
}

/// <summary>
/// Shows ten slot rows plus Load, Save and Exit buttons; from is the message of the screen that
/// opened this one, and it decides both the mode and where Exit goes.
/// </summary>
public sealed class MercsSaveScreen : MercsScreen
{
    /// <summary>
    /// Button ids 0 to 9 are the slot rows, and LoadButton, SaveButton and ExitButton index the
    /// last three Buttons entries; slot i's name is drawn at NameTop + i * SlotHeight.
    /// </summary>
    const int Background = 20, NameLeft = 42, NameTop = 92, SlotHeight = 35, LoadButton = 10, SaveButton = 11, ExitButton = 12;
    /// <summary>
    /// When set, this visit is a save-then-main-menu trip: Load is disabled, and the flag is
    /// cleared when the screen leaves that way.
    /// </summary>
    public static bool SaveBeforeMainMenu;

    static readonly MenuButton[] Buttons =
    {
        new MenuButton(32, 83, 297, 116), new MenuButton(32, 117, 297, 151), new MenuButton(32, 152, 297, 186),
        new MenuButton(32, 187, 297, 221), new MenuButton(32, 222, 297, 256), new MenuButton(32, 257, 297, 291),
        new MenuButton(32, 292, 297, 326), new MenuButton(32, 327, 297, 361), new MenuButton(32, 362, 297, 397),
        new MenuButton(32, 398, 297, 432), new MenuButton(392, 387, 507, 429), new MenuButton(508, 387, 618, 429),
        new MenuButton(462, 435, 556, 474),
    };
    /// <summary>
    /// Per-slot view state: the name, month and year, whether a file exists, and the name overlay
    /// now drawn.
    /// </summary>
    sealed class Slot { public string Name = ""; public int Month, Year; public bool Exists; public ShellImage Text; }

    readonly int from;
    readonly Slot[] slots = new Slot[MercsSaveGame.Slots];
    /// <summary>
    /// selected is -1 until a slot row is clicked; load, save and exit hold the video slots for the
    /// button pictures.
    /// </summary>
    int selected = -1, load, save, exit;
    /// <summary>
    /// busy makes Tick ignore input while a dialog, a name edit or a sound wait is pending.
    /// </summary>
    bool busy;
    ShellSample saved, loaded;
    VfxFont font;

    /// <summary>
    /// The number passed to the base becomes Self, which Go sends as wParam so Dispatch records
    /// this screen as the one that opened the next.
    /// </summary>
    MercsSaveScreen(ShellMain shell, int from) : base(shell, 49198) { this.from = from; }

    /// <summary>
    /// Clears the static flag at subsystem registration so a value from an earlier play session is
    /// not carried over.
    /// </summary>
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() => SaveBeforeMainMenu = false;

    /// <summary>
    /// Has no effect while Menu is null, so calls made before Buttons or after Close do nothing.
    /// </summary>
    void Enable(int id, bool on) { if (Menu == null) return; if (on) Menu.EnableButton(id); else Menu.DisableButton(id); }
    /// <summary>
    /// When opened from one of the listed screens, or from the one listed with a Mode 2 game, the
    /// screen only loads: Save is disabled and empty slots cannot be picked.
    /// </summary>
    bool LoadOnly { get { return from == 49195 || from == 49193 || from == 49201 || (from == 49199 && Game != null && Game.Mode == 2); } }
    /// <summary>
    /// Field239A or the static flag means the screen exits to the main menu after saving, so Load
    /// is disabled.
    /// </summary>
    bool LeavingAfter { get { return (Game != null && Game.Field239A) || SaveBeforeMainMenu; } }

    public static void Open(ShellMain shell, int from)
    {
        var screen = new MercsSaveScreen(shell, from);
        screen.Background(Background);
        screen.saved = screen.Sample(82, 50);
        screen.loaded = screen.Sample(78, 50);
        var background = screen.Sample(77, 50);
        screen.Sample(104, 50, loop: true, start: true);
        screen.load = screen.Video("saveload", 402, 397, 33);
        screen.save = screen.Video("savesave", 529, 397, 33);
        screen.exit = screen.Video("saveexit", 467, 440, 33);
        // Buttons must be installed before any Enable call below, because Enable needs Menu.
        screen.Buttons(Buttons);
        // font must be set before DrawNames, which draws nothing without it.
        screen.font = MercsShell.Font(shell, 6);
        var occupied = 0;
        for (var i = 0; i < screen.slots.Length; i++)
        {
            var slot = new Slot { Month = i, Year = i };
            // Peek reads and deserializes each slot file once, here, to fill the labels.
            var info = MercsSaveGame.Peek(i);
            if (info.HasValue) { occupied++; slot.Name = info.Value.Name; slot.Month = info.Value.Month; slot.Year = info.Value.Year; slot.Exists = true; }
            else if (screen.LoadOnly) screen.Enable(i, false);
            screen.slots[i] = slot;
        }
        screen.DrawNames();
        // Load and Save stay disabled until Select picks a slot.
        screen.Enable(LoadButton, false);
        screen.Enable(SaveButton, false);
        if (occupied == 0 && screen.LoadOnly)
        {
            // With nothing to load, the message's callback returns to the main menu; Register
            // still runs so the screen keeps receiving frames.
            ShellDialog.ShowMessage("There are no saved games to load#Ok", _ => screen.Go(MercsShell.MainMenu));
            screen.Register(); return;
        }
        // SetFlags with 32 is applied to the picture of whichever button is kept disabled here.
        if (screen.LoadOnly) { screen.Enable(SaveButton, false); ShellVideo.SetFlags(screen.save, 32, 32); }
        if (screen.LeavingAfter) { screen.Enable(LoadButton, false); ShellVideo.SetFlags(screen.load, 32, 32); }
        screen.Register();
        background?.Start();
    }

    void DrawNames() { for (var i = 0; i < slots.Length; i++) DrawName(i); }

    /// <summary>
    /// Replaces the slot's overlay: slot 2 is drawn at y = 2 * 35 + 92 = 162, in colour 17 when
    /// selected and 22 otherwise; an empty name is left blank.
    /// </summary>
    void DrawName(int i)
    {
        var slot = slots[i];
        RemoveText(ref slot.Text);
        if (font == null || slot.Name.Length == 0) return;
        slot.Text = ShellText.AddOverlayText(font, NameLeft, i * SlotHeight + NameTop, slot.Name, MercsShell.Colors(i == selected ? 17 : 22));
    }

    /// <summary>
    /// The first click on a slot only highlights it; clicking the already selected slot again,
    /// outside load-only mode, opens an in-place editor for its name.
    /// </summary>
    void Select(int i)
    {
        if (!LeavingAfter) Enable(LoadButton, true);
        if (!LoadOnly) Enable(SaveButton, true);
        var previous = selected;
        selected = i;
        if (previous >= 0) DrawName(previous);
        DrawName(i);
        // For example, selecting slot 3 and then slot 3 again reaches the editor, while selecting
        // 3 and then 5 stops here.
        if (i != previous || LoadOnly) return;
        var slot = slots[i];
        var old = slot.Name;
        RemoveText(ref slot.Text);
        busy = true;
        ShellTextEdit.Begin(Shell, font, NameLeft, i * SlotHeight + NameTop, slot.Name, MercsShell.Colors(17), 28, 240, (_, text) =>
        {
            // An empty edit keeps the previous name; busy is cleared only when the editor reports
            // back.
            slot.Name = string.IsNullOrEmpty(text) ? old : text;
            busy = false;
            DrawName(i);
        });
    }

    /// <summary>
    /// Quit wins over the main-menu trip, which wins over returning to from; AfterSave uses the
    /// same order.
    /// </summary>
    void Leave()
    {
        var game = Game;
        if (game != null && game.Field239B) { Go(MercsShell.Quit); return; }
        if (LeavingAfter) { SaveBeforeMainMenu = false; Go(MercsShell.MainMenu); return; }
        Go(from);
    }

    protected override void Tick(float dt)
    {
        // Nothing is handled while busy; the hit is computed before the click check.
        if (busy || Menu == null) return;
        var hit = Hit();
        if (!Clicked) return;
        var game = Game;
        if (hit >= 0 && hit < slots.Length) { Select(hit); return; }
        switch (hit)
        {
            case LoadButton:
                // Frame 1 shows the button pressed; each early exit puts it back to frame 0.
                ShellVideo.SetFrame(load, 1);
                if (selected < 0 || !slots[selected].Exists)
                {
                    ShellDialog.ShowMessage("Saved game does not exist!#Ok");
                    ShellVideo.SetFrame(load, 0);
                    break;
                }
                // Only an in-progress game needs confirmation; answer 1 is No and cancels.
                if (game != null && game.InProgress)
                {
                    busy = true;
                    ShellDialog.ShowMessage("Lose current game?#Yes|No", answer =>
                    {
                        busy = false;
                        if (answer == 1) { ShellVideo.SetFrame(load, 0); return; }
                        LoadSelected();
                    });
                }
                else LoadSelected();
                break;
            case SaveButton:
                ShellVideo.SetFrame(save, 1);
                // Saving needs a selected slot with a non-empty name.
                if (selected < 0 || slots[selected].Name.Length == 0) { ShellVideo.SetFrame(save, 0); break; }
                // Overwriting an existing slot asks first, with the same answer handling as Load.
                if (slots[selected].Exists)
                {
                    busy = true;
                    ShellDialog.ShowMessage("Replace Saved Game?#Yes|No", answer =>
                    {
                        busy = false;
                        if (answer == 1) { ShellVideo.SetFrame(save, 0); return; }
                        SaveSelected();
                    });
                }
                else SaveSelected();
                break;
            case ExitButton:
                ShellVideo.SetFrame(exit, 1);
                Leave();
                break;
        }
    }

    void LoadSelected()
    {
        // Exists came from the earlier Peek, so the file can still fail to load here.
        var game = MercsSaveGame.Load(selected);
        if (game == null)
        {
            ShellDialog.ShowMessage("Saved game does not exist!#Ok");
            ShellVideo.SetFrame(load, 0);
            return;
        }
        // Clearing these flags keeps the loaded game from inheriting a pending quit or main-menu
        // trip.
        game.Field239A = false;
        game.Field239B = false;
        MercsGame.Current = game;
        busy = true;
        loaded?.Start();
        // Waits for the load sound to end, then goes to the screen stored in the save, which Save
        // set to the screen the save screen was opened from.
        Shell.Block(() => loaded != null && loaded.IsPlaying, () => Go(game.CurrentScreen));
    }

    void SaveSelected()
    {
        var game = Game;
        var slot = slots[selected];
        // The slot is marked as existing before the write, and AfterSave runs even on failure, so
        // the screen leaves after the error message.
        slot.Exists = true;
        game.SaveName = slot.Name;
        if (!MercsSaveGame.Save(selected, game))
        {
            ShellDialog.ShowMessage("Error Saving Game: 0#Ok");
            AfterSave(game, slot);
            return;
        }
        game.InProgress = false;
        busy = true;
        saved?.Start();
        // busy is cleared only after the save sound has ended.
        Shell.Block(() => saved != null && saved.IsPlaying, () => { busy = false; AfterSave(game, slot); });
    }

    void AfterSave(MercsGame game, Slot slot)
    {
        slot.Month = game.Month; slot.Year = game.Year;
        if (game.Field239B) { Go(MercsShell.Quit); return; }
        if (LeavingAfter) { SaveBeforeMainMenu = false; Go(MercsShell.MainMenu); return; }
        Go(from);
    }

    protected override void OnClose()
    {
        // RemoveText also drops each overlay from the base list, so the base ClearTexts does not
        // destroy these a second time.
        foreach (var slot in slots) if (slot != null) RemoveText(ref slot.Text);
    }
}
