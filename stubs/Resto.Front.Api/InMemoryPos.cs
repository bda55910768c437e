// Stand-in of the POS: an in-memory POS behind the plug-in API, loaded from a restaurant JSON file. It keeps
// the plug-in's registrations, raises its notifications when told to, and writes what it shows as lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public class InMemoryPos : IOperationService, INotificationService, ILog
    {
        readonly TextWriter output;
        readonly Restaurant data;
        readonly HashSet<string> paymentSystems = new HashSet<string>();
        readonly Dictionary<string, Action<(IViewManager, IReceiptPrinter)>> pluginButtons =
            new Dictionary<string, Action<(IViewManager, IReceiptPrinter)>>();
        readonly Dictionary<string, Action<(IOrder, IOperationService, IViewManager)>> orderButtons =
            new Dictionary<string, Action<(IOrder, IOperationService, IViewManager)>>();

        public InMemoryPos(string restaurantFile, TextReader input, TextWriter output)
        {
            this.output = output;
            ViewManager = new TextViewManager(input, output);
            data = JsonConvert.DeserializeObject<Restaurant>(File.ReadAllText(restaurantFile));
            data.Groups.ForEach(a => a.Link());
            foreach (var order in data.Orders)
                order.Link(FindProduct, name => data.PaymentTypes.First(a => a.Name == name));
        }

        public IViewManager ViewManager { get; }
        public Notification<EntityChangedEventArgs<IOrder>> OrderChanged { get; } = new Notification<EntityChangedEventArgs<IOrder>>();
        public Notification<IScreen> ScreenChanged { get; } = new Notification<IScreen>();
        public Notification<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> NavigatingToPaymentScreen { get; } =
            new Notification<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>();
        public Notification<Guid, CashCheque> CashChequePrinting { get; } = new Notification<Guid, CashCheque>();

        IEnumerable<Product> MenuProducts => data.Groups.SelectMany(a => a.AllProducts()).Concat(data.Products);

        Product FindProduct(string name) =>
            MenuProducts.Concat(MenuProducts.SelectMany(a => a.Modifiers)).FirstOrDefault(a => a.Name == name)
            ?? throw new ArgumentException("Нет товара " + name);

        public Order FindOrder(int number) =>
            data.Orders.FirstOrDefault(a => a.Number == number) ?? throw new ArgumentException("Нет заказа " + number);

        void Write(string kind, string source, string message) => output.WriteLine($"{kind} [{source}] {message}");

        #region The cashier's actions

        public void PressPluginButton(string caption) => pluginButtons[caption]((ViewManager, GetReportPrinter()));

        public void PressOrderButton(int number, string caption) => orderButtons[caption]((FindOrder(number), this, ViewManager));

        /// <summary>The order's edit screen, or another screen when number is null.</summary>
        public void ShowScreen(int? number) =>
            ScreenChanged.Raise(number == null ? new Screen() : new OrderEditScreen { Order = FindOrder(number.Value) });

        public void AddProduct(int number, string productName, decimal amount)
        {
            var order = FindOrder(number);
            order.ProductItems.Add(new ProductItem { Product = FindProduct(productName), Amount = amount });
            Changed(order);
        }

        public void RemovePayment(int number, string paymentTypeName)
        {
            var order = FindOrder(number);
            order.PaymentItems.RemoveAll(a => a.Type.Name == paymentTypeName);
            Changed(order);
        }

        public void OpenPaymentScreen(int number) =>
            NavigatingToPaymentScreen.Raise((FindOrder(number), data.PointsOfSale[0], this, ViewManager, null));

        /// <summary>Prints the order's cheque and closes the order.</summary>
        public void PrintCheque(int number)
        {
            var order = FindOrder(number);
            CashChequePrinting.Raise(order.Id);
            Write("PRINT", "cheque", $"Чек заказа {order.Number}");
            order.Status = OrderStatus.Closed;
            Changed(order);
        }

        public void DeleteOrder(int number)
        {
            var order = FindOrder(number);
            order.Status = OrderStatus.Deleted;
            Changed(order);
        }

        public void ShowOrder(int number)
        {
            var order = FindOrder(number);
            output.WriteLine($"Заказ {order.Number}, стол {order.Table}, {order.Status}");
            foreach (var item in order.ProductItems.Where(a => !a.Deleted))
                output.WriteLine($"  {item.Product.Name} x{item.Amount} по {item.Price}" +
                                 string.Concat(item.Modifiers.Select(a => $", {a.Product.Name} x{a.Amount}")));
            foreach (var item in order.CompoundItems.Where(a => !a.Deleted))
                output.WriteLine($"  {item.Primary?.Product.Name} / {item.Secondary?.Product.Name} x{item.Amount}");
            foreach (var payment in order.PaymentItems)
                output.WriteLine($"  оплата {payment.Type.Name}: {payment.Sum}");
        }

        void Changed(Order order) => OrderChanged.Raise(new EntityChangedEventArgs<IOrder>(order));

        #endregion

        #region IOperationService

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool forSpecificSumsOnly)
        {
            paymentSystems.Add(paymentProcessor.PaymentSystemKey);
            return new Disposable(() => paymentSystems.Remove(paymentProcessor.PaymentSystemKey));
        }

        public IEnumerable<IPaymentType> GetActivePaymentTypes(IPaymentProcessor paymentProcessor) =>
            data.PaymentTypes.Where(a => a.PaymentSystem == paymentProcessor.PaymentSystemKey && paymentSystems.Contains(a.PaymentSystem)).ToList();

        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder, IOperationService, IViewManager)> callback)
        {
            orderButtons.Add(caption, callback);
            return new Disposable(() => orderButtons.Remove(caption));
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager, IReceiptPrinter)> callback)
        {
            pluginButtons.Add(caption, callback);
            return new Disposable(() => pluginButtons.Remove(caption));
        }

        public IHierarchicalMenu GetHierarchicalMenu() => new Menu { Products = MenuProducts.ToList(), ProductGroups = data.Groups };

        public IReadOnlyList<ISimpleModifier> GetSimpleModifiers(IProduct product) =>
            ((Product)product).Modifiers.Select(a => new SimpleModifier { Product = a }).ToList();

        public IOrder GetOrderById(Guid orderId) => data.Orders.FirstOrDefault(a => a.Id == orderId);

        public IRestaurant GetHostRestaurant() => data;

        public ITerminalsGroup GetHostTerminalsGroup() => data.TerminalGroup;

        public IReadOnlyList<IPointOfSale> GetHostTerminalPointsOfSale() => data.PointsOfSale;

        public IReceiptPrinter GetReportPrinter() => new Printer();

        /// <summary>
        /// The printer and interactive arguments are ignored: the POS sends the document to the
        /// given printer, while this stub writes the text of each markup element that has no child
        /// elements as one PRINT line, with "QR: " in front of a qrcode element's value.
        /// </summary>
        public void Print(IReceiptPrinter printer, Document document, bool interactive)
        {
            foreach (var element in document.Markup.DescendantsAndSelf().Where(a => !a.HasElements))
                Write("PRINT", "report", element.Name == "qrcode" ? "QR: " + element.Value : element.Value);
        }

        public IEditSession CreateEditSession() => new EditSession();

        public ICredentials AuthenticateByPin(string pin) =>
            data.Users.FirstOrDefault(a => a.Pin == pin) ?? throw new UnauthorizedAccessException("Неверный PIN");

        public void SubmitChanges(ICredentials credentials, IEditSession editSession)
        {
            var session = (EditSession)editSession;
            foreach (var change in session.Changes)
                change();
            Write("INFO", "pos", $"Изменения внесены пользователем {((User)credentials).Name}");
            foreach (var order in session.Orders)
                Changed(order);
        }

        /// <summary>
        /// Notification, warning and error messages are written here as single lines tagged NOTIFY,
        /// WARNING or ERROR with the source in brackets, not shown on the POS screen as the POS
        /// shows them.
        /// </summary>
        public void AddNotificationMessage(string message, string source) => Write("NOTIFY", source, message);

        public void AddWarningMessage(string message, string source) => Write("WARNING", source, message);

        /// <summary>
        /// displayDuration is ignored: the POS shows the error for that time, while this stub only
        /// writes one ERROR line.
        /// </summary>
        public void AddErrorMessage(string message, string source, TimeSpan? displayDuration = null) => Write("ERROR", source, message);

        #endregion

        #region ILog

        public void Info(string message) => Write("INFO", "log", message);

        public void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));

        public void Error(string message) => Write("ERROR", "log", message);

        #endregion
    }

    class EditSession : IEditSession
    {
        public readonly List<Action> Changes = new List<Action>();
        public readonly HashSet<Order> Orders = new HashSet<Order>();

        public IPaymentItemStub AddPaymentItem(decimal sum, object paymentData, IPaymentType type, IOrderStub order)
        {
            var item = new PaymentItem { Type = (PaymentType)type, Sum = sum };
            Change(order, () => ((Order)order).PaymentItems.Add(item));
            return item;
        }

        public void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItemStub item, IOrderStub order) =>
            Change(order, () => ((PaymentItem)item).Sum = sum);

        public void DeletePaymentItem(IPaymentItemStub item, IOrderStub order) =>
            Change(order, () => ((Order)order).PaymentItems.Remove((PaymentItem)item));

        void Change(IOrderStub order, Action change)
        {
            Orders.Add((Order)order);
            Changes.Add(change);
        }
    }

    #region Restaurant data

    public class Restaurant : IRestaurant
    {
        public string Name { get; set; }
        public Guid DepartmentId { get; set; }
        public TerminalsGroup TerminalGroup { get; set; }
        public List<PointOfSale> PointsOfSale { get; set; }
        public List<User> Users { get; set; }
        public List<PaymentType> PaymentTypes { get; set; }
        public List<ProductGroup> Groups { get; set; } = new List<ProductGroup>();
        /// <summary>Products outside every group.</summary>
        public List<Product> Products { get; set; } = new List<Product>();
        public List<Order> Orders { get; set; } = new List<Order>();
    }

    public class TerminalsGroup : ITerminalsGroup
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class PointOfSale : IPointOfSale
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class User : ICredentials
    {
        public string Name { get; set; }
        public string Pin { get; set; }
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        /// <summary>The payment system whose processor the type is bound to.</summary>
        public string PaymentSystem { get; set; }
    }

    public class ProductGroup : IProductGroup
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public List<ProductGroup> Groups { get; set; } = new List<ProductGroup>();
        public List<Product> Products { get; set; } = new List<Product>();

        public IEnumerable<IProduct> GetChildProducts() => Products;
        public IEnumerable<IProductGroup> GetChildGroups() => Groups;
        public IEnumerable<Product> AllProducts() => Products.Concat(Groups.SelectMany(a => a.AllProducts()));

        public void Link()
        {
            Products.ForEach(a => a.Category = this);
            Groups.ForEach(a => a.Link());
        }
    }

    public class Product : IProduct
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Number { get; set; }
        public decimal Price { get; set; }
        public bool IsActive { get; set; } = true;
        /// <summary>Simple modifiers of the product.</summary>
        public List<Product> Modifiers { get; set; } = new List<Product>();
        [JsonIgnore]
        public IProductGroup Category { get; set; }
    }

    class Menu : IHierarchicalMenu
    {
        public IEnumerable<IProduct> Products { get; set; }
        public IEnumerable<IProductGroup> ProductGroups { get; set; }
    }

    class SimpleModifier : ISimpleModifier
    {
        public IProduct Product { get; set; }
    }

    public class Order : IOrder
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public int Table { get; set; }
        public OrderStatus Status { get; set; }
        [JsonProperty("items")]
        public List<ProductItem> ProductItems { get; set; } = new List<ProductItem>();
        [JsonProperty("compoundItems")]
        public List<CompoundItem> CompoundItems { get; set; } = new List<CompoundItem>();
        [JsonProperty("payments")]
        public List<PaymentItem> PaymentItems { get; set; } = new List<PaymentItem>();

        public IReadOnlyList<ITable> Tables => new[] { new TableItem { Number = Table } };
        public IEnumerable<IOrderItem> Items => ProductItems.Cast<IOrderItem>().Concat(CompoundItems);
        public IReadOnlyList<IPaymentItem> Payments => PaymentItems;

        public void Link(Func<string, Product> product, Func<string, PaymentType> paymentType)
        {
            foreach (var line in ProductItems.SelectMany(a => a.Lines()).Concat(CompoundItems.SelectMany(a => a.Lines())))
                line.Product = product(line.ProductName);
            PaymentItems.ForEach(a => a.Type = paymentType(a.TypeName));
        }
    }

    class TableItem : ITable
    {
        public int Number { get; set; }
    }

    /// <summary>A product in an order; in the file it is named by its product's name.</summary>
    public class OrderLine : IOrderModifierItem
    {
        [JsonProperty("product")]
        public string ProductName { get; set; }
        [JsonIgnore]
        public IProduct Product { get; set; }
        /// <summary>The price, when it is not the product's own.</summary>
        [JsonProperty("price")]
        public decimal? OwnPrice { get; set; }
        public decimal Price => OwnPrice ?? Product.Price;
        public decimal Amount { get; set; } = 1;
        public List<OrderLine> Modifiers { get; set; } = new List<OrderLine>();

        public IEnumerable<OrderLine> Lines() => new[] { this }.Concat(Modifiers);
    }

    public class ProductItem : OrderLine, IOrderProductItem
    {
        public bool Deleted { get; set; }
        public IEnumerable<IOrderModifierItem> AssignedModifiers => Modifiers;
    }

    public class Component : OrderLine, IOrderCompoundItemComponent
    {
        IEnumerable<IOrderModifierItem> IOrderCompoundItemComponent.Modifiers => Modifiers;
    }

    public class CompoundItem : IOrderCompoundItem
    {
        public bool Deleted { get; set; }
        public decimal Amount { get; set; } = 1;
        public Component Primary { get; set; }
        public Component Secondary { get; set; }
        public List<OrderLine> CommonModifiers { get; set; } = new List<OrderLine>();

        public IOrderCompoundItemComponent PrimaryComponent => Primary;
        public IOrderCompoundItemComponent SecondaryComponent => Secondary;
        IEnumerable<IOrderModifierItem> IOrderCompoundItem.CommonModifiers => CommonModifiers;

        public IEnumerable<OrderLine> Lines() =>
            new[] { Primary, Secondary }.Where(a => a != null).SelectMany(a => a.Lines()).Concat(CommonModifiers);
    }

    public class PaymentItem : IPaymentItem
    {
        [JsonProperty("type")]
        public string TypeName { get; set; }
        [JsonIgnore]
        public PaymentType Type { get; set; }
        IPaymentType IPaymentItem.Type => Type;
        public decimal Sum { get; set; }
    }

    class Printer : IReceiptPrinter
    {
    }

    class Screen : IScreen
    {
    }

    class OrderEditScreen : IOrderEditScreen
    {
        public IOrder Order { get; set; }
    }

    #endregion
}
