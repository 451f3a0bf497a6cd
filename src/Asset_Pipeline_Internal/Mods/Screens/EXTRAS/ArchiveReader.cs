using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// The archive viewer: reads a chapter from the archive database and pages through its text,
/// pictures and topic links. A topic link opens the linked chapter in a nested reader.
/// </summary>
public sealed class ArchiveReader : System.IDisposable
{
  /// <summary>
  /// One reading session per open of the database. A topic link opens a nested reader with this
  /// same constructor; it uses the parent session's database instead of opening its own.
  /// </summary>
  public ArchiveReader(string name, VfxFont font, int entry, bool ownsDatabase,
    MW2Database database, List<ShellPage> pages, MenuButton[] buttons, int count)
  {
    // Whether it owns the database decides who closes it: only a reader that opened the database
    // disposes it.
    this.shell = ShellMain.Instance;
    this.font = font;
    this.ownsDatabase = ownsDatabase;
    this.title = name;
    this.buttons = buttons;
    this.count = count;
    this.menu = new ButtonMenu(shell.ButtonFont, buttons, count);
    // Back is always present; buttons needs at least four entries.
    menu.AddButton(buttons[3], ButtonBack);
    if (ownsDatabase)
    {
      try
      {
        // A failed open leaves database null; Load then logs and the reader has no pages.
        this.database = new MW2Database(GameFiles.Locate(name));
      }
      catch (System.Exception ex)
      {
        Debug.LogError("ArchiveReader: could not open archive database " + name +
          ": " + ex.Message);
      }
    }
    else
    {
      this.database = database;
    }
    if (pages == null)
    {
      Load(entry);
    }
    else
    {
      // Supplied pages are used as they are, and no chapter is decoded.
      this.pages.AddRange(pages);
      this.page = 0;
    }
    // page is -1 or 0 here; PrevPage clamps it to 0, then shows the first page and draws the
    // title.
    this.PrevPage();
  }

  public void Dispose()
  {
    // The nested reader is closed first, while the shared database is still open.
    child?.Dispose();
    child = null;
    foreach (ShellPage shown in pages)
    {
      shown.Hide();
      // Pages are disposed only when a database was open.
      if (database != null) shown.Dispose();
    }
    menu.Dispose();
    if (ownsDatabase) database?.Dispose();
    DestroyTitle();
  }

  /// <summary>
  /// Decodes the chapter stored at the given database entry into pages and topic links.
  /// </summary>
  private void Load(int entry)
  {
    byte[] data = database?.GetItem(entry);
    if (data == null)
    {
      Debug.LogError("ArchiveReader: Could not access Archive DB entry " + entry);
      return;
    }
    int offset = 0;
    // The chapter must start with the title command, or nothing is loaded.
    short command = ReadShort(data, ref offset);
    if (command != CommandTitle)
    {
      Debug.LogError("ArchiveReader: Cmd Title not found; found: " + command);
      return;
    }
    string subject = ReadString(data, ref offset);
    // The chapter's subject, prefixed with '~', becomes the title.
    title = "~" + subject;
    ShellPage page = null;
    // The chapter voice-over starts once the running text reaches 2048 characters.
    bool voiceQueued = false;
    int textChars = 0;
    int topicBits = 0;
    // Any value but CommandEnd, so the loop is entered.
    command = -1;
    while (command != CommandEnd)
    {
      command = ReadShort(data, ref offset);
      switch (command)
      {
        case CommandText:
          StringBuilder text = new StringBuilder();
          while (true)
          {
            int end = offset;
            // Text is newline-ended segments; a NUL or the end of data ends the block. Segments
            // are joined with spaces.
            while (end < data.Length && data[end] != '\n' && data[end] != 0)
            {
              end++;
            }
            if (end >= data.Length || data[end] == 0)
            {
              break;
            }
            // 0x0A ends the segment.
            string segment = Encoding.ASCII.GetString(data, offset, end - offset);
            textChars += segment.Length;
            // ASCII gives one character per byte, so the length also counts bytes; the +1 steps
            // over the newline.
            offset += segment.Length + 1;
            if (!voiceQueued && textChars >= 2048)
            {
              ArchiveScreen.Sound?.Start();
              voiceQueued = true;
            }
            text.Append(segment).Append(' ');
          }
          // Steps over the NUL that ended the block.
          offset++;
          // Colour map for the page: index 0 → 255, 1 → 5, every other index maps to itself.
          colors[0] = 255;
          colors[1] = 5;
          for (int c = 2; c < 256; c++) colors[c] = (byte)c;
          string content = text.ToString();
          // Layout returns where the text stopped, or a negative value once it all fits; each
          // overflow opens a new page. A page a picture just opened takes the start of the text.
          int start = -1;
          do
          {
            if (page == null || start >= 0)
            {
              page = new ShellPage(font, colors, PageLeft, PageTop, PageWidth, PageHeight);
              pages.Add(page);
            }
            start = page.Layout(content, start >= 0 ? start : 0);
          } while (start >= 0);
          // The next text or picture starts a fresh page.
          page = null;
          break;
        case CommandTopic:
          short topicEntry = ReadShort(data, ref offset);
          // The topic's label is read past and not kept.
          ReadString(data, ref offset);
          // Topics are counted across the whole chapter, not per page.
          AddTopic(topicEntry, topicBits++);
          break;
        case CommandPicture:
          // The first byte is the banner's entry; the second is skipped.
          int face = offset < data.Length ? data[offset] : 0;
          offset += 2;
          // database is set here, because Load returned earlier when it was null.
          byte[] banner = database.GetItem(face);
          if (page == null)
          {
            page = new ShellPage(font, colors, PageLeft, PageTop, PageWidth, PageHeight);
            pages.Add(page);
          }
          if (banner != null) page.SetBanner(banner);
          break;
        case CommandEnd:
          break;
        default:
          Debug.LogError("ArchiveReader: Unknown Archive Command Code " + command);
          return;
      }
      // Running out of data ends the chapter as if CommandEnd were read.
      if (offset >= data.Length && command != CommandEnd)
      {
        break;
      }
    }
  }

