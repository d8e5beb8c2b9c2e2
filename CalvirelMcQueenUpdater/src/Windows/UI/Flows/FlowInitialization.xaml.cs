/*
 * Flow step whose view comes from its XAML; FlowBase supplies Start and Finish.
 */
using Calvirel.McQueenUpdater.Windows.Common;

namespace Calvirel.McQueenUpdater.Windows.UI.Flows
{
    public partial class FlowInitialization : FlowBase
    {
        public FlowInitialization()
        {
            InitializeComponent();
        }
    }
}
