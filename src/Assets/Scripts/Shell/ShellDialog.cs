/*
 * Builds and runs shell message boxes from templates laid out in dialog units. A Template is
 * filled fluently; Open copies its controls, converts the box to shell pixels, runs the caller's
 * init, then draws the box once. Draw repaints the whole box into a fresh image whenever text,
 * checks, scroll or pressed state change. Update sends the mouse first to the scroll bar, then to
 * tooltips and buttons, and sends keys to the default button and mnemonic letters; a fired control
 * reaches the caller's command through Click. End or destruction closes the box and keeps the
 * static OpenCount balanced, but only End passes a result to done.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

public sealed class ShellDialog : MonoBehaviour
{
    /// <summary>
    /// How a control draws and reacts: Text never takes clicks or keys, DefaultButton is also the
    /// one Enter or space fires and gets an extra outer frame, and Check flips its state when
    /// clicked.
    /// </summary>
    public enum Kind
    {
        Text,
        Button,
        DefaultButton,
        Check
    }

    /// <summary>
    /// One control's layout in dialog units plus its live state. Open gives each box its own
    /// copies, so texts and checks a box changes never reach the template it came from.
    /// </summary>
    public sealed class Control
    {
        public Kind kind;
        public int id;
        public string text;
        public float x;
        public float y;
        public float width;
        public float height;
        /// <summary>
        /// Current tick for Check controls; IsChecked reads it, Click and SetChecked change it.
        /// </summary>
        public bool check;
        public bool scrolls;   // content area, clipped and offset by the scroll
        public string tip;     // tooltip, shown when the mouse rests over it
    }

    // The box in Windows dialog units (4 per character width, 8 per line
    // height), ShellDialog.cpp's coordinates.

	public sealed class Template
	{
		public string caption;
		public float x;
		public float y;
		public float width;
		public float height;
		public float scrollTop;     // the content area, in the same units
		public float scrollHeight;
		/// <summary>
		/// Kept in add order, which is also hit-test order: the first matching control wins a
		/// click, a tip or a mnemonic, and Tip edits the last entry.
		/// </summary>
		public readonly List<Control> controls = new List<Control>();
		/// <summary>
		/// Set between BeginScroll and EndScroll; Add copies it into each control, so scrolling
		/// controls take their y from the top of the content, not from the box.
		/// </summary>
		bool inScroll;

		/// <summary>
		/// One content band per template: a second call overwrites the band, and controls added
		/// earlier keep the flag they were given.
		/// </summary>
		public Template BeginScroll(float p_top, float p_height)
		{
			scrollTop = p_top;
			scrollHeight = p_height;
			inScroll = true;
			return this;
		}

		public Template EndScroll() { inScroll = false; return this; }

		public Template Text(int id, string text, float x, float y, float w, float h)
		    => Add(Kind.Text, id, text, x, y, w, h);
		/// <summary>
		/// isDefault picks DefaultButton; Update's Enter or space clicks the first such control in
		/// the list.
		/// </summary>
		public Template Button(int id, string text, float x, float y, float w, float h,
		                       bool isDefault = false)
		    => Add(isDefault ? Kind.DefaultButton : Kind.Button, id, text, x, y, w, h);
		public Template Check(int id, string text, float x, float y, float w, float h)
		    => Add(Kind.Check, id, text, x, y, w, h);

		// Attaches a tooltip to the control just added.
		public Template Tip(string p_tip)
		{
			// Needs at least one control already added, since it writes to the last entry.
			controls[controls.Count - 1].tip = p_tip;
			return this;
		}

		Template Add(Kind kind, int id, string text, float x, float y, float w, float h)
		{
			controls.Add(new Control { kind = kind, id = id, text = text,
			                           x = x, y = y, width = w, height = h,
			                           scrolls = inScroll });
			return this;
		}
	}

    // ShellDialog.cpp CUSTOMIZE_CAPTION_HEIGHT plus the border.
    const int CaptionHeight = 15;

    /// <summary>
    /// Pixels per dialog unit: a 50 by 14 button becomes 75 by 22.75, rounded to 23 wherever it is
    /// placed.
    /// </summary>
    const float UnitX = 1.5f;
    const float UnitY = 1.625f;
    /// <summary>
    /// Bevel border on each side; Draw, View and Bounds also use it as the literal 3.
    /// </summary>
    const int FrameWidth = 3;
    const int CheckSize = 9;
    const int CheckGap = 4;   // CUSTOMIZE_I_CAPTION_SPACER
    const int LineGap = 3;    // CUSTOMIZE_TEXT_LINE_SPACER
    const int ScrollBarWidth = 10;   // SHELL_I_SCROLL_BAR_SIZE
    const int WheelStep = 24;        // a wheel click, ShellDialog.cpp
    const int ContentPad = 4;        // bottommost control's margin

    const int TipWidth = 200;        // SHELL_TOOL_TIP_MAX_WIDTH, frame included
    const int TipPad = 3;            // SHELL_TOOL_TIP_TEXT_BUFFER
    const int TipOffset = 16;        // SHELL_TOOL_TIP_OFFSET
    const float TipDelay = 0.5f;     // SHELL_TOOL_TIP_DELAY, seconds

    public const int IdOk = 1;
    public const int IdYes = 6;
    public const int IdNo = 7;

    /// <summary>
    /// The template supplies the caption and the content band; controls holds this box's own
    /// copies, command is asked on each click, and done receives End's result.
    /// </summary>
    Template template;
    List<Control> controls;
    Func<ShellDialog, int, bool> command;
    Action<int> done;

    VfxFont font;
    /// <summary>
    /// The image on screen; null until the first Draw, which is how SetText and SetChecked know
    /// whether to repaint.
    /// </summary>
    ShellImage shown;
    /// <summary>
    /// Box placement and size in shell pixels, frame and caption included, fixed at Open.
    /// </summary>
    int left, top, width, height;
    /// <summary>
    /// Control under the left button since it went down; drawn sunken, and it fires on release only
    /// if the pointer is still over it.
    /// </summary>
    Control held;
    /// <summary>
    /// Set once by End or OnDestroy; Update, Draw and both teardown paths check it, so nothing runs
    /// twice or after teardown.
    /// </summary>
    bool ended;

	// Scrolled content: offset in pixels by the scroll, clipped to its band.
	int scroll;              // content pixels above the view
	int contentHeight;       // the content's, measured when the box is built
	int thumbGrab = -1;      // mouse-local y within the thumb, when dragging

	/// <summary>
	/// Boxes opened and not yet ended or destroyed; Open adds one, and End or OnDestroy, whichever
	/// comes first, removes it.
	/// </summary>
	public static int OpenCount { get; private set; }

	[UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
	static void ResetStatics()
	{
		// Runs before the first scene loads, so the count starts at zero even when play mode
		// reuses the domain.
		OpenCount = 0;
	}

	/// <summary>
	/// init runs after the box is built but before its first draw, so SetText calls there cost no
	/// repaint; if init calls End, the box is never drawn.
	/// </summary>
	public static ShellDialog Open(Template template, Action<ShellDialog> init,
	                               Func<ShellDialog, int, bool> command,
	                               Action<int> done)
	{
		ShellView view = ShellView.Current;
		GameObject host = new GameObject("Dialog: " + template.caption,
		                                 typeof(RectTransform));
		RectTransform rect = (RectTransform)host.transform;
		rect.SetParent(view.Dialogs, false);
		// The host stretches over the whole Dialogs layer; the box image is placed at left and top
		// inside it.
		rect.anchorMin = Vector2.zero;
		rect.anchorMax = Vector2.one;
		rect.offsetMin = rect.offsetMax = Vector2.zero;

		ShellDialog dialog = host.AddComponent<ShellDialog>();
		dialog.template = template;
		// Copied field by field so one template can open several boxes.
		dialog.controls = new List<Control>();
		foreach (Control source in template.controls)
		{
			dialog.controls.Add(new Control { kind = source.kind, id = source.id,
			    text = source.text, x = source.x, y = source.y,
			    width = source.width, height = source.height,
			    scrolls = source.scrolls, tip = source.tip });
		}
		dialog.command = command;
		dialog.done = done;

		dialog.font = ShellMain.Instance.BodyFont;
		// For the Yes/No message: width 172 × 1.5 = 258, plus 6 for the frame, gives 264; height
		// 85 × 1.625 = 138.125 rounds to 138, plus 15 and 6, gives 159.
		dialog.width = Mathf.RoundToInt(template.width * UnitX) + FrameWidth * 2;
		dialog.height = Mathf.RoundToInt(template.height * UnitY) + CaptionHeight
		                + FrameWidth * 2;
		// x 125 × 1.5 = 187.5 rounds to even, 188; y 90 × 1.625 = 146.25 gives 146.
		dialog.left = Mathf.RoundToInt(template.x * UnitX);
		dialog.top = Mathf.RoundToInt(template.y * UnitY);
		foreach (Control control in dialog.controls)
		{
			// Content height is the lowest scrolling control's bottom plus a 4-pixel margin: a
			// control at y 100 with height 20 ends at 120 × 1.625 = 195, so 199. With no scrolling
			// controls it stays 0.
			if (control.scrolls)
			{
				dialog.contentHeight = Mathf.Max(dialog.contentHeight,
				    Mathf.RoundToInt((control.y + control.height) * UnitY)
				    + ContentPad);
			}
		}

		// Counted before init, so an End called from init balances it.
		OpenCount++;
		init?.Invoke(dialog);
		if (!dialog.ended)
		{
			dialog.Draw();
		}
		return dialog;
	}

	// A message of up to three lines split at '|'; after a '#' come the
	// buttons: Yes and No when two are named, OK otherwise.
	public static ShellDialog ShowMessage(string text, Action<int> done = null)
	{
		// At most three lines are read; unused rows stay null, and SetText turns them into empty
		// text.
		var lines = new string[3];
		int index = 0, count = 0;
		while (index < text.Length && text[index] != '#' && count < 3)
		{
			int end = index;
			while (end < text.Length && text[end] != '|' && text[end] != '#') end++;
			lines[count++] = text.Substring(index, end - index);
			// Steps past a '|' but stops on a '#', so the outer loop ends there and index points
			// at the button list.
			index = end < text.Length && text[end] == '|' ? end + 1 : end;
		}
		if (count == 1) // a single line sits in the middle row
		{
			lines[1] = lines[0];
			lines[0] = null;
		}

		// Only the number of '|'-separated names after '#' matters, not the names themselves:
		// "Quit?|Sure?#Yes|No" gives two lines and two buttons, so the Yes/No layout; text with no
		// '#' gives 0 and the OK layout.
		int buttons = index < text.Length ? text.Substring(index + 1).Split('|').Length : 0;
		var template = buttons == 2
		    ? new Template { caption = "MECHWARRIOR 2", x = 125, y = 90,
		                     width = 172, height = 85 }
		        .Button(IdYes, "&Yes", 26, 59, 50, 14, true)
		        .Button(IdNo, "&No", 94, 59, 50, 14)
		        .Text(1005, "", 62, 15, 103, 9)
		        .Text(1006, "", 62, 26, 103, 7)
		        .Text(1007, "", 62, 37, 103, 10)
		    : new Template { caption = "MECHWARRIOR 2", x = 125, y = 90,
		                     width = 171, height = 84 }
		        .Button(IdOk, "OK", 60, 57, 50, 14, true)
		        .Text(1005, "", 59, 14, 112, 9)
		        .Text(1006, "", 59, 25, 112, 9)
		        .Text(1007, "", 59, 37, 112, 9);

		// Ids 1005 to 1007 are the three text rows; OK and Yes end the box with 0, No with 1, and
		// other ids are left unhandled.
		return Open(
		    template,
		    dialog =>
		    {
			    dialog.SetText(1005, lines[0]);
			    dialog.SetText(1006, lines[1]);
			    dialog.SetText(1007, lines[2]);
		    },
		    (dialog, id) => { switch (id) { case IdOk: case IdYes: dialog.End(0); return true; case IdNo: dialog.End(1); return true; default: return false; } },
		    done);
	}

	// An OK-only message: done fires once the box ends through End.
	public static ShellDialog ShowOk(Template template, Action done = null)
	{
		// Every id reports as handled, but only OK ends the box; done gets no result, since End's
		// value is dropped.
		return Open(template, null, (dialog, id) =>
		{
			if (id == IdOk) dialog.End(0);
			return true;
		}, _ => done?.Invoke());
	}

	// ShellTrainDialogs.cpp: the Cadet Training instructions.
	public static Template CadetTrainingTips()
	{
		// The text controls share id -1, so Find and SetText reach only the first of them.
		return new Template { caption = "CADET TRAINING", x = 10, y = 10,
		                      width = 280, height = 205 }
		    .Button(IdOk, "OK", 114, 181, 50, 14, true)
		    .Text(-1, "These six missions allow you to familiarize yourself with " +
		              "the controls and sensors of your BattleMech.  Each provides " +
		              "instruction in the skills essential to achieving greatness " +
		              "as a MechWarrior.", 14, 9, 252, 25)
		    .Text(-1, "NAV COMPUTER teaches you to locate Nav Points and to " +
		              "adjust the speed and direction of your 'Mech.", 25, 45, 228, 17)
		    .Text(-1, "'MECH HANDLING requires you to use your newfound abilities " +
		              "to pilot your 'Mech through a series of obstacles.", 25, 67, 228, 17)
		    .Text(-1, "WEAPONS USAGE offers stationary and mobile targets to hone " +
		              "your aim and maneuvering skills.", 26, 89, 228, 17)
		    .Text(-1, "HUNTING is your first battle against a 'Mech.", 26, 111, 228, 9)
		    .Text(-1, "INSPECTION instructs you in the use of your other " +
		              "instruments, including the external camera and image " +
		              "enhancer.", 26, 125, 228, 18)
		    .Text(-1, "TRIAL OF POSITION pits you against an experienced " +
		              "MechWarrior.  This is your final test; if you vanquish " +
		              "your opponent, you are worthy of the warrior caste.",
		          25, 147, 228, 26);
	}

	// ShellTrainDialogs.cpp: the Trials of Grievance instructions.
	public static Template TrialsTips()
	{
		return new Template { caption = "TRIALS OF GRIEVANCE", x = 70, y = 70,
		                      width = 280, height = 135 }
		    .Button(IdOk, "OK", 115, 108, 50, 14, true)
		    .Text(-1, "The Trial of Grievance is a ritual battle to resolve " +
		              "conflicts between warriors.  Once called to a Trial of " +
		              "Grievance, the participants enter the Circle of Equals to " +
		              "immediately begin combat.", 13, 14, 251, 25)
		    .Text(-1, "You may select your Clan affiliation and that of your " +
		              "opponent, the number of 'Mechs in the star you will lead, " +
		              "their configurations, and the planet where the combat will " +
		              "take place.  Each planet has different terrain.",
		          13, 44, 253, 25)
		    .Text(-1, "Although the trial does not affect a MechWarrior's " +
		              "ranking, the victor is honored while the vanquished " +
		              "suffers the ignominy of defeat.", 13, 75, 250, 25);
	}

	// ShellTrainDialogs.cpp: the Combat Ready Room instructions.
	public static Template ReadyRoomTips()
	{
		return new Template { caption = "COMBAT READY ROOM", x = 60, y = 60,
		                      width = 286, height = 150 }
		    .Button(IdOk, "OK", 118, 123, 50, 14, true)
		    .Text(-1, "Welcome to the Combat Ready Room.  You will return here " +
		              "before each mission.  There are four sites in the " +
		              "Ready Room which you may visit.", 19, 9, 252, 17)
		    .Text(-1, "The MECH LAB allows you to select and customize your " +
		              "BattleMech.", 42, 34, 209, 17)
		    .Text(-1, "STAR CONFIGURATION allows you to adjust the formation " +
		              "of the other units in your squadron for missions " +
		              "which involve team combat.", 42, 55, 209, 26)
		    .Text(-1, "Selecting CLAN HALL returns you there.", 42, 83, 209, 10)
		    .Text(-1, "MISSION BRIEFING provides the mission objectives and " +
		              "intelligence reports which you will need to succeed",
		          42, 95, 209, 24);
	}

	// ShellTrainDialogs.cpp: the 'Mech Lab instructions.
	public static Template MechLabTips()
	{
		return new Template { caption = "'MECH LAB", x = 60, y = 60,
		                      width = 320, height = 126 }
		    .Button(IdOk, "OK", 134, 99, 50, 14, true)
		    .Text(-1, "As a MechWarrior you wil ride in the cockpit of a BattleMech, " +
		              "a machine which can weigh up to 100 tons and stand 40 meters " +
		              "high. ", 19, 11, 279, 16)
		    .Text(-1, "A neuro-helmet connects you with your 'Mech and allows you to " +
		              "operate as a single cyborg with the mind of a human and the metal " +
		              "body of a monster.  You may now instruct your tech to select and " +
		              "customize your war machine.", 20, 32, 279, 27)
		    .Text(-1, "Certain 'Mechs are better suited to different terrain and " +
		              "conditions.  If you do not specify one, your tech will choose one " +
		              "for you based on her years of experience.  Your tech is very skilled; " +
		              "rely on her wisdom unless you are co \nnfident in your own.", 20, 64, 279, 27);
	}

	// ShellTrainDialogs.cpp: the customization instructions.
	public static Template CustomizeTips()
	{
		return new Template { caption = "CUSTOMIZE 'MECH", x = 80, y = 80,
		                      width = 261, height = 93 }
		    .Button(IdOk, "OK", 105, 68, 50, 14, true)
		    .Text(-1, "In choosing the different components of your 'Mech, you must " +
		              "obey the weight and space limitations of the 'Mech you have " +
		              "selected.  You must evenly distribute the components throughout " +
		              "your 'Mech. ", 21, 9, 217, 26)
		    .Text(-1, "After choosing each attribute, select the portion of the 'Mech " +
		              "which will carry it, keeping in mind the critical slot limitations " +
		              "for each segment of your 'Mech.", 22, 37, 217, 26);
	}

	// ShellTrainDialogs.cpp: the star configuration instructions.
	public static Template StarConfigTips()
	{
		return new Template { caption = "STAR CONFIGURATION", x = 80, y = 80,
		                      width = 252, height = 93 }
		    .Button(IdOk, "OK", 101, 72, 50, 14, true)
		    .Text(-1, "Some missions require you to command the other units in your star.  " +
		              "Here you are able to select the 'Mechs you wish your starmates to " +
		              "pilot and the formation of your attack.", 17, 11, 217, 26)
		    .Text(-1, "You can also add or delete star members.  The holoprojector shows " +
		              "the recommended 'Mech deployment and informs you of the maximum number " +
		              "of 'Mechs allowed in the mission.", 18, 39, 217, 26);
	}

	/// <summary>
	/// Unknown ids are ignored and null becomes empty text; the box repaints only once it has been
	/// drawn.
	/// </summary>
	public void SetText(int id, string text)
	{
		Control control = Find(id);
		if (control == null) return;
		control.text = text ?? "";
		if (shown != null) Draw();
	}

	/// <summary>
	/// False for an unknown id as well as for an unticked box.
	/// </summary>
	public bool IsChecked(int id) => Find(id)?.check ?? false;

	public void SetChecked(int id, bool check)
	{
		Control control = Find(id);
		// No repaint when the state is unchanged.
		if (control == null || control.check == check) return;
		control.check = check;
		if (shown != null) Draw();
	}

	/// <summary>
	/// Only the first call counts. ended is set before Destroy, whose teardown Unity defers to the
	/// end of the frame, so OnDestroy later sees it and does not decrement again; done runs last.
	/// </summary>
	public void End(int result)
	{
		if (ended) return;
		ended = true;
		OpenCount--;
		Destroy(gameObject);
		done?.Invoke(result);
	}

	/// <summary>
	/// First control with the id, or null.
	/// </summary>
	Control Find(int id) => controls.Find(c => c.id == id);

	// The band the content area shows, in shell coordinates: inside the
	// frame, below the caption; empty when the box has none.
	RectInt View => template.scrollHeight <= 0 ? default : new RectInt(
		left + 3, top + 3 + CaptionHeight
		    + Mathf.RoundToInt(template.scrollTop * UnitY),
		width - 6, Mathf.RoundToInt(template.scrollHeight * UnitY));

	/// <summary>
	/// How far the content can move: 199 pixels of content in a 130-pixel band gives 69; 0 when
	/// everything fits or there is no band.
	/// </summary>
	int MaxScroll => Mathf.Max(0, contentHeight - View.height);

	// Where a control shows right now, in shell coordinates.
	RectInt Bounds(Control control)
	{
		// Scrolling controls hang from the band's top moved up by scroll; the rest hang from just
		// below the caption. Band at y 100, scroll 30, control y 40: 70 + 65 = 135.
		int y = control.scrolls ? View.y - scroll : top + 3 + CaptionHeight;
		return new RectInt(left + 3 + Mathf.RoundToInt(control.x * UnitX),
		    y + Mathf.RoundToInt(control.y * UnitY),
		    Mathf.RoundToInt(control.width * UnitX),
		    Mathf.RoundToInt(control.height * UnitY));
	}

	/// <summary>
	/// A scrolling control responds only where it is visible, so parts scrolled outside the band
	/// ignore the mouse.
	/// </summary>
	bool Hits(Control p_control, Vector2Int p_point)
	    => Bounds(p_control).Contains(p_point)
	    && (!p_control.scrolls || View.Contains(p_point));

	/// <summary>
	/// The bar's shaft, the rightmost 10 pixels of the band; Draw keeps content out of it by making
	/// the content image that much narrower.
	/// </summary>
	RectInt Track
	{
		get
		{
			RectInt view = View;
			return new RectInt(view.xMax - ScrollBarWidth, view.y,
			                   ScrollBarWidth, view.height);
		}
	}

	// The thumb's spot in the shaft, sized by the share of the content in view.
	RectInt Thumb
	{
		get
		{
			RectInt track = Track;
			// Length is track² divided by content height, kept between 12 and the track height:
			// track 130 with content 199 gives 16900 / 199 = 84. Max with 1 keeps the division
			// defined when content height is 0.
			int length = Mathf.Clamp(track.height * track.height
			                         / Mathf.Max(contentHeight, 1), 12,
			                         track.height);
			// Thumb top moves linearly with scroll over the free track: (130 − 84) × scroll / 69,
			// so full scroll puts it 46 below the track top.
			int y = MaxScroll == 0 ? track.y
			    : track.y + (track.height - length) * scroll / MaxScroll;
			return new RectInt(track.x, y, track.width, length);
		}
	}

	void ScrollTo(int p_scroll)
	{
		// Targets out of range are clamped, and an unchanged offset skips the repaint.
		p_scroll = Mathf.Clamp(p_scroll, 0, MaxScroll);
		if (p_scroll == scroll) return;
		scroll = p_scroll;
		Draw();
	}

	// The wheel anywhere in the box, a click-and-drag on the bar; true while
	// the bar owns the mouse's button.
	bool ScrollMouse(Mouse p_mouse, Vector2Int p_point)
	{
		// Without a band, or when all content fits, the bar never takes the mouse.
		if (template.scrollHeight <= 0 || MaxScroll == 0) return false;
		float wheel = p_mouse.scroll.ReadValue().y;
		if (wheel != 0 && new RectInt(left, top, width, height).Contains(p_point))
		{
			// Only the wheel's sign is used, so each frame with wheel input moves 24 pixels;
			// rolling up (positive y) scrolls toward the top.
			ScrollTo(scroll - Math.Sign(wheel) * WheelStep);
		}
		if (thumbGrab >= 0)
		{
			// Releasing the button ends the drag and repaints, so the thumb's bevel rises again.
			if (!p_mouse.leftButton.isPressed) { thumbGrab = -1; Draw(); return true; }
			RectInt track = Track;
			RectInt thumb = Thumb;
			int travel = track.height - thumb.height;
			if (travel > 0)
			{
				// Keeps the grabbed point of the thumb under the pointer: with travel 46, a thumb
				// top 23 below the track gives 23 × 69 / 46 = 34.5, which rounds to even, 34.
				ScrollTo(Mathf.RoundToInt((float)(p_point.y - thumbGrab - track.y)
				                          * MaxScroll / travel));
			}
			return true;
		}
		// Past here only a fresh press on the shaft matters; a wheel turn alone returns false, so
		// buttons and tips still update.
		if (!p_mouse.leftButton.wasPressedThisFrame || !Track.Contains(p_point))
		{
			return false;
		}
		RectInt th = Thumb;
		// Presses above or below the thumb page by one band height; a press on the thumb starts a
		// drag and remembers the grab offset.
		if (p_point.y < th.y) ScrollTo(scroll - View.height);
		else if (p_point.y >= th.yMax) ScrollTo(scroll + View.height);
		else { thumbGrab = p_point.y - th.y; Draw(); }
		return true;
	}

	void Update()
	{
		if (ended) return;

		// Pointers, and the mnemonic keys.
		Mouse mouse = Mouse.current;
		if (mouse != null)
		{
			// Converted into the shell's coordinate space, the one Bounds and View use.
			Vector2Int point =
			    ShellView.Current.ToShell(mouse.position.ReadValue());
			// The bar owns the pointer this frame, so the tip closes and buttons see neither press
			// nor release.
			if (ScrollMouse(mouse, point))
			{
				HideTip();
				return;
			}
			UpdateTip(point);

			// The first clickable control under the pointer; text controls never take clicks.
			Control pressed = null;
			foreach (Control control in controls)
			{
				if (control.kind == Kind.Text) continue;
				if (Hits(control, point))
				{
				    pressed = control;
				    break;
				}
			}

			if (mouse.leftButton.wasPressedThisFrame && pressed != null)
			{
			    held = pressed;
			    Draw();
			}
			if (mouse.leftButton.wasReleasedThisFrame && held != null)
			{
			    // Release fires only over the control that was pressed, so sliding off first
			    // cancels. The redraw comes before Click, so the button shows raised even if the
			    // command repaints or ends the box.
			    Control fire = ReferenceEquals(held, pressed) ? held : null;
				held = null;
			    Draw();
			    if (fire != null) Click(fire);
			}
			// Click may have ended the box, and keys must not fire commands on it.
			if (ended) return;
		}

		// Without this keyboard, only the mouse drives the box.
		Keyboard keyboard = CheatCodes.GameKeyboard;
		if (keyboard == null) return;

		// Enter or space: the default button.
		if (keyboard.enterKey.wasPressedThisFrame
		    || keyboard.numpadEnterKey.wasPressedThisFrame
		    || keyboard.spaceKey.wasPressedThisFrame)
		{
			// The first DefaultButton; the return skips mnemonic letters for that frame even when
			// there is no such button.
			Control defaultButton = controls.Find(c => c.kind == Kind.DefaultButton);
			if (defaultButton != null) Click(defaultButton);
			return;
		}

		// Letters, case-insensitively.
		foreach (Control control in controls)
		{
			if (control.kind == Kind.Text) continue;
			// Only mnemonics from a to z act, and the first control in list order wins. The key is
			// found by offset from Key.A, which relies on the letter keys being consecutive in the
			// Key enum.
			char letter = ShellChrome.MnemonicKey(control.text);
			if (letter >= 'a' && letter <= 'z'
			    && keyboard[(Key)((int)Key.A + letter - 'a')].wasPressedThisFrame)
			{
			    Click(control);
				return;
			}
		}
	}

	// Half a second over a control with a tip pops it: the text inside a
	// bevelled box that hangs bottom-right of the pointer, flipped when it
	// would leave the screen, up while the pointer stays over its control.
	Control tipped;        // the control the tip belongs to
	/// <summary>
	/// When the pointer came onto tipped, in unscaled time, so the delay still runs when the game's
	/// time scale is 0.
	/// </summary>
	float tipSince;
	/// <summary>
	/// The tip's image while shown; null otherwise.
	/// </summary>
	ShellImage tipShown;

	void UpdateTip(Vector2Int p_point)
	{
		// Any control with a tip can show one, text controls included; the first in list order
		// wins.
		Control hover = controls.Find(c => !string.IsNullOrEmpty(c.tip) && Hits(c, p_point));
		if (hover != tipped)
		{
			// A new hover target closes the old tip and restarts the 0.5-second wait; moving
			// within the same control does not.
			HideTip();
			tipped = hover;
			tipSince = Time.unscaledTime;
		}
		// Shown once per hover; the tip then stays where the pointer was when it appeared.
		if (tipped != null && tipShown == null
		    && Time.unscaledTime - tipSince >= TipDelay)
		{
			ShowTip(p_point);
		}
	}

	void ShowTip(Vector2Int p_point)
	{
		// Text wraps to 200 − 2 × (3 + 3) = 188 pixels, keeping frame and padding inside the
		// 200-pixel limit.
		var lines = new List<string>(ShellChrome.Wrap(font, tipped.tip, TipWidth - (FrameWidth + TipPad) * 2));
		int text = 0;
		foreach (string line in lines) text = Mathf.Max(text, ShellChrome.Width(font, line));  // the longest line
		// The box shrinks to fit the longest line: lines of 150 and 90 pixels give a width of 162.
		int tip_width = text + (FrameWidth + TipPad) * 2;
		// Height is the lines at their pitch, minus the last gap, plus the padded frame: two lines
		// of font height h give 2h + 3 + 12.
		int tip_height = lines.Count * font.Height + (lines.Count - 1) * LineGap
		                 + (FrameWidth + TipPad) * 2;

		// Background uses the same face value Draw uses for the box.
		VfxImage tip = new VfxImage(tip_width, tip_height, 13);
		ShellChrome.Bevel(tip, 0, 0, tip_width, tip_height, false);
		int at = FrameWidth + TipPad;
		foreach (string line in lines)
		{
			ShellChrome.Label(tip, font, line, FrameWidth + TipPad, at, 1);
			at += font.Height + LineGap;
		}

		// Hangs 16 pixels right of and below the pointer within the 640 × 480 shell, jumping to
		// the other side when it would overflow: pointer x 600 with width 120 gives 616 > 520, so
		// x is 480. The clamp then keeps it on screen either way.
		int x = p_point.x + TipOffset > 640 - tip_width
		    ? p_point.x - tip_width : p_point.x + TipOffset;
		int y = p_point.y + TipOffset > 480 - tip_height
		    ? p_point.y - tip_height : p_point.y + TipOffset;
		tipShown = ShellImage.Add((RectTransform)transform, tip,
		                          Mathf.Clamp(x, 0, 640 - tip_width),
		                          Mathf.Clamp(y, 0, 480 - tip_height),
		                          "Tip");
	}

	void HideTip()
	{
		// Clearing tipped as well means a pointer still over the same control waits the full delay
		// again.
		if (tipShown != null) Destroy(tipShown.gameObject);
		tipShown = null;
		tipped = null;
	}

	void Click(Control control)
	{
		// The tick flips before the command runs, so IsChecked inside the command already reads
		// the new state.
		if (control.kind == Kind.Check)
		{
			control.check = !control.check;
			Draw();
		}
		// Runs for buttons and checks alike; the command decides what the id does.
		command?.Invoke(this, control.id);
	}

	// The box dialog: a bevelled shell under a caption bar, controls at 1.5
	// by 1.625 logical pixels per Windows dialog unit.
	void Draw()
	{
		// An ended box is never repainted, since its GameObject is about to be destroyed.
		if (ended) return;
		const int face = 13, depressed = 12;

		// The whole box is rebuilt from scratch each time: frame, caption bar, band, controls,
		// then the bar; the old image is swapped out only at the end.
		VfxImage image = new VfxImage(width, height, face);
		ShellChrome.Bevel(image, 0, 0, width, height, false);
		// Caption bar is 14 pixels tall inside the frame, with the caption centred vertically in
		// it.
		ShellChrome.Fill(image, 3, 3, width - FrameWidth * 2, 14, 9);
		ShellChrome.Label(image, font, template.caption,
		                  6, 3 + (14 - font.Height) / 2, 1);

		// Scrolled content first: pixels outside the band are clipped here
		// instead of on screen, so nothing leaks above or below the box and
		// controls part-way through it cut cleanly.
		RectInt view = View;
		VfxImage content = null;
		// The band's sunken bevel reaches 2 pixels above and below the band, so its edge sits
		// outside the copied content.
		if (view.height > 0)
		{
			ShellChrome.Bevel(image, view.x - left, view.y - top - 2,
			                  view.width, view.height + 4, true);
			// The content image is the band minus the bar width, so controls drawn in it cannot
			// spill onto the bar or outside the band.
			content = new VfxImage(view.width - ScrollBarWidth, view.height,
			                       face);
		}

		foreach (Control control in controls)
		{
			RectInt r = Bounds(control);
			VfxImage at = image;
			if (control.scrolls)
			{
				// Controls wholly above or below the band are skipped; ones partly inside are
				// drawn into the content image and cut at its edges. Without a band, scrolling
				// controls are not drawn at all.
				if (content == null || r.yMax <= view.y || r.y >= view.yMax)
				    continue;
				at = content;
				// Moved into content-image space here, and into box-image space in the other
				// branch.
				r.x -= view.x;
				r.y -= view.y;
			}
			else
			{
				r.x -= left;
				r.y -= top;
			}
			DrawControl(at, control, r);
		}

		if (content != null)
		{
			// The clipped content goes into the band, left of the bar.
			for (int row = 0; row < content.Height; row++)
			    Array.Copy(content.Pixels, row * content.Width,
			               image.Pixels, (view.y - top + row) * image.Width
			               + view.x - left, content.Width);
			// Shaft and thumb are painted over the box image after the copy; the thumb shows
			// pressed while it is being dragged.
			RectInt track = Track, thumb = Thumb;
			ShellChrome.Fill(image, track.x - left, track.y - top,
			                 track.width, track.height, 14);
			ShellChrome.Fill(image, thumb.x - left, thumb.y - top,
			                 thumb.width, thumb.height, depressed);
			ShellChrome.Bevel(image, thumb.x - left, thumb.y - top,
			                 thumb.width, thumb.height, thumbGrab >= 0);
		}

		// The previous image is destroyed and a fresh one is added at the box's shell position.
		if (shown != null) Destroy(shown.gameObject);
		shown = ShellImage.Add((RectTransform)transform, image, left, top, "Box");
		// Drawn last, above the box whose tip it is.
		if (tipShown != null) tipShown.transform.SetAsLastSibling();
	}

	void DrawControl(VfxImage image, Control control, RectInt r)
	{
		switch (control.kind)
		{
			case Kind.Text:
			{
				// Lines start at the control's top and step down one pitch each; Wrap breaks the
				// text at the control's pixel width.
				int y = r.y;
				foreach (string line in ShellChrome.Wrap(font, control.text, r.width))
				{
					ShellChrome.Label(image, font, line, r.x, y, 1);
					// font-height pitch plus a fixed 3-pixel gap,
					// ShellDialog.cpp CUSTOMIZE_TEXT_LINE_SPACER.
					y += font.Height + LineGap;
				}
				break;
			}

			case Kind.Button:
			case Kind.DefaultButton:
			{
				// Sunk while held by the mouse, with the label also shifted 1 pixel right and
				// down.
				bool pressed = ReferenceEquals(held, control);
				// The default button gets a 1-pixel outer frame, and its face and bevel shrink by
				// that inset on each side.
				int inset = control.kind == Kind.DefaultButton ? 1 : 0;
				if (inset > 0) ShellChrome.Frame(image, r.x, r.y, r.width, r.height, 1, 1);
				ShellChrome.Fill(image, r.x + inset, r.y + inset,
				                 r.width - inset * 2, r.height - inset * 2, 12);
				ShellChrome.Bevel(image, r.x + inset, r.y + inset,
				                  r.width - inset * 2, r.height - inset * 2, pressed);
				int offset = pressed ? 1 : 0;
				int widthText = ShellChrome.Width(font, control.text);
				// The label is centred: a 75-pixel button with 30-pixel text starts it at 22.
				ShellChrome.Label(image, font, control.text,
				                  r.x + (r.width - widthText) / 2 + offset,
				                  r.y + (r.height - font.Height) / 2 + offset,
				                  1);
				break;
			}

			case Kind.Check:
			{
				// The 9-pixel box is centred vertically in the control; the label starts 9 + 4 =
				// 13 pixels right of the box's left edge.
				int y = r.y + (r.height - CheckSize) / 2;
				ShellChrome.Fill(image, r.x, y, CheckSize, CheckSize, 15);
				ShellChrome.Frame(image, r.x, y, CheckSize, CheckSize, 8, 8);
				if (control.check)
				{
					// The tick pattern is drawn one pixel inside the box's frame.
					ShellChrome.Pattern(image, ShellChrome.CheckRows,
					                    r.x + 1, y + 1, 1);
				}
				ShellChrome.Label(image, font, control.text,
				                  r.x + CheckSize + CheckGap,
				                  r.y + (r.height - font.Height) / 2,
				                  1);
				break;
			}
		}
	}

	// A box destroyed without End still leaves the open count; done does
	// not fire then.
	void OnDestroy()
	{
		// After End this does nothing; when the box is destroyed any other way, the count still
		// drops by one.
		if (ended) { return; }
		ended = true;
		OpenCount--;
	}
}
