// Stand-in for the test executive's framework (not the maker's code): what a connection prompt shows: text and graphic, or an HTML file.
namespace Agilent.TMDeveloper.ComponentModel.Connections
{
    public class PromptInfo
    {
        public PromptInfo()
            : this(false, string.Empty, string.Empty, string.Empty)
        {
        }

        public PromptInfo(bool isHtml, string htmlFile, string graphicFile, string text)
        {
            IsHtml = isHtml;
            HtmlFile = htmlFile ?? string.Empty;
            GraphicFile = graphicFile ?? string.Empty;
            Text = text ?? string.Empty;
        }

        public bool IsHtml { get; set; }
        public string HtmlFile { get; set; }
        public string GraphicFile { get; set; }
        public string Text { get; set; }
    }
}
