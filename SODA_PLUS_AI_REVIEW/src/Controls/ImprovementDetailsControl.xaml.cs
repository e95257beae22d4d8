/*
 * Shows one suggestion's details by binding the control to it, and collapses the example code
 * group when its example code is blank.
 */
using System.Windows.Controls;
using SODA_PLUS_AI_REVIEW.Models;

namespace SODA_PLUS_AI_REVIEW.Controls
{
    public partial class ImprovementDetailsControl : UserControl
    {
        /// <summary>
        /// The parameterless form leaves DataContext unset and the example group visible.
        /// </summary>
        public ImprovementDetailsControl()
        {
            InitializeComponent();
        }
        
        public ImprovementDetailsControl(Suggestion suggestion) : this()
        {
            this.DataContext = suggestion;
            
            // Hide the example code group if there's no example
            if (string.IsNullOrWhiteSpace(suggestion.ExampleCode))
            {
                ExampleCodeGroup.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
    }
}
