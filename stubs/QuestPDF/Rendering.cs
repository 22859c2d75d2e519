// Stand-in for the QuestPDF layout engine: it maps the recorded element tree onto the closest
// MigraDocCore counterparts (paragraphs, tables, shading, borders, bookmarks, links and page
// fields) and lets MigraDocCore.Rendering/PdfSharpCore lay out and write the PDF.
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Fonts;
using QuestPDF.Infrastructure;
using Color = MigraDocCore.DocumentObjectModel.Color;
using Font = MigraDocCore.DocumentObjectModel.Font;
using Unit = MigraDocCore.DocumentObjectModel.Unit;

namespace QuestPDF.Fluent;

internal static class MigraDocRenderer
{
    /// <summary>Where a slot's content goes: offsets from the target's left/right edge, its
    /// width, the inherited style and alignment, and a bookmark or section link to attach.</summary>
    private sealed record Ctx(TextStyle Style, double Left, double Right, double Width,
        HAlign? Align = null, string? Bookmark = null, string? Link = null, double BodyHeight = 0);

    static MigraDocRenderer() => GlobalFontSettings.FontResolver = new FallbackFontResolver();

    internal static byte[] Render(IReadOnlyList<PageDescriptor> pages)
    {
        var doc = new MigraDocCore.DocumentObjectModel.Document();
        foreach (var page in pages) AddSection(doc, page);
        var renderer = new PdfDocumentRenderer(true) { Document = doc };
        renderer.RenderDocument();
        using var ms = new MemoryStream();
        renderer.PdfDocument.Save(ms, false);
        return ms.ToArray();
    }

    /// <summary>One page definition becomes one section. The header and footer bands are
    /// measured first, because MigraDoc does not push the body below a tall header.</summary>
    private static void AddSection(MigraDocCore.DocumentObjectModel.Document doc, PageDescriptor page)
    {
        var section = doc.AddSection();
        var setup = section.PageSetup;
        setup.PageWidth = Unit.FromPoint(page.PageSize.Width);
        setup.PageHeight = Unit.FromPoint(page.PageSize.Height);
        var margin = page.MarginPoints;
        var width = page.PageSize.Width - 2 * margin;
        var content = page.ContentContainer ?? new Container();
        // The content slot's own padding becomes the body margins; its children start at 0.
        var (padTop, padBottom, padLeft, padRight) = (content.OuterTop + content.InnerTop,
            content.OuterBottom + content.InnerBottom, content.OuterLeft + content.InnerLeft, content.OuterRight + content.InnerRight);
        var band = new Ctx(page.Style, -padLeft, -padRight, width);
        var headerHeight = page.HeaderContainer == null ? 0
            : Bottom(e => Emit(page.HeaderContainer, e, band with { Left = 0, Right = 0 }), width, page.PageSize.Height);
        var footerHeight = page.FooterContainer == null ? 0
            : Bottom(e => Emit(page.FooterContainer, e, band with { Left = 0, Right = 0 }), width, page.PageSize.Height);
        setup.TopMargin = Unit.FromPoint(margin + headerHeight + padTop);
        setup.BottomMargin = Unit.FromPoint(margin + footerHeight + padBottom);
        setup.LeftMargin = Unit.FromPoint(margin + padLeft);
        setup.RightMargin = Unit.FromPoint(margin + padRight);
        setup.HeaderDistance = Unit.FromPoint(margin);
        setup.FooterDistance = Unit.FromPoint(margin);

        if (page.Color != null)
        {
            // Page colour: a filled frame behind everything, repeated on each page by the header.
            var frame = section.Headers.Primary.AddTextFrame();
            frame.RelativeHorizontal = RelativeHorizontal.Page;
            frame.RelativeVertical = RelativeVertical.Page;
            frame.Left = ShapePosition.Left;
            frame.Top = ShapePosition.Top;
            frame.Width = setup.PageWidth;
            frame.Height = setup.PageHeight;
            frame.FillFormat.Color = ToColor(page.Color);
            frame.LineFormat.Visible = false;
            frame.WrapFormat.Style = WrapStyle.Through;
        }
        if (page.HeaderContainer != null) Emit(page.HeaderContainer, section.Headers.Primary.Elements, band);
        if (page.FooterContainer != null) Emit(page.FooterContainer, section.Footers.Primary.Elements, band);

        var body = new Container { Child = content.Child, Section = content.Section, Align = content.Align };
        Emit(body, section.Elements, new Ctx(page.Style, 0, 0, width - padLeft - padRight,
            BodyHeight: setup.PageHeight.Point - setup.TopMargin.Point - setup.BottomMargin.Point));
    }

