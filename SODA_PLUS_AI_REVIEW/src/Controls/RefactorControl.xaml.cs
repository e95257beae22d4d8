/*
 * Runs a refactoring workflow over suggestions copied from improvement groups, and reports to its
 * creator through StatusChanged and CloseRequested. The button handlers share the stage, the plan
 * flag, the cached diff texts and the list of last executed suggestions, so their order matters:
 * Plan Selected comes before Execute Plan, Execute Plan or Apply Single comes before Accept
 * Refactor, and Revert Preview clears the preview. The refactored text is the original code with
 * the chosen suggestions' descriptions appended. ShowDiff turns it into a full view and a
 * changes-only view, and the toggle switches between the two. Double-clicking a row opens that
 * suggestion's details in a modal window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SODA_PLUS_AI_REVIEW.Models;

namespace SODA_PLUS_AI_REVIEW.Controls
{
    public partial class RefactorControl : UserControl
    {
        /// <summary>
        /// The Selected, Applied and Conflict flags on these items decide what each handler acts
        /// on; an item counts as pending when it is selected, not applied and not in conflict.
        /// </summary>
        public ObservableCollection<Suggestion> Suggestions { get; } = new ObservableCollection<Suggestion>();

        public event EventHandler CloseRequested;
        public event EventHandler<string> StatusChanged;

        /// <summary>
        /// Set only by the constructor that takes groups; with the parameterless constructor it
        /// stays null, and ShowDiff then treats the whole refactored text as changes.
        /// </summary>
        private readonly string _originalCode;
        /// <summary>
        /// Result of the last Execute Plan or Apply Single run; Revert Preview clears it, and
        /// Accept Refactor needs it to be non-empty.
        /// </summary>
        private string _refactoredCode;
        /// <summary>
        /// Cached outputs of the last ShowDiff, so the toggle can swap views without rebuilding
        /// them; Copy Diff always copies the full form.
        /// </summary>
        private string _lastDiffFull;
        private string _lastDiffChanges;
        /// <summary>
        /// Kept across runs, so each new diff opens in whichever view the toggle last chose.
        /// </summary>
        private bool _showOnlyChanges;
        private RefactorStage _stage = RefactorStage.Idle;
        /// <summary>
        /// True only after Plan Selected; Apply Single clears it, which makes Revert Preview drop
        /// to Idle instead of Planned.
        /// </summary>
        private bool _hasPlan;
        /// <summary>
        /// Snapshot of the pending suggestions at the last execution; Accept Refactor marks items
        /// from this list, not from the current selection.
        /// </summary>
        private List<Suggestion> _executedSuggestions = new List<Suggestion>();

        /// <summary>
        /// Plan Selected moves Idle to Planned, and Execute Plan moves Planned to Executed. Apply
        /// Single jumps to Executed from any stage. Revert Preview drops back to Planned, or to Idle
        /// when no plan stands.
        /// </summary>
        private enum RefactorStage
        {
            Idle,
            Planned,
            Executed
        }

        public RefactorControl()
        {
            InitializeComponent();
            // Makes the control its own binding source so the XAML can reach Suggestions.
            DataContext = this;
        }

        /// <summary>
        /// Each incoming suggestion is copied into a new item that starts selected and Pending, so
        /// marking items applied here leaves the incoming objects untouched.
        /// </summary>
        public RefactorControl(List<ImprovementGroup> improvementGroups, string originalCode) : this()
        {
            _originalCode = originalCode;
            
            // Convert improvement groups to suggestions
            if (improvementGroups != null)
            {
                foreach (var group in improvementGroups)
                {
                    // A null Suggestions list makes this comparison null, which counts as false,
                    // so such a group falls to the change description branch.
                    if (group.Suggestions?.Count > 0)
                    {
                        foreach (var suggestion in group.Suggestions)
                        {
                            // Category falls back to the group title when blank; a suggestion with
                            // no category in a group titled Performance gets Performance.
                            Suggestions.Add(new Suggestion
                            {
                                Number = suggestion.Number,
                                Description = suggestion.Description,
                                Rationale = suggestion.Rationale,
                                Effort = suggestion.Effort,
                                Priority = suggestion.Priority,
                                ExampleCode = suggestion.ExampleCode,
                                Category = string.IsNullOrWhiteSpace(suggestion.Category) ? group.Title : suggestion.Category,
                                Selected = true,
                                Status = "Pending"
                            });
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(group.ChangeDescription))
                    {
                        // A group with no suggestions but a change description becomes one item
                        // numbered by the group; a group with neither adds nothing.
                        Suggestions.Add(new Suggestion
                        {
                            Number = group.Number,
                            Description = group.ChangeDescription,
                            Category = group.Title,
                            Selected = true,
                            Status = "Pending"
                        });
                    }
                }
            }
            
            // Raised after construction, once the creator has subscribed to StatusChanged
            Dispatcher.InvokeAsync(() => StatusChanged?.Invoke(this, $"Loaded {Suggestions.Count} suggestions for refactoring"));
        }

        private void PlanSelected_Click(object sender, RoutedEventArgs e)
        {
            var selected = Suggestions.Where(s => s.Selected && !s.Applied && !s.Conflict).ToList();
            
            // Planning needs two or more pending items and Apply Single needs exactly one, so the
            // two buttons never accept the same selection size.
            if (selected.Count < 2)
            {
                MessageBox.Show("Select at least two pending suggestions to plan. For a single suggestion use 'Apply Single (Direct)'.",
                    "Plan Selected", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Numbering is 1-based in selection order, giving lines such as "1. Cache results
            // (Priority: High, Effort: Low)"; the prompt's related field refers to these numbers.
            var descriptions = string.Join(Environment.NewLine,
                selected.Select((s, i) => $"{i + 1}. {s.Description} (Priority: {s.Priority}, Effort: {s.Effort})"));

            // In this verbatim interpolated string, doubled braces and doubled quotes come out as
            // single literal characters, so the template reads {"order": <int>, ...}.
            var prompt = $@"You are a senior code optimization reviewer. Given these improvement goals for code,
produce an ordered plan. Output strict JSON array where each element:
{{""order"": <int>, ""action"": ""<concise action>"", ""why"": ""<short rationale>"", ""related"": ""<comma separated indexes from below>""}}

Improvements:
{descriptions}

Constraints:
- Do NOT rewrite code unnecessarily.
- Only output JSON. No extra text.";

            // The prompt is only shown in the plan box; Execute Plan does not read this text.
            PlanTextBox.Text = $"=== REFACTOR PLAN ===\n\nPrompt to AI:\n{prompt}\n\n(Waiting for AI response - Execute Plan to continue)";
            // Planned is the stage that Execute Plan requires, and the flag lets Revert Preview
            // return here later.
            _stage = RefactorStage.Planned;
            _hasPlan = true;
            
            StatusChanged?.Invoke(this, $"Plan created for {selected.Count} suggestions - Ready to execute");
        }

        private void ExecutePlan_Click(object sender, RoutedEventArgs e)
        {
            if (_stage != RefactorStage.Planned)
            {
                MessageBox.Show("No plan ready. Generate a plan first using 'Plan Selected'.",
                    "Execute Plan", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The selection is read again here, so items checked or unchecked after planning
            // change what runs; an empty set stops here because the two-item check from planning
            // no longer applies.
            var selected = Suggestions.Where(s => s.Selected && !s.Applied && !s.Conflict).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("No pending suggestions to execute.", "Execute Plan", 
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Simulate refactoring
            var refactored = new StringBuilder();
            refactored.AppendLine("=== REFACTORED CODE (SIMULATED) ===");
            refactored.AppendLine();
            // With an original of "int x;" and two picks, the result is the header, a blank line,
            // "int x;", a blank line, the Changes Applied line and two bullet lines.
            refactored.AppendLine(_originalCode);
            refactored.AppendLine();
            refactored.AppendLine("-- Changes Applied:");
            
            foreach (var suggestion in selected)
            {
                refactored.AppendLine($"--   • {suggestion.Description}");
            }

            _refactoredCode = refactored.ToString();
            ShowDiff(_originalCode, _refactoredCode);
            // Accept Refactor checks for Executed together with a non-empty refactored text.
            _stage = RefactorStage.Executed;
            _executedSuggestions = selected;

            StatusChanged?.Invoke(this, $"Executed plan for {selected.Count} suggestions - Review diff");
        }

        private void ApplySingleDirect_Click(object sender, RoutedEventArgs e)
        {
            var selected = Suggestions.Where(s => s.Selected && !s.Applied && !s.Conflict).ToList();
            
            // Zero or several pending items show the warning and leave the stage and the preview
            // unchanged.
            if (selected.Count != 1)
            {
                MessageBox.Show("Select exactly one pending suggestion for direct apply.",
                    "Apply Single", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var suggestion = selected[0];
            // Overwrites any plan text on show, in line with the plan flag cleared below.
            PlanTextBox.Text = $"=== DIRECT APPLICATION ===\n\nApplying:\n{suggestion.Description}\n\nRationale:\n{suggestion.Rationale}";

            // Simulate single refactoring
            var refactored = new StringBuilder();
            refactored.AppendLine("=== REFACTORED CODE (SIMULATED) ===");
            refactored.AppendLine();
            refactored.AppendLine(_originalCode);
            refactored.AppendLine();
            refactored.AppendLine($"-- Applied: {suggestion.Description}");
            
            _refactoredCode = refactored.ToString();
            ShowDiff(_originalCode, _refactoredCode);
            // Reaches Executed from any stage, Idle included, without needing a plan.
            _stage = RefactorStage.Executed;
            _executedSuggestions = selected;
            _hasPlan = false;

            StatusChanged?.Invoke(this, $"Applied suggestion: {suggestion.Description}");
        }

        /// <summary>
        /// Builds both views at once and caches them, then shows the one the toggle currently
        /// selects; the toggle and Copy Diff read only these caches.
        /// </summary>
        private void ShowDiff(string original, string updated)
        {
            var fullDiff = new StringBuilder();
            var changesOnly = new StringBuilder();
            
            fullDiff.AppendLine("=== DIFF PREVIEW ===");
            fullDiff.AppendLine();
            fullDiff.AppendLine("ORIGINAL CODE:");
            fullDiff.AppendLine("-------------");
            fullDiff.AppendLine(original);
            fullDiff.AppendLine();
            fullDiff.AppendLine("MODIFIED CODE:");
            fullDiff.AppendLine("-------------");
            fullDiff.AppendLine(updated);
            
            // Simulate changed-only view
            changesOnly.AppendLine("=== CHANGES ONLY ===");
            changesOnly.AppendLine();
            // Removes every occurrence of the original text from the updated text and trims the
            // rest, which here leaves the header and change lines. Replace throws on a null or
            // empty search string, so an empty or null original keeps the whole updated text
            // instead.
            changesOnly.AppendLine((string.IsNullOrEmpty(original) ? updated : updated.Replace(original, "")).Trim());

            _lastDiffFull = fullDiff.ToString();
            _lastDiffChanges = changesOnly.ToString();
            PreviewTextBox.Text = _showOnlyChanges ? _lastDiffChanges : _lastDiffFull;
        }

        private void ToggleShowChanges_Click(object sender, RoutedEventArgs e)
        {
            _showOnlyChanges = !_showOnlyChanges;
            // The label names the view that the next click would switch to.
            ToggleChangesBtn.Content = _showOnlyChanges ? "Show All Lines" : "Show Only Changes";
            
            // After Revert Preview clears the full diff, this guard keeps the box empty rather
            // than showing a cached changes view.
            if (!string.IsNullOrEmpty(_lastDiffFull))
            {
                PreviewTextBox.Text = _showOnlyChanges ? _lastDiffChanges : _lastDiffFull;
            }
        }

        private void CopyDiff_Click(object sender, RoutedEventArgs e)
        {
            // Only the full text is checked; it is null before any run and after Revert Preview.
            if (string.IsNullOrWhiteSpace(_lastDiffFull))
            {
                MessageBox.Show("No diff available. Execute a plan first.", "Copy Diff", 
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            
            System.Windows.Clipboard.SetText(_lastDiffFull);
            MessageBox.Show("Diff copied to clipboard.", "Copy Diff", 
                MessageBoxButton.OK, MessageBoxImage.Information);
            StatusChanged?.Invoke(this, "Diff copied to clipboard");
        }

        private void AcceptRefactor_Click(object sender, RoutedEventArgs e)
        {
            if (_stage != RefactorStage.Executed || string.IsNullOrEmpty(_refactoredCode))
            {
                MessageBox.Show("Nothing to accept yet. Execute a plan first.", "Accept Refactor", 
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Mark the selected suggestions that the last run covered as applied
            var selected = _executedSuggestions.Where(s => s.Selected && !s.Applied && !s.Conflict).ToList();
            // Items unchecked since the run are skipped, and because the stage stays Executed, a
            // second Accept finds everything already applied and reports 0.
            foreach (var suggestion in selected)
            {
                suggestion.Applied = true;
                suggestion.AppliedUtc = DateTime.UtcNow;
            }

            MessageBox.Show($"Refactor accepted. {selected.Count} suggestions marked as Applied.", 
                "Refactor Accepted", MessageBoxButton.OK, MessageBoxImage.Information);
            
            StatusChanged?.Invoke(this, $"Refactor accepted - {selected.Count} suggestions applied");
        }

        private void RevertPreview_Click(object sender, RoutedEventArgs e)
        {
            // The changes-only cache is left as it is; the toggle reads it only while the full
            // diff is set.
            _refactoredCode = null;
            _lastDiffFull = null;
            PreviewTextBox.Text = "";
            // Back to Planned when a plan stands, so Execute Plan can run again while the plan text
            // stays shown.
            _stage = _hasPlan ? RefactorStage.Planned : RefactorStage.Idle;
            
            StatusChanged?.Invoke(this, "Preview reverted");
        }

        private void SuggestionsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The selected item is tested by type, so a double-click that leaves no row selected
            // does nothing.
            if (SuggestionsGrid.SelectedItem is Suggestion suggestion)
            {
                // Show detailed information about the suggestion
                var detailsControl = new ImprovementDetailsControl(suggestion);
                // Owned by the hosting window and shown modally; GetWindow returns null when the
                // control is not inside a window, and the dialog is then unowned.
                var detailsWindow = new Window
                {
                    Title = "Suggestion Details - " + suggestion.Description,
                    Content = detailsControl,
                    Width = 600,
                    Height = 500,
                    Owner = Window.GetWindow(this),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ResizeMode = ResizeMode.CanResize
                };
                detailsWindow.ShowDialog();
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // The control does not close itself; the subscriber decides what closing means.
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
