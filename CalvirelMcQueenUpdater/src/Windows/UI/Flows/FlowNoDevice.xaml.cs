/*
 * Flow step shown from its XAML alone; Start and Finish come from FlowBase.
 */
using Calvirel.McQueenUpdater.Windows.Common;

namespace Calvirel.McQueenUpdater.Windows.UI.Flows
{
    public partial class FlowNoDevice : FlowBase
    {
        public FlowNoDevice()
        {
            InitializeComponent();
        }
    }
}