    /// <summary>Lays out the elements that <paramref name="fill"/> adds on pages of the given
    /// size and returns how far down the last page they reach, in points.</summary>
    private static double Bottom(Action<DocumentElements> fill, double width, double height)
    {
        var doc = new MigraDocCore.DocumentObjectModel.Document();
        var section = doc.AddSection();
        section.PageSetup.PageWidth = Unit.FromPoint(width);
        section.PageSetup.PageHeight = Unit.FromPoint(height);
        section.PageSetup.TopMargin = section.PageSetup.BottomMargin = 0;
        section.PageSetup.LeftMargin = section.PageSetup.RightMargin = 0;
        fill(section.Elements);
        var renderer = new DocumentRenderer(doc);
        renderer.PrepareDocument();
        var infos = renderer.GetRenderInfoFromPage(renderer.FormattedDocument.PageCount);
        return infos.Length == 0 ? 0 : infos.Max(i => i.LayoutInfo.ContentArea.Y.Point + i.LayoutInfo.ContentArea.Height.Point);
    }

    private static void Emit(Container c, DocumentElements target, Ctx ctx)
    {
        if (c.Section != null) ctx = ctx with { Bookmark = c.Section };
        if (c.SectionLink != null) ctx = ctx with { Link = c.SectionLink };
        if (c.Align != null) ctx = ctx with { Align = c.Align };
        if (c.ExtendVertical && c.VerticalAlign == VAlign.Bottom && ctx.BodyHeight > 0)
        {
            // ExtendVertical + AlignBottom in the page body: a spacer fills the current page so
            // that the block ends at its bottom; if it does not fit there, it simply follows.
            var (width, height) = (ctx.Width + ctx.Left + ctx.Right, ctx.BodyHeight);
            var used = Bottom(e => { foreach (DocumentObject o in target) e.Add((DocumentObject)o.Clone()); }, width, height);
            var own = Bottom(e => Emit(c, e, ctx with { BodyHeight = 0 }), width, height);
            Spacer(target, height - used - own - 1);
            ctx = ctx with { BodyHeight = 0 };
        }
        switch (c.Child)
        {
            case TextDescriptor text:
                AddText(c, text, target, ctx);
                break;
            case RowDescriptor row:
                AddRow(c, row, target, ctx);
                break;
            case ColumnDescriptor column:
                // Column: the items as consecutive blocks.
                Spacer(target, c.OuterTop + c.InnerTop);
                var inner = ctx with
                {
                    Left = ctx.Left + c.OuterLeft + c.InnerLeft, Right = ctx.Right + c.OuterRight + c.InnerRight,
                    Width = ctx.Width - c.OuterLeft - c.InnerLeft - c.OuterRight - c.InnerRight,
                };
                for (var i = 0; i < column.Items.Count; i++)
                    Emit(column.Items[i], target, i == 0 ? inner : inner with { Bookmark = null });
                Spacer(target, c.OuterBottom + c.InnerBottom);
                break;
            case LineDescriptor line:
                // A horizontal rule: an empty, near-zero-height paragraph with a bottom border.
                var rule = target.AddParagraph();
                Place(rule.Format, c, ctx);
                rule.Format.Font.Size = 1;
                rule.Format.LineSpacingRule = LineSpacingRule.Exactly;
                rule.Format.LineSpacing = Unit.FromPoint(0.5);
                rule.Format.Borders.Bottom.Width = Unit.FromPoint(line.Thickness);
                if (line.Color != null) rule.Format.Borders.Bottom.Color = ToColor(line.Color);
                break;
            case PageBreakElement:
                target.AddPageBreak();
                break;
        }
    }

