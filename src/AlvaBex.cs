/*
 * Connects the POS front end to the BralaNo loyalty service. It registers a payment type, a button
 * on the order screen and two plugin-menu buttons, and it handles payment-screen, cheque-printing,
 * order and screen notifications. Each order's loyalty state is kept in the static Storage, keyed
 * by order id. The order button creates or refreshes that state, NavigatingToPaymentScreen turns
 * its discount into a payment line through SetType, CashChequePrinting submits the sale and prints
 * the service's slip, and order changes either drop the state or report a return. A WPF
 * Application on its own STA thread hosts the dialogs, so InitializeUiDispatcher must run before
 * any button is pressed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows;
using System.Xml.Linq;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.AlvaBex.Properties;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.AlvaBex
{
    /// <summary>
    /// Serves as the plugin entry point and watches two streams. Order changes arrive through
    /// OnNext with EntityChangedEventArgs. Screen changes arrive through OnNext with IScreen and
    /// are used only to remember CurrentScreen for the order handler.
    /// </summary>
    [PluginLicenseModuleId(21016318)]
    public class AlvaBex : IFrontPlugin, IObserver<EntityChangedEventArgs<IOrder>>, IObserver<IScreen>
    {
        #region Fields

        /// <summary>
        /// Название плагина
        /// </summary>
        public static string PluginName = "BralaNo";

        /// <summary>
        /// Коллекция для подписок и спиисок для удаления
        /// </summary>
        readonly Stack<IDisposable> subscriptions;

        /// <summary>
        /// Обработчик типа оплаты
        /// </summary>
        static BralaNoPaymentProcessor paymentProcessor;

        /// <summary>
        /// Хранилище данных касс
        /// </summary>
        public static ListStorage<BralaNoData> Storage { get; set; }

        /// <summary>
        /// Тип оплаты
        /// </summary>
        public static IPaymentType PaymentType => PluginContext.Operations.GetActivePaymentTypes(paymentProcessor)?.FirstOrDefault();

        /// <summary>
        /// Экран
        /// </summary>
        public static IScreen CurrentScreen { get; set; }

        #endregion

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            // Subscriptions are popped in reverse order of registration, so the notification
            // subscriptions are disposed first and the payment system registration last.
            while (subscriptions.Count > 0)
                subscriptions.Pop().Dispose();

            // Runs only after every subscription has been disposed, so the handlers are detached
            // before the dispatcher begins shutting down.
            ShutdownUiDispatcher();
        }
      
        /// <summary>
        /// Конструктор
        /// </summary>
        public AlvaBex()
        {
            // Storage is static and is replaced each time the plugin is constructed. Every handler
            // reads and writes per-order state through it, and it is created with the file name
            // data.json.
            Storage = new ListStorage<BralaNoData>("data.json");
            subscriptions = new Stack<IDisposable>();
            PluginContext.Log.Info("AlvaBex started...");

            // Assigns rather than adds the protocol, so TLS 1.2 becomes the only protocol set on
            // ServicePointManager for the whole process, not just for this plugin.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Kept in a static field because PaymentType looks up the active payment types by this
            // processor on every access.
            paymentProcessor = new BralaNoPaymentProcessor();
            // Регистрация типа оплаты. false значит тип применяется для любой суммы оплаты.
            subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(paymentProcessor, false));

            // Each registration returns an IDisposable that is pushed onto subscriptions so
            // Dispose can undo it.
            subscriptions.Push(
                PluginContext.Operations.AddButtonToOrderEditScreen(
                    "BralaNo",
                    BralaNoButtonClick));

            // Добавление кнопки в меню плагинов. Плагины будут доступны на всех POS!
            subscriptions.Push(
                PluginContext.Operations.AddButtonToPluginsMenu(
                    "BralaNo: Активация кассы",
                    ActivateCash));
            subscriptions.Push(
                PluginContext.Operations.AddButtonToPluginsMenu(
                    "BralaNo: Загрузка меню",
                    LoadMenu));

            //выбор способов оплаты
            subscriptions.Push(
                PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(NavigatingToPaymentScreen));

            //подмена чека
            subscriptions.Push(
                PluginContext.Notifications.CashChequePrinting
                .Subscribe(CashChequePrinting));
            //подписка на получение открытого заказа
            subscriptions.Push(
                PluginContext.Notifications.OrderChanged
                .Subscribe(this));
            //подписка на получение экрана
            subscriptions.Push(PluginContext.Notifications.ScreenChanged.Subscribe(this));

            // Runs at the end of construction; the button handlers that open windows depend on
            // Application.Current being set by then.
            InitializeUiDispatcher();
        }

        /// <summary>
        /// Загрузка меню с фронта на сервис
        /// </summary>
        /// <param name="obj"></param>
        private void LoadMenu((IViewManager, IReceiptPrinter) obj)
        {
            // Any load-status error blocks the upload. Only the error text is checked; the call's
            // return value is ignored.
            BralaNo.GetLoadStatus(out string error);
            if (!string.IsNullOrEmpty(error))
            {
                obj.Item1.ShowOkPopup("Ошибка", error);
                return;
            }
            // The tree is seeded with products whose Category is null and with the ProductGroups
            // of the hierarchical menu; GetMenuGroup then descends into child groups itself.
            var menu = PluginContext.Operations.GetHierarchicalMenu();

            // Создаем список из меню и сразу записываем результат
            var groups = GetMenuGroup(menu
                .Products
                .Where(a => a.Category == null).ToList(), menu.ProductGroups.ToList());

            // groups is null when no active product exists anywhere in the tree, and it is passed
            // on as null in that case.
            BralaNo.LoadData(groups, out error);

            if (!string.IsNullOrEmpty(error))
            {
                obj.Item1.ShowOkPopup("Ошибка", error);
                return;
            }
            obj.Item1.ShowOkPopup("Успешно", "Меню успешно загружено");
        }

        /// <summary>
        /// Меню
        /// </summary>
        /// <param name="products"></param>
        /// <param name="categories"></param>
        /// <returns></returns>
        private MenuGroup GetMenuGroup(List<IProduct> products, List<IProductGroup> categories)
        {
            // Builds one level of the tree: it recurses into child groups first, then adds the
            // level's own products. Only child levels get a name and groupId; the root returned to
            // LoadMenu has neither.
            var result = new MenuGroup
            {
                categories = new List<MenuGroup>()
            };
            
            // Проходимся по всем категориям
            foreach (var cat in categories)
            {
                // Достаем все продукты и категории
                var group = GetMenuGroup(cat.GetChildProducts().ToList(), cat.GetChildGroups().ToList());
                // A subgroup with no active product anywhere below it comes back null and is
                // skipped, so empty branches are not added to categories.
                if (group == null)
                {
                    continue;
                }
                group.name = cat.Name;
                group.groupId = cat.Id.ToString();
                // Рекурсивно добавляем в результат
                result.categories.Add(group);
            }

            // Добавляем просты продукты (напитки, соки)
            result.items = GetMenuProducts(products);

            // Пустые категории не добавляем
            if (result.categories?.Count == 0 && result.items?.Count == 0)
            {
                // Both lists are always created above, so the null-conditionals never yield null.
                // A level with no kept subgroup and no active product is returned as null to its
                // caller.
                return null;
            }

            return result;
        }

        /// <summary>
        /// Получить товары
        /// </summary>
        /// <param name="products"></param>
        /// <returns></returns>
        public List<MenuItem> GetMenuProducts(List<IProduct> products)
        {
            // Each active product is followed directly by one entry per simple modifier, so a
            // product with two modifiers adds three items. Modifier entries carry only an id, a
            // name and a price.
            var result = new List<MenuItem>();
            
            // Inactive products are skipped together with their modifiers, so every product entry
            // has active set to true.
            foreach (var product in products.Where(a => a.IsActive))
            {
                result.Add(new MenuItem
                {
                    externalUnitId = product.Id.ToString(),
                    name = product.Name,
                    price = product.Price,
                    active = product.IsActive,
                    article = product.Number
                });

                var mods = PluginContext.Operations.GetSimpleModifiers(product);
                // A null or empty modifier list adds nothing.
                if (mods != null && mods.Count > 0)
                {
                    foreach (var mod in mods)
                    {
                        result.Add(new MenuItem
                        {
                            externalUnitId = mod.Product.Id.ToString(),
                            name = mod.Product.Name,
                            price = mod.Product.Price
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Runs when a cash cheque is printed and acts only for orders that have stored state.
        /// Every path returns null.
        /// </summary>
        private CashCheque CashChequePrinting(Guid orderId)
        {
            var data = Storage.GetData(orderId);
            if (data != null)
            {
                var order = PluginContext.Operations.GetOrderById(orderId);
                //отмена опталы
                if (order.Payments.FirstOrDefault(a => a.Type.Id == PaymentType.Id) == null && data.withdraw)
                {
                    // When points were meant to be spent but the loyalty payment line is no longer
                    // on the order, the state is removed and saved, nothing is submitted, and the
                    // cashier is warned.
                    Storage.RemoveData(orderId);
                    Storage.Save();
                    PluginContext.Operations.AddWarningMessage(
                        "Отменен тип опталы BralaNo, завершите без него или запустите повторно BralaNo",
                        PluginName);
                    return  null;
                }

                // The document id is the order Guid, an underscore, and the local time as 14
                // digits in day, month, year, hour, minute, second order. It is saved so that a
                // later order deletion can refer to this sale in BralaNo.Return.
                var doc_id = $"{order.Id}_{DateTime.Now.ToString("ddMMyyyyHHmmss")}";
                data.document_id = doc_id;
                Storage.Save();
                // The paid sum is the amount on the loyalty payment line, or null if there is no
                // such line. The order label is the first table number, a dash and the order
                // number: table 4 with order 15 gives 4-15, and an order with no table gives -15.
                BralaNo.Submit(GetPositions(order),
                    data.client.id,
                    order.Payments.FirstOrDefault(a => a.Type.Id == PaymentType.Id)?.Sum, doc_id,
                    order.Tables.FirstOrDefault()?.Number+"-"+order.Number, DateTime.Now,
                    out var error);
                // A submit error is only shown to the cashier; the slip below is printed either
                // way.
                if (!String.IsNullOrEmpty(error))
                {
                    PluginContext.Operations.AddErrorMessage(error, PluginName);
                }
                // Uses the same spend variant that NavigatingToPaymentScreen used for the payment
                // line: notZeroSpend when withdraw is set, otherwise zeroSpend.
                var appends = data.withdraw
                    ? data.transaction.notZeroSpend.print
                    : data.transaction.zeroSpend.print;
                // Each text string becomes its own left element and each qrCode becomes a qrcode
                // element, all under one left root. The result is printed as a separate document
                // on the report printer.
                var el = new XElement("left");
                foreach (var append in appends)
                {
                    if (append.text != null)
                    {
                        foreach (var t in append.text)
                        {
                            el.Add(new XElement("left", t));
                        }
                    }

                    if (append.qrCode != null)
                    {
                        PluginContext.Log.Info("Add qr code " + append.qrCode);
                        el.Add(new XElement("qrcode", append.qrCode));
                    }
                }
                PluginContext.Operations.Print(PluginContext.Operations.GetReportPrinter(), new Document()
                {
                    Markup = el
                }, false);
                return null;
            }

            return null;
        }

        /// <summary>
        /// Перед открытием формы оплаты 
        /// вызывается каждый раз при изменении заказа
        /// мы обновляем скидку и сумму для типа оплаты
        /// </summary>
        /// <param name="ctx"></param>
        private void NavigatingToPaymentScreen(
            (IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext) ctx)
        {
            // This runs each time the payment screen opens. Transaction info is fetched again for
            // the current positions. On error the write-off is reset to zero and withdraw to
            // false, so the zero-spend discount of the previous info is applied instead.
            var data = Storage.GetData(ctx.Item1.Id);
            // Nothing happens for orders without stored state.
            if (data != null)
            {
                //актуализируем информацию
                var transaction = BralaNo.TransactionInfo(data.client,
                        GetPositions(ctx.Item1), data.coupon, data.amount, out var error);
                if (!String.IsNullOrEmpty(error))
                {
                    ctx.Item4.ShowOkPopup("Ошибка", error);
                    data.amount = Decimal.Zero;
                    data.withdraw = false;
                }
                else
                {
                    data.transaction = transaction;
                }
                // Saved on both paths, so either the reset values or the fresh transaction are
                // persisted.
                Storage.Save();
                if (data.withdraw)
                {
                    // The chosen totalDiscount is passed as the sum, the minimum and the maximum,
                    // which fixes the payment line at exactly that amount. A discount of zero
                    // makes SetType delete the line or skip adding it.
                    SetType(PaymentType, ctx.Item1.Id, data.transaction.notZeroSpend.totalDiscount, data.transaction.notZeroSpend.totalDiscount, data.transaction.notZeroSpend.totalDiscount, ctx.Item3);
                }
                else
                {
                    SetType(PaymentType, ctx.Item1.Id, data.transaction.zeroSpend.totalDiscount, data.transaction.zeroSpend.totalDiscount, data.transaction.zeroSpend.totalDiscount, ctx.Item3);
                }
            }
        }

        /// <summary>
        /// Установка типа оплаты для заказ
        /// </summary>
        /// <param name="type"></param>
        /// <param name="orderId"></param>
        /// <param name="sum"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <param name="operations"></param>
        public static void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max,
            IOperationService operations)
        {
            // Reads the order again by id and makes all edits in a single session. When the order
            // has no line of this type and sum is zero, nothing is edited or submitted.
            var order = PluginContext.Operations.GetOrderById(orderId);
            var editor = operations.CreateEditSession();
            //Ищем строку оплаты
            var item = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);
            //удаляем строку оплаты
            if (item != null)
            {
                // A zero sum deletes the existing line; any other value rewrites its sum and its
                // bounds.
                if (sum == Decimal.Zero)
                {
                    PluginContext.Log.InfoFormat("Delete type {0}", item.Type.Name);
                    editor.DeletePaymentItem(item, order);
                }
                else
                {
                    PluginContext.Log.InfoFormat("Change type {0}", item.Type.Name);
                    editor.ChangePaymentItemSum(sum, min, max, item, order);
                }

                // Changes are submitted under the user whose PIN is the pin setting rather than the
                // current cashier.
                operations.SubmitChanges(operations.AuthenticateByPin(Settings.Default.pin), editor);
            }
            else
            {
                // A new line is added only for a non-zero sum. Its bounds are then set by a second
                // edit in the same session, before the single submit.
                if (sum != Decimal.Zero)
                {
                    PluginContext.Log.InfoFormat("add type {0}", type.Name);
                    //добавляем строку
                    var pay = editor.AddPaymentItem(sum, null, type, order);
                    //обновляем информацию
                    editor.ChangePaymentItemSum(sum, min, max, pay, order);
                    operations.SubmitChanges(operations.AuthenticateByPin(Settings.Default.pin), editor);
                }
            }
        }

        /// <summary>
        /// Кнопка активации кассы
        /// </summary>
        /// <param name="ctx"></param>
        private void ActivateCash((IViewManager, IReceiptPrinter) ctx)
        {
            // The keyboard opens with the stored key already filled in. A null or empty result
            // stops here without calling the service.
            var apiKey = ctx.Item1.ShowKeyboard("Введите ключ активации:", Settings.Default.api_key, true, int.MaxValue,
                false,
                false);
            if (String.IsNullOrEmpty(apiKey))
                return;

            var resp = BralaNo.Activate(apiKey, out var error);
            // The error popup does not end the method; the status check below still runs, and with
            // no response it falls into the error branch.
            if (!String.IsNullOrEmpty(error))
            {
                ctx.Item1.ShowOkPopup("Ошибка", error);
            }

            // The key is written to the settings and saved only when status is ok. Any other
            // status, or no response at all, leaves the stored key unchanged.
            if (resp?.status == "ok")
            {
                Settings.Default.api_key = apiKey;
                Settings.Default.Save();
                PluginContext.Operations.AddNotificationMessage(
                    "BralaNo: Касса успешна активирована",
                    PluginName);
            }
            else
            {
                PluginContext.Operations.AddErrorMessage("BralaNo: " + resp?.message, PluginName);
            }
        }

        /// <summary>
        /// Кнопка в кассе (в заказе)
        /// </summary>
        /// <param name="ctx"></param>
        private void BralaNoButtonClick(
            (IOrder, IOperationService, IViewManager) ctx)
        {
            // Two preconditions are checked before any service call: a stored activation key, and
            // an active payment type bound to this processor.
            if (String.IsNullOrEmpty(Settings.Default.api_key))
            {
                ctx.Item3.ShowOkPopup(PluginName, "BralaNo: Не указан ключ активации. Необходимо активировать кассу");
                return;
            }

            if (PaymentType == null)
            {
                ctx.Item3.ShowOkPopup(PluginName,
                    "BralaNo: Не указан способ оплаты BralaNo, см. иструкцию по установке");
                return;
            }
       

            try
            {
                // exec makes the whole flow repeat when the cashier presses Back in the user
                // window. The state has been removed by then, so the next pass starts again at the
                // customer search.
                var exec = false;
                do
                {
                    exec = false;
                    var data = Storage.GetData(ctx.Item1.Id);
                    if (data == null)
                    {
                        // Dispatcher.Invoke creates and shows the window modally on the plugin's
                        // WPF thread, and it blocks this handler until the window closes.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            var wind = new SearchWindow(ctx.Item3);
                            wind.ShowDialog();
                            PluginContext.Log.Info("Search windows is closed");
                            // If the search closes without a selection, data stays null, nothing
                            // is rendered and the loop ends.
                            if (wind.Selected != null)
                            {
                                // The first transaction info is requested with no coupon and a
                                // zero amount. The new state is added to Storage and saved only if
                                // that request returned no error.
                                data = new BralaNoData
                                {
                                    orderId = ctx.Item1.Id,
                                    client = wind.Selected,
                                    transaction = BralaNo.TransactionInfo(wind.Selected, GetPositions(ctx.Item1), null,
                                        Decimal.Zero, out var error)
                                };
                                if (!String.IsNullOrEmpty(error))
                                {
                                    ctx.Item3.ShowOkPopup("Ошибка", error);
                                }
                                else
                                {
                                    Storage.AddData(data);
                                    Storage.Save();
                                }
                            }
                        });
                    }
                    else
                    {
                        var info = BralaNo.TransactionInfo(data.client, GetPositions(ctx.Item1), data.coupon, data.amount,
                            out var error);
                        if (!String.IsNullOrEmpty(error))
                        {
                            ctx.Item3.ShowOkPopup("Ошибка", error);
                        }
                        // A non-empty message in the refreshed info is taken as a rejected coupon:
                        // the coupon is cleared and the previous transaction kept. When no info
                        // came back, the coupon and the previous transaction are both kept.
                        if (!string.IsNullOrEmpty(info?.message)) {
                            data.coupon = null;
                        }
                        else if (info != null)
                        {
                            data.transaction = info;
                        }

                        Storage.Save();
                    }
                    //рендерим информацию
                    if (data != null)
                    {
                        // Both receipt alerts from the current transaction are shown before the
                        // user window opens.
                        if (!String.IsNullOrEmpty(data.transaction.additionalMarkOnReceiptAlert))
                        {
                            ctx.Item3.ShowOkPopup("Внимание!",data.transaction.additionalMarkOnReceiptAlert);
                        }

                        if (!String.IsNullOrEmpty(data.transaction.nextAdditionalMarkOnReceiptAlert))
                        {
                            ctx.Item3.ShowOkPopup("Внимание!", data.transaction.nextAdditionalMarkOnReceiptAlert);
                        }

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // The user window works on the same data instance. After it closes,
                            // the order's current positions are recorded so that OnNext can later
                            // detect changes to the order.
                            var wind = new UserWindow(ctx.Item1.Id, data, ctx.Item3);
                            wind.ShowDialog();
                            data.positions = GetPositions(ctx.Item1);
                            if (wind.Back)
                            {
                                // Back removes the state and sets exec, so the loop runs again
                                // from the search step.
                                Storage.RemoveData(ctx.Item1.Id);
                                exec = true;
                            }
                        });
                    }
                } while (exec);
            }
            catch (Exception ex)
            {
                // Any exception in the flow is logged and shown to the cashier.
                PluginContext.Log.Error(ex.ToString());
                PluginContext.Operations.AddErrorMessage(ex.Message, PluginName);
            }
        }

        /// <summary>
        /// Turns the order's non-deleted items into one flat list. A product comes first, followed
        /// by its assigned modifiers. For a compound item, the primary component and its modifiers
        /// come first, then the secondary component and its modifiers, then the common modifiers.
        /// This same list is sent with every service call and stored for change detection.
        /// </summary>
        public static List<Position> GetPositions(IOrder order)
        {
            var result = new List<Position>();
            foreach (var root in order.Items.Where(a => a.Deleted == false))
            {
                if (root is IOrderProductItem product)
                {
                    result.Add(new Position
                    {
                        name = product.Product.Name,
                        externalUnitId = product.Product.Id.ToString(),
                        price = product.Price,
                        quantity = product.Amount
                    });
                    foreach (var mod in product.AssignedModifiers)
                    {
                        result.Add(new Position
                        {
                            name = mod.Product.Name,
                            externalUnitId = mod.Product.Id.ToString(),
                            price = mod.Price,
                            quantity = mod.Amount
                        });
                    }
                }

                // The two type checks are independent; an item that is neither a product nor a
                // compound adds no positions.
                if (root is IOrderCompoundItem compound)
                {
                    // Each component takes the compound's Amount as its quantity, while modifiers
                    // keep their own Amount and Price. For example, a compound with amount 2 and
                    // two components yields two positions with quantity 2, plus one position per
                    // modifier.
                    if (compound.PrimaryComponent != null)
                    {
                        result.Add(new Position
                        {
                            name = compound.PrimaryComponent.Product.Name,
                            externalUnitId = compound.PrimaryComponent.Product.Id.ToString(),
                            price = compound.PrimaryComponent.Price,
                            quantity = compound.Amount
                        });
                        foreach (var m in compound.PrimaryComponent.Modifiers)
                        {
                            result.Add(new Position
                            {
                                name = m.Product.Name,
                                externalUnitId = m.Product.Id.ToString(),
                                price = m.Price,
                                quantity = m.Amount
                            });
                        }
                    }

                    if (compound.SecondaryComponent != null)
                    {
                        result.Add(new Position
                        {
                            name = compound.SecondaryComponent.Product.Name,
                            externalUnitId = compound.SecondaryComponent.Product.Id.ToString(),
                            price = compound.SecondaryComponent.Price,
                            quantity = compound.Amount
                        });
                        foreach (var m in compound.SecondaryComponent.Modifiers)
                        {
                            result.Add(new Position
                            {
                                name = m.Product.Name,
                                externalUnitId = m.Product.Id.ToString(),
                                price = m.Price,
                                quantity = m.Amount
                            });
                        }
                    }
                    foreach (var mod in compound.CommonModifiers)
                    {
                        result.Add(new Position
                        {
                            name = mod.Product.Name,
                            externalUnitId = mod.Product.Id.ToString(),
                            price = mod.Price,
                            quantity = mod.Amount
                        });
                    }
                }
            }

            return result;
        }

        #region IObserver


        /// <summary>
        /// Only stores the latest screen; the order handler uses it to tell order-edit changes
        /// apart from all others.
        /// </summary>
        public void OnNext(IScreen value)
        {
            CurrentScreen = value;
        }

        /// <summary>
        /// These handlers serve both observer interfaces; errors and completion on either stream
        /// are ignored.
        /// </summary>
        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }

        /// <summary>
        /// Сброс информации OnOrderChanged
        /// </summary>
        /// <param name="value"></param>
        public void OnNext(EntityChangedEventArgs<IOrder> value)
        {
            // While the order edit screen is shown, any change to the flattened positions drops
            // the loyalty state, because its discount was calculated for the old positions.
            if (CurrentScreen is IOrderEditScreen)
            {
                var data = Storage.GetData(value.Entity.Id);
                if (data != null)
                {
                    var positions = GetPositions(value.Entity);
                    // Positions are compared as JSON text, so their order, names, ids, prices and
                    // quantities must all match. For example, raising one quantity from 1 to 2
                    // changes the text and removes the state.
                    if (JsonConvert.SerializeObject(positions) != JsonConvert.SerializeObject(data.positions))
                    {
                        Storage.RemoveData(value.Entity.Id);

                        PluginContext.Operations.AddWarningMessage("Все скидки сброшены, для работы с BralaNo запустите приложение повторно или продолжите без него", PluginName);
                    }
                }
            }
            else
            {
                // A deleted order with stored data is reported to the service as a return against
                // the document_id saved at cheque printing. If the cheque was never printed,
                // document_id is null. The result is not used; an error is shown.
                if (value.Entity?.Status == OrderStatus.Deleted)
                {
                    var order = value.Entity;
                    var data = Storage.GetData(order.Id);
                    if (data != null)
                    {
                        var positions = GetPositions(order);
                        // The return is sent under a new id in the same Guid-underscore-timestamp
                        // form as the sale document, with the same table-dash-order label.
                        BralaNo.Return(positions, data.client.id, data.document_id,
                            order.Id.ToString() + "_" + DateTime.Now.ToString("ddMMyyyyHHmmss"),
                            order.Tables.FirstOrDefault()?.Number + "-" + order.Number, DateTime.Now, out var error);
                        if (!String.IsNullOrEmpty(error))
                        {
                            PluginContext.Operations.AddErrorMessage(error, PluginName);
                        }
                    }
                }
            }
        }

        #endregion

        #region UiDispatcher

        /// <summary>
        /// Запуск графического листенера
        /// </summary>
        static void InitializeUiDispatcher()
        {
            // Если это первый плагин, приложения ещё не запущено
            if (Application.Current == null)
            {
                // The signal makes the constructor wait until the new Application has raised
                // Startup. By then Application.Current is set for the Dispatcher.Invoke calls in
                // the button handlers.
                using (var uiThreadStartedSignal = new ManualResetEvent(false))
                {
                    var thread = new Thread(() =>
                    {
                        // OnExplicitShutdown keeps the application and its dispatcher running
                        // after plugin windows close; only ShutdownUiDispatcher ends it.
                        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                        StartupEventHandler startupHandler = null;
                        startupHandler = (s, e) =>
                        {
                            uiThreadStartedSignal.Set();
                            // The handler removes itself, so the signal is set only once.
                            app.Startup -= startupHandler;
                        };
                        app.Startup += startupHandler;
                        app.Run();
                    });
                    // WPF windows require an STA thread.
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                    uiThreadStartedSignal.WaitOne();
                }
            }
        }

        /// <summary>
        /// Остановка графического листенера
        /// </summary>
        static void ShutdownUiDispatcher()
        {
            // Если есть приложение, которое можно закрыть
            Application.Current.Dispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Normal);
        }

        #endregion
    }

    /// <summary>
    /// A node of the menu tree that LoadMenu sends: subgroups are held in categories, and the
    /// level's own products and modifiers in items.
    /// </summary>
    public class MenuGroup
    {
        public string name { get; set; }
        public string groupId { get; set; }
        public List<MenuGroup> categories { get; set; }
        public List<MenuItem> items { get; set; }
    }

    /// <summary>
    /// One uploaded menu entry, either a product or one of its simple modifiers. externalUnitId
    /// holds the front-end product Guid as text.
    /// </summary>
    public class MenuItem
    {
        public string name { get; set; }
        public decimal price { get; set; }
        public string article { get; set; }
        public bool active { get; set; }
        public string externalUnitId { get; set; }
    }

    /// <summary>
    /// Status and message fields shared by the response types below; ActivateCash treats a status
    /// of ok as success.
    /// </summary>
    public class Response
    {
        public string status { get; set; }
        public string message { get; set; }
        public string type { get; set; }
    }

    public class SmsResponse : Response
    {
        public string code { get; set; }
    }

    public class SearchResponse : Response
    {
        public List<Customer> searchers { get; set; }
    }

    /// <summary>
    /// id is the value passed as the client id to BralaNo.Submit and BralaNo.Return.
    /// </summary>
    public class Customer
    {
        public string id { get; set; }
        public string customerFIO { get; set; }
        public string phone { get; set; }
        public string cardNumber { get; set; }
    }

    /// <summary>
    /// Per-order loyalty state kept in Storage and written by Storage.Save.
    /// </summary>
    public class BralaNoData:IStorageItem
    {
        //ид заказа
        public Guid orderId { get; set; }

        public Customer client { get; set; }
        /// <summary>
        /// withdraw selects notZeroSpend over zeroSpend, both for the payment line and for the
        /// printed slip.
        /// </summary>
        public bool withdraw { get; set; }
        /// <summary>
        /// amount is sent to TransactionInfo on every refresh, and it is reset to zero when a
        /// refresh at the payment screen fails.
        /// </summary>
        public decimal amount { get; set; }
        /// <summary>
        /// coupon is sent with every refresh. The button flow clears it when the refreshed info
        /// carries a message.
        /// </summary>
        public string coupon { get; set; }
        public TransactionInfo transaction { get; set; }
        /// <summary>
        /// Set when the cheque is printed and used as the reference in BralaNo.Return.
        /// </summary>
        public String document_id { get; set; }
        /// <summary>
        /// позиции
        /// </summary>
        public List<Position> positions { get; set; }
    }

    /// <summary>
    /// One order line as sent to the service. For a compound component, quantity is the compound's
    /// amount.
    /// </summary>
    public class Position
    {
        public string name { get; set; }
        public string externalUnitId { get; set; }
        public decimal price { get; set; }
        public decimal quantity { get; set; }
    }

    /// <summary>
    /// The service's calculation for the current positions. The button flow treats a non-empty
    /// message, inherited from Response, as a rejected coupon.
    /// </summary>
    public class TransactionInfo : Response
    {
        public decimal maxMarkCanSpend { get; set; }
        public decimal calculateToSpendMark { get; set; }
        public bool smsVerificationMarkSpend { get; set; }
        public bool customerIsUsePassword { get; set; }
        public string customerCard { get; set; }
        public string additionalMarkOnReceiptAlert { get; set; }
        public string nextAdditionalMarkOnReceiptAlert { get; set; }
        public string resultCash { get; set; }
        public string resultMark { get; set; }
        public SpendInfo zeroSpend { get; set; }
        public SpendInfo notZeroSpend { get; set; }
    }

    /// <summary>
    /// Расчет без списания баллов (zeroSpend) или со списанием (notZeroSpend)
    /// </summary>
    public class SpendInfo
    {
        public decimal totalDiscount { get; set; }
        public List<string> resultCash { get; set; }
        public List<string> resultMark { get; set; }
        public List<string> cashierMassages { get; set; }
        public List<PrintInfo> print { get; set; }
    }

    /// <summary>
    /// Printed by CashChequePrinting: each text string becomes its own left-aligned line, followed
    /// by a qrcode element when qrCode is set.
    /// </summary>
    public class PrintInfo
    {
        public List<string> text { get; set; }
        public string qrCode { get; set; }
    }

    public class BralaNoRegisterData
    {
        public string login { get; set; }
        public string name { get; set; }
        public string surname { get; set; }
        public string patronymic { get; set; }
        public string email { get; set; }
        public string birthDate { get; set; }
        public bool male { get; set; }
    }
}
