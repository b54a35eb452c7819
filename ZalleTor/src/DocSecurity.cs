namespace ZalleTor;

/// <summary>The kinds of edit that a restricted document's permission flags allow or refuse;
/// a change of its security (Permissions) needs the owner password.</summary>
public enum Change { Pages, Content, Comments, Forms, Permissions }

/// <summary>Whether a kind of edit is allowed (the authoritative answer for a structured document).</summary>
public static class DocSecurity
{
    public static bool Allows(SecurityInfo info, Change change)
    {
        // Unrestricted documents allow every change; permission flags are read only when the
        // document is restricted.
        if (!info.Restricted)
        {
            return true;
        }

        var p = info.Permissions;

        // Page changes need both Assembly and Editing; comment and form changes also pass with
        // Editing alone. Unknown kinds are refused.
        return change switch
        {
            Change.Pages => p.Assembly && p.Editing,
            Change.Content => p.Editing,
            Change.Comments => p.Commenting || p.Editing,
            Change.Forms => p.FormFilling || p.Editing,
            _ => false,
        };
    }

    /// <summary>The encryption to keep on save; null when the original document is not encrypted.</summary>
    public static SaveSecurity? Preserved(SecurityInfo info)
    {
        if (!info.WasEncrypted)
        {
            return null;
        }

        // The original owner password is kept when there is one; when it can't be had but permissions are restricted, a random owner password is made,
        // since with an empty owner password the permission restrictions would not hold.
        var owner = info.OwnerPassword
            ?? (info.Permissions.IsUnrestricted ? "" : Guid.NewGuid().ToString("N"));
        var user = info.UserPassword ?? "";
        // No passwords at all means the file is saved without encryption, even though it was
        // encrypted before.
        if (user.Length == 0 && owner.Length == 0)
        {
            return null;
        }

        // An empty owner password is replaced by the user password, so both are set when the
        // document is saved.
        if (owner.Length == 0)
        {
            owner = user;
        }

        return new SaveSecurity(user, owner, info.Permissions, true);
    }

    /// <summary>Sanitizes as an incremental update: the original file's unchanged bytes stay as they are.</summary>
    public static (byte[] Data, int Removed) Sanitize(ZDocument doc, SanitizeOptions o)
    {
        var removed = 0;
        var updater = new Pdf.PdfUpdate(doc.File);
        var file = updater.File;

        if (o.Metadata)
        {
            var info = file.Dict(file.Trailer["Info"]);
            if (info != null)
            {
                // The Info dictionary is replaced only when it is an indirect object; all its
                // entries count as removed, and only Producer is written back.
                if (file.Info is int n)
                {
                    removed += info.Count;
                    updater.Set(n, new Pdf.PdfDict([
                        new("Producer", Pdf.PdfString.Text("Branetec")),
                    ]));
                }
            }
        }

        var cat = updater.EditableCatalog();
        var catChanged = false;

        if (o.Metadata && cat.Has("Metadata"))
        {
            cat.Remove("Metadata");
            removed++;
            catChanged = true;
        }

        if (o.Bookmarks && cat.Has("Outlines"))
        {
            removed += Outline.Read(file).Count;
            cat.Remove("Outlines");
            catChanged = true;
        }

        if (o.Scripts)
        {
            if (cat.Has("OpenAction") && (file.Dict(cat["OpenAction"]) is { } oa && oa.NameOf("S") == "JavaScript"))
            {
                cat.Remove("OpenAction");
                removed++;
                catChanged = true;
            }

            if (cat.Has("AA"))
            {
                cat.Remove("AA");
                removed++;
                catChanged = true;
            }
        }

        if (o.Scripts || o.Attachments)
        {
            var names = file.Dict(cat["Names"]);
            if (names != null)
            {
                var ncopy = names.Clone();
                if (o.Scripts && ncopy.Has("JavaScript"))
                {
                    ncopy.Remove("JavaScript");
                    removed++;
                }

                if (o.Attachments && ncopy.Has("EmbeddedFiles"))
                {
                    ncopy.Remove("EmbeddedFiles");
                    removed++;
                }

                // The cloned Names dictionary is written back even when nothing was removed from
                // it, which marks the catalog as changed.
                cat["Names"] = ncopy;
                catChanged = true;
            }
        }

        if (o.FormFields && cat.Has("AcroForm"))
        {
            // Removing AcroForm adds nothing to the count; fields removed as Widget annotations
            // are counted per page.
            cat.Remove("AcroForm");
            catChanged = true;
        }

        if (catChanged)
        {
            updater.Set(file.Root, cat);
        }

        // Scan the annotations page by page
        for (var p = 0; p < file.Pages.Count; p++)
        {
            var page = file.Pages[p];

            var annots = updater.Annots(page);
            var keep = new List<Pdf.PdfObj>();

            foreach (var r in annots)
            {
                // A missing or unreadable Subtype becomes "", which counts as a comment and is
                // dropped when Comments is set.
                var ad = updater.Dict(r);
                var sub = ad?.NameOf("Subtype") ?? "";

                // Comments covers every subtype except Link and Widget, including FileAttachment,
                // so attachments on pages go when either option is set.
                var drop =
                    (o.Links && sub == "Link")
                    || (o.FormFields && sub == "Widget")
                    || (o.Comments && sub is not ("Link" or "Widget"))
                    || (o.Attachments && sub == "FileAttachment")
                    || (o.Hidden && ((int)(ad?.NumOf("F") ?? 0) & 2) != 0);

                if (drop)
                {
                    // Popups are dropped with their parent but not counted, so each comment with a
                    // popup adds one to the total, not two.
                    if (sub != "Popup")
                    {
                        removed++;
                    }
                }
                else
                {
                    // A widget's /T is its field name, and the whiteout and redaction tags name no author.
                    if (o.AnnotationAuthors && sub != "Widget" && r is Pdf.PdfRef ar && updater.Resolve(ad?["T"]) is Pdf.PdfString t
                        && t.Text() is not (Annotations.Annots.WhiteoutTag or Annotations.Annots.LegacyRedactionTag))
                    {
                        var c = ad!.Clone();
                        c.Remove("T");
                        updater.Set(ar.Num, c);
                        removed++;
                    }

                    keep.Add(r);
                }
            }

            // The annotation array is rewritten only when something was dropped, so untouched
            // pages add no bytes to the update.
            if (keep.Count != annots.Count)
            {
                updater.SetAnnots(page, keep);
            }
        }

        return (updater.ToBytes(false), removed);
    }

    public sealed record SanitizeOptions(
        bool Metadata = true,
        bool Comments = true,
        bool Links = false,
        bool Bookmarks = false,
        bool FormFields = false,
        bool Scripts = true,
        bool Attachments = true,
        bool AnnotationAuthors = false,
        bool Hidden = false
    );
}