    /// <summary>Spacing, indents, alignment, shading and left border of a block paragraph.</summary>
    private static void Place(ParagraphFormat format, Container c, Ctx ctx)
    {
        format.SpaceBefore = Unit.FromPoint(c.OuterTop + c.InnerTop);
        format.SpaceAfter = Unit.FromPoint(c.OuterBottom + c.InnerBottom);
        format.LeftIndent = Unit.FromPoint(ctx.Left + c.OuterLeft + c.InnerLeft + c.BorderLeft);
        format.RightIndent = Unit.FromPoint(ctx.Right + c.OuterRight + c.InnerRight);
        if (ctx.Align == HAlign.Right) format.Alignment = ParagraphAlignment.Right;
        if (c.Background != null) format.Shading.Color = ToColor(c.Background);
        if (c.BorderLeft > 0)
        {
            format.Borders.Left.Width = Unit.FromPoint(c.BorderLeft);
            format.Borders.Left.Color = ToColor(c.BorderColor ?? "#000000");
            format.Borders.DistanceFromLeft = Unit.FromPoint(c.InnerLeft);
        }
    }

    private static void AddText(Container c, TextDescriptor text, DocumentElements target, Ctx ctx)
    {
        var paragraph = target.AddParagraph();
        Place(paragraph.Format, c, ctx);
        var style = text.Style.Over(ctx.Style);
        ApplyFont(paragraph.Format.Font, style);
        if (ctx.Bookmark != null) paragraph.AddBookmark(ctx.Bookmark);
        // A section link makes the whole text a link to the bookmark of that section.
        var local = ctx.Link != null ? paragraph.AddHyperlink(ctx.Link, HyperlinkType.Bookmark) : null;
        foreach (var span in text.Spans)
        {
            FormattedText run;
            if (span.Kind == SpanKind.Hyperlink && local == null)
                run = paragraph.AddHyperlink(span.Target!, HyperlinkType.Web).AddFormattedText();
            else
                run = local != null ? local.AddFormattedText() : paragraph.AddFormattedText();
            // A span background (e.g. a rating chip) has no counterpart for a text run; the
            // span keeps its font colour and weight.
            ApplyFont(run.Font, span.Style.Over(style));
            switch (span.Kind)
            {
                case SpanKind.PageNumber: run.AddPageField(); break;
                case SpanKind.TotalPages: run.AddNumPagesField(); break;
                case SpanKind.SectionPage: run.AddPageRefField(span.Target!); break;
                default: run.AddText(span.Text); break;
            }
        }
    }

