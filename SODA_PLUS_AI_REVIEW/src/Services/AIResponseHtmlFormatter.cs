/*
 * Turns a plain-text AI reply written in a Markdown-like style into one self-contained HTML page,
 * with its CSS and JavaScript embedded. FormatAsHtml writes the document shell. CreateHeader adds
 * the theme button, search bar, table-of-contents container and a metadata block. FormatContent
 * then passes the text through SplitIntoSections and renders each piece with FormatSection.
 * FormatSection handles fenced code, headings and lists line by line, and hands paragraph and list
 * text to FormatInlineElements for bold, italic and inline code. The ids and class names written
 * here are the ones the embedded script and styles look up, so the C# markup and both templates
 * have to change together.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using SODA_PLUS_AI_REVIEW.Models;

namespace SODA_PLUS_AI_REVIEW.Services
{
    /// <summary>
    /// Formats AI responses with HTML markup for improved readability
    /// </summary>
    public class AIResponseHtmlFormatter
    {
        #region CSS/JavaScript Templates

        /// <summary>
        /// Dark colours are the defaults on :root, and the [data-theme='light'] rule overrides the
        /// same custom properties, so switching theme only needs the script to set that attribute
        /// on the html element. Rules that read colours through var() follow whichever theme is
        /// active, and a variable missing from the light block keeps its dark value. The pre rule's
        /// position: relative is what lets the absolutely placed .copy-button sit in the top-right
        /// corner of each code block. Selectors such as .section, .metadata, .badge-success,
        /// .line-numbers, #search-bar and #toc-container match markup produced by CreateHeader and
        /// FormatSection.
        /// </summary>
        private const string CSS_TEMPLATE = @"
<style>
    :root {
        --bg-color: #1e1e1e;
        --text-color: #d4d4d4;
        --heading-color: #4ec9b0;
        --code-bg: #2d2d30;
        --border-color: #3e3e42;
        --accent-color: #569cd6;
        --success-color: #4ec9b0;
        --warning-color: #dcdcaa;
        --error-color: #f48771;
        --keyword-color: #569cd6;
        --string-color: #ce9178;
        --comment-color: #6a9955;
        --number-color: #b5cea8;
    }

    /* Light Theme */
    [data-theme='light'] {
        --bg-color: #ffffff;
        --text-color: #1f1f1f;
        --heading-color: #0078d4;
        --code-bg: #f5f5f5;
        --border-color: #e1e1e1;
        --accent-color: #0078d4;
        --success-color: #107c10;
        --warning-color: #f7630c;
        --error-color: #d13438;
        --keyword-color: #0000ff;
        --string-color: #a31515;
        --comment-color: #008000;
        --number-color: #098658;
    }

    body {
        font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif;
        background-color: var(--bg-color);
        color: var(--text-color);
        margin: 0;
        padding: 20px;
        padding-top: 60px; /* Space for theme button */
        line-height: 1.6;
        transition: background-color 0.3s, color 0.3s;
    }

    h1, h2, h3, h4, h5, h6 {
        color: var(--heading-color);
        margin-top: 1.5em;
        margin-bottom: 0.5em;
        font-weight: 600;
    }

    h1 { font-size: 2em; border-bottom: 2px solid var(--border-color); padding-bottom: 0.3em; }
    h2 { font-size: 1.5em; border-bottom: 1px solid var(--border-color); padding-bottom: 0.3em; }
    h3 { font-size: 1.25em; }
    h4 { font-size: 1.1em; }

    p {
        margin: 0.8em 0;
    }

    ul, ol {
        margin: 0.8em 0;
        padding-left: 2em;
    }

    li {
        margin: 0.4em 0;
    }

    code {
        background-color: var(--code-bg);
        padding: 2px 6px;
        border-radius: 3px;
        font-family: 'Consolas', 'Courier New', monospace;
        font-size: 0.9em;
        color: var(--warning-color);
    }

    pre {
        background-color: var(--code-bg);
        border: 1px solid var(--border-color);
        border-radius: 5px;
        padding: 15px;
        overflow-x: auto;
        margin: 1em 0;
        position: relative;
    }

    pre code {
        background-color: transparent;
        padding: 0;
        color: var(--text-color);
        font-size: 0.95em;
        line-height: 1.5;
    }

    /* Syntax highlighting for SQL */
    .sql-keyword { color: var(--keyword-color); font-weight: bold; }
    .sql-string { color: var(--string-color); }
    .sql-comment { color: var(--comment-color); font-style: italic; }
    .sql-number { color: var(--number-color); }
    .sql-function { color: #dcdcaa; }

    /* Syntax highlighting for C# */
    .cs-keyword { color: var(--keyword-color); font-weight: bold; }
    .cs-string { color: var(--string-color); }
    .cs-comment { color: var(--comment-color); font-style: italic; }
    .cs-number { color: var(--number-color); }
    .cs-type { color: #4ec9b0; }

    .section {
        margin: 1.5em 0;
        padding: 15px;
        background-color: rgba(255, 255, 255, 0.03);
        border-left: 4px solid var(--accent-color);
        border-radius: 5px;
    }

    .metadata {
        background-color: rgba(78, 201, 176, 0.1);
        border-left-color: var(--success-color);
        font-size: 0.9em;
        color: #b0b0b0;
    }

    .warning {
        background-color: rgba(220, 220, 170, 0.1);
        border-left-color: var(--warning-color);
    }

    .error {
        background-color: rgba(244, 135, 113, 0.1);
        border-left-color: var(--error-color);
    }

    .success {
        background-color: rgba(78, 201, 176, 0.1);
        border-left-color: var(--success-color);
    }

    /* Collapsible sections */
    .collapsible {
        cursor: pointer;
        user-select: none;
        display: flex;
        align-items: center;
        gap: 8px;
    }

    .collapsible::before {
        content: '▼';
        display: inline-block;
        transition: transform 0.3s;
        font-size: 0.8em;
    }

    .collapsible.collapsed::before {
        transform: rotate(-90deg);
    }

    .collapsible-content {
        max-height: 10000px;
        overflow: hidden;
        transition: max-height 0.3s ease-out, opacity 0.3s;
        opacity: 1;
    }

    .collapsible-content.collapsed {
        max-height: 0;
        opacity: 0;
    }

    /* Copy button for code blocks */
    .copy-button {
        position: absolute;
        top: 8px;
        right: 8px;
        background-color: var(--accent-color);
        color: white;
        border: none;
        padding: 6px 12px;
        border-radius: 4px;
        cursor: pointer;
        font-size: 0.85em;
        font-family: 'Segoe UI', sans-serif;
        transition: background-color 0.2s;
        opacity: 0.7;
    }

    .copy-button:hover {
        background-color: #6aa3db;
        opacity: 1;
    }

    .copy-button:active {
        background-color: #4a83bb;
    }

    .copy-button.copied {
        background-color: var(--success-color);
    }

    table {
        border-collapse: collapse;
        width: 100%;
        margin: 1em 0;
    }

    th, td {
        border: 1px solid var(--border-color);
        padding: 8px 12px;
        text-align: left;
    }

    th {
        background-color: var(--code-bg);
        color: var(--heading-color);
        font-weight: 600;
    }

    tr:nth-child(even) {
        background-color: rgba(255, 255, 255, 0.02);
    }

    blockquote {
        margin: 1em 0;
        padding-left: 1em;
        border-left: 4px solid var(--border-color);
        color: #b0b0b0;
        font-style: italic;
    }

    .timestamp {
        color: #808080;
        font-size: 0.85em;
    }

    .badge {
        display: inline-block;
        padding: 3px 8px;
        border-radius: 3px;
        font-size: 0.85em;
        font-weight: 600;
        margin-right: 5px;
    }

    .badge-info { background-color: rgba(86, 156, 214, 0.3); color: var(--accent-color); }
    .badge-success { background-color: rgba(78, 201, 176, 0.3); color: var(--success-color); }
    .badge-warning { background-color: rgba(220, 220, 170, 0.3); color: var(--warning-color); }
    .badge-error { background-color: rgba(244, 135, 113, 0.3); color: var(--error-color); }

    hr {
        border: none;
        border-top: 1px solid var(--border-color);
        margin: 2em 0;
    }

    a {
        color: var(--accent-color);
        text-decoration: none;
    }

    a:hover {
        text-decoration: underline;
    }

    /* Line numbers for code blocks */
    .line-numbers {
        counter-reset: line;
    }

    .line-numbers code {
        counter-increment: line;
    }

    .line-numbers code::before {
        content: counter(line);
        display: inline-block;
        width: 3em;
        padding-right: 1em;
        margin-right: 1em;
        text-align: right;
        color: #858585;
        border-right: 1px solid var(--border-color);
    }

    /* Scrollbar styling */
    ::-webkit-scrollbar {
        width: 10px;
        height: 10px;
    }

    ::-webkit-scrollbar-track {
        background: var(--bg-color);
    }

    ::-webkit-scrollbar-thumb {
        background: var(--border-color);
        border-radius: 5px;
    }

    ::-webkit-scrollbar-thumb:hover {
        background: #555;
    }

    /* Search highlights */
    mark.search-highlight {
        background-color: rgba(255, 215, 0, 0.6);
        color: #1e1e1e;
        padding: 0.2em 0.4em;
        border-radius: 3px;
    }

    mark.search-highlight.current {
        background-color: rgba(255, 140, 0, 0.8);
        font-weight: bold;
    }

    /* Theme toggle button */
    #theme-toggle {
        position: fixed;
        top: 10px;
        right: 10px;
        background-color: var(--accent-color);
        color: white;
        border: none;
        padding: 8px 16px;
        border-radius: 4px;
        cursor: pointer;
        font-size: 0.9em;
        font-family: 'Segoe UI', sans-serif;
        transition: background-color 0.2s;
        z-index: 1000;
    }

    #theme-toggle:hover {
        background-color: #6aa3db;
    }

    #theme-toggle:active {
        background-color: #4a83bb;
    }

    /* Search bar */
    #search-bar {
        margin: 1.5em 0;
        padding: 15px;
        background-color: rgba(255, 255, 255, 0.03);
        border: 1px solid var(--border-color);
        border-radius: 5px;
    }

    #search-input {
        width: 100%;
        padding: 10px;
        border: 1px solid var(--border-color);
        border-radius: 3px;
        background-color: var(--code-bg);
        color: var(--text-color);
        font-size: 0.9em;
        font-family: 'Segoe UI', sans-serif;
    }

    #search-input:focus {
        outline: 2px solid var(--accent-color);
        border-color: var(--accent-color);
    }

    #search-count {
        margin-left: 10px;
        color: #808080;
        font-size: 0.9em;
    }

    /* Table of Contents */
    #toc-container {
        margin: 1.5em 0;
        padding: 15px;
        background-color: rgba(255, 255, 255, 0.03);
        border-left: 4px solid var(--accent-color);
        border-radius: 5px;
        display: none; /* Hidden by default, shown by JS if enough headers */
    }

    .toc-toggle {
        cursor: pointer;
        user-select: none;
        margin-bottom: 0.5em;
    }

    #toc-list {
        list-style: none;
        padding-left: 0;
    }

    .toc-item {
        margin: 0.5em 0;
        padding-left: 1em;
    }

    .toc-level-1 {
        font-weight: 600;
        padding-left: 0;
    }

    .toc-level-2 {
        padding-left: 1em;
    }

    .toc-level-3 {
        padding-left: 2em;
        font-size: 0.95em;
    }

    .toc-item a {
        color: var(--text-color);
        text-decoration: none;
    }

    .toc-item a:hover {
        color: var(--accent-color);
        text-decoration: underline;
    }
