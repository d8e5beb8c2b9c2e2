/*
 * Flow step built only from its XAML view, on FlowBase's Start and Finish.
 */
using Calvirel.McQueenUpdater.Windows.Common;

namespace Calvirel.McQueenUpdater.Windows.UI.Flows
{
    public partial class FlowUpdateFail : FlowBase
    {
        public FlowUpdateFail()
        {
            InitializeComponent();
        }
    }
}
