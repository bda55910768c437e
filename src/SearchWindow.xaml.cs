/*
 * Lets the cashier find a customer through BralaNo.Search, using text typed on the POS keyboard or
 * the phone of a customer just registered in RegisterWindow. Picking a row in the list sets
 * Selected and closes the window, so a caller that shows the window modally reads Selected
 * afterwards; Selected stays null when the close button is used.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using Resto.Front.Api.AlvaBex.Properties;
using Resto.Front.Api.UI;
using Point = System.Drawing.Point;

namespace Resto.Front.Api.AlvaBex
{
    public partial class SearchWindow
    {
        private IViewManager vm;
        public Customer Selected { get; set; }

        public SearchWindow(IViewManager vm)
        {
            InitializeComponent();
            this.vm = vm;
            var currentScreen = Screen.FromPoint(new Point((int)Left, (int)Top));

            // Both sizes are percentages of the work area of the screen under the window's
            // top-left corner; for example, a setting of 60 on a 1920-pixel-wide work area gives a
            // width of 1152.
            Width = (int)(Settings.Default.search_window_width / 100m * currentScreen.WorkingArea.Width);

            Height = (int)(Settings.Default.search_window_height / 100m * currentScreen.WorkingArea.Height);
        }

        private void Search(string text)
        {
            search.Text = text;
            var result = BralaNo.Search(text, out string errorMessage);
            if (!string.IsNullOrEmpty(errorMessage))
            {
                // An error is shown in a popup, but the list is still refilled from whatever
                // result came back.
                vm.ShowOkPopup("Ошибка", errorMessage);
            }
            // A null result sets ItemsSource to null, which empties the list.
            customers.ItemsSource = result?.searchers;
        }

        private void TextBlock_MouseDownSearch(object sender, MouseButtonEventArgs e)
        {
            // The window is minimized while the POS keyboard is open, and the finally block
            // restores it even when the keyboard call throws.
            WindowState = WindowState.Minimized;
            try
            {
                var text = vm.ShowKeyboard("Введите телефон, карту или ФИО", search.Text, true, 80, false, false);
                if (!string.IsNullOrEmpty(text))
                {
                    Search(text);
                }
            }
            finally
            {
                WindowState = WindowState.Normal;
            }
        }

        private void CustomerSelected(object sender, SelectionChangedEventArgs e)
        {
            Selected = customers.SelectedItem as Customer;
            if (Selected != null)
            {
                Close();
            }
        }

        private void RegisterButtonClick(object sender, RoutedEventArgs e)
        {
            var wind = new RegisterWindow(vm);
            wind.ShowDialog();
            if (wind.Result)
            {
                // After a successful registration, a search by the new phone brings the new
                // customer into the list.
                Search(wind.Phone);
            }
        }

        private void CloseButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
