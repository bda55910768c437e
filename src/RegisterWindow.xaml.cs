/*
 * Collects the fields for a new customer registration through popups from the view manager, stores
 * them in a BralaNoRegisterData instance, and submits them with BralaNo.Register. Each field click
 * goes through the two-argument HandleInput, which minimizes the window while the popup is open,
 * rejects values shorter than two characters and writes the accepted value into the clicked
 * TextBlock. The register button goes through the one-argument HandleInput, which also logs
 * exceptions and saves AlvaBex.Storage. When registration succeeds, the window closes with Result
 * and Phone set for the caller to read.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using Resto.Front.Api.AlvaBex.Properties;
using Resto.Front.Api.UI;
using MessageBox = System.Windows.MessageBox;
using Point = System.Drawing.Point;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;

namespace Resto.Front.Api.AlvaBex
{
    public partial class RegisterWindow
    {
        /// <summary>
        /// Supplies every popup, keyboard and input dialog this window shows.
        /// </summary>
        private IViewManager vm;
        /// <summary>
        /// Becomes true only when registration ends with no message in the response, just before
        /// the window closes.
        /// </summary>
        public bool Result { get; set; }
        public string Phone { get; set; }

        /// <summary>
        /// Holds the field values that RegisterClick checks and submits; it is the DataContext, so
        /// bindings in the window target this same instance.
        /// </summary>
        public BralaNoRegisterData data = new BralaNoRegisterData();

        public RegisterWindow(IViewManager vm)
        {
            InitializeComponent();
            this.vm = vm;
            DataContext = data;
            // The window size is a percentage of the working area of the screen that contains the
            // window's top-left corner; for example, a width setting of 80 on a 1920-pixel working
            // area gives 80 / 100 * 1920 = 1536. Decimal arithmetic keeps the fraction until the
            // cast to int truncates it.
            var currentScreen = Screen.FromPoint(new Point((int)Left, (int)Top));

            Width = (int)(Settings.Default.register_window_width / 100m * currentScreen.WorkingArea.Width);

            Height = (int)(Settings.Default.register_window_height / 100m * currentScreen.WorkingArea.Height);
        }

        private void CloseButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void RegisterClick(object sender, RoutedEventArgs e)
        {
            HandleInput(() =>
            {
                // Login and name are the required fields, and the message calls the login the
                // phone; nothing is sent while either is empty.
                if (string.IsNullOrEmpty(data.login) || string.IsNullOrEmpty(data.name))
                {
                    vm.ShowOkPopup("Ошибка", "Необходимо заполнить обязательные поля: телефон, имя");
                    return;
                }
                var register = BralaNo.Register(data, out var errorMessage);
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    // Only an error of type NeedSmsVerificationException that the user agrees to
                    // handle starts the SMS loop; any other error is just shown, and control falls
                    // through to the message check below.
                    if (register.type == "NeedSmsVerificationException" && vm.ShowYesNoPopup("Внимание", errorMessage))
                    {
                        // The flag decides whether this pass sends a new SMS; the loop leaves
                        // through break only after Register with a code returns no error, and
                        // every cancel returns without closing the window.
                        var first = true;
                        while (true)
                        {
                            if (first)
                            {
                                first = false;
                                var sms = BralaNo.SendVerification(data.login, out errorMessage);
                                if (!string.IsNullOrEmpty(errorMessage))
                                {
                                    vm.ShowOkPopup("Ошибка", errorMessage);
                                }

                                // Without a code in the response there is nothing to verify, so
                                // registration is abandoned.
                                if (string.IsNullOrEmpty(sms?.code))
                                    return;
                            }
                            // Index 0 goes on to code entry, index 1 resends the SMS, and -1 means
                            // the chooser was dismissed.
                            var choice = vm.ShowChooserPopup("Выберите", new List<string>() { "Ввести код из смс", "Отправить повторно" }, -1);
                            if (choice == -1)
                            {
                                return;
                            }
                            else if (choice == 1)
                            {
                                first = true;
                                continue;
                            }
                            // если отправлен, вводим СМС
                            var code = (vm.ShowExtendedInputDialog("Введите код из смс", "", new ExtendedInputDialogSettings { EnableNumericString = true }) as
                                Data.View.StringInputDialogResult)?.Result;
                            // The same data is sent again, this time with the code the user
                            // entered.
                            register = BralaNo.Register(data, out errorMessage, code);
                            if (!string.IsNullOrEmpty(errorMessage))
                            {
                                if (vm.ShowYesNoPopup("Ошибка", errorMessage + "\r\n\r\nПовторить попытку?"))
                                {
                                    // A retry returns to the chooser without sending a new SMS.
                                    first = false;
                                }
                                else
                                {
                                    return;
                                }
                                continue;
                            }
                            break;
                        }
                    }
                    else
                    {
                        vm.ShowOkPopup("Ошибка", errorMessage);
                    }
                }
                // Success is judged only by an empty message in the last Register response.
                if (string.IsNullOrEmpty(register?.message))
                {
                    Result = true;
                    Phone = data.login;
                    Close();
                }
            });
        }
        /// <summary>
        /// Yields the PhoneNumber from the dialog, or null when the result is not a phone result; a
        /// null value is ignored by HandleInput.
        /// </summary>
        private void TextBlock_MouseDownPhone(object sender, MouseButtonEventArgs e)
        {
            HandleInput(sender, () => {
                var result = vm.ShowExtendedInputDialog("Введите телефон", "", new Api.UI.ExtendedInputDialogSettings() { EnablePhone = true, TabTitlePhone = "Телефон" });
                return (result as Data.View.PhoneInputDialogResult)?.PhoneNumber;
            });
        }
        private void TextBlock_MouseDownText(object sender, MouseButtonEventArgs e)
        {
            HandleInput(sender, () => vm.ShowKeyboard("Введите значение", "", true, 80, false, false));
        }
        private void TextBlock_MouseDownDate(object sender, MouseButtonEventArgs e)
        {
            // The chosen date is formatted as yyyy-MM-dd, and a null popup result becomes null and
            // is ignored.
            HandleInput(sender, () => vm.ShowDateNumpadPopup(DateTime.Now, "Дата рождения")?.ToString("yyyy-MM-dd"));
        }
        /// <summary>
        /// Minimizes the window for the length of the action and logs any exception instead of
        /// letting it propagate. The window is restored and AlvaBex.Storage is saved even after a
        /// failure or an early return.
        /// </summary>
        public void HandleInput(System.Action action)
        {
            WindowState = WindowState.Minimized;
            try
            {
                action();
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.ToString());
            }
            finally
            {
                WindowState = WindowState.Normal;
                AlvaBex.Storage.Save();
            }
        }
        /// <summary>
        /// Exceptions are not caught here and storage is not saved. An empty value leaves the text
        /// unchanged, and a one-character value such as "A" is rejected with a warning, while "Ан"
        /// is written into the sender.
        /// </summary>
        public void HandleInput(object sender, Func<string> input)
        {
            WindowState = WindowState.Minimized;
            try
            {
                var value = input();
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }
                if (value.Length < 2)
                {
                    vm.ShowOkPopup("Внимание", "Минимальная длина строки для ввода 2 символа");
                    return;
                }
                ((System.Windows.Controls.TextBlock)sender).Text = value;
            }
            finally
            {
                WindowState = WindowState.Normal;
            }
        }
        /// <summary>
        /// The two gender boxes are kept exclusive by hand: checking one sets data.male and
        /// unchecks the other.
        /// </summary>
        private void MaleChecked(object sender, RoutedEventArgs e)
        {
            data.male = true;
            female.IsChecked = false;
        }

        private void FemaleChecked(object sender, RoutedEventArgs e)
        {
            data.male = false;
            male.IsChecked = false;
        }
    }
}
