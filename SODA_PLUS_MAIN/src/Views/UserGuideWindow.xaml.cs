/*
 * Shows a markdown user guide inside a WebView2 control, with a search box. The constructor wires
 * the focus and Ctrl+F handlers, then starts InitializeWebView without awaiting it. Once the
 * browser core exists, LoadUserGuide reads the markdown beside the application and converts it to
 * HTML with Markdig. It then inlines screenshots as base64 data URIs, wraps the result in a styled
 * page and navigates to it as a string. Search injects a window.find call into the page, and
 * clearing reloads the whole guide to drop the highlight.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Markdig;
using Microsoft.Web.WebView2.Core;

namespace SODA_PLUS_MAIN.Views
{
    public partial class UserGuideWindow : Window
    {
        /// <summary>
        /// Stays false for the window's whole life if EnsureCoreWebView2Async throws, so search and
        /// clear stay inert after a failed start.
        /// </summary>
        private bool _isWebViewInitialized = false;

        /// <summary>
        /// The key and load handlers are attached before InitializeWebView starts. That method is
        /// async void, so the constructor returns before the browser is ready and cannot see its
        /// failures.
        /// </summary>
        public UserGuideWindow()
        {
            InitializeComponent();
            
            // Focus on search box when window opens
            Loaded += (s, e) => SearchTextBox.Focus();
            
            // Handle Ctrl+F to focus search
            KeyDown += (s, e) =>
            {
                // The comparison is for Control alone, so Ctrl+Shift+F or Ctrl+Alt+F does not
                // match.
                if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
                {
                    SearchTextBox.Focus();
                    // Selecting the old term means the next keystroke replaces it instead of
                    // appending to it.
                    SearchTextBox.SelectAll();
                    e.Handled = true;
                }
            };

            InitializeWebView();
        }

        /// <summary>
        /// As async void, nothing can await this method or catch its exceptions, so the catch block
        /// below is the only place a startup failure is reported.
        /// </summary>
        private async void InitializeWebView()
        {
            try
            {
                // Initialize WebView2
                await UserGuideWebView.EnsureCoreWebView2Async(null);
                // The flag is set as soon as the core exists, before the guide loads.
                // FindNext_Click and ClearSearch_Click check it, so a search or reload started
                // before initialization finishes does nothing.
                _isWebViewInitialized = true;

                // Enable right-click context menu (includes Copy)
                UserGuideWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                // Keeps the page's own script block from GetStyledHtml running; that script
                // handles in-page anchor links.
                UserGuideWebView.CoreWebView2.Settings.IsScriptEnabled = true;

                // Load the markdown file
                LoadUserGuide();
            }
            catch (Exception ex)
            {
                // Initialization failures are reported twice, in the status bar and a modal box;
                // no page is loaded and the flag stays false.
                StatusText.Text = $"? Error initializing WebView2: {ex.Message}";
                MessageBox.Show(
                    $"Failed to initialize WebView2:\n\n{ex.Message}\n\nPlease ensure Microsoft Edge WebView2 Runtime is installed.",
                    "WebView2 Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs on first initialization and again on every Clear. Each run re-reads the file and
        /// rebuilds the Markdig pipeline, so changes to the markdown on disk show up after a Clear.
        /// </summary>
        private void LoadUserGuide()
        {
            try
            {
                // Get the application directory and build the path to the User Guide
                string appDir = AppContext.BaseDirectory;
                // The path is based on AppContext.BaseDirectory rather than the current working
                // directory, so the guide is found however the application was launched.
                string guidePath = Path.Combine(appDir, "Resources", "SODA_PLUS_User_Guide.md");

                if (!File.Exists(guidePath))
                {
                    StatusText.Text = $"? User Guide file not found";
                    // NavigateToString replaces whatever page is showing, so a reload that fails
                    // also removes a guide that was loaded earlier.
                    UserGuideWebView.NavigateToString(GetErrorHtml($"User Guide file not found at: {guidePath}"));
                    return;
                }

                // Read the markdown content
                string markdown = File.ReadAllText(guidePath);

                // Configure Markdig pipeline
                var pipeline = new MarkdownPipelineBuilder()
                    .UseAdvancedExtensions()
                    .UseAutoIdentifiers(Markdig.Extensions.AutoIdentifiers.AutoIdentifierOptions.Default)
                    .Build();

                // Convert markdown to HTML
                string htmlBody = Markdown.ToHtml(markdown, pipeline);

                // Replace image references to use embedded resources
                htmlBody = ConvertImagesToBase64(htmlBody, appDir);

                // Add CSS styling for a professional look
                string fullHtml = GetStyledHtml(htmlBody);

                // Load into WebView2
                UserGuideWebView.NavigateToString(fullHtml);
                StatusText.Text = "? User Guide loaded - Use Ctrl+F or type to search";
            }
            catch (Exception ex)
            {
                StatusText.Text = $"? Error loading User Guide: {ex.Message}";
                UserGuideWebView.NavigateToString(GetErrorHtml($"Error loading User Guide: {ex.Message}"));
            }
        }

        /// <summary>
        /// Only src values that begin with exactly "Resources/Screenshots/" are inlined, matched
        /// case-sensitively with forward slashes; all other images are left as they are. A page
        /// loaded from a string has no folder to resolve relative paths against, which is why these
        /// files are embedded. For example, src="Resources/Screenshots/login.png" reads
        /// screenshotsDir/login.png and becomes data:image/png;base64,... in the tag.
        /// </summary>
        private string ConvertImagesToBase64(string html, string appDir)
        {
            try
            {
                // Find all image references and convert to base64
                string screenshotsDir = Path.Combine(appDir, "Resources", "Screenshots");
                
                // Replace image src paths with base64 encoded data
                var imagePattern = @"<img\s+[^>]*src=""([^""]+)""[^>]*>";
                // The matches are taken from the original html. Later reassignments of html do not
                // change which tags the loop visits.
                var matches = System.Text.RegularExpressions.Regex.Matches(html, imagePattern);

                foreach (System.Text.RegularExpressions.Match match in matches)
                {
                    string imageTag = match.Value;
                    // Group 1 is the quoted value without its quotes. An img tag whose src uses
                    // single quotes is not matched by either pattern.
                    string src = System.Text.RegularExpressions.Regex.Match(imageTag, @"src=""([^""]+)""").Groups[1].Value;
                    
                    if (src.StartsWith("Resources/Screenshots/"))
                    {
                        // Replace removes every occurrence of the prefix, not only the leading
                        // one. Anything after it, including subfolders, is combined with
                        // screenshotsDir.
                        string filename = src.Replace("Resources/Screenshots/", "");
                        string imagePath = Path.Combine(screenshotsDir, filename);
                        
                        // A referenced file that is missing is skipped quietly, so its tag keeps
                        // the relative src.
                        if (File.Exists(imagePath))
                        {
                            byte[] imageBytes = File.ReadAllBytes(imagePath);
                            string base64 = Convert.ToBase64String(imageBytes);
                            string extension = Path.GetExtension(imagePath).ToLower();
                            // Any extension other than .png, .jpg or .jpeg is still labelled
                            // image/png.
                            string mimeType = extension == ".png" ? "image/png" : 
                                            extension == ".jpg" || extension == ".jpeg" ? "image/jpeg" : 
                                            "image/png";
                            
                            string dataUri = $"data:{mimeType};base64,{base64}";
                            // imageTag.Replace swaps the path wherever it appears in the tag, not
                            // only inside src. html.Replace then rewrites every identical tag in
                            // the document at once. A later match for a duplicate tag finds
                            // nothing left to replace, although its file is still read.
                            string updatedTag = imageTag.Replace(src, dataUri);
                            html = html.Replace(imageTag, updatedTag);
                        }
                    }
                }

                // Returns the original html unchanged when there are no img tags.
                return html;
            }
            catch (Exception ex)
            {
                // If image conversion fails, show a warning and continue with original HTML
                StatusText.Text = $"?? Warning: Could not load some images - {ex.Message}";
                // html is reassigned inside the loop, so images converted before the exception
                // stay inlined and only the remaining ones keep their paths.
                return html;
            }
        }

        /// <summary>
        /// Enter runs the same path as the Find button. Modifiers are not checked, so Shift+Enter
        /// also searches.
        /// </summary>
        private void SearchTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                FindNext_Click(sender, e);
            }
        }

        /// <summary>
        /// Does nothing until the browser core exists or when the box is empty or whitespace.
        /// </summary>
        private async void FindNext_Click(object sender, RoutedEventArgs e)
        {
            if (!_isWebViewInitialized || string.IsNullOrWhiteSpace(SearchTextBox.Text))
                return;

            try
            {
                string searchText = System.Text.Json.JsonSerializer.Serialize(SearchTextBox.Text);
                
                // JavaScript to find and highlight text
                string script = $@"
                    (function() {{
                        try {{
                            window.find({searchText}, false, false, true, false, true, false);
                            return 'Found';
                        }} catch (e) {{
                            return 'Error: ' + e.message;
                        }}
                    }})();
                ";

                // window.find is called with case-insensitive, forward, wrap-around, no-dialog
                // arguments and starts from the current selection. Each Enter therefore moves to
                // the next match, and the ::selection rule in GetStyledHtml paints it yellow. The
                // script's returned text is ignored.
                await UserGuideWebView.ExecuteScriptAsync(script);
                // This status is written whether or not the term was found.
                StatusText.Text = $"?? Searching for: {SearchTextBox.Text}";
            }
            catch (Exception ex)
            {
                StatusText.Text = $"? Search error: {ex.Message}";
            }
        }

        /// <summary>
        /// The search box is cleared even before the browser is ready. Only the reload depends on
        /// the flag.
        /// </summary>
        private void ClearSearch_Click(object sender, RoutedEventArgs e)
        {
            SearchTextBox.Clear();
            SearchTextBox.Focus();
            // Until the web view is ready there is no page to reload, and the status keeps its
            // message.
            if (!_isWebViewInitialized)
                return;
            
            // Reload the guide to clear highlights
            LoadUserGuide();
            // This text replaces whatever status LoadUserGuide just wrote, including a
            // file-not-found or load-error message, while the error page itself stays visible.
            StatusText.Text = "Ready - Use Ctrl+F or type to search";
        }

        /// <summary>
        /// In this interpolated verbatim string, doubled braces produce literal CSS and JavaScript
        /// braces. Only htmlBody is substituted, and it goes in unescaped because it is markup. The
        /// em rule turns every italic run in the guide into a centered block, not only image
        /// captions. The click script catches links whose href starts with #. It scrolls to the
        /// element whose id matches, which UseAutoIdentifiers adds to headings, then nudges the
        /// view up 20 pixels after 300 ms. When no element matches, it scrolls to the top only for
        /// ids containing table-of-contents.
        /// </summary>
        private string GetStyledHtml(string htmlBody)
        {
            return $@"<!DOCTYPE html>
<html>
<head>
    <meta charset=""UTF-8"">
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
    <title>SODA PLUS - User Guide</title>
    <style>
        :root {{
            --primary-color: #0078D4;
            --text-color: #1F1F1F;
            --border-color: #E1E1E1;
            --bg-color: #FFFFFF;
            --code-bg: #F5F5F5;
            --table-header-bg: #F0F0F0;
        }}

        * {{
            margin: 0;
            padding: 0;
            box-sizing: border-box;
        }}

        body {{
            font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, 'Helvetica Neue', Arial, sans-serif;
            line-height: 1.6;
            color: var(--text-color);
            background: var(--bg-color);
            padding: 30px 40px;
            max-width: 1200px;
            margin: 0 auto;
        }}

        h1 {{
            color: var(--primary-color);
            font-size: 2.5em;
            margin-bottom: 0.5em;
            padding-bottom: 0.3em;
            border-bottom: 3px solid var(--primary-color);
        }}

        h2 {{
            color: var(--text-color);
            font-size: 2em;
            margin-top: 1.5em;
            margin-bottom: 0.7em;
            padding-bottom: 0.3em;
            border-bottom: 2px solid var(--border-color);
        }}

        h3 {{
            color: var(--text-color);
            font-size: 1.5em;
            margin-top: 1.3em;
            margin-bottom: 0.6em;
        }}

        h4 {{
            color: var(--text-color);
            font-size: 1.2em;
            margin-top: 1.2em;
            margin-bottom: 0.5em;
            font-weight: 600;
        }}

        p {{
            margin-bottom: 1em;
        }}

        ul, ol {{
            margin-bottom: 1em;
            margin-left: 2em;
        }}

        li {{
            margin-bottom: 0.5em;
        }}

        code {{
            background: var(--code-bg);
            padding: 2px 6px;
            border-radius: 3px;
            font-family: 'Consolas', 'Monaco', 'Courier New', monospace;
            font-size: 0.9em;
        }}

        pre {{
            background: var(--code-bg);
            padding: 15px;
            border-radius: 5px;
            overflow-x: auto;
            margin-bottom: 1em;
            border-left: 4px solid var(--primary-color);
        }}

        pre code {{
            background: none;
            padding: 0;
        }}

        table {{
            width: 100%;
            border-collapse: collapse;
            margin-bottom: 1.5em;
            box-shadow: 0 2px 4px rgba(0,0,0,0.1);
        }}

        th {{
            background: var(--table-header-bg);
            padding: 12px;
            text-align: left;
            font-weight: 600;
            border-bottom: 2px solid var(--border-color);
        }}

        td {{
            padding: 10px 12px;
            border-bottom: 1px solid var(--border-color);
        }}

        tr:hover {{
            background: #FAFAFA;
        }}

        blockquote {{
            border-left: 4px solid var(--primary-color);
            padding-left: 15px;
            margin: 1em 0;
            color: #666;
            font-style: italic;
        }}

        hr {{
            border: none;
            border-top: 2px solid var(--border-color);
            margin: 2em 0;
        }}

        a {{
            color: var(--primary-color);
            text-decoration: none;
            cursor: pointer;
        }}

        a:hover {{
            text-decoration: underline;
        }}
        
        /* Images - responsive with max width */
        img {{
            max-width: 100%;
            height: auto;
            border: 1px solid var(--border-color);
            border-radius: 4px;
            margin: 1em 0;
            box-shadow: 0 2px 8px rgba(0,0,0,0.1);
        }}
        
        /* Image captions */
        em {{
            display: block;
            text-align: center;
            color: #666;
            font-size: 0.9em;
            margin-top: -0.5em;
            margin-bottom: 1em;
        }}
        
        /* Smooth scrolling for anchor links */
        html {{
            scroll-behavior: smooth;
        }}

        /* Search highlight */
        ::selection {{
            background: yellow;
            color: black;
        }}

        /* Emoji support */
        .emoji {{
            font-family: 'Segoe UI Emoji', 'Apple Color Emoji', 'Noto Color Emoji', sans-serif;
        }}
    </style>
    <script>
        // Handle anchor navigation for Back to Top links
        document.addEventListener('DOMContentLoaded', function() {{
            console.log('Setting up anchor navigation');
            
            // Use event delegation to catch all clicks
            document.body.addEventListener('click', function(e) {{
                // Find the clicked link
                let target = e.target;
                while (target && target.tagName !== 'A') {{
                    target = target.parentElement;
                }}
                
                if (!target || !target.href) return;
                
                // Check if it's an anchor link
                const href = target.getAttribute('href');
                if (!href || !href.startsWith('#')) return;
                
                e.preventDefault();
                e.stopPropagation();
                
                const targetId = href.substring(1);
                console.log('Navigating to:', targetId);
                
                // Try to find the element
                let targetElement = document.getElementById(targetId);
                
                if (targetElement) {{
                    // Scroll to it smoothly
                    targetElement.scrollIntoView({{
                        behavior: 'smooth',
                        block: 'start'
                    }});
                    
                    // Additional scroll adjustment for better positioning
                    setTimeout(function() {{
                        window.scrollBy(0, -20);
                    }}, 300);
                }} else {{
                    console.warn('Target not found:', targetId);
                    // Fallback: scroll to top if looking for TOC
                    if (targetId.includes('table-of-contents')) {{
                        window.scrollTo({{ top: 0, behavior: 'smooth' }});
                    }}
                }}
                
                return false;
            }}, false);
        }});
    </script>
</head>
<body>
{htmlBody}
</body>
</html>";
        }

        /// <summary>
        /// Builds a small standalone page that does not use the markdown pipeline. The message can
        /// hold a file path or exception text, so SecurityElement.Escape encodes characters such as
        /// &lt; and &amp; before it is inserted.
        /// </summary>
        private string GetErrorHtml(string errorMessage)
        {
            return $@"<!DOCTYPE html>
<html>
<head>
    <meta charset=""UTF-8"">
    <style>
        body {{
            font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, Arial, sans-serif;
            padding: 40px;
            background: #F5F5F5;
        }}
        .error {{
            background: #FFF3CD;
            border: 1px solid #FFC107;
            border-radius: 5px;
            padding: 20px;
            color: #856404;
        }}
        h2 {{
            color: #DC3545;
            margin-top: 0;
        }}
    </style>
</head>
<body>
    <div class=""error"">
        <h2>?? Error Loading User Guide</h2>
        <p>{System.Security.SecurityElement.Escape(errorMessage)}</p>
    </div>
</body>
</html>";
        }
    }
}
