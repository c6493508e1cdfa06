// Stand-in for the test executive's framework (not the maker's code): the prompt of a state, transition, path or direct prompt module.
using System.Collections.Generic;

namespace Agilent.TMDeveloper.ComponentModel.Connections
{
    public enum PromptKind
    {
        /// <summary>No prompt.</summary>
        None,
        /// <summary>One fixed prompt.</summary>
        Static,
        /// <summary>The first of the FilteredPrompts whose filter holds.</summary>
        Filtered,
        /// <summary>A fixed prompt that makes its path a state of its own.</summary>
        Dialog,
        /// <summary>As Dialog, continued without waiting for the operator.</summary>
        ContinueDialog
    }

    public class Prompt : PromptInfo
    {
        private readonly List<FilteredPromptInfo> m_filteredPrompts = new List<FilteredPromptInfo>();

        public Prompt()
        {
            Kind = PromptKind.None;
        }

        public Prompt(PromptKind kind, bool isHtml, string htmlFile, string graphicFile, string text)
            : base(isHtml, htmlFile, graphicFile, text)
        {
            Kind = kind;
        }

        public PromptKind Kind { get; set; }

        public List<FilteredPromptInfo> FilteredPrompts
        {
            get { return m_filteredPrompts; }
        }

        /// <summary>The prompt to show, or null where there is none (or no filtered variant holds).</summary>
        public PromptInfo GetPrompt(IFilterProvider filterProvider)
        {
            switch (Kind)
            {
                case PromptKind.None:
                    return null;
                case PromptKind.Filtered:
                    return filterProvider.ApplyFilter(m_filteredPrompts) as PromptInfo;
                default:
                    return new PromptInfo(IsHtml, HtmlFile, GraphicFile, Text);
            }
        }
    }
}
