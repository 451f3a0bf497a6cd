using System;
using UnityEngine;

public static partial class SimMenus
{
    public sealed class Choices
    {
        public string[] Texts;
        public Func<Definition, Control, int, Page, string> Suffix;
        /// <summary>
        /// Texts must be non-null. An empty list gives 0, and the control then draws nothing.
        /// </summary>
        public int Count => Texts.Length;
    }

    public sealed class Control
    {
        // Flag 1: the value is re-read every frame.
        public int Flags;
        /// <summary>
        /// The last value read or edited, kept between frames.
        /// </summary>
        public int Value;
        public Choices Data;
        public int[] Shapes;
        /// <summary>
        /// Passed to Get, Set, Preview and Cancel.
        /// </summary>
        public int Arg;
        public Action<Page, Control> Init;
        public Func<int, int> Get;
        public Action<int, int> Preview;
        public Action<int, int> Set;
        public Action<int> Cancel;
        /// <summary>
        /// Holds fractions of the menu pane until first drawn. TextRectPlaced marks the conversion.
        /// </summary>
        public Pane TextRect;
        public bool TextRectPlaced;
        public string Text;
    }

    public sealed class Item
    {
        // Type: 0 opens a sub-page, 1 applies its value on accept, 2 accepts
        // the page, 3 unnumbered text, 4 applies its value at once, 5 runs on
        // its number key, 6 leaves the page.
        public int Type;
        public string Text;
        public ItemRun Run;
        public Control Control;
        public Page Subpage;
        /// <summary>
        /// Shallow copy: the copy shares Control and Subpage with the original, so control state
        /// stays shared while Type can differ.
        /// </summary>
        public Item Copy() => (Item)MemberwiseClone();
    }

    public sealed class Page
    {
        // State: 0 entering, 1 first frame, 2 running, 3 open the selected
        // sub-page, 4 accept and close, 5 cancel and close.
        public int State;
        public string Title;
        public int AiSlot;
        public int ItemCount;
        public int Selected;
        /// <summary>
        /// Fixed at 16, so ItemCount must be at most 16. Rows past ItemCount may hold spare items.
        /// </summary>
        public readonly Item[] Items = new Item[16];
        /// <summary>
        /// Returning false drops the whole menu definition in FirstMenu.
        /// </summary>
        public Func<Definition, Page, bool> Init;
    }

    public delegate void ItemRun(Definition p_menu, Control p_control, int p_index, int p_x, int p_y, Page p_page);

    public sealed class Definition
    {
        public Pane Target;
        public Pane BackgroundTarget;
        public int BackgroundId = -1;
        // Flags: 1 takes over gameplay input, 4 outline, 8 keeps the return
        // row in list order, 16 aligns the backdrop with the pane, 32 clears
        // the pane first.
        public int Flags;
        public int CursorShapeId = -1;
        public int OpenSound = -1;
        public int MoveSound = -1;
        public int PageDepth;
        public int FontId;
        public int Color;
        public int HighlightColor;
        public int LineCount;
        public int TextOriginX;
        public int TextOriginY;
        public int TitleX;
        public int TitleY;
        public int CursorX;
        public int CursorY;
        public int ItemX;
        public int ItemY;
        public int ControlX;
        public int ControlY;
        public Page RootPage;
        /// <summary>
        /// Limits pages to 8 deep; PushMenuPage ignores deeper pushes.
        /// </summary>
        public readonly Page[] PageStack = new Page[8];
    }

    sealed class Slot
    {
        public int Id;
        /// <summary>
        /// 0 closed, 1 open. Requested uses the same codes; the request calls set it and
        /// UpdateMenus applies it.
        /// </summary>
        public int State;
        public int Requested;
        public Definition Definition;
    }
}
