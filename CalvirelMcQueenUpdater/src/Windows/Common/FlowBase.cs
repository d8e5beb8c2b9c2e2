using System;
using System.Windows;
using System.Windows.Controls;

namespace Calvirel.McQueenUpdater.Windows.Common
{
    /// <summary>
    /// One step of the main window. Start shows it in a grid; it raises Finished with its result
    /// later, on the UI thread, and the window then starts the next flow.
    /// </summary>
    public class FlowBase : UserControl
    {
        public event Action<string> Finished;

        public FlowBase Start(Grid grid)
        {
            grid.Children.Clear();
            grid.Children.Add(this);
            return this;
        }

        /// <summary>
        /// The click of a flow's one button, which ends it.
        /// </summary>
        protected void Button_Finish(object sender, RoutedEventArgs e)
        {
            this.Finish(null);
        }

        protected void Finish(string result)
        {
            if (this.Finished != null)
            {
                this.Finished(result);
            }
        }
    }
}
