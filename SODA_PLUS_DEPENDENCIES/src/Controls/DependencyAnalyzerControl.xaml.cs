using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using SODA_PLUS_DEPENDENCIES.Models;
using SODA_PLUS_DEPENDENCIES.Services;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;
using System.Xml;
using System.Reflection;
using System.IO;
// Import for custom background renderer
using ICSharpCode.AvalonEdit.Rendering;

namespace SODA_PLUS_DEPENDENCIES.Controls
{
    public partial class DependencyAnalyzerControl : UserControl
    {
        // Custom background renderer to ensure white background
        private sealed class SolidBackgroundRenderer : IBackgroundRenderer
        {
            /// <summary>
            /// Paints the whole TextView area in the Background layer, which is drawn beneath the
            /// text and selection.
            /// </summary>
            private readonly Brush _brush;
            public SolidBackgroundRenderer(Brush brush) => _brush = brush;
            public void Draw(TextView textView, DrawingContext drawingContext)
            {
                if (textView == null) return;
                var rect = new Rect(new Point(0, 0), textView.RenderSize);
                drawingContext.DrawRectangle(_brush, null, rect);
            }
            public KnownLayer Layer => KnownLayer.Background;
        }
        
        public event EventHandler<ObjectInfo>? AIReviewRequested;
        public event EventHandler<ObjectInfo>? ChartRequested;
        public event EventHandler<ObjectInfo>? FullWindowRequested;
        public event EventHandler<ObjectInfo>? AnalyzeRequested; // Analyze another object in a new tab
        public event EventHandler<string>? StatusChanged;

        /// <summary>
        /// False when no view model exists or it has no root nodes. Null-safe before the first
        /// analysis.
        /// </summary>
        public bool HasData 
        { 
            get { return _viewModel?.RootNodes?.Any() == true; }
        }

        public int CurrentDepth 
        {
            // Same value as the depth used for the last load request. It starts at 2, matching the
            // preselected combo box item.
            get { return _maxDepth; }
        }

        private DependencyAnalyzerViewModel? _viewModel;
        private string? _connectionString;
        private ObjectInfo? _currentObject;
        private ObjectInfo? _originalRootObject; // Track the original analyzed object
        /// <summary>
        /// The top entry is the object shown just before the current one. The current object itself
        /// is never in the stack.
        /// </summary>
        private Stack<ObjectInfo> _navigationHistory = new Stack<ObjectInfo>(); // Track navigation path
        private int _maxDepth = 2; // Default depth

        public DependencyAnalyzerControl()
        {
            InitializeComponent();
            
            // Debug: Check what syntax highlighting is available
            DebugAvailableHighlightings();
            
            // Initialize syntax highlighting
            InitializeSyntaxHighlighting();
        }

        public async Task InitializeAsync(ObjectInfo objectInfo, string connectionString, bool isNavigatingBack = false)
        {
            // The outgoing object is pushed before _currentObject is overwritten below. Back
            // navigation passes true so the popped object is not pushed again as the next step;
            // Refresh passes true so the reloaded object is not pushed onto itself.
            if (!isNavigatingBack && _currentObject != null)
            {
                _navigationHistory.Push(_currentObject);
            }
            
            // Set the original root object if this is the first analysis
            if (_originalRootObject == null)
            {
                _originalRootObject = objectInfo;
            }
            
            _currentObject = objectInfo;
            _connectionString = connectionString;

            StatusChanged?.Invoke(this, $"Loading analysis for {objectInfo.FullName}...");

            // Failures are reported through StatusChanged and never rethrown. Callers awaiting
            // this method cannot tell success from failure.
            try
            {
                // A new view model is built on every call and set as DataContext, so the trees and
                // call order list rebind to fresh collections. The earlier view model's data is
                // not reused.
                _viewModel = new DependencyAnalyzerViewModel(connectionString, objectInfo);
                _viewModel.PropertyChanged += ViewModel_PropertyChanged;
                DataContext = _viewModel;
                ApplyTreeFilters();

                // Update header information
                CodeTitle.Text = $"{objectInfo.Type}: {objectInfo.FullName}";
                CodeBreadcrumb.Text = $"{objectInfo.Server}.{objectInfo.Database} • {objectInfo.Environment}";

                // Load dependencies; a failed load keeps its error as the status
                if (await LoadDependenciesAsync())
                {
                    StatusChanged?.Invoke(this, $"Analysis loaded for {objectInfo.FullName}");
                }
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke(this, $"Failed to load analysis: {ex.Message}");
            }
        }

