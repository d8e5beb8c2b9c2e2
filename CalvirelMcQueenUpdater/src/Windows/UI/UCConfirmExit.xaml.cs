/*
 * Exit-confirmation control that pauses any running update from the moment it is created. The
 * constructor resets Updater.CancelingEvent, Cancel sets it again to resume, and Yes leaves it
 * reset; both buttons report through Confirmed.
 */
using Calvirel.McQueenUpdater.Flash;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Calvirel.McQueenUpdater.Windows.UI
{
    /// <summary>
    /// UCConfirmExit.xaml 的互動邏輯
    /// </summary>
    public partial class UCConfirmExit : UserControl
    {
        public UCConfirmExit()
        {
            InitializeComponent();

            Updater.CancelingEvent.Reset();
        }

        public event Action<bool> Confirmed;

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            if (this.Confirmed != null)
            {
                this.Confirmed(true);
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Updater.CancelingEvent.Set();
            if (this.Confirmed != null)
            {
                this.Confirmed(false);
            }
        }
    }
}
