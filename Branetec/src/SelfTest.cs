using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PdfSharp.Drawing;
using ZalleTor;
using ZalleTor.Annotations;
using ZalleTor.Editing;
using static ZalleTor.Stamping;

namespace Branetec;

/// Runs the editor on a synthetic document and writes PNG screenshots of each
/// tool state — no external files needed.
public static class SelfTest
{
	/// <summary>
	/// Shared across every call of Run, so a second run in the same process adds to the earlier
	/// results instead of starting from zero.
	/// </summary>
	static readonly List<string> log = new();
	static int pass, fail;

	/// <summary>
	/// Every result line starts with PASS or FAIL so the report can be scanned line by line; lines
	/// logged directly start with SKIP and count as neither.
	/// </summary>
	static void Check(bool ok, string what)
	{
		if (ok) pass++; else fail++;
		log.Add((ok ? "PASS " : "FAIL ") + what);
	}

	/// <summary>
	/// Returns true only when no check failed and no exception escaped the steps; a null shots
	/// folder skips screenshots, and the report then goes to the temp folder.
	/// </summary>
	public static bool Run(string shots)
	{
		var app = AppModel.Shared;
		var win = new MainWindow { Width = 1400, Height = 900 };
		Application.Current.MainWindow = win; // lets the window's own shortcuts resolve
		win.Show();
		try
		{
			Settle(300);
			Snap("01-home");

			// Build a document.
			var pdf = PdfSharpBridge.Draw(612, 792, g =>
			{
				var title = new XFont("Arial", 22, XFontStyleEx.Bold);
				var body = new XFont("Arial", 12);
				g.DrawString("Branetec self-test document", title, XBrushes.Black, 72, 96);
				g.DrawString("The quick brown fox jumps over the lazy dog.", body, XBrushes.Black, 72, 140);
				g.DrawString("Contact: jane@example.com or 555-123-4567.", body, XBrushes.Black, 72, 162);
				g.DrawString("Monthly rent", body, XBrushes.Black, 72, 200);
				g.DrawString("$2,400.00", body, XBrushes.Black, 420, 200);
				g.DrawString("Name: ______________________", body, XBrushes.Black, 72, 260);
			});
			// Two blank pages after the drawn one give three pages, which the tab, rotate and
			// page-number checks below rely on.
			pdf = PageOps.InsertBlank(pdf, 1, 0, 0);
			pdf = PageOps.InsertBlank(pdf, 2, 0, 0);

			var tab = app.OpenNew(pdf, "Self test");
			Settle(500);
			Check(app.Active == tab && tab.PageCount == 3, "open document in a tab");
			Check(win.ActiveView != null, "page view created");
			Snap("02-document");

			// Search.
			tab.SearchText = "fox";
			tab.RunSearch();
			// The sample text holds "fox" once, on the first page, so exactly one result is
			// expected.
			Check(tab.SearchResults.Count == 1 && tab.SearchResults[0].Page == 0, "search finds a word");
			app.RightPanel = RightPanel.Search;
			app.Notify();
			Snap("03-search");
			tab.ClearSearch();

			// Comments.
			var quads = TextGeometry.LineRects(tab.Doc.Text(0), tab.Doc.PageString(0).IndexOf("quick"), 5);
			tab.Apply("Highlight", d => Annots.Add(d.Bytes, 0,
				new AnnotSpec { Kind = AnnotKind.Highlight, Quads = quads, Color = 0xFFFFD60A }).Item1, Change.Comments);
			tab.Apply("Add Note", d => Annots.Add(d.Bytes, 0,
				new AnnotSpec { Kind = AnnotKind.Note, Rect = new PRect(500, 680, 520, 700), Contents = "Check this" }).Item1, Change.Comments);
			tab.Apply("Add Text", d => Annots.Add(d.Bytes, 0, new AnnotSpec
			{
				Kind = AnnotKind.FreeText, Rect = Annots.FittedTextRect("Typed note", 14, 72, 600, 40, 420, "Arial"), Contents = "Typed note",
				FontSize = 14, Color = 0xFF000000, Width = 0
			}).Item1, Change.Comments);
			tab.Apply("Rectangle", d => Annots.Add(d.Bytes, 0,
				new AnnotSpec { Kind = AnnotKind.Square, Rect = new PRect(400, 560, 540, 620), Color = 0xFFFF453A, Width = 2 }).Item1, Change.Comments);
			// Four comments were added on page 0: highlight, note, free text and rectangle.
			Check(Annots.List(tab.Doc, 0).Count == 4, "four comments added");
			tab.Undo();
			Check(Annots.List(tab.Doc, 0).Count == 3, "undo removes the last comment");
			tab.Redo();
			Check(Annots.List(tab.Doc, 0).Count == 4, "redo brings it back");
			app.RightPanel = RightPanel.Comments;
			app.Select(ToolCategory.Comment);
			Snap("04-comments");

			// Edit text goes back to the original line, not to a new box.
			var line = ContentEditor.EditableLine(tab.Doc, 0, 440, 595);
			// The probe point falls inside the amount drawn at 420, 200 on the page, so the line
			// found should be the amount rather than its label.
			Check(line != null && line.Text.Contains("2,400"), "edit text finds the amount cell");
			if (line != null)
			{
				var edited = ContentEditor.EditLine(tab.Doc, 0, line.Rect, line.Text,
					"$2,650.00", new FontChoice("Arial", 12, false, false), 0xFF000000);
				tab.Commit(edited, "Edit Text");
				var after = tab.Doc.PageString(0);
				// Requiring "Monthly rent" to survive shows that only the amount cell was
				// rewritten, not the whole line.
				Check(after.Contains("$2,650.00") && !after.Contains("2,400") && after.Contains("Monthly rent"),
					"edit text rewrites only the cell");
			}

			// Forms.
			tab.Apply("Detect Fields", d => Forms.CreateMany(d.Bytes, Forms.Detect(d)), Change.Forms);
			var fields = Forms.Fields(tab.Doc);
			Check(fields.Count >= 1, "auto-detect adds the Name field");
			if (fields.Count > 0)
			{
				FormFill.Fill(tab, fields[0].FullName, "Jane Doe");
				Check(Forms.Fields(tab.Doc)[0].Value == "Jane Doe", "fill a form field");
			}
			app.Select(ToolCategory.PrepareForm);
			Snap("05-prepare-form");

			// Organize.
			tab.Rotate(new[] { 1 }, 90);
			var geo = tab.Doc.Geometry(1);
			Check(geo.Rotation == 90, "rotate a page");
			tab.Duplicate(0);
			// The copy lands right after page 0, so page 1 now carries the title text; deleting
			// page 1 next brings the count back to three.
			Check(tab.PageCount == 4 && tab.Doc.PageString(1).Contains("self-test"), "duplicate a page");
			tab.DeletePages(new[] { 1 });
			Check(tab.PageCount == 3, "delete a page");
			app.Select(ToolCategory.Organize);
			Settle(400);
			Snap("06-organize");
			app.Select(ToolCategory.Edit);

			// Watermark + page numbers.
			tab.Organizing = false;
			tab.Notify();
			app.Notify();
			tab.Apply("Watermark", d => Stamping.AddWatermark(d, Enumerable.Range(0, d.PageCount),
				new Watermark { Text = "DRAFT" }), Change.Content);
			tab.Apply("Page Numbers", d => Stamping.AddPageNumbers(d, "Page <<page>> of <<total>>", Slot.BottomRight), Change.Content);
			// Three pages, so the last one reads "Page 3 of 3".
			Check(tab.Doc.PageString(2).Contains("Page 3 of 3"), "page numbers added");
			Snap("07-watermark");

			// Redact: mark, review, apply.
			Actions.RedactPattern(tab, Redaction.Patterns.First(p => p.Name.Contains("mail")).Pattern, "emails");
			Check(Redaction.HasMarks(tab.Doc), "mark emails for redaction");
			tab.Apply("Apply Redactions", d => Redaction.Apply(d), Change.Content);
			// The phone number must survive, which shows the email pattern matched nothing else.
			Check(!tab.Doc.PageString(0).Contains("jane@example.com") && tab.Doc.PageString(0).Contains("555-123-4567"),
				"redaction removes only the email");
			app.Select(ToolCategory.Redact);
			Snap("08-redact");

			// Save and reopen with a password.
			var tmp = Path.Combine(Path.GetTempPath(), "branetec-selftest.pdf");
			tab.NewSecurity = new SaveSecurity("pw123", "owner123", ZalleTor.Pdf.Permissions.All with { Copying = false }, true);
			var bytes = AppModel.SaveBytes(tab);
			File.WriteAllBytes(tmp, bytes);
			var (reopened, sec) = ZDocument.Open(bytes, "pw123");
			// At least four, not exactly four: the text box checks later add more comments, and an
			// earlier run may leave extra annotations behind.
			Check(sec.WasEncrypted && reopened.PageCount == 3 && Annots.List(reopened, 0).Count >= 4,
				"save with password keeps pages and comments");
			Check(Forms.Fields(reopened).Any(f => f.Value == "Jane Doe"), "form value survives an encrypted save");

			// Night mode + two-up.
			app.Select(ToolCategory.View);
			tab.NightMode = true;
			tab.DisplayMode = DisplayMode.TwoUpContinuous;
			tab.Notify();
			Snap("09-night-two-up");
			tab.NightMode = false;
			tab.DisplayMode = DisplayMode.Continuous;
			tab.Notify();

			// AI panel (no key — empty state).
			app.RightPanel = RightPanel.AI;
			app.Notify();
			// The AI panel is given far longer to settle than the other steps before its
			// screenshot.
			Settle(3500); // leave room for a slow model load
			Snap("10-ai");

			// Regression: opening the AI side panel while the tab is in
			// fit-to-width left a needless horizontal scrollbar.
			var wide = app.OpenNew(ZalleTor.Convert.Creator.Blank(ZalleTor.Convert.PaperSize.Letter, 3), "Portrait");
			wide.FitWidth = true;
			app.RightPanel = RightPanel.Thumbnails;
			app.Notify();
			Settle(600);
			// True when the view is still fine with the thumbnails panel open, so a failure can be
			// put down to the AI panel rather than the starting state.
			var fitsWithThumbnails = !win.ActiveView.ScrollsSidewaysNeedlessly;
			app.RightPanel = RightPanel.AI;
			app.Notify();
			Settle(600);
			Check(fitsWithThumbnails && !win.ActiveView.ScrollsSidewaysNeedlessly,
				"fit to width leaves no needless sideways scrollbar after a side panel opens (" + win.ActiveView.WidthReport + ")");
			// Cleared so closing the tab does not stop to ask about saving.
			wide.IsDirty = false;
			app.Close(wide);
			app.Activate(tab);
			Settle(200);

			// Fill & Sign tool page.
			app.RightPanel = RightPanel.Thumbnails;
			app.Select(ToolCategory.FillSign);
			Snap("11-fill-sign");
			app.Category = null;
			app.Notify();
			Snap("12-all-tools");
			tab.IsDirty = false;

			// Regression: a text box being typed in is committed before anything
			// else happens to it.
			string? typed = null;
			win.ActiveView.OpenEditor(0, new PRect(72, 480, 240, 500), "Still typing", s => typed = s);
			Settle(200);
			tab.CommitPendingEdit?.Invoke();
			Check(typed == "Still typing", "a text box being typed in is committed first");

			// Regression: a text box made by the tool is selected straight away,
			// so it can be moved and resized or deleted without first clicking it again.
			var boxCount = Annots.List(tab.Doc, 0).Count;
			win.ActiveView.AddTextBox(0, 300, 300, "Movable box");
			var box = tab.SelectedAnnot is int made ? Annots.Find(tab.Doc, made) : null;
			Check(box is { Kind: AnnotKind.FreeText } && Annots.List(tab.Doc, 0).Count == boxCount + 1,
				"a new text box is selected straight away");
			// Shifts the left edge by 40 and the right by 80, so the box moves and grows wider;
			// bottom and top both drop by 30, keeping the height.
			var moved = new PRect(box!.Rect.L + 40, box.Rect.B - 30, box.Rect.R + 80, box.Rect.T - 30);
			tab.Apply("Move", d => Annots.SetRect(d.Bytes, box.Obj, moved), Change.Comments);
			var movedBox = Annots.Find(tab.Doc, box.Obj);
			Check(movedBox != null && Math.Abs(movedBox.Rect.L - moved.L) < 0.5 && Math.Abs(movedBox.Rect.R - moved.R) < 0.5,
				"a text box moves and resizes");
			tab.Undo();
			Check(tab.SelectedAnnot == box.Obj && Math.Abs(Annots.Find(tab.Doc, box.Obj)!.Rect.L - box.Rect.L) < 0.5,
				"undo puts it back and keeps it selected");
			// The first undo takes back the move and the second takes back the creation, so the
			// two undos must stay in this order.
			tab.Undo();
			Check(Annots.List(tab.Doc, 0).Count == boxCount && tab.SelectedAnnot == null,
				"undo removes the new text box");
			tab.Redo();
			Check(Annots.List(tab.Doc, 0).Count == boxCount + 1, "redo brings the text box back");
			// Leaves the page as it was before the new text box.
			tab.Undo();

			// Regression: a text box being typed in is kept when the user opens
			// a menu, switches tools, or follows a link instead of clicking on the page.
			string? kept = null;
			win.ActiveView.OpenEditor(0, new PRect(72, 420, 240, 440), "Focus moved", s => kept = s);
			Settle(200);
			var hadFocus = Keyboard.FocusedElement is TextBox;
			Keyboard.ClearFocus();
			Settle(300);
			// Whether focus actually left the PageView when the keyboard focus cleared
			// depends on window focus (it does not when the window is not the foreground
			// window), so the check is only what the app promises when focus leaves.
			if (hadFocus) Check(kept == "Focus moved", "a text box is kept when focus moves away");
			else { win.ActiveView.CloseEditor(false); log.Add("SKIP a text box is kept when focus moves away (window not focused)"); }

			// Undo and redo while a text box is still being typed take back what is
			// visible. They never have to decide whether the box stays: a new box is
			// never on the page until it is committed.
			var boxesBefore = Annots.List(tab.Doc, 0).Count;
			// The commit callback is what adds the box, so nothing reaches the page until the
			// editor commits.
			win.ActiveView.OpenEditor(0, new PRect(300, 200, 420, 220), "", s => win.ActiveView.AddTextBox(0, 300, 220, s));
			Settle(200);
			var editor = Keyboard.FocusedElement as TextBox;
			if (editor != null) editor.Text = "Typed then undone";
			// Read again after the text is set; a null here means the window lacked focus, and the
			// check is skipped.
			var editing = Keyboard.FocusedElement as TextBox;
			tab.Undo();
			Settle(100);
			var undidTyping = Annots.List(tab.Doc, 0).Count == boxesBefore; // nothing was ever made
			tab.Redo();
			Settle(100);
			if (editing != null)
				Check(undidTyping && Annots.List(tab.Doc, 0).Count == boxesBefore + 1,
					"undo while typing a new text box removes it, redo restores it");
			else log.Add("SKIP undo while typing a new text box (window not focused)");
			// Removes the box if redo put it back, so later counts start from the same state.
			if (Annots.List(tab.Doc, 0).Count > boxesBefore) tab.Undo();

			// Regression: an edit keeps the current search result.
			// It shifts the list of matches, so the index used to be put back by counting
			// where the match was in the document — and another match in the page could
			// answer instead.
			tab.SearchText = "Page";
			tab.RunSearch();
			var matchCount = tab.SearchResults.Count;
			tab.NextResult(1);
			tab.NextResult(1);
			var chosen = tab.SearchIndex;
			var shownPage = tab.CurrentPage;
			tab.Apply("Rectangle", d => Annots.Add(d.Bytes, 0,
				new AnnotSpec { Kind = AnnotKind.Square, Rect = new PRect(100, 100, 140, 140), Color = 0xFFFF453A, Width = 2 }).Item1, Change.Comments);
			// "Page" matches the page-number stamp on every page, so there are at least three
			// results, and two steps forward put the index at 2.
			Check(matchCount >= 3 && chosen == 2 && tab.SearchIndex == chosen && tab.CurrentPage == shownPage
				&& tab.SearchResults.Count == matchCount, "an edit keeps the current search result");
			tab.Undo();
			Check(tab.SearchIndex == chosen && tab.CurrentPage == shownPage, "undo keeps the current search result");
			tab.ClearSearch();

			// Pages can be duplicated several at a time: a centred copy after each
			// selected page, in one step that undoes once.
			var firstText = tab.Doc.PageString(0);
			var lastText = tab.Doc.PageString(2);
			tab.Duplicate(new[] { 0, 2 });
			// Each copy follows its source: page 0's copy becomes page 1 and page 2's copy, now at
			// index 3, becomes page 4.
			Check(tab.PageCount == 5 && tab.Doc.PageString(1) == firstText
				&& tab.Doc.PageString(4) == lastText && tab.UndoName == "Duplicate Pages",
				"duplicate several selected pages at once");

			// Undo drops the whole page selection if it no longer points at real
			// pages — deleting 2-3 says "Delete Pages", taking 3-2 said "Delete Page".
			tab.SelectedPages.Add(4);
			tab.Undo();
			Check(tab.PageCount == 3 && tab.SelectedPages.Count == 0, "undo drops a page selection that no longer exists");

			// Long work (a watermark over a long document, a background task) is dropped if
			// the document changed while it ran — what it would overwrite now includes that
			// change. Clearing the note does not wait for the
			// busy one, so edits stay possible while it is still there.
			geo = tab.Doc.Geometry(0);
			var rotation0 = geo.Rotation;
			var slow = tab.ApplyAsync("Slow Edit", "Working...", (d, _) => { Thread.Sleep(500); return PageOps.Rotate(d.Bytes, new[] { 0 }, 90); }, Change.Pages);
			Settle(100);
			var busy = app.IsBusy;
			tab.Apply("Rectangle", d => Annots.Add(d.Bytes, 0,
				new AnnotSpec { Kind = AnnotKind.Square, Rect = new PRect(100, 100, 140, 140), Color = 0xFFFF453A, Width = 2 }).Item1, Change.Comments);
			while (!slow.IsCompleted) Settle(100);
			// The slow rotation must finish without applying, since the rectangle was added while
			// it ran; busy shows the task was still running when the rectangle went in.
			Check(busy && !app.IsBusy && !slow.Result
				&& tab.Doc.Geometry(0).Rotation == rotation0 && tab.UndoName == "Rectangle",
				"long work is dropped when the document changed while it ran");
			// Takes back the rectangle so the next slow edit starts with nothing changed.
			tab.Undo();

			var done = tab.ApplyAsync("Slow Edit", "Working...", (d, _) => { Thread.Sleep(200); return PageOps.Rotate(d.Bytes, new[] { 0 }, 90); }, Change.Pages);
			while (!done.IsCompleted) Settle(100);
			// The modulo keeps the expected value inside 0 to 359, for example 270 plus 90 gives
			// 0.
			Check(done.Result && tab.Doc.Geometry(0).Rotation == (rotation0 + 90) % 360,
				"long work is applied when nothing changed");
			tab.Undo();
			tab.IsDirty = false;
			app.Select(ToolCategory.Edit);

			// The tab strip: open a lot of documents and look at what the window
			// gives them. A theatre script opened seventeen tabs.
			for (int i = 1; i <= 14; i++)
				app.OpenNew(PageOps.InsertBlank(PdfSharpBridge.Draw(612, 792, _ => { }), 1, 0, 0), $"Quarterly statement {i}");
			// Fourteen extra tabs do not fit at this width, so the overflow arrows and the tab
			// menu have to appear.
			win.Width = 1100; // narrower than the strip needs
			Settle(600);
			Check(FindTip("Show later tabs") != null && FindTip("Show earlier tabs") != null && FindTip("All open tabs") != null,
				"tab strip shows arrows and the tab menu when tabs overflow");
			var strip = TabScroller();
			// At the far right the offset equals the scrollable width, to within a pixel.
			Check(strip != null && strip.HorizontalOffset > 0 && Math.Abs(strip.HorizontalOffset - strip.ScrollableWidth) < 1,
				"the newest tab is scrolled into view");
			Snap("13-many-tabs");

			app.Activate(app.Tabs[0]);
			Settle(400);
			strip = TabScroller();
			Check(strip != null && strip.HorizontalOffset < 1, "switching to the first tab scrolls back to it");

			// Ctrl+Tab reaches every document and Home, wrapping both ways — and it works
			// while the document has the keyboard, where KeyTyped does not. Home counts as
			// a place: choosing it covers the one making the change, so it is not stranded
			// behind the document's own Ctrl+Tab.
			app.Activate(app.Tabs[^1]);
			// Starts from the last tab so each step crosses a wrap: last tab to Home, then Home to
			// the first tab.
			win.CycleTab(1);
			Check(app.Active == null, "next tab after the last one is Home");
			win.CycleTab(1);
			Check(app.Active == app.Tabs[0], "next tab after Home is the first document");
			win.CycleTab(-1);
			win.CycleTab(-1);
			Check(app.Active == app.Tabs[^1], "previous tab wraps from Home to the last document");

			// The AI chat belongs to its document, not the window.
			tab.AiChat.Add(new AIClient.Message("user", "hello"));
			// Only the first test tab got a message, so the newest tab must still have an empty
			// chat.
			Check(app.Tabs[^1].AiChat.Count == 0, "AI chat belongs to its own document");
			tab.AiChat.Clear();
			foreach (var t in app.Tabs.Where(x => x != tab).ToList()) { t.IsDirty = false; app.Close(t); }
			win.Width = 1400;
		}
		catch (Exception e)
		{
			fail++;
			log.Add("FAIL exception: " + e);
		}

		var report = string.Join(Environment.NewLine, log) + Environment.NewLine + $"{pass} passed, {fail} failed";
		try { File.WriteAllText(Path.Combine(shots ?? Path.GetTempPath(), "selftest.txt"), report); } catch { }
		Console.WriteLine(report);
		// Cleared so closing the window does not stop to ask about unsaved documents.
		foreach (var t in AppModel.Shared.Tabs) t.IsDirty = false;
		win.Close();
		return fail == 0;

		IconBtn? FindTip(string tip)
			=> Descendants(win).OfType<IconBtn>().FirstOrDefault(b => b.ToolTip as string == tip && b.IsVisible);

		ScrollViewer? TabScroller()
			=> Descendants(win).OfType<ScrollViewer>()
				.FirstOrDefault(s => s.Content is StackPanel row && row.Orientation == Orientation.Horizontal && row.Children.Count == app.Tabs.Count);

		void Snap(string name)
		{
			if (shots == null) return;
			Settle(600);
			Directory.CreateDirectory(shots);
			var dpi = VisualTreeHelper.GetDpi(win);
			// Sized in device pixels so screenshots match the screen at any display scaling.
			var rtb = new RenderTargetBitmap((int)(win.ActualWidth * dpi.DpiScaleX), (int)(win.ActualHeight * dpi.DpiScaleY),
				dpi.PixelsPerInchX, dpi.PixelsPerInchY, System.Windows.Media.PixelFormats.Pbgra32);
			rtb.Render(win.Content as System.Windows.Media.Visual);
			var enc = new PngBitmapEncoder();
			enc.Frames.Add(BitmapFrame.Create(rtb));
			using var fs = File.Create(Path.Combine(shots, name + ".png"));
			enc.Save(fs);
		}
	}

	/// Pumps the dispatcher for the given time so layout and rendering can catch up.
	internal static void Settle(int ms = 150)
	{
		var until = DateTime.Now.AddMilliseconds(ms);
		while (DateTime.Now < until)
		{
			var frame = new DispatcherFrame();
			// The background-priority callback runs only after higher-priority layout and render
			// work has drained, and then ends this frame.
			Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
			Dispatcher.PushFrame(frame);
			Thread.Sleep(10);
		}
	}

	/// <summary>
	/// Walks the visual tree depth first, yielding each element before its children.
	/// </summary>
	internal static IEnumerable<DependencyObject> Descendants(DependencyObject d)
	{
		for (var i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
		{
			var child = VisualTreeHelper.GetChild(d, i);
			yield return child;
			foreach (var x in Descendants(child)) yield return x;
		}
	}
}
