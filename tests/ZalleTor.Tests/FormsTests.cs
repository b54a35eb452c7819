using ZalleTor.Pdf;

namespace ZalleTor.Tests;

public class FormsTests
{
    /// <summary>One field of each kind on a one-page document.</summary>
    static byte[] Form()
    {
        // Field rectangles are (L, B, R, T) in points, with y growing upward.
        var pdf = Make.Pages("Form");
        pdf = Forms.Create(pdf, 0, FieldKind.Text, (72, 600, 252, 622), "Name");
        pdf = Forms.Create(pdf, 0, FieldKind.MultilineText, (72, 520, 312, 586), "Notes");
        pdf = Forms.Create(pdf, 0, FieldKind.CheckBox, (72, 490, 86, 504), "Agree");
        // Both radios share the name "Plan", so they form one field with two widgets and two
        // export values.
        pdf = Forms.Create(pdf, 0, FieldKind.Radio, (72, 460, 86, 474), "Plan", new FieldOptions { ExportValue = "Basic" });
        pdf = Forms.Create(pdf, 0, FieldKind.Radio, (120, 460, 134, 474), "Plan", new FieldOptions { ExportValue = "Pro" });
        pdf = Forms.Create(pdf, 0, FieldKind.Dropdown, (72, 420, 232, 442), "Country", new FieldOptions { Choices = ["USA", "Haiti"] });
        pdf = Forms.Create(pdf, 0, FieldKind.ListBox, (260, 380, 380, 446), "Color", new FieldOptions { Choices = ["Red", "Green"] });
        return Forms.Create(pdf, 0, FieldKind.Signature, (72, 300, 272, 340), "Sign");
    }

    /// <summary>
    /// "Yes" turns the checkbox on, and "Pro" selects the second radio widget.
    /// </summary>
    static readonly Dictionary<string, string> Values = new()
    {
        ["Name"] = "Ada", ["Notes"] = "Line one\nLine two", ["Agree"] = "Yes", ["Plan"] = "Pro", ["Country"] = "Haiti", ["Color"] = "Green",
    };

    /// <summary>
    /// ToDictionary throws on a repeated name, so every reader also checks that full names are
    /// unique.
    /// </summary>
    static Dictionary<string, string> Read(ZDocument doc) => Forms.Fields(doc).ToDictionary(f => f.FullName, f => f.Value);

    /// <summary>
    /// Returns the object number of the field's i-th widget; the field must exist.
    /// </summary>
    static int Widget(byte[] pdf, string name, int i = 0) => Forms.Field(Make.Doc(pdf), name)!.Widgets[i].ObjectNumber;

    [Fact]
    public void CreatesEachKind()
    {
        var doc = Make.Doc(Form());
        var fields = Forms.Fields(doc);
        Assert.Equal(["Name", "Notes", "Agree", "Plan", "Country", "Color", "Sign"], fields.Select(f => f.FullName));
        Assert.Equal([FieldKind.Text, FieldKind.MultilineText, FieldKind.CheckBox, FieldKind.Radio, FieldKind.Dropdown,
            FieldKind.ListBox, FieldKind.Signature], fields.Select(f => f.Kind));
        Assert.Equal(["Basic", "Pro"], Forms.Field(doc, "Plan")!.ExportValues);
        Assert.Equal(["Red", "Green"], Forms.Field(doc, "Color")!.Options);
    }

    [Fact]
    public void FillSurvivesEncryptedSave()
    {
        // The fill is done before encrypting, and the file is opened with the user password, so
        // the values must survive string encryption.
        var pdf = PdfSharpBridge.Encrypt(Forms.Fill(Form(), Values), new SaveSecurity("pw", "owner", Permissions.All));
        var (doc, sec) = ZDocument.Open(pdf, "pw");
        Assert.True(sec.WasEncrypted);
        var read = Read(doc);
        foreach (var (k, v) in Values) Assert.Equal(v, read[k]);
    }

    [Fact]
    public void DetectsBlankLineAndCreatesIt()
    {
        var doc = Make.Doc(Make.Pages("Name: ______________________"));
        var found = Forms.Detect(doc);
        var f = Assert.Single(found);
        Assert.Equal(("Name", FieldKind.Text), (f.Name, f.Kind));
        var made = Make.Doc(Forms.CreateMany(doc.Bytes, found));
        Assert.Equal("Name", Assert.Single(Forms.Fields(made)).FullName);
        // A blank line that is already covered by a field is no longer reported.
        Assert.Empty(Forms.Detect(made));
        // a shaded box with no border is a box too
        var shaded = Make.Doc(PdfSharpBridge.Draw(612, 792, g =>
        {
            g.DrawString("City", new PdfSharp.Drawing.XFont("Arial", 12), PdfSharp.Drawing.XBrushes.Black, 72, 112);
            // The box is filled only, with no pen, so detection has to work from the fill alone.
            g.DrawRectangle(PdfSharp.Drawing.XBrushes.LightGray, 110, 96, 200, 22);
        }));
        var box = Assert.Single(Forms.Detect(shaded));
        Assert.Equal(("City", FieldKind.Text), (box.Name, box.Kind));
    }

