/*
 * Flow step whose content is its XAML; FlowBase gives it Start and Finished.
 */
using Calvirel.McQueenUpdater.Windows.Common;

namespace Calvirel.McQueenUpdater.Windows.UI.Flows
{
    public partial class FlowUpdateSuccess : FlowBase
    {
        public FlowUpdateSuccess()
        {
            InitializeComponent();
        }
    }
}