    /// <summary>A row becomes a one-row table: constant items keep their width, relative items
    /// share the rest. A background, left border and inner padding of the row's slot become the
    /// row shading, the first cell's left border and the outer cells' padding.</summary>
    private static void AddRow(Container c, RowDescriptor row, DocumentElements target, Ctx ctx)
    {
        var boxed = c.Boxed;
        if (boxed) Spacer(target, c.OuterTop);
        var (indent, right) = boxed ? (c.OuterLeft, c.OuterRight) : (0f, 0f);
        var (padLeft, padRight) = boxed ? (c.InnerLeft, c.InnerRight) : (c.OuterLeft, c.OuterRight);
        var (padTop, padBottom) = boxed ? (c.InnerTop, c.InnerBottom) : (c.OuterTop, c.OuterBottom);
        var width = ctx.Width - indent - right;

        var table = target.AddTable();
        table.TopPadding = table.BottomPadding = table.LeftPadding = table.RightPadding = 0;
        table.Rows.LeftIndent = Unit.FromPoint(ctx.Left + indent);
        var fixedWidth = row.Items.Sum(i => i.Width ?? 0);
        var relatives = row.Items.Count(i => i.Width == null);
        var relative = relatives == 0 ? 0 : Math.Max(0, width - padLeft - padRight - fixedWidth) / relatives;
        var last = row.Items.Count - 1;
        for (var i = 0; i <= last; i++)
        {
            var extra = (i == 0 ? padLeft : 0) + (i == last ? padRight : 0);
            var column = table.AddColumn(Unit.FromPoint((row.Items[i].Width ?? relative) + extra));
            column.LeftPadding = Unit.FromPoint(i == 0 ? padLeft : 0);
            column.RightPadding = Unit.FromPoint(i == last ? padRight : 0);
        }
        if (last < 0) return;
        var tableRow = table.AddRow();
        tableRow.TopPadding = Unit.FromPoint(padTop);
        tableRow.BottomPadding = Unit.FromPoint(padBottom);
        if (c.Background != null) tableRow.Shading.Color = ToColor(c.Background);
        if (c.BorderLeft > 0)
        {
            tableRow.Cells[0].Borders.Left.Width = Unit.FromPoint(c.BorderLeft);
            tableRow.Cells[0].Borders.Left.Color = ToColor(c.BorderColor ?? "#000000");
        }
        for (var i = 0; i <= last; i++)
        {
            var item = row.Items[i].Item;
            var cell = tableRow.Cells[i];
            cell.VerticalAlignment = item.VerticalAlign switch
            {
                VAlign.Middle => VerticalAlignment.Center,
                VAlign.Bottom => VerticalAlignment.Bottom,
                _ => VerticalAlignment.Top,
            };
            Emit(item, cell.Elements, ctx with
            {
                Left = 0, Right = 0, Width = row.Items[i].Width ?? relative,
                Bookmark = i == 0 ? ctx.Bookmark : null, BodyHeight = 0,
            });
        }
        if (boxed) Spacer(target, c.OuterBottom);
    }

    /// <summary>Empty vertical space of the given height.</summary>
    private static void Spacer(DocumentElements target, double height)
    {
        if (height <= 0) return;
        var spacer = target.AddParagraph();
        spacer.Format.Font.Size = 1;
        spacer.Format.LineSpacingRule = LineSpacingRule.Exactly;
        spacer.Format.LineSpacing = Unit.FromPoint(height);
    }

    private static void ApplyFont(Font font, TextStyle style)
    {
        if (style.Family != null) font.Name = style.Family;
        if (style.Size != null) font.Size = Unit.FromPoint(style.Size.Value);
        if (style.Color != null) font.Color = ToColor(style.Color);
        font.Bold = style.Bold ?? false;
        font.Italic = style.Italic ?? false;
    }

    /// <summary>Converts "#RRGGBB" or "#AARRGGBB" (as the callers write colours) to a MigraDoc
    /// colour; MigraDoc's own parser does not read that form.</summary>
    internal static Color ToColor(string hex)
    {
        var digits = hex.TrimStart('#');
        var value = Convert.ToUInt32(digits, 16);
        return new Color(digits.Length <= 6 ? value | 0xFF000000 : value);
    }
}

/// <summary>
/// Font lookup over the installed fonts. A family that is not installed (e.g. the Windows fonts
/// "Segoe UI" and "Consolas") falls back to DejaVu Sans, or DejaVu Sans Mono for monospaced names.
/// </summary>
internal sealed class FallbackFontResolver : IFontResolver
{
    private readonly PdfSharpCore.Utils.FontResolver _system = new() { NullIfFontNotFound = true };

    public string DefaultFontName => "DejaVu Sans";

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        var mono = familyName.Contains("Consolas", StringComparison.OrdinalIgnoreCase)
            || familyName.Contains("Courier", StringComparison.OrdinalIgnoreCase)
            || familyName.Contains("Mono", StringComparison.OrdinalIgnoreCase);
        return _system.ResolveTypeface(familyName, isBold, isItalic)
            ?? _system.ResolveTypeface(mono ? "DejaVu Sans Mono" : "DejaVu Sans", isBold, isItalic);
    }

    public byte[] GetFont(string faceName) => _system.GetFont(faceName);
}
