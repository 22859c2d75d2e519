// Stand-in for the QuestPDF library (not served by NuGet): settings, enums and base types that
// AiReportPdfRenderer and LogPdfRenderer use. Layout is handed on to MigraDocCore (see Rendering.cs).
namespace QuestPDF
{
    using QuestPDF.Infrastructure;

    public static class Settings
    {
        // Kept for the callers' static constructors; the stand-in generates with any value.
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Professional }

    public enum Unit { Point }

    public interface IContainer { }

    public interface IDocumentContainer { }

    public interface IDocument
    {
        void Compose(IDocumentContainer container);
    }

    /// <summary>Immutable text style; unset values come from the enclosing default style.</summary>
    public sealed record TextStyle
    {
        public static TextStyle Default { get; } = new();

        internal string? Family { get; init; }
        internal float? Size { get; init; }
        internal string? Color { get; init; }
        internal string? Background { get; init; }
        internal bool? Bold { get; init; }
        internal bool? Italic { get; init; }

        /// <summary>This style with every unset value taken from <paramref name="parent"/>.</summary>
        internal TextStyle Over(TextStyle parent) => new()
        {
            Family = Family ?? parent.Family, Size = Size ?? parent.Size, Color = Color ?? parent.Color,
            Background = Background ?? parent.Background, Bold = Bold ?? parent.Bold, Italic = Italic ?? parent.Italic,
        };
    }
}

namespace QuestPDF.Helpers
{
    public sealed record PageSize(float Width, float Height);

    public static class PageSizes
    {
        public static PageSize A4 { get; } = new(595.4f, 842f);
    }
}