    [Fact]
    public void EditsAndDeletes()
    {
        // Form() is called again here, which relies on it giving the same object numbers every
        // time.
        var pdf = Forms.Rename(Form(), Widget(Form(), "Name"), "Full name");
        pdf = Forms.Edit(pdf, Widget(pdf, "Full name"), new FieldEdit { Required = true, MaxLength = 5 });
        pdf = Forms.SetOptions(pdf, Widget(pdf, "Country"), ["A", "B", "C"]);
        pdf = Forms.Resize(pdf, Widget(pdf, "Agree"), (10, 10, 30, 30));
        // Index 1 is the "Pro" radio widget; "Plan" should keep the other one.
        pdf = Forms.Delete(pdf, Widget(pdf, "Plan", 1));
        pdf = Forms.DeleteField(pdf, "Notes");
        var doc = Make.Doc(pdf);
        var name = Forms.Field(doc, "Full name")!;
        Assert.True(name.Required && name.MaxLength == 5);
        Assert.Equal(["A", "B", "C"], Forms.Field(doc, "Country")!.Options);
        // Resize took (L, B, R, T) = (10, 10, 30, 30), so L reads 10 and T reads 30.
        Assert.Equal((10d, 30d), (Forms.Field(doc, "Agree")!.Widgets[0].L, Forms.Field(doc, "Agree")!.Widgets[0].T));
        Assert.Single(Forms.Field(doc, "Plan")!.Widgets);
        Assert.Null(Forms.Field(doc, "Notes"));

        // a widget whose Parent chain loops back to it is still deleted
        var u = new PdfUpdate(Form());
        var w = Widget(u.File.B, "Name");
        // The new dict lists w as its kid and as its parent. Once w's Parent points back at it,
        // walking up the Parent chain never ends.
        var loop = u.Add(new PdfDict(("T", PdfString.Text("Loop")), ("Kids", new PdfArray([new PdfRef(w, 0)])), ("Parent", new PdfRef(w, 0))));
        var wd = (PdfDict)u.Editable(w); wd["Parent"] = loop; u.Set(w, wd);
        var gone = new PdfUpdate(Forms.Delete(u.ToBytes(), w));
        Assert.DoesNotContain(gone.Annots(gone.File.Pages[0]), a => a.Ref?.Num == w);

        var cleared = Read(Make.Doc(Forms.ClearAll(Forms.Fill(Form(), Values))));
        // Cleared text and choice fields read "", and checkboxes and radios read "Off".
        Assert.All(Values.Keys, k => Assert.Contains(cleared[k], new[] { "", "Off" }));
    }

    [Fact]
    public void JsonRoundTrip()
    {
        var json = Forms.ExportJson(Make.Doc(Forms.Fill(Form(), Values)));
        var filled = 0;
        // filled counts the fields that took a value: six, since the signature has none.
        var read = Read(Make.Doc(Forms.ImportJson(Form(), json, ref filled)));
        Assert.Equal(Values.Count, filled);
        foreach (var (k, v) in Values) Assert.Equal(v, read[k]);
    }

    [Fact]
    public void FlattensAndPreparesAcroForm()
    {
        var flat = Make.Doc(Forms.FlattenAnnotations(Forms.Fill(Form(), Values)));
        Assert.Empty(Forms.Fields(flat));
        // Flattening removes the AcroForm entry as well as the widgets.
        Assert.Null(flat.File.Catalog["AcroForm"]);
        Assert.Contains("Ada", flat.PageString(0));

        // A file whose catalog lost its AcroForm gets one listing every field again.
        var u = new PdfUpdate(Form());
        var cat = u.EditableCatalog();
        cat.Remove("AcroForm");
        u.Set(u.File.Root, cat);
        var f = new PdfFile(Forms.EnsureAcroForm(u.ToBytes()));
        // Seven fields: "Plan" counts once even though it has two widgets.
        Assert.Equal(7, f.Array(f.Dict(f.Catalog["AcroForm"])!["Fields"])!.Count);
    }

    [Fact]
    public void UniqueNameSkipsUsedNames()
    {
        var pdf = Make.Pages("Form");
        Assert.Equal("Text1", Forms.UniqueName(Make.Doc(pdf), FieldKind.Text));
        pdf = Forms.Create(pdf, 0, FieldKind.Text, (72, 600, 252, 622), "Text1");
        // Names are the kind's prefix plus the lowest unused number from 1.
        Assert.Equal("Text2", Forms.UniqueName(Make.Doc(pdf), FieldKind.Text));
    }

    [Fact]
    public void RefusesUnknownNamesAndChoices()
    {
        var pdf = Form();
        Assert.Throws<ArgumentException>(() => Forms.Fill(pdf, new() { ["Nope"] = "x" }));
        Assert.Throws<ArgumentException>(() => Forms.Fill(pdf, new() { ["Color"] = "Purple" }));
        Assert.Throws<ArgumentException>(() => Forms.Fill(pdf, new() { ["Plan"] = "Gold" }));
        Assert.Throws<ArgumentException>(() => Forms.DeleteField(pdf, "Nope"));
        // Creating a field whose name is already used is refused.
        Assert.Throws<ArgumentException>(() => Forms.Create(pdf, 0, FieldKind.Text, (0, 0, 10, 10), "Name"));
        // An editable dropdown takes a typed value.
        Assert.Equal("Elsewhere", Read(Make.Doc(Forms.Fill(pdf, new() { ["Country"] = "Elsewhere" })))["Country"]);
    }
}
