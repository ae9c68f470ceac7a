using System.Text;
using Markdig;

namespace CalmeNix
{
    /// <summary>
    /// Builds the release notes page from the notes that the instruction carries for each package.
    /// </summary>
    internal static class MarkdownHtmlBuilder
    {
        internal static string Build(StartupInstruction instruction)
        {
            var html = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body>");
            foreach (var packageKey in new[] { "app", "data_package" })
            {
                var notes = (string)instruction.Payload?[packageKey]?["release_notes"];
                if (!string.IsNullOrWhiteSpace(notes))
                {
                    html.Append(Markdown.ToHtml(notes));
                }
            }

            return html.Append("</body></html>").ToString();
        }
    }
}
