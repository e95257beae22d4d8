/*
 * Models one numbered suggestion with its description, rationale, priority, effort, example code
 * and category. Status, Selected and Applied raise PropertyChanged through OnPropertyChanged. The
 * other properties raise nothing, so a bound view shows their later changes only when it is bound
 * again.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SODA_PLUS_AI_REVIEW.Models
{
    /// <summary>
    /// Selected, Applied and Status notify, because RefactorControl changes them while its grid
    /// shows them.
    /// </summary>
    public class Suggestion : INotifyPropertyChanged
    {
        private string _status = string.Empty;
        private bool _selected;
        private bool _applied;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the Selected setter raises the
        /// event for "Selected" without naming it.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string Number { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Rationale { get; set; } = string.Empty;
        public string Priority { get; set; } = string.Empty;
        public string Effort { get; set; } = string.Empty;
        public string ExampleCode { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public bool Conflict { get; set; }
        /// <summary>
        /// Null means no apply time has been recorded.
        /// </summary>
        public DateTime? AppliedUtc { get; set; }

        public string Status
        {
            get => _status;
            set
            {
                // Assigning the value already held raises no event, so setting every row's flag in
                // a loop refreshes only the rows that actually change.
                if (_status != value)
                {
                    _status = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool Selected
        {
            get => _selected;
            set
            {
                if (_selected != value)
                {
                    _selected = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool Applied
        {
            get => _applied;
            set
            {
                if (_applied != value)
                {
                    _applied = value;
                    OnPropertyChanged();
                }
            }
        }
    }
}
