// Stand-in for the QuestPDF library (not served by NuGet): the fluent document API that
// AiReportPdfRenderer and LogPdfRenderer call. The calls only record a small element tree;
// GeneratePdf hands it to MigraDocCore/PdfSharpCore for layout (see Rendering.cs).
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document : IDocument
{
    private readonly Action<IDocumentContainer> _handler;

    private Document(Action<IDocumentContainer> handler) => _handler = handler;

    public static Document Create(Action<IDocumentContainer> handler) => new(handler);

    public void Compose(IDocumentContainer container) => _handler(container);
}

internal sealed class DocumentContainer : IDocumentContainer
{
    internal List<PageDescriptor> Pages { get; } = new();
}

public static class GenerateExtensions
{
    public static byte[] GeneratePdf(this IDocument document)
    {
        var container = new DocumentContainer();
        document.Compose(container);
        return MigraDocRenderer.Render(container.Pages);
    }
}

public static class DocumentContainerExtensions
{
    public static void Page(this IDocumentContainer document, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        ((DocumentContainer)document).Pages.Add(page);
    }
}

public sealed class PageDescriptor
{
    internal PageSize PageSize { get; private set; } = PageSizes.A4;
    internal float MarginPoints { get; private set; }
    internal string? Color { get; private set; }
    internal TextStyle Style { get; private set; } = TextStyle.Default;
    internal Container? HeaderContainer { get; private set; }
    internal Container? ContentContainer { get; private set; }
    internal Container? FooterContainer { get; private set; }

    public void Size(PageSize size) => PageSize = size;

    /// <summary>
    /// The unit argument is ignored here and the value is always stored as points. QuestPDF
    /// converts the value by its unit. Point is the only Unit value this stub defines, so the
    /// result is the same.
    /// </summary>
    public void Margin(float value, Unit unit = Unit.Point) => MarginPoints = value;

    public void PageColor(string color) => Color = color;

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(Style);

    public IContainer Header() => HeaderContainer = new Container();

    public IContainer Content() => ContentContainer = new Container();

    public IContainer Footer() => FooterContainer = new Container();
}

internal enum HAlign { Left, Right }

internal enum VAlign { Top, Middle, Bottom }

/// <summary>
/// One layout slot. Padding given before a background or border is outer spacing, padding given
/// after it lies inside the box. The slot holds one child: text, row, column, line or page break.
/// </summary>
internal sealed class Container : IContainer
{
    internal float OuterTop, OuterBottom, OuterLeft, OuterRight;
    internal float InnerTop, InnerBottom, InnerLeft, InnerRight;
    internal string? Background, BorderColor;
    internal float BorderLeft;
    internal HAlign? Align;
    internal VAlign? VerticalAlign;
    internal bool ExtendVertical;
    internal string? Section, SectionLink;
    internal object? Child;

    internal bool Boxed => Background != null || BorderLeft > 0;

    internal IContainer Pad(float top, float bottom, float left, float right)
    {
        if (Boxed) { InnerTop += top; InnerBottom += bottom; InnerLeft += left; InnerRight += right; }
        else { OuterTop += top; OuterBottom += bottom; OuterLeft += left; OuterRight += right; }
        return this;
    }
}

internal sealed class PageBreakElement
{
    internal static readonly PageBreakElement Instance = new();
}

public static class ContainerExtensions
{
    private static Container C(IContainer container) => (Container)container;

    public static IContainer Background(this IContainer container, string color)
    {
        C(container).Background = color;
        return container;
    }

    public static IContainer PaddingVertical(this IContainer container, float value) => C(container).Pad(value, value, 0, 0);

    public static IContainer PaddingHorizontal(this IContainer container, float value) => C(container).Pad(0, 0, value, value);

    public static IContainer PaddingTop(this IContainer container, float value) => C(container).Pad(value, 0, 0, 0);

    public static IContainer PaddingBottom(this IContainer container, float value) => C(container).Pad(0, value, 0, 0);

    public static IContainer PaddingLeft(this IContainer container, float value) => C(container).Pad(0, 0, value, 0);

    public static IContainer BorderLeft(this IContainer container, float value)
    {
        C(container).BorderLeft = value;
        return container;
    }

    public static IContainer BorderColor(this IContainer container, string color)
    {
        C(container).BorderColor = color;
        return container;
    }

    public static IContainer AlignRight(this IContainer container)
    {
        C(container).Align = HAlign.Right;
        return container;
    }

    public static IContainer AlignMiddle(this IContainer container)
    {
        C(container).VerticalAlign = VAlign.Middle;
        return container;
    }

    public static IContainer AlignBottom(this IContainer container)
    {
        C(container).VerticalAlign = VAlign.Bottom;
        return container;
    }

    public static IContainer ExtendVertical(this IContainer container)
    {
        C(container).ExtendVertical = true;
        return container;
    }