        private async Task<bool> LoadDependenciesAsync()
        {
            if (_viewModel == null) return false;

            try
            {
                StatusChanged?.Invoke(this, $"Loading dependencies (depth: {_maxDepth})...");
                
                await _viewModel.LoadDependenciesAsync(maxDepth: _maxDepth);
                
                StatusChanged?.Invoke(this, $"Found {_viewModel.UpstreamDependencies.Count} upstream and {_viewModel.DownstreamDependencies.Count} downstream dependencies");
                
                // Load the SP definition after dependencies
                await LoadInitialObjectDefinition();
                return true;
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke(this, $"Error loading dependencies: {ex.Message}");
                return false;
            }
        }

        private async Task LoadInitialObjectDefinition()
        {
            if (_viewModel == null) return;
            
            // If we have root nodes, use the first one to load the definition
            if (_viewModel.RootNodes.Any())
            {
                var rootNode = _viewModel.RootNodes.First();
                await LoadObjectDefinitionAsync(rootNode);
            }
            // If no root nodes but we have current object, load it directly
            else if (_currentObject != null)
            {
                // Create a node for the current object
                var dummyNode = new DependencyNode
                {
                    FullName = _currentObject.FullName,
                    Type = _currentObject.Type,
                    DisplayName = _currentObject.FullName
                };
                await LoadObjectDefinitionAsync(dummyNode);
            }
        }

        private async Task LoadObjectDefinitionAsync(DependencyNode node)
        {
            if (_viewModel == null) return;
            
            try
            {
                StatusChanged?.Invoke(this, $"Loading definition for {node.FullName}...");
                
                await _viewModel.FetchDetailsAsync(node);
                
                // Clear previous search
                _viewModel.CodeSearchText = "";
                
                // Update the code editor with the definition
                var codeContent = _viewModel.Details ?? "No definition available.";
                // Null Details shows a fixed placeholder instead of an empty editor.
                CodeEditor.Text = codeContent;
                
                // Ensure syntax highlighting is applied after text is set
                EnsureSyntaxHighlightingApplied(node.FullName ?? "Unknown");
                
                // Update the code header
                CodeTitle.Text = $"{node.Type}: {node.FullName}";
                
                StatusChanged?.Invoke(this, $"Definition loaded for {node.FullName}");
            }
            catch (Exception ex)
            {
                HandleDefinitionLoadError(ex);
            }
        }

        private void HandleDefinitionLoadError(Exception ex)
        {
            var errorMessage = $"Error loading definition: {ex.Message}";
            
            if (_viewModel != null)
            {
                _viewModel.Details = errorMessage;
                _viewModel.CodeSearchText = ""; // Clear search on error
            }
            CodeEditor.Text = errorMessage;
            
            StatusChanged?.Invoke(this, $"Failed to load definition: {ex.Message}");
        }