  /// <summary>Reads a little-endian short; past the end of the data it yields the end command.</summary>
  private static short ReadShort(byte[] data, ref int offset)
  {
    // Needs two bytes; with fewer left it returns CommandEnd. The offset advances by 2 in both
    // cases.
    short value = offset + 1 < data.Length ? System.BitConverter.ToInt16(data, offset) : CommandEnd;
    offset += 2;
    return value;
  }

  /// <summary>Reads a NUL-terminated ASCII string.</summary>
  private static string ReadString(byte[] data, ref int offset)
  {
    int end = offset;
    while (end < data.Length && data[end] != 0)
    {
      end++;
    }
    string value = Encoding.ASCII.GetString(data, offset, end - offset);
    // Skips the NUL; with no NUL, the offset lands one past the end.
    offset = end + 1;
    return value;
  }

  // ------------------------------------------------------------------
  // Chapters: constants.
  // ------------------------------------------------------------------
  public const int ButtonExit = 0;
  public const int ButtonPrevPage = 1;
  public const int ButtonNextPage = 2;
  public const int ButtonBack = 3;
  /// <summary>
  /// 4 and up = the topic links of the current page.
  /// </summary>
  public const int ButtonTopic = 4;
  /// <summary>The title position and the text frame.</summary>
  private const int TitleLeft = 320;
  private const int TitleTop = 50;
  private const int PageLeft = 88;
  private const int PageTop = 70;
  private const int PageWidth = 466;
  private const int PageHeight = 222;

  /// <summary>
  /// Chapter command codes.
  /// </summary>
  private const short CommandTitle = 256;
  private const short CommandText = 512;
  private const short CommandPicture = 768;
  private const short CommandTopic = 1024;
  private const short CommandEnd = -256;

  private readonly ShellMain shell;
  private readonly ButtonMenu menu;
  private readonly MW2Database database;
  private readonly bool ownsDatabase;
  private readonly VfxFont font;
  private readonly MenuButton[] buttons;
  private readonly int count;
  private ArchiveReader child;
  private ShellImage titleGlyph;
  private ShellPage currentPage;
  private string title;
  private readonly List<Topic> topics = new List<Topic>();
  private readonly List<ShellPage> pages = new List<ShellPage>();
  private readonly byte[] colors = new byte[256];
  /// <summary>
  /// -1 until the constructor's PrevPage clamps it to 0.
  /// </summary>
  private int page = -1;

  /// <summary>
  /// Builds the topic-button entry mapping: the Nth topic owns ButtonTopic + N.
  /// </summary>
  private void AddTopic(short entry, int index)
  {
    topics.Add(new Topic(index + ButtonTopic, entry));
  }

  /// <summary>
  /// Back to the root page.
  /// </summary>
  private void FirstPage()
  {
    if (pages.Count == 1)
    {
      menu.RemoveButton(ButtonNextPage);
    }
    if (page > 0 && page < pages.Count)
    {
      pages[page].Hide();
      if (database != null) menu.RemoveButtonsFrom(ButtonTopic);
    }
    // PrevPage from 0 decrements and clamps, so this lands on page 0 and redraws the title.
    page = 0;
    PrevPage();
  }

  /// <summary>
  /// Steps to the previous page and refreshes the controls for the new position.
  /// </summary>
  private void PrevPage()
  {
    // A single page never shows Next.
    if (pages.Count == 1)
    {
      menu.RemoveButton(ButtonNextPage);
    }
    if (page > 0 && page < pages.Count)
    {
      pages[page].Hide();
      if (database != null) menu.RemoveButtonsFrom(ButtonTopic);
    }
    page--;
    if (page < 0)
    {
      page = 0;
    }
    if (page == 0)
    {
      menu.RemoveButton(ButtonPrevPage);
      DestroyTitle();
      titleGlyph = ShellText.AddText(shell.TitleFont, TitleLeft, TitleTop, title, null);
    }
    // Removed and re-added so the menu holds Next only once.
    if (page < pages.Count && pages.Count > 1)
    {
      menu.RemoveButton(ButtonNextPage);
      menu.AddButton(buttons[ButtonNextPage], ButtonNextPage);
    }
    // With no pages, only the title and buttons show.
    if (pages.Count > 0)
    {
      currentPage = pages[page];
      AddLinks(currentPage);
      currentPage.Restart();
    }
  }