</style>";

        /// <summary>
        /// The functions are declared at the top level of the script so the inline onclick
        /// attributes written by CreateHeader and FormatSection can call them by name. On
        /// DOMContentLoaded, a saved light theme is applied by calling toggleTheme once, which
        /// flips from the dark default and rewrites the button caption. The handler then builds the
        /// table of contents and binds Enter in the search box to performSearch. Search escapes the
        /// typed term before building a case-insensitive regex, so '.' or '(' match literally. Prev
        /// and Next wrap with modulo: with 3 hits, Prev from index 0 gives (0 - 1 + 3) % 3 = 2.
        /// </summary>
        private const string JAVASCRIPT_TEMPLATE = @"
<script>
    // Toggle collapsible sections
    function toggleCollapsible(element) {
        element.classList.toggle('collapsed');
        const content = element.nextElementSibling;
        if (content && content.classList.contains('collapsible-content')) {
            content.classList.toggle('collapsed');
        }
    }

    // Copy code to clipboard
    async function copyCode(button, codeId) {
        const codeBlock = document.getElementById(codeId);
        if (!codeBlock) return;

        try {
            // The copy button sits inside the block, so its caption is left out of the copied text
            const copy = codeBlock.cloneNode(true);
            copy.querySelectorAll('.copy-button').forEach(b => b.remove());
            const text = copy.textContent.replace(/^\s*\n/, '');
            await navigator.clipboard.writeText(text);
            
            // Visual feedback
            const originalText = button.textContent;
            button.textContent = '✓ Copied!';
            button.classList.add('copied');
            
            setTimeout(() => {
                button.textContent = originalText;
                button.classList.remove('copied');
            }, 2000);
        } catch (err) {
            button.textContent = '✗ Failed';
            setTimeout(() => {
                button.textContent = '📋 Copy';
            }, 2000);
        }
    }

    // ===== THEME TOGGLE =====
    function toggleTheme() {
        const html = document.documentElement;
        const currentTheme = html.getAttribute('data-theme') || 'dark';
        const newTheme = currentTheme === 'dark' ? 'light' : 'dark';
        html.setAttribute('data-theme', newTheme);
        
        // Update button text
        const button = document.getElementById('theme-toggle');
        if (button) {
            button.textContent = newTheme === 'dark' ? '☀️ Light' : '🌙 Dark';
        }
        
        // Save preference
        try {
            localStorage.setItem('theme-preference', newTheme);
        } catch (e) {
            // localStorage not available
        }
    }

    // ===== SEARCH FUNCTIONALITY =====
    let searchIndex = 0;
    let searchResults = [];

    function performSearch() {
        const searchTerm = document.getElementById('search-input').value.trim();
        const resultCount = document.getElementById('search-count');
        
        // Clear previous highlights
        clearSearchHighlights();
        searchResults = [];
        searchIndex = 0;
        
        if (!searchTerm) {
            resultCount.textContent = '';
            return;
        }
        
        // Find all text nodes and highlight matches
        const walker = document.createTreeWalker(
            document.body,
            NodeFilter.SHOW_TEXT,
            {
                acceptNode: function(node) {
                    // Skip script, style, and search UI elements
                    if (node.parentElement.closest('script, style, #search-bar, #toc-container')) {
                        return NodeFilter.FILTER_REJECT;
                    }
                    return NodeFilter.FILTER_ACCEPT;
                }
            }
        );
        
        const searchRegex = new RegExp(searchTerm.replace(/[.*+?^${}()|[\]\\]/g, '\\$&'), 'gi');
        let node;
        
        // Collected first: replacing the walker's current node would end the walk
        const textNodes = [];
        while (node = walker.nextNode()) {
            textNodes.push(node);
        }
        
        for (node of textNodes) {
            const text = node.nodeValue;
            const matches = text.match(searchRegex);
            
            if (matches) {
                const parent = node.parentElement;
                const fragment = document.createDocumentFragment();
                let lastIndex = 0;
                
                text.replace(searchRegex, (match, offset) => {
                    // Add text before match
                    if (offset > lastIndex) {
                        fragment.appendChild(document.createTextNode(text.slice(lastIndex, offset)));
                    }
                    
                    // Add highlighted match
                    const mark = document.createElement('mark');
                    mark.className = 'search-highlight';
                    mark.textContent = match;
                    mark.setAttribute('data-search-index', searchResults.length);
                    fragment.appendChild(mark);
                    searchResults.push(mark);
                    
                    lastIndex = offset + match.length;
                    return match;
                });
                
                // Add remaining text
                if (lastIndex < text.length) {
                    fragment.appendChild(document.createTextNode(text.slice(lastIndex)));
                }
                
                parent.replaceChild(fragment, node);
            }
        }
        
        // Update count and navigate to first result
        if (searchResults.length > 0) {
            resultCount.textContent = `1 / ${searchResults.length}`;
            highlightCurrentResult();
            searchResults[0].scrollIntoView({ behavior: 'smooth', block: 'center' });
        } else {
            resultCount.textContent = 'No results';
        }
    }

    function clearSearchHighlights() {
        document.querySelectorAll('mark.search-highlight').forEach(mark => {
            const text = document.createTextNode(mark.textContent);
            const parent = mark.parentNode;
            parent.replaceChild(text, mark);
            // Joins the split text again, so a later search can match across it
            parent.normalize();
        });
    }

    function highlightCurrentResult() {
        // Remove current highlight from all
        searchResults.forEach(mark => mark.classList.remove('current'));
        
        // Highlight current
        if (searchResults.length > 0) {
            searchResults[searchIndex].classList.add('current');
        }
    }

    function nextSearchResult() {
        if (searchResults.length === 0) return;
        
        searchIndex = (searchIndex + 1) % searchResults.length;
        document.getElementById('search-count').textContent = `${searchIndex + 1} / ${searchResults.length}`;
        highlightCurrentResult();
        searchResults[searchIndex].scrollIntoView({ behavior: 'smooth', block: 'center' });
    }

    function previousSearchResult() {
        if (searchResults.length === 0) return;
        
        searchIndex = (searchIndex - 1 + searchResults.length) % searchResults.length;
        document.getElementById('search-count').textContent = `${searchIndex + 1} / ${searchResults.length}`;
        highlightCurrentResult();
        searchResults[searchIndex].scrollIntoView({ behavior: 'smooth', block: 'center' });
    }

    // ===== TABLE OF CONTENTS =====
    function generateTableOfContents() {
        const toc = document.getElementById('toc-list');
        if (!toc) return;
        
        const headers = document.querySelectorAll('h1, h2, h3');
        const tocItems = [];
        
        headers.forEach((header, index) => {
            if (header.closest('#toc-container')) return; // Skip TOC headers
            
            // Give header an ID if it doesn't have one
            if (!header.id) {
                header.id = `section-${index}`;
            }
            
            const level = parseInt(header.tagName.substring(1));
            const li = document.createElement('li');
            li.className = `toc-item toc-level-${level}`;
            
            const a = document.createElement('a');
            a.href = `#${header.id}`;
            a.textContent = header.textContent.replace(/^[▼▶]\s*/, ''); // Remove collapse arrows
            a.onclick = (e) => {
                e.preventDefault();
                header.scrollIntoView({ behavior: 'smooth', block: 'start' });
            };
            
            li.appendChild(a);
            tocItems.push(li);
        });
        
        // Only show TOC if there are enough headers
        if (tocItems.length >= 3) {
            tocItems.forEach(item => toc.appendChild(item));
            document.getElementById('toc-container').style.display = 'block';
        }
    }

    function toggleTOC() {
        const tocList = document.getElementById('toc-list');
        const tocToggle = document.querySelector('.toc-toggle');
        
        if (tocList.style.display === 'none') {
            tocList.style.display = 'block';
            tocToggle.textContent = '▼ Table of Contents';
        } else {
            tocList.style.display = 'none';
            tocToggle.textContent = '▶ Table of Contents';
        }
    }

    // Initialize on page load
    document.addEventListener('DOMContentLoaded', () => {
        // Auto-collapse long sections (optional)
        const sections = document.querySelectorAll('.collapsible-content');
        sections.forEach(section => {
            if (section.scrollHeight > 500) {
                // Auto-collapse very long sections
                // section.previousElementSibling.click();
            }
        });
        
        // Load theme preference
        try {
            const savedTheme = localStorage.getItem('theme-preference') || 'dark';
            if (savedTheme === 'light') {
                toggleTheme();
            }
        } catch (e) {
            // localStorage not available
        }
        
        // Generate table of contents
        generateTableOfContents();
        
        // Setup search on Enter key
        const searchInput = document.getElementById('search-input');
        if (searchInput) {
            searchInput.addEventListener('keypress', (e) => {
                if (e.key === 'Enter') {
                    performSearch();
                }
            });
        }
    });