        #region Event Handlers

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentObject != null && !string.IsNullOrEmpty(_connectionString))
            {
                // Reloads the current object without adding it to the navigation history
                await InitializeAsync(_currentObject, _connectionString, isNavigatingBack: true);
            }
        }

        private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(DependencyAnalyzerViewModel.CodeSearchText)) return;

            // Selects the first occurrence (ignoring case) and scrolls to its line; no text or no match selects nothing
            var searchText = _viewModel?.CodeSearchText;
            var offset = string.IsNullOrEmpty(searchText) ? -1 : CodeEditor.Text.IndexOf(searchText, StringComparison.OrdinalIgnoreCase);
            if (offset < 0)
            {
                CodeEditor.Select(0, 0);
                return;
            }
            CodeEditor.Select(offset, searchText!.Length);
            CodeEditor.ScrollToLine(CodeEditor.Text.Take(offset).Count(c => c == '\n') + 1);
        }

        private void DependencySearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyTreeFilters();
        }

        // Each tree shows the top-level nodes whose subtree holds a name containing its box's text
        private void ApplyTreeFilters()
        {
            FilterTree(DownstreamTreeView, DownstreamSearchBox.Text);
            FilterTree(UpstreamTreeView, UpstreamSearchBox.Text);
        }

        private static void FilterTree(TreeView treeView, string searchText)
        {
            if (treeView.ItemsSource == null) return;

            CollectionViewSource.GetDefaultView(treeView.ItemsSource).Filter = string.IsNullOrEmpty(searchText)
                ? null
                : item => item is DependencyNode node && SubtreeContains(node, searchText);
        }

        private static bool SubtreeContains(DependencyNode node, string searchText)
        {
            return (node.FullName ?? string.Empty).Contains(searchText, StringComparison.OrdinalIgnoreCase)
                || node.Children.Any(child => SubtreeContains(child, searchText));
        }

        /// <summary>
        /// This handler also fires during InitializeComponent, because the "2" item has IsSelected
        /// set. At that point _maxDepth is already 2 and _viewModel is null, so nothing reloads.
        /// Keep _maxDepth's default equal to the preselected item.
        /// </summary>
        private async void DepthComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox && comboBox.SelectedItem is ComboBoxItem item)
            {
                if (item.Tag != null)
                {
                    // Tags in the XAML are the strings "1" to "5". A non-numeric Tag would make
                    // int.Parse throw inside this async void handler.
                    int depth = int.Parse(item.Tag.ToString()!);
                    if (depth != _maxDepth)
                    {
                        _maxDepth = depth;
                        if (_viewModel != null && _currentObject != null)
                        {
                            // Only the dependencies reload. The current object and navigation
                            // history stay as they are.
                            await LoadDependenciesAsync();
                        }
                    }
                }
            }
        }

        // Double-click analyzes the node in this tab, so Back, Return to Root and the path apply
        private async void DependencyTreeView_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is TreeView treeView
                && GetTreeViewItemUnderMouse(treeView, e.GetPosition(treeView))?.DataContext is DependencyNode node
                && ConvertDependencyNodeToObjectInfo(node) is ObjectInfo objectInfo)
            {
                e.Handled = true;
                await AnalyzeDependencyObject(objectInfo);
            }
        }

        private async void DependencyTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue is DependencyNode node)
            {
                await LoadObjectDefinitionAsync(node);
            }
        }

        private async void CallOrderListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CallOrderListBox.SelectedItem is DependencyNode node)
            {
                await LoadObjectDefinitionAsync(node);
            }
        }

        private async void GenerateOrderButton_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel == null) return;

            try
            {
                StatusChanged?.Invoke(this, "Generating call order...");
                await _viewModel.GenerateCallOrderAsync();
                StatusChanged?.Invoke(this, $"Call order generated - {_viewModel.OrderedDependencies.Count} items");
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke(this, $"Failed to generate call order: {ex.Message}");
            }
        }

        private void AIReviewButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentObject != null)
            {
                AIReviewRequested?.Invoke(this, _currentObject);
            }
        }

        private void ChartButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentObject != null)
            {
                ChartRequested?.Invoke(this, _currentObject);
            }
        }

        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            StatusChanged?.Invoke(this, "Export functionality not yet implemented");
        }

        private void FullWindowButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentObject != null)
            {
                FullWindowRequested?.Invoke(this, _currentObject);
            }
        }

        // Get dependency data for charting
        public object? GetDependencyDataForCharting()
        {
            // Returns null when nothing is loaded, so charting callers must handle null.
            if (_viewModel == null || !HasData)
                return null;
                
            var downstreamNodes = _viewModel.DownstreamDependencies.ToList();
            var upstreamNodes = _viewModel.UpstreamDependencies.ToList();
            
            // The result is an anonymous type, so consumers can read it only through reflection or
            // dynamic.
            return new
            {
                DownstreamDependencies = downstreamNodes.Select(d => ConvertToDependencyObject(d)).ToList(),
                UpstreamDependencies = upstreamNodes.Select(u => ConvertToDependencyObject(u)).ToList()
            };
        }

        // Get analysis parameters for charting
        public (object? Dependencies, int MaxDepth) GetChartingParameters()
        {
            return (GetDependencyDataForCharting(), _maxDepth);
        }

        // Helper method to convert DependencyNode to object for charting
        private object ConvertToDependencyObject(DependencyNode node)
        {
            return new
            {
                Schema = node.Schema ?? "dbo",      // Handle null
                Name = node.Name ?? string.Empty,   // Handle null
                Type = node.Type ?? string.Empty,   // Handle null
                Level = node.Level,
                Children = node.Children?.Select(c => ConvertToDependencyObject(c)).ToList()
            };
        }

        // Helper: Find TreeViewItem under mouse
        private TreeViewItem? GetTreeViewItemUnderMouse(TreeView treeView, System.Windows.Point position)
        {
            var hitTestResult = VisualTreeHelper.HitTest(treeView, position);
            
            if (hitTestResult?.VisualHit == null)
                return null;
            
            DependencyObject? current = hitTestResult.VisualHit;
            
            // Walks up from the hit visual to the nearest TreeViewItem. For a nested node this is
            // the node's own item, not one of its ancestors. Stops at the tree view so items
            // outside it are never returned.
            while (current != null && current != treeView)
            {
                if (current is TreeViewItem treeViewItem)
                {
                    return treeViewItem;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            
            return null;
        }

        // Helper: Convert DependencyNode to ObjectInfo for context menu actions
        private ObjectInfo? ConvertDependencyNodeToObjectInfo(DependencyNode node)
        {
            // Null until a first analysis exists, because Server, Database and Environment are
            // copied from the current object. The node itself does not carry them.
            if (_currentObject == null) return null;
            
            return new ObjectInfo
            {
                Name = node.Name ?? string.Empty,
                Type = node.Type ?? "Unknown",
                Schema = node.Schema ?? "dbo",
                FullName = node.FullName ?? string.Empty,
                Server = _currentObject.Server,
                Database = _currentObject.Database,
                Environment = _currentObject.Environment
            };
        }

        // Helper: Copy object name to clipboard
        private void CopyObjectName(ObjectInfo objectInfo)
        {
            try
            {
                System.Windows.Clipboard.SetText(objectInfo.FullName);
                StatusChanged?.Invoke(this, $"Copied '{objectInfo.FullName}' to clipboard");
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke(this, $"Failed to copy name: {ex.Message}");
            }
        }

        private void DependencyTreeView_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var treeView = sender as TreeView;
            if (treeView == null) return;

            var mousePosition = e.GetPosition(treeView);
            var clickedItem = GetTreeViewItemUnderMouse(treeView, mousePosition);
            
            if (clickedItem != null)
            {
                var dependencyNode = clickedItem.DataContext as DependencyNode;
                if (dependencyNode != null)
                {
                    // Select the item that was right-clicked
                    clickedItem.IsSelected = true;
                    
                    // Create context menu for this dependency
                    var contextMenu = CreateDependencyContextMenu(dependencyNode);
                    
                    // An empty menu comes back when there is no current object. In that case
                    // nothing is opened.
                    if (contextMenu.Items.Count > 0)
                    {
                        contextMenu.PlacementTarget = clickedItem;
                        contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
                        contextMenu.IsOpen = true;
                    }
                }
            }
        }

        private ContextMenu CreateDependencyContextMenu(DependencyNode node)
        {
            var contextMenu = new ContextMenu();
            
            // Convert DependencyNode to ObjectInfo for context menu actions
            var objectInfo = ConvertDependencyNodeToObjectInfo(node);
            if (objectInfo == null) return contextMenu;

            // 1. Primary Action - Analyze in NEW Dependency Tab
            var analyzeMenuItem = new MenuItem
            {
                Header = "🔍 _Analyze in New Tab",
                ToolTip = "Open this object in a new analysis tab"
            };
            // Raises AnalyzeRequested rather than re-initialising this control. The host decides
            // where the new analysis opens, and this control's history is untouched.
            analyzeMenuItem.Click += (s, e) => AnalyzeRequested?.Invoke(this, objectInfo);
            contextMenu.Items.Add(analyzeMenuItem);
            
            contextMenu.Items.Add(new System.Windows.Controls.Separator());

            // 2. AI Review (for procedures and functions)
            if (objectInfo.Type == "Procedure" || objectInfo.Type == "Function")
            {
                var aiReviewMenuItem = new MenuItem
                {
                    Header = "🤖 AI _Review",
                    ToolTip = "Launch AI code review for this object"
                };
                aiReviewMenuItem.Click += (s, e) => AIReviewRequested?.Invoke(this, objectInfo);
                contextMenu.Items.Add(aiReviewMenuItem);
            }

            // 3. Chart - type-specific charts
            if (objectInfo.Type == "Procedure" || objectInfo.Type == "Function" || objectInfo.Type == "View")
            {
                var chartMenuItem = new MenuItem
                {
                    Header = "📊 Generate _Chart",
                    ToolTip = "Create dependency chart for this object"
                };
                chartMenuItem.Click += (s, e) => ChartRequested?.Invoke(this, objectInfo);
                contextMenu.Items.Add(chartMenuItem);
                
                // This separator is added only together with the chart item, so no separator sits
                // next to another.
                contextMenu.Items.Add(new System.Windows.Controls.Separator());
            }

            // 4. Utility Actions
            var copyNameMenuItem = new MenuItem
            {
                Header = "📋 Copy _Name",
                ToolTip = "Copy object name to clipboard"
            };
            copyNameMenuItem.Click += (s, e) => CopyObjectName(objectInfo);
            contextMenu.Items.Add(copyNameMenuItem);

            // 5. Navigation Actions (only add if we have history)
            AddNavigationMenuItems(contextMenu);

            return contextMenu;
        }

        // Helper: Add navigation menu items based on current state
        private void AddNavigationMenuItems(ContextMenu contextMenu)
        {
            if (_originalRootObject != null)
            {
                var currentObjectName = _currentObject?.FullName;
                var rootObjectName = _originalRootObject.FullName;
                
                // Add separator before navigation items
                if (currentObjectName != rootObjectName)
                {
                    contextMenu.Items.Add(new System.Windows.Controls.Separator());
                    
                    // Back button (if we have history)
                    if (_navigationHistory.Count > 0)
                    {
                        var backMenuItem = new MenuItem
                        {
                            Header = "⬅ _Back to Previous",
                            ToolTip = $"Return to: {_navigationHistory.Peek().FullName}"
                        };
                        backMenuItem.Click += async (s, e) => await NavigateBackAsync();
                        contextMenu.Items.Add(backMenuItem);
                    }
                    
                    // Return to root
                    var returnToRootMenuItem = new MenuItem
                    {
                        Header = "🏠 Return to _Root",
                        ToolTip = $"Return to original analysis: {rootObjectName}"
                    };
                    returnToRootMenuItem.Click += async (s, e) => await ReturnToRootAsync();
                    contextMenu.Items.Add(returnToRootMenuItem);
                    
                    // Navigation path (if we have history)
                    if (_navigationHistory.Count > 0)
                    {
                        var pathMenuItem = CreateNavigationPathMenuItem();
                        contextMenu.Items.Add(pathMenuItem);
                    }
                }
            }
        }

        // Helper: Create navigation path menu item showing current path
        private MenuItem CreateNavigationPathMenuItem()
        {
            var pathMenuItem = new MenuItem
            {
                Header = "🗺 Navigation _Path"
            };

            // Build the path from root to current
            var pathItems = new List<ObjectInfo>();
            
            // Add history items in reverse order (oldest first, which is the root)
            pathItems.AddRange(_navigationHistory.Reverse());
            
            // Add current object last
            if (_currentObject != null)
            {
                pathItems.Add(_currentObject);
            }

            // Create menu items for each step in the path
            for (int i = 0; i < pathItems.Count; i++)
            {
                var step = pathItems[i];
                // Two spaces per step. For a three-step path, the indents are 0, 2 and 4 spaces,
                // and only the last step gets the arrow and bold weight.
                var indent = new string(' ', i * 2);
                var isCurrent = i == pathItems.Count - 1;
                
                var stepMenuItem = new MenuItem
                {
                    Header = $"{indent}{(isCurrent ? "➤ " : "")}{step.FullName}",
                    Tag = step,
                    FontWeight = isCurrent ? FontWeights.Bold : FontWeights.Normal
                };

                // Make navigatable steps clickable (not the current one)
                if (i < pathItems.Count - 1)
                {
                    stepMenuItem.Click += async (s, e) =>
                    {
                        if (s is MenuItem mi && mi.Tag is ObjectInfo targetObject)
                        {
                            await NavigateToSpecificObjectAsync(targetObject);
                        }
                    };
                }
                else
                {
                    stepMenuItem.IsEnabled = false; // Current step
                }

                pathMenuItem.Items.Add(stepMenuItem);
            }

            return pathMenuItem;
        }

        // Helper: Navigate back to previous object
        private async Task NavigateBackAsync()
        {
            if (_navigationHistory.Count > 0)
            {
                // The entry is popped before InitializeAsync runs, and back navigation keeps the
                // current object from being pushed. Without both, repeated Back would swap between
                // the same two objects. _connectionString is set here because history only gains
                // entries after an earlier InitializeAsync stored it.
                var previousObject = _navigationHistory.Pop();
                await InitializeAsync(previousObject, _connectionString!, isNavigatingBack: true);
                StatusChanged?.Invoke(this, $"Navigated back to: {previousObject.FullName}");
            }
        }

        // Helper: Return to root analysis and clear history
        private async Task ReturnToRootAsync()
        {
            if (_originalRootObject != null && _connectionString != null)
            {
                // History is cleared before re-initialising so the path starts again from the
                // root.
                _navigationHistory.Clear();
                await InitializeAsync(_originalRootObject, _connectionString, isNavigatingBack: true);
                StatusChanged?.Invoke(this, $"Returned to root: {_originalRootObject.FullName}");
            }
        }

        // Helper: Navigate to a specific object in the history path
        private async Task NavigateToSpecificObjectAsync(ObjectInfo targetObject)
        {
            // Pops history down to the most recent entry whose FullName matches the target, then
            // pops that entry too, because the target becomes the current object. For example,
            // with history A, B, C (C on top) and target B, C and B are removed and A is left. If
            // the target is not in history, the loop empties it.
            if (_connectionString == null) return;

            // Remove history items above the target
            while (_navigationHistory.Count > 0)
            {
                var historyItem = _navigationHistory.Peek();
                if (historyItem.FullName == targetObject.FullName)
                {
                    break; // Found our target, keep it in history
                }
                _navigationHistory.Pop(); // Remove items between current and target
            }

            // Remove the target itself since we're navigating TO it
            if (_navigationHistory.Count > 0 && _navigationHistory.Peek().FullName == targetObject.FullName)
            {
                _navigationHistory.Pop();
            }

            // isNavigatingBack is true so the object being left is not pushed. Otherwise the
            // trimmed history would grow again with the object just navigated away from.
            await InitializeAsync(targetObject, _connectionString, isNavigatingBack: true);
            StatusChanged?.Invoke(this, $"Navigated to: {targetObject.FullName}");
        }

        private async Task AnalyzeDependencyObject(ObjectInfo objectInfo)
        {
            if (string.IsNullOrEmpty(_connectionString)) return;
            
            try
            {
                StatusChanged?.Invoke(this, $"Switching analysis to {objectInfo.FullName}...");
                await InitializeAsync(objectInfo, _connectionString);
                StatusChanged?.Invoke(this, $"Now analyzing: {objectInfo.FullName}");
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke(this, $"Failed to analyze {objectInfo.FullName}: {ex.Message}");
            }
        }

        #endregion

        #region Syntax Highlighting

        private void InitializeSyntaxHighlighting()
        {
            // Order: the registered "SQL" definition, then the embedded resource, then the
            // built-in "TSQL". Exceptions are swallowed so the control still constructs if
            // highlighting cannot be set.
            try
            {
                // First try the registered SQL highlighting
                var sqlHighlighting = HighlightingManager.Instance.GetDefinition("SQL");
                
                if (sqlHighlighting != null)
                {
                    CodeEditor.SyntaxHighlighting = sqlHighlighting;
                }
                else
                {
                    // Try the embedded SQL highlighting definition
                    TryLoadCustomSqlHighlighting();
                }
                
                // Force white background with black text
                ForceAvalonEditBlackOnWhite();
            }
            catch (Exception)
            {
                // Silent fail - no logging
            }
        }

        private void TryLoadCustomSqlHighlighting()
        {
            // Try to load from embedded resource, otherwise fall back
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // Manifest resource names are the default namespace plus folder plus file name. Moving
            // or renaming the .xshd file changes this string.
            var resourceName = "SODA_PLUS_DEPENDENCIES.Resources.SQL.xshd";
            
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream != null)
                {
                    using (var reader = XmlReader.Create(stream))
                    {
                        var definition = ICSharpCode.AvalonEdit.Highlighting.Xshd.HighlightingLoader.Load(reader, 
                            ICSharpCode.AvalonEdit.Highlighting.HighlightingManager.Instance);
                        
                        // Register it with a standard name
                        ICSharpCode.AvalonEdit.Highlighting.HighlightingManager.Instance.RegisterHighlighting("SQL", new[] { ".sql" }, definition);
                        CodeEditor.SyntaxHighlighting = definition;
                        return;
                    }
                }
                
                // If embedded resource not found, try to use built-in T-SQL as fallback
                TryFallbackTSqlHighlighting();
            }
        }

        private void TryFallbackTSqlHighlighting()
        {
            // Use the built-in T-SQL highlighting if available
            var tSqlDefinition = HighlightingManager.Instance.GetDefinition("TSQL");
            
            if (tSqlDefinition != null)
            {
                CodeEditor.SyntaxHighlighting = tSqlDefinition;
            }
        }

        // Ensure syntax highlighting is applied when content is loaded
        internal void EnsureSyntaxHighlightingApplied(string objectName)
        {
            // Ensure syntax highlighting is applied
            if (CodeEditor.SyntaxHighlighting == null)
            {
                // Sets a definition only when none is applied yet. An already chosen definition is
                // left in place.
                var sqlDef = HighlightingManager.Instance.GetDefinition("SQL") ?? 
                             HighlightingManager.Instance.GetDefinition("TSQL");
                if (sqlDef != null)
                {
                    CodeEditor.SyntaxHighlighting = sqlDef;
                }
            }
        }

        // Debug method to check available highlightings
        private void DebugAvailableHighlightings()
        {
            var highlightingManager = HighlightingManager.Instance;
            
            foreach (var h in highlightingManager.HighlightingDefinitions)
            {
            }
        }

        private void ForceAvalonEditBlackOnWhite()
        {
            // Don't override syntax highlighting - keep it! Just adjust backgrounds.
            var currentHighlighting = CodeEditor.SyntaxHighlighting;
            
            // Set editor-level background/foreground to white/black (only these two exact colors)
            CodeEditor.Background = Brushes.White;              // Pure white background
            CodeEditor.Foreground = Brushes.Black;              // Pure black text
            CodeEditor.LineNumbersForeground = Brushes.Black;   // Pure black line numbers
            CodeEditor.BorderThickness = new Thickness(0);      // Remove borders
            CodeEditor.BorderBrush = Brushes.Transparent;
            CodeEditor.Padding = new Thickness(0);
            
            // Set TextArea background to pure white (but preserve syntax colors in text)
            CodeEditor.TextArea.Background = Brushes.White;

            // Force a background renderer to paint pure white, no gray/transparent gaps
            var tv = CodeEditor.TextArea.TextView;
            // Ensure only one renderer of our type gets added
            if (!tv.BackgroundRenderers.OfType<SolidBackgroundRenderer>().Any())
            {
                tv.BackgroundRenderers.Add(new SolidBackgroundRenderer(Brushes.White));
            }

            // Make the left gutter transparent so its background layer can't cover anything
            EnsureLeftGutterTransparent();
            // Re-apply after any dynamic margins appear/refresh
            CodeEditor.TextArea.LeftMargins.CollectionChanged += (_, __) => EnsureLeftGutterTransparent();
            tv.VisualLinesChanged += (_, __) => EnsureLeftGutterTransparent();
            
            // Try to preserve syntax highlighting if it exists
            PreserveAndEnhanceSyntaxHighlighting(currentHighlighting);
        }
        
        private void PreserveAndEnhanceSyntaxHighlighting(IHighlightingDefinition? currentHighlighting)
        {
            if (currentHighlighting != null)
            {
                // Keep the syntax highlighting - it handles text colors
                CodeEditor.SyntaxHighlighting = currentHighlighting;
                
                // Modify the Default color from the syntax highlighting to use pure black
                var defaultColor = currentHighlighting.GetNamedColor("Default");
                // Definitions without a named "Default" color are left unchanged.
                if (defaultColor != null)
                {
                    defaultColor.Foreground = new SimpleHighlightingBrush(System.Windows.Media.Colors.Black);
                    defaultColor.Background = new SimpleHighlightingBrush(System.Windows.Media.Colors.White);
                }
            }
        }

        // Walk LeftMargins; if any margin is a Control, force Transparent, otherwise try via reflection.
        private void EnsureLeftGutterTransparent()
        {
            foreach (var m in CodeEditor.TextArea.LeftMargins)
            {
                // Control-based margins expose Background and BorderBrush directly. Other margins
                // are handled by property name through reflection.
                if (m is Control c)
                {
                    c.Background = Brushes.Transparent;
                    c.BorderBrush = Brushes.Transparent;
                }
                else
                {
                    // Try to set any Background/Brush properties on this margin
                    SetMarginPropertyViaReflection(m, "Background", Brushes.Transparent);
                    SetMarginPropertyViaReflection(m, "BorderBrush", Brushes.Transparent);
                    SetMarginPropertyViaReflection(m, "SeparatorBrush", Brushes.Transparent);
                }

                // If the margin uses a Panel internally, make that transparent too
                if (System.Windows.Media.VisualTreeHelper.GetParent(m) is Panel p)
                {
                    p.Background = Brushes.Transparent;
                }
            }
        }
        
        private void SetMarginPropertyViaReflection(object margin, string propertyName, Brush value)
        {
            var property = margin.GetType().GetProperty(propertyName, 
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            // Only public, writable, Brush-typed instance properties are set. Any other case is
            // silently skipped.
            if (property != null && property.CanWrite && typeof(Brush).IsAssignableFrom(property.PropertyType))
            {
                property.SetValue(margin, value);
            }
        }

        #endregion
    }
}