  /// <summary>
  /// Steps to the next page and refreshes the controls for the new position.
  /// </summary>
  private void NextPage()
  {
    if (page >= 0 && page < pages.Count - 1)
    {
      pages[page].Hide();
      if (database != null) menu.RemoveButtonsFrom(ButtonTopic);
    }
    page++;
    if (page >= pages.Count)
    {
      page = pages.Count - 1;
    }
    if (page == pages.Count - 1)
    {
      menu.RemoveButton(ButtonNextPage);
    }
    if (page > 0)
    {
      // Removed and re-added so Prev is held only once.
      menu.RemoveButton(ButtonPrevPage);
      menu.AddButton(buttons[ButtonPrevPage], ButtonPrevPage);
    }
    currentPage = pages[page];
    AddLinks(currentPage);
    currentPage.Restart();
  }

  private void AddLinks(ShellPage shown)
  {
    foreach (ShellPage.Link link in shown.Links)
    {
      // Links are invisible hit areas at the link's rectangle. Their ids are offset by
      // ButtonTopic, matching the topic list.
      menu.AddButton(new MenuButton(link.Left, link.Top, link.Right, link.Bottom, 0, 0, ""),
        ButtonTopic + link.Id);
    }
  }

  /// <summary>
  /// Hides the current page and opens the chosen topic's chapter in a nested reader.
  /// </summary>
  private void OpenTopic(int id)
  {
    pages[page].Hide();
    foreach (Topic topic in topics)
    {
      if (topic.Id == id)
      {
        DestroyTitle();
        // The nested reader shares this session's open database.
        child = new ArchiveReader(this.title, font, topic.Entry, false, database, null, buttons, count);
        return;
      }
    }
    child = null;
  }

  /// <summary>Renders the current page and routes the mouse and keyboard; a nested topic session renders and routes until it returns.</summary>
  public ShellMessage Run()
  {
    // An open nested reader takes all input. ReaderBack closes it and hands control back here. Any
    // other result except Archive closes it and is passed up, so an exit leaves every level.
    if (child != null)
    {
      ShellMessage childResult = child.Run();
      if (childResult != ShellMessage.Archive)
      {
        child.Dispose();
        child = null;
      }
      if (childResult != ShellMessage.ReaderBack) return childResult;
      return ShellMessage.Archive;
    }
    if (currentPage != null)
    {
      // shell.Passes typing steps per frame.
      for (int step = 0; step < shell.Passes; step++) currentPage.TypeStep();
      currentPage.Flush();
    }
    if (titleGlyph == null)
    {
      titleGlyph = ShellText.AddText(shell.TitleFont, TitleLeft, TitleTop, title, null);
    }
    ShellMouse mouse = shell.Mouse;
    int hit = menu.HitTest(mouse.X, mouse.Y);
    // Keys 196, 197 and 194 act as Prev, Next and Back, and press the left mouse button for the
    // checks below.
    switch (ShellKeyboard.Key)
    {
      case 196:
        hit = ButtonPrevPage;
        mouse.PressButton(0);
        break;
      case 197:
        hit = ButtonNextPage;
        mouse.PressButton(0);
        break;
      case 194:
        hit = ButtonBack;
        mouse.PressButton(0);
        break;
    }
    switch (hit)
    {
      case ButtonExit:
        if (mouse.LeftPressed)
        {
          return ShellMessage.ReaderExit;
        }
        break;
      case ButtonNextPage:
        if (mouse.LeftPressed) NextPage();
        break;
      case ButtonPrevPage:
        if (mouse.LeftPressed) PrevPage();
        break;
      case ButtonBack:
        if (mouse.LeftPressed)
        {
          // Back on page 0 leaves the reader; on any other page it returns to page 0.
          if (page == 0) return ShellMessage.ReaderBack;
          FirstPage();
        }
        break;
      default:
        // Any other hit is taken as a topic button id.
        if (database != null && mouse.LeftPressed && hit != -1) OpenTopic(hit);
        break;
    }
    return ShellMessage.Archive;
  }

  /// <summary>Destroys the title glyph the chapter drew for the current page; the next pass redraws it only if the page is still up.</summary>
  private void DestroyTitle()
  {
    if (titleGlyph != null)
    {
      // Unity destroys the object at the end of the frame; the reference is dropped now.
      Object.Destroy(titleGlyph.gameObject);
    }
    titleGlyph = null;
  }

  /// <summary>One chapter topic: its button index and its item index.</summary>
  private readonly struct Topic
  {
    public readonly int Id;
    public readonly short Entry;

    public Topic(int id, short entry)
    {
      Id = id;
      Entry = entry;
    }
  }
}