</script>";

        #endregion

        /// <summary>
        /// Numbers the code blocks of one page so each pre element and its copy button share an id
        /// such as codeblock-0, codeblock-1. FormatAsHtml resets it to 0, so ids are unique within
        /// one page but repeat across pages. Because the counter lives on the instance, one
        /// instance should build only one page at a time.
        /// </summary>
        private int _codeBlockCounter = 0;

        /// <summary>
        /// Format AI response as HTML with code blocks and section layout
        /// </summary>
        public string FormatAsHtml(string plainTextResponse, AIPromptType promptType, AIResponse response = null)
        {
            _codeBlockCounter = 0;
            var sb = new StringBuilder();

            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html lang=\"en\">");
            sb.AppendLine("<head>");
            sb.AppendLine("    <meta charset=\"UTF-8\">");
            sb.AppendLine("    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
            // The prompt's display name appears twice: here in the window title and again in the
            // metadata h1 built by CreateHeader.
            sb.AppendLine($"    <title>AI Analysis - {promptType.GetDisplayName()}</title>");
            
            // Embed CSS template
            sb.AppendLine(CSS_TEMPLATE);
            
            // Embed JavaScript template
            sb.AppendLine(JAVASCRIPT_TEMPLATE);
            
            // The script sits in head but touches the page only from its DOMContentLoaded handler
            // and from click handlers, so the body elements exist by the time it looks them up.
            sb.AppendLine("</head>");
            sb.AppendLine("<body>");

            // Header with metadata
            sb.AppendLine(CreateHeader(promptType, response));

            // Process content
            sb.AppendLine(FormatContent(plainTextResponse, promptType));

            sb.AppendLine("</body>");
            sb.AppendLine("</html>");

            return sb.ToString();
        }

        #region Private Methods

        /// <summary>
        /// Builds the controls and the metadata block placed at the top of the body, before any AI
        /// text. The theme button starts with the caption ☀️ Light because the page opens dark, and
        /// toggleTheme rewrites that caption on each switch. A null response leaves out both the
        /// timestamp and the status badge, so only the icon and title are shown.
        /// </summary>
        private string CreateHeader(AIPromptType promptType, AIResponse response)
        {
            var sb = new StringBuilder();
            
            // Theme toggle button (fixed position)
            sb.AppendLine("<button id=\"theme-toggle\" onclick=\"toggleTheme()\">☀️ Light</button>");
            
            // Search bar
            sb.AppendLine("<div id=\"search-bar\">");
            // performSearch reads this input's value and writes the result count into
            // search-count, both looked up by these exact ids, as are toc-list and toc-container
            // below, so any rename must be made in the script too.
            sb.AppendLine("    <input type=\"text\" id=\"search-input\" placeholder=\"🔍 Search in response...\" />");
            sb.AppendLine("    <div style=\"margin-top: 8px; display: flex; gap: 8px; align-items: center;\">");
            // Search, Prev and Next call global functions from JAVASCRIPT_TEMPLATE. Prev and Next
            // return at once until a search has found at least one match.
            sb.AppendLine("        <button onclick=\"performSearch()\" style=\"padding: 6px 12px; background-color: var(--accent-color); color: white; border: none; border-radius: 4px; cursor: pointer;\">Search</button>");
            sb.AppendLine("        <button onclick=\"previousSearchResult()\" style=\"padding: 6px 12px; background-color: var(--code-bg); color: var(--text-color); border: 1px solid var(--border-color); border-radius: 4px; cursor: pointer;\">◀ Prev</button>");
            sb.AppendLine("        <button onclick=\"nextSearchResult()\" style=\"padding: 6px 12px; background-color: var(--code-bg); color: var(--text-color); border: 1px solid var(--border-color); border-radius: 4px; cursor: pointer;\">Next ▶</button>");
            sb.AppendLine("        <span id=\"search-count\" style=\"color: #808080; font-size: 0.9em;\"></span>");
            sb.AppendLine("    </div>");
            sb.AppendLine("</div>");
            
            // Table of Contents container
            sb.AppendLine("<div id=\"toc-container\">");
            // The script's table-of-contents builder skips headings inside #toc-container, so this
            // h3 never lists itself. toggleTOC swaps the ▼ or ▶ prefix by rewriting the whole text
            // of this element.
            sb.AppendLine("    <h3 class=\"toc-toggle\" onclick=\"toggleTOC()\" style=\"cursor: pointer; user-select: none;\">▼ Table of Contents</h3>");
            // Filled by generateTableOfContents in the browser. The container stays display: none
            // unless at least 3 h1 to h3 headings are found outside it.
            sb.AppendLine("    <ul id=\"toc-list\"></ul>");
            sb.AppendLine("</div>");
            
            sb.AppendLine("<div class=\"section metadata\">");
            // This h1 counts as one of the page's headings, so it becomes the first
            // table-of-contents entry, with the icon from GetPromptIcon included in its link text.
            sb.AppendLine($"    <h1>{GetPromptIcon(promptType)} {promptType.GetDisplayName()}</h1>");
            
            if (response != null)
            {
                // The timestamp uses a fixed, zero-padded, 24-hour pattern and is written without
                // any time-zone marker.
                sb.AppendLine($"    <p class=\"timestamp\">Generated: {response.Timestamp:yyyy-MM-dd HH:mm:ss}</p>");
                // IsSuccess alone chooses between the two badges, whose colours come from the
                // badge classes in CSS_TEMPLATE.
                if (response.IsSuccess)
                {
                    sb.AppendLine("    <span class=\"badge badge-success\">✓ Success</span>");
                }
                else
                {
                    sb.AppendLine("    <span class=\"badge badge-error\">✗ Failed</span>");
                }
            }
            
            sb.AppendLine("</div>");
            sb.AppendLine();

            return sb.ToString();
        }

        /// <summary>
        /// Each chunk from SplitIntoSections becomes one div.section via FormatSection, kept in the
        /// original order and joined with no other wrapper.
        /// </summary>
        private string FormatContent(string content, AIPromptType promptType)
        {
            var sb = new StringBuilder();

            // Split into sections by headers or horizontal rules
            var sections = SplitIntoSections(content);

            foreach (var section in sections)
            {
                sb.AppendLine(FormatSection(section));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Cuts the reply into chunks at header-like lines so each chunk gets its own bordered
        /// section; the header line opens the new chunk rather than ending the old one. "\r\n" is
        /// listed before "\r" so a Windows line break counts as one separator instead of leaving an
        /// extra blank line. Null content throws at the Split call. Empty content yields one chunk
        /// holding a single line break, which FormatSection renders as an empty section.
        /// </summary>
        private string[] SplitIntoSections(string content)
        {
            // Normalize line endings
            var lines = content.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            
            var sections = new System.Collections.Generic.List<string>();
            var currentSection = new StringBuilder();
            // Tracks fenced code so that a '## ' or '---' line inside a code sample stays in the
            // same chunk as the rest of the sample.
            bool inCodeBlock = false;

            foreach (var line in lines)
            {
                // Lines inside a code block never start a section
                if (line.Trim().StartsWith("```"))
                {
                    // The fence line is toggled before the header test. A line starting with ```
                    // can never match IsSectionHeader, so both the opening and closing fences stay
                    // with the text around them.
                    inCodeBlock = !inCodeBlock;
                }

                // Check if this line starts a new section
                if (!inCodeBlock && IsSectionHeader(line) && currentSection.Length > 0)
                {
                    // Flushes only when something has been collected, so a reply that starts with
                    // a header does not produce an empty first section. Example: the lines '## A',
                    // 'x', '## B', 'y' give two chunks, one holding '## A' and 'x', the other '##
                    // B' and 'y'.
                    sections.Add(currentSection.ToString());
                    currentSection.Clear();
                }

                currentSection.AppendLine(line);
            }

            // Flushes the last chunk, which the loop never adds because no later header arrives to
            // trigger a flush.
            if (currentSection.Length > 0)
            {
                sections.Add(currentSection.ToString());
            }

            return sections.ToArray();
        }

        /// <summary>
        /// Decides only where chunks break, not how lines are drawn. A single '# ' heading does not
        /// start a chunk, while '---', '===' and whole-line bold such as '**Summary**' do, even
        /// though FormatSection turns them into paragraphs: '---' becomes &lt;p&gt;---&lt;/p&gt;,
        /// and '**Summary**' becomes a paragraph holding &lt;strong&gt;Summary&lt;/strong&gt;.
        /// '#### x' also breaks a chunk but matches none of FormatSection's heading prefixes, so it
        /// is printed as plain paragraph text.
        /// </summary>
        private bool IsSectionHeader(string line)
        {
            var trimmed = line.Trim();
            return trimmed.StartsWith("###") 
                || trimmed.StartsWith("##") 
                || trimmed.StartsWith("===")
                || trimmed.StartsWith("---")
                || (trimmed.StartsWith("**") && trimmed.EndsWith("**"));
        }

        /// <summary>
        /// Renders one chunk as a div.section by testing each trimmed line in a fixed order: fence,
        /// code content, heading, bullet item, numbered item, then paragraph. inList and listTag
        /// carry state between lines so that consecutive items share one &lt;ul&gt; or &lt;ol&gt;.
        /// The matching closing tag is written when a non-item line arrives or the chunk ends. Each
        /// non-blank plain line becomes its own &lt;p&gt;; lines are never joined into one
        /// paragraph.
        /// </summary>
        private string FormatSection(string section)
        {
            var sb = new StringBuilder();
            var lines = section.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

            bool inCodeBlock = false;
            bool inList = false;
            string listTag = "ul";

            sb.AppendLine("<div class=\"section\">");

            foreach (var line in lines)
            {
                var trimmed = line.Trim();

                // Code blocks with copy button and line numbers
                if (trimmed.StartsWith("```"))
                {
                    // Because the test runs on the trimmed line, indented fences count too.
                    // Anything after the backticks, such as a language name in ```sql, is dropped
                    // with the rest of the fence line.
                    if (inCodeBlock)
                    {
                        sb.AppendLine("</code></pre>");
                        inCodeBlock = false;
                    }
                    else
                    {
                        // Start code block with unique ID
                        var codeId = $"codeblock-{_codeBlockCounter++}";
                        // The copy button is written inside the code element. copyCode in the
                        // script clones the block and removes the button before reading its text,
                        // then strips the blank first line left by the line break after <code>.
                        sb.AppendLine($"<pre id=\"{codeId}\" class=\"line-numbers\"><code>");
                        sb.AppendLine($"<button class=\"copy-button\" onclick=\"copyCode(this, '{codeId}')\">📋 Copy</button>");
                        inCodeBlock = true;
                    }
                    continue;
                }

                // Code lines are HTML-encoded but neither trimmed nor passed to
                // FormatInlineElements, so indentation, asterisks and backticks inside a sample
                // are kept as written.
                if (inCodeBlock)
                {
                    // Encode code content
                    sb.AppendLine(HttpUtility.HtmlEncode(line));
                    continue;
                }

                // Headers
                if (trimmed.StartsWith("### "))
                {
                    // Each Substring length matches its prefix, so '### Risks' yields
                    // <h3>Risks</h3>. Heading text is only HTML-encoded, not passed to
                    // FormatInlineElements, so **bold** markers in a heading stay as literal
                    // asterisks.
                    sb.AppendLine($"<h3>{HttpUtility.HtmlEncode(trimmed.Substring(4))}</h3>");
                    continue;
                }
                if (trimmed.StartsWith("## "))
                {
                    sb.AppendLine($"<h2>{HttpUtility.HtmlEncode(trimmed.Substring(3))}</h2>");
                    continue;
                }
                if (trimmed.StartsWith("# "))
                {
                    sb.AppendLine($"<h1>{HttpUtility.HtmlEncode(trimmed.Substring(2))}</h1>");
                    continue;
                }

                // Lists
                if (trimmed.StartsWith("- ") || trimmed.StartsWith("* ") || trimmed.StartsWith("• "))
                {
                    // A run of items opens the list once. A blank line is not an item, so it falls
                    // through to the list-closing step, and the next item starts a new list.
                    if (!inList)
                    {
                        sb.AppendLine("<ul>");
                        inList = true;
                        listTag = "ul";
                    }
                    // All three bullet markers are two characters long, '•' plus a space included,
                    // so Substring(2) removes exactly the marker. The following Trim drops any
                    // extra spaces before the item text.
                    var listItem = trimmed.Substring(2).Trim();
                    sb.AppendLine($"    <li>{FormatInlineElements(listItem)}</li>");
                    continue;
                }

                // Numbered lists
                if (Regex.IsMatch(trimmed, @"^\d+\.\s"))
                {
                    // The <ol> carries no start attribute, so the browser numbers its items from 1
                    // whatever digits the text used.
                    if (!inList)
                    {
                        sb.AppendLine("<ol>");
                        inList = true;
                        listTag = "ol";
                    }
                    // The second regex captures the text after the number and its space, so '3.
                    // Add index' gives the group 'Add index'.
                    var match = Regex.Match(trimmed, @"^\d+\.\s(.+)$");
                    if (match.Success)
                    {
                        sb.AppendLine($"    <li>{FormatInlineElements(match.Groups[1].Value)}</li>");
                    }
                    continue;
                }

                // End list if not a list item
                if (inList)
                {
                    // Closes the open list with the tag recorded when it was opened, before this
                    // line is written as a paragraph or skipped as blank.
                    sb.AppendLine($"</{listTag}>");
                    inList = false;
                }

                // Regular paragraph
                if (!string.IsNullOrWhiteSpace(trimmed))
                {
                    // Blank lines produce no markup; their only effect is closing an open list.
                    sb.AppendLine($"<p>{FormatInlineElements(trimmed)}</p>");
                }
            }

            // A list that runs to the end of the chunk is closed here, so the div's markup stays
            // balanced.
            if (inList)
            {
                sb.AppendLine($"</{listTag}>");
            }

            sb.AppendLine("</div>");

            return sb.ToString();
        }

        /// <summary>
        /// Applies Markdown-style inline markup in three steps: markers become tags, the whole
        /// string is HTML-encoded, and then only the exact tags produced here are turned back.
        /// Example: 'Use `a&lt;b` **now**' becomes 'Use &lt;code&gt;a&lt;b&lt;/code&gt;
        /// &lt;strong&gt;now&lt;/strong&gt;'. Encoding turns every '&lt;' into '&amp;lt;', and
        /// restoring gives 'Use &lt;code&gt;a&amp;lt;b&lt;/code&gt;
        /// &lt;strong&gt;now&lt;/strong&gt;', so the reply's own '&lt;' stays text. The lazy (.+?)
        /// groups pair each marker with the nearest closing marker.
        /// </summary>
        private string FormatInlineElements(string text)
        {
            // Bold
            text = Regex.Replace(text, @"\*\*(.+?)\*\*", "<strong>$1</strong>");
            text = Regex.Replace(text, @"__(.+?)__", "<strong>$1</strong>");

            // Italic
            text = Regex.Replace(text, @"\*(.+?)\*", "<em>$1</em>");
            // The bold patterns run before the single-marker patterns so that "**x**" becomes
            // strong rather than nested em. Underscores inside identifiers such as my_var_name are
            // not markers, so "a_b_c" stays as it is.
            text = Regex.Replace(text, @"(?<!\w)_(.+?)_(?!\w)", "<em>$1</em>");

            // Inline code
            text = Regex.Replace(text, @"`(.+?)`", "<code>$1</code>");

            // Encode HTML entities but preserve our formatting
            var encoded = HttpUtility.HtmlEncode(text);

            // Restore our HTML tags
            encoded = encoded.Replace("&lt;strong&gt;", "<strong>").Replace("&lt;/strong&gt;", "</strong>");
            // Only tags without attributes are restored, which matches exactly what the regexes
            // above emit.
            encoded = encoded.Replace("&lt;em&gt;", "<em>").Replace("&lt;/em&gt;", "</em>");
            encoded = encoded.Replace("&lt;code&gt;", "<code>").Replace("&lt;/code&gt;", "</code>");

            return encoded;
        }

        /// <summary>
        /// Maps each prompt type to an emoji shown before the title in the metadata heading. Any
        /// value not listed falls to the default icon rather than throwing.
        /// </summary>
        private string GetPromptIcon(AIPromptType promptType)
        {
            return promptType switch
            {
                AIPromptType.Summary => "📋",
                AIPromptType.LowHangingImprovements => "🍎",
                AIPromptType.DeeperImprovements1 => "🔍",
                AIPromptType.DeeperImprovements2 => "🔬",
                AIPromptType.DeeperImprovements3 => "🔭",
                AIPromptType.DeeperImprovements4 => "🎯",
                AIPromptType.SecurityAnalysis => "🔒",
                AIPromptType.PerformanceAnalysis => "⚡",
                AIPromptType.BestPractices => "✨",
                AIPromptType.Refactoring => "🔧",
                AIPromptType.Documentation => "📚",
                AIPromptType.Testing => "🧪",
                _ => "🤖"
            };
        }

        #endregion
    }
}