    public static IContainer Section(this IContainer container, string name)
    {
        C(container).Section = name;
        return container;
    }

    public static IContainer SectionLink(this IContainer container, string name)
    {
        C(container).SectionLink = name;
        return container;
    }

    /// <summary>
    /// Here each child setter overwrites any child the slot already holds, so only the last one
    /// called is rendered. QuestPDF instead throws when a second child is given to a single-child
    /// container.
    /// </summary>
    public static void PageBreak(this IContainer container) => C(container).Child = PageBreakElement.Instance;

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var row = new RowDescriptor();
        handler(row);
        C(container).Child = row;
    }

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var column = new ColumnDescriptor();
        handler(column);
        C(container).Child = column;
    }

    public static void Text(this IContainer container, Action<TextDescriptor> content)
    {
        var text = new TextDescriptor();
        content(text);
        C(container).Child = text;
    }

    public static TextSpanDescriptor Text(this IContainer container, string text)
    {
        var descriptor = new TextDescriptor();
        C(container).Child = descriptor;
        return descriptor.Span(text);
    }

    public static LineDescriptor LineHorizontal(this IContainer container, float thickness)
    {
        var line = new LineDescriptor(thickness);
        C(container).Child = line;
        return line;
    }
}

public sealed class RowDescriptor
{
    /// <summary>Items in order; Width is null for a relative item.</summary>
    internal List<(float? Width, Container Item)> Items { get; } = new();

    /// <summary>
    /// This stub's RelativeItem takes no size, so every relative item gets an equal share of the
    /// free width. QuestPDF's RelativeItem takes a size, defaulting to 1, that weights each item's
    /// share.
    /// </summary>
    public IContainer RelativeItem() => Add(null);

    public IContainer ConstantItem(float width) => Add(width);

    private Container Add(float? width)
    {
        var item = new Container();
        Items.Add((width, item));
        return item;
    }
}

public sealed class ColumnDescriptor
{
    internal List<Container> Items { get; } = new();

    public IContainer Item()
    {
        var item = new Container();
        Items.Add(item);
        return item;
    }
}

public sealed class LineDescriptor
{
    internal float Thickness { get; }
    internal string? Color { get; private set; }

    internal LineDescriptor(float thickness) => Thickness = thickness;

    public LineDescriptor LineColor(string color)
    {
        Color = color;
        return this;
    }
}

internal enum SpanKind { Text, Hyperlink, PageNumber, TotalPages, SectionPage }

public sealed class TextDescriptor
{
    internal List<TextSpanDescriptor> Spans { get; } = new();
    internal TextStyle Style { get; private set; } = TextStyle.Default;

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(Style);

    public TextSpanDescriptor Span(string? text) => Add(SpanKind.Text, text ?? string.Empty, null);

    public TextSpanDescriptor Hyperlink(string? text, string url) => Add(SpanKind.Hyperlink, text ?? string.Empty, url);

    public TextSpanDescriptor CurrentPageNumber() => Add(SpanKind.PageNumber, string.Empty, null);

    public TextSpanDescriptor TotalPages() => Add(SpanKind.TotalPages, string.Empty, null);

    public TextSpanDescriptor BeginPageNumberOfSection(string sectionName) => Add(SpanKind.SectionPage, string.Empty, sectionName);

    private TextSpanDescriptor Add(SpanKind kind, string text, string? target)
    {
        var span = new TextSpanDescriptor(kind, text, target);
        Spans.Add(span);
        return span;
    }
}

public sealed class TextSpanDescriptor
{
    internal SpanKind Kind { get; }
    internal string Text { get; }
    internal string? Target { get; }
    internal TextStyle Style { get; private set; } = TextStyle.Default;

    internal TextSpanDescriptor(SpanKind kind, string text, string? target)
    {
        Kind = kind;
        Text = text;
        Target = target;
    }

    private TextSpanDescriptor With(TextStyle style)
    {
        Style = style;
        return this;
    }

    public TextSpanDescriptor FontFamily(string family) => With(Style.FontFamily(family));

    public TextSpanDescriptor FontSize(float size) => With(Style.FontSize(size));

    public TextSpanDescriptor FontColor(string color) => With(Style.FontColor(color));

    public TextSpanDescriptor BackgroundColor(string color) => With(Style with { Background = color });

    public TextSpanDescriptor Bold() => With(Style with { Bold = true });

    // The PDF fonts here have no semibold weight; it is drawn bold.
    public TextSpanDescriptor SemiBold() => Bold();

    public TextSpanDescriptor Italic() => With(Style with { Italic = true });
}

public static class TextStyleExtensions
{
    public static TextStyle FontFamily(this TextStyle style, string family) => style with { Family = family };

    public static TextStyle FontSize(this TextStyle style, float size) => style with { Size = size };

    public static TextStyle FontColor(this TextStyle style, string color) => style with { Color = color };
}
