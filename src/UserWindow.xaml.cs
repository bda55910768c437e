/*
 * Shows a customer's loyalty transaction for an order and lets the cashier choose how many points
 * to spend, enter a coupon, link a card, or send a card link or password, all through BralaNo
 * calls. The BralaNoData passed in is kept as data and changed in place. After each change, the
 * resultCash and resultMark texts are rebuilt from notZeroSpend when withdraw is true and from
 * zeroSpend otherwise, and a fresh copy is set as DataContext. Most actions run inside
 * HandleInput, which minimizes the window, logs exceptions, then restores the window, saves
 * AlvaBex.Storage and rebuilds the cashier messages and the DataContext. Back is set only by the
 * close button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using Resto.Front.Api.AlvaBex.Properties;
using Resto.Front.Api.UI;
using MessageBox = System.Windows.MessageBox;
using Point = System.Drawing.Point;
using Style = System.Windows.Style;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;

namespace Resto.Front.Api.AlvaBex
{
    public partial class UserWindow
    {
        /// <summary>
        /// Its positions are re-read from PluginContext.Operations every time the transaction is
        /// recalculated.
        /// </summary>
        private Guid orderId;
        private IViewManager vm;
        public bool Back { get; set; }
        /// <summary>
        /// After the constructor runs, this is the same object the caller passed in, so every
        /// change made here is visible outside the window.
        /// </summary>
        public BralaNoData data = new BralaNoData();

        public UserWindow(Guid orderId, BralaNoData storage_data, IViewManager vm)
        {
            InitializeComponent();
            this.orderId = orderId;
            this.vm = vm;
            data = storage_data;
            // Aggregate joins the lines with CRLF; for example, the lines "a" and "b" become
            // "a\r\nb". The withdraw flag picks the spend or the no-spend variant.
            data.transaction.resultCash = storage_data.withdraw ? data.transaction.notZeroSpend.resultCash.Aggregate((a, b) => a + "\r\n" + b) : data.transaction.zeroSpend.resultCash.Aggregate((a, b) => a + "\r\n" + b);
            data.transaction.resultMark = storage_data.withdraw ? data.transaction.notZeroSpend.resultMark.Aggregate((a, b) => a + "\r\n" + b) : data.transaction.zeroSpend.resultMark.Aggregate((a, b) => a + "\r\n" + b);
            // The password button appears only for customers who use a password, and the link-card
            // button appears only while no card is attached.
            sendPassword.Visibility = data.transaction.customerIsUsePassword ? Visibility.Visible : Visibility.Hidden;
            linkCard.Visibility = string.IsNullOrEmpty(data.transaction.customerCard) ? Visibility.Visible : Visibility.Hidden;
            var currentScreen = Screen.FromPoint(new Point((int)Left, (int)Top));

            Width = (int) (Settings.Default.user_window_width / 100m * currentScreen.WorkingArea.Width);

            Height = (int) (Settings.Default.user_window_height / 100m * currentScreen.WorkingArea.Height);
            UpdateDataContext();
            UpdateActions();
        }
        /// <summary>
        /// A new object is built on each call, so DataContext always receives a different reference
        /// and the bindings re-read every value; the fields themselves are copied by reference.
        /// </summary>
        private void UpdateDataContext(){
            DataContext = new BralaNoData()
            {
                transaction = data.transaction,
                amount = data.amount,
                client = data.client,
                coupon = data.coupon,
                orderId = data.orderId,
                withdraw = data.withdraw
            };
        }
        /// <summary>
        /// Rebuilds the action panel with one ActionItem for each message of the current spend or
        /// no-spend variant; a null or empty list leaves the panel empty.
        /// </summary>
        private void UpdateActions()
        {
            actions.Children.Clear();
            var cashierMassages = data.withdraw ? data.transaction.notZeroSpend.cashierMassages : data.transaction.zeroSpend.cashierMassages;
            if (cashierMassages != null && cashierMassages.Count > 0)
            {
                foreach (var msg in cashierMassages)
                {
                    var item = new ActionItem(msg);
                    actions.Children.Add(item);
                }
            }
        }
        private void CloseButtonClick(object sender, RoutedEventArgs e)
        {
            // Lets the caller tell the close button apart from the other ways the window closes.
            Back = true;
            Close();
        }

        private void EarnClick(object sender, RoutedEventArgs e)
        {
            // Withdraw is recomputed from the amount and saved before any SMS check, so an amount
            // of 0 closes the window directly.
            data.withdraw = data.amount > 0;
            AlvaBex.Storage.Save();
            HandleInput(() =>
            {
                // When spending needs SMS confirmation, the window closes only after the entered
                // code matches sms.code. A refusal, a failed send or a dismissed chooser resets
                // the amount to 0 and withdraw to false.
                if (data.transaction.smsVerificationMarkSpend && data.withdraw)
                {
                    if (!vm.ShowYesNoPopup("Внимание", "Отправить смс-код для списания?"))
                    {
                        data.withdraw = false;
                        data.amount = 0m;
                        return;
                    }
                    var first = true;
                    SmsResponse sms = null;
                    while (true)
                    {
                        if (first)
                        {
                            first = false;
                            sms = BralaNo.SendVerification(data.client.phone, out var sms_message);
                            if (!string.IsNullOrEmpty(sms_message))
                            {
                                vm.ShowOkPopup("Ошибка", sms_message);
                            }

                            // If no code came back, spending is cleared and the window closes.
                            if (string.IsNullOrEmpty(sms?.code))
                            {
                                data.withdraw = false;
                                data.amount = 0m;
                                Close();
                                return;
                            }
                        }
                        
                        // если отправлен, вводим СМС
                        var code = (vm.ShowExtendedInputDialog("Введите код из смс", "", new ExtendedInputDialogSettings { EnableNumericString = true }) as 
                            Data.View.StringInputDialogResult)?.Result;
                        // The entered code is compared locally with the code returned by
                        // SendVerification; it is not sent to the server.
                        if (code != sms.code)
                        {
                            // Index 0 asks for the code again using the same SMS, index 1 sends a
                            // new SMS, and -1 cancels spending.
                            var choice = vm.ShowChooserPopup("Неправильный код из смс\r\nВыберите действие", new List<string>() {"Ввести заново", "Отправить повторно"}, -1);
                            if (choice == -1)
                            {
                                data.withdraw = false;
                                data.amount = 0m;
                                return;
                            }
                            else if (choice == 0)
                            {
                                continue;
                            }
                            else if (choice == 1)
                            {
                                first = true;
                                continue;
                            }
                        }
                        // Reached once the code matches.
                        break;
                    }
                }
                Close();
            });
        }
        private void WithdrawClick(object sender, RoutedEventArgs e)
        {
            // Spends the largest amount the transaction allows.
            SetAmount(data.transaction.maxMarkCanSpend);
        }

        /// <summary>
        /// Any positive amount turns withdraw on. The transaction is re-requested only when
        /// calculateToSpendMark is non-zero; a null response keeps the previous transaction, and
        /// its error message is not shown. The texts, DataContext and storage are then refreshed.
        /// </summary>
        private void SetAmount(decimal amount)
        {
            data.amount = amount;
            data.withdraw = amount > 0;
            if (data.transaction.calculateToSpendMark != 0)
            {
                data.transaction = BralaNo.TransactionInfo(data.client, AlvaBex.GetPositions(PluginContext.Operations.GetOrderById(orderId)), data.coupon, data.amount, out string errorMessage) ?? data.transaction;
            }
            data.transaction.resultCash = data.withdraw ? data.transaction.notZeroSpend.resultCash.Aggregate((a, b) => a + "\r\n" + b) : data.transaction.zeroSpend.resultCash.Aggregate((a, b) => a + "\r\n" + b);
            data.transaction.resultMark = data.withdraw ? data.transaction.notZeroSpend.resultMark.Aggregate((a, b) => a + "\r\n" + b) : data.transaction.zeroSpend.resultMark.Aggregate((a, b) => a + "\r\n" + b);
            UpdateDataContext();
            AlvaBex.Storage.Save();
        }

        public bool Success { get; set; }

        private void ResetClick(object sender, RoutedEventArgs e)
        {
            // Drops the stored data for this order and closes the window with Back left false.
            AlvaBex.Storage.RemoveData(orderId);
            AlvaBex.Storage.Save();
            Close();
        }

        private void AmountMouseDown(object sender, MouseButtonEventArgs e)
        {
            HandleInput(()=> {
                var result = vm.ShowInputDialog("Введите количество", Data.View.InputDialogTypes.Numpad);
                var number = (result as Data.View.NumberInputDialogResult)?.Number;
                // A dismissed dialog or a number above maxMarkCanSpend is ignored without a
                // message; for example, with a maximum of 500, entering 600 leaves the amount
                // unchanged. HandleInput's refresh still runs.
                if (number == null || number > data.transaction.maxMarkCanSpend)
                {
                    return;
                }
                if (number != null)
                {
                    data.amount = (decimal) number;
                }
                data.withdraw = data.amount > 0;
                ((System.Windows.Controls.TextBlock)sender).Text = number.GetValueOrDefault().ToString();
                if (!string.IsNullOrEmpty(number.ToString()))
                {
                    // The transaction is recalculated for the new amount; a null response keeps
                    // the previous one, but its error is still shown.
                    data.transaction = BralaNo.TransactionInfo(data.client, AlvaBex.GetPositions(PluginContext.Operations.GetOrderById(orderId)), data.coupon, data.amount, out string errorMessage) ?? data.transaction;
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        vm.ShowOkPopup("Ошибка", errorMessage);
                    }
                    data.transaction.resultCash = data.withdraw ? data.transaction.notZeroSpend.resultCash.Aggregate((a, b) => a + "\r\n" + b) : data.transaction.zeroSpend.resultCash.Aggregate((a, b) => a + "\r\n" + b);
                    data.transaction.resultMark = data.withdraw ? data.transaction.notZeroSpend.resultMark.Aggregate((a, b) => a + "\r\n" + b) : data.transaction.zeroSpend.resultMark.Aggregate((a, b) => a + "\r\n" + b);
                }
            });
        }
        private void CouponMouseDown(object sender, MouseButtonEventArgs e)
        {
            HandleInput(() => {
                var result = vm.ShowKeyboard("Введите купон", "", true, int.MaxValue, false, false);
                ((System.Windows.Controls.TextBlock)sender).Text = result;
                if (!string.IsNullOrEmpty(result))
                {
                    var transaction = BralaNo.TransactionInfo(data.client, AlvaBex.GetPositions(PluginContext.Operations.GetOrderById(orderId)), result, data.amount, out string errorMessage);
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        vm.ShowOkPopup("Ошибка", errorMessage);
                    }
                    // A non-empty message means the coupon was rejected, so the coupon is cleared
                    // and the previous transaction is kept; an accepted coupon is stored together
                    // with its transaction.
                    if (!string.IsNullOrEmpty(transaction?.message))
                    {
                        data.coupon = null;
                    }
                    else if (transaction != null)
                    {
                        data.coupon = result;
                        data.transaction = transaction;
                    }
                    data.transaction.resultCash = data.withdraw ? data.transaction.notZeroSpend.resultCash.Aggregate((a, b) => a + "\r\n" + b) : data.transaction.zeroSpend.resultCash.Aggregate((a, b) => a + "\r\n" + b);
                    data.transaction.resultMark = data.withdraw ? data.transaction.notZeroSpend.resultMark.Aggregate((a, b) => a + "\r\n" + b) : data.transaction.zeroSpend.resultMark.Aggregate((a, b) => a + "\r\n" + b);
                }
            });
        }
        /// <summary>
        /// Unlike the plain wrapper, this one also rebuilds the cashier messages and the
        /// DataContext after every action, including failed ones.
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
                UpdateActions();
                UpdateDataContext();
            }
        }

        private void ButtonLinkCard(object sender, RoutedEventArgs e)
        {
            HandleInput(() =>
            {
                var dialog_result = vm.ShowExtendedInputDialog("Введите или считайте карту","", new ExtendedInputDialogSettings() {EnableCardSlider = true, EnableBarcode = true, TabTitleBarcode = "Карта клиента"});
                // A barcode result is used first; a card swipe supplies Track2 instead.
                var card = (dialog_result as Data.View.BarcodeInputDialogResult)?.Barcode ?? (dialog_result as Data.View.CardInputDialogResult)?.Track2;
                if (string.IsNullOrEmpty(card))
                    return;
                // A linking error is shown, but the transaction is still re-requested.
                BralaNo.LinkCard(data.client, card, out string errorMessage);
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    vm.ShowOkPopup("Ошибка", errorMessage);
                }
                if (!string.IsNullOrEmpty(card))
                {
                    var transaction = BralaNo.TransactionInfo(data.client, AlvaBex.GetPositions(PluginContext.Operations.GetOrderById(orderId)), data.coupon, data.amount, out errorMessage);
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        vm.ShowOkPopup("Ошибка", errorMessage);
                    }
                    // Here too, a response message clears the coupon and keeps the old
                    // transaction.
                    if (!string.IsNullOrEmpty(transaction?.message))
                    {
                        data.coupon = null;
                    }
                    else if (transaction != null)
                    {
                        data.transaction = transaction;
                    }
                    data.transaction.resultCash = data.withdraw ? data.transaction.notZeroSpend.resultCash.Aggregate((a, b) => a + "\r\n" + b) : data.transaction.zeroSpend.resultCash.Aggregate((a, b) => a + "\r\n" + b);
                    data.transaction.resultMark = data.withdraw ? data.transaction.notZeroSpend.resultMark.Aggregate((a, b) => a + "\r\n" + b) : data.transaction.zeroSpend.resultMark.Aggregate((a, b) => a + "\r\n" + b);

                    // Hides the link-card button once the refreshed transaction reports a card.
                    linkCard.Visibility = string.IsNullOrEmpty(data.transaction.customerCard) ? Visibility.Visible : Visibility.Hidden;
                }
            });
        }

        private void ButtonSendLink(object sender, RoutedEventArgs e)
        {
            HandleInput(() =>
            {
                if (vm.ShowYesNoPopup("Внимание", "Вы хотите отправить ссылку на карту?"))
                {
                    BralaNo.SendLink(data.client, out string errorMessage);
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        vm.ShowOkPopup("Ошибка", errorMessage);
                    }
                }
            });
        }
        private void ButtonSendPassword(object sender, RoutedEventArgs e)
        {
            HandleInput(() =>
            {
                if (vm.ShowYesNoPopup("Внимание", "Вы хотите отправить пароль клиенту?"))
                {
                    BralaNo.SendPassword(data.client, out string errorMessage);
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        vm.ShowOkPopup("Ошибка", errorMessage);
                    }
                }
            });
        }

        private void NoWithdrawClick(object sender, RoutedEventArgs e)
        {
            // An amount of 0 turns withdraw off, so the no-spend texts are shown.
            SetAmount(0);
        }
    }
}
