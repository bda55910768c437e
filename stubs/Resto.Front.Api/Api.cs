// Stand-in of the POS's plug-in API: the POS can't be had here. It holds only the namespaces, types and
// members that the plug-in calls, written from those calls; InMemoryPos.cs is the POS behind them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static ILog Log { get; set; }
    }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Error(string message);
    }

    public interface IOperationService
    {
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool forSpecificSumsOnly);
        IEnumerable<IPaymentType> GetActivePaymentTypes(IPaymentProcessor paymentProcessor);
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder, IOperationService, IViewManager)> callback);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager, IReceiptPrinter)> callback);
        IHierarchicalMenu GetHierarchicalMenu();
        IReadOnlyList<ISimpleModifier> GetSimpleModifiers(IProduct product);
        IOrder GetOrderById(Guid orderId);
        IRestaurant GetHostRestaurant();
        ITerminalsGroup GetHostTerminalsGroup();
        IReadOnlyList<IPointOfSale> GetHostTerminalPointsOfSale();
        IReceiptPrinter GetReportPrinter();
        void Print(IReceiptPrinter printer, Document document, bool interactive);
        IEditSession CreateEditSession();
        ICredentials AuthenticateByPin(string pin);
        void SubmitChanges(ICredentials credentials, IEditSession editSession);
        void AddNotificationMessage(string message, string source);
        void AddWarningMessage(string message, string source);
        void AddErrorMessage(string message, string source, TimeSpan? displayDuration = null);
    }

    public interface INotificationService
    {
        Notification<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        Notification<IScreen> ScreenChanged { get; }
        Notification<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> NavigatingToPaymentScreen { get; }
        Notification<Guid, CashCheque> CashChequePrinting { get; }
    }

    /// <summary>A notification of the POS; each subscription ends when it is disposed.</summary>
    public sealed class Notification<T> : IObservable<T>
    {
        readonly List<Action<T>> handlers = new List<Action<T>>();

        public IEnumerable<object> Subscribers => handlers.Select(a => a.Target);

        public IDisposable Subscribe(IObserver<T> observer) => Subscribe(observer.OnNext);

        public IDisposable Subscribe(Action<T> handler)
        {
            handlers.Add(handler);
            return new Disposable(() => handlers.Remove(handler));
        }

        public void Raise(T value)
        {
            foreach (var handler in handlers.ToList())
                handler(value);
        }
    }

    /// <summary>A notification whose subscribers answer the POS.</summary>
    public sealed class Notification<T, TResult>
    {
        readonly List<Func<T, TResult>> handlers = new List<Func<T, TResult>>();

        public IDisposable Subscribe(Func<T, TResult> handler)
        {
            handlers.Add(handler);
            return new Disposable(() => handlers.Remove(handler));
        }

        public List<TResult> Raise(T value) => handlers.ToList().Select(a => a(value)).ToList();
    }

    public sealed class Disposable : IDisposable
    {
        Action dispose;

        public Disposable(Action dispose) => this.dispose = dispose;

        public void Dispose()
        {
            dispose?.Invoke();
            dispose = null;
        }
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        /// <summary>
        /// In this stub the module id is dropped and no licence is checked, whereas the POS reads
        /// this attribute to check the plug-in's licence before starting it.
        /// </summary>
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
        }
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        string Number { get; }
        decimal Price { get; }
        bool IsActive { get; }
        IProductGroup Category { get; }
    }

    public interface IProductGroup
    {
        Guid Id { get; }
        string Name { get; }
        IEnumerable<IProduct> GetChildProducts();
        IEnumerable<IProductGroup> GetChildGroups();
    }

    public interface IHierarchicalMenu
    {
        IEnumerable<IProduct> Products { get; }
        IEnumerable<IProductGroup> ProductGroups { get; }
    }

    public interface ISimpleModifier
    {
        IProduct Product { get; }
    }
}

namespace Resto.Front.Api.Data.Cheques
{
    public class CashCheque
    {
    }
}

namespace Resto.Front.Api.Data.Common
{
    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity) => Entity = entity;
        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Closed,
        Deleted
    }

    public interface IOrder : IOrderStub
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        IReadOnlyList<ITable> Tables { get; }
        IEnumerable<IOrderItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    public interface ITable
    {
        int Number { get; }
    }

    public interface IOrderItem
    {
        bool Deleted { get; }
    }

    public interface IOrderModifierItem
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal Amount { get; }
    }

    public interface IOrderProductItem : IOrderItem
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal Amount { get; }
        IEnumerable<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        IProduct Product { get; }
        decimal Price { get; }
        IEnumerable<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderItem
    {
        decimal Amount { get; }
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IEnumerable<IOrderModifierItem> CommonModifiers { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IRestaurant
    {
        string Name { get; }
        Guid DepartmentId { get; }
    }

    public interface ITerminalsGroup
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IPointOfSale
    {
        Guid Id { get; }
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IPaymentItem : IPaymentItemStub
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
    }

    /// <summary>The processor that the POS binds the payment types of its payment system to.</summary>
    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
    }
}

namespace Resto.Front.Api.Data.Print
{
    public interface IReceiptPrinter
    {
    }

    public class Document
    {
        public XElement Markup { get; set; }
    }
}

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen
    {
    }

    public interface IOrderEditScreen : IScreen
    {
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.Data.View
{
    public enum InputDialogTypes
    {
        Numpad
    }

    public abstract class InputDialogResult
    {
    }

    public class StringInputDialogResult : InputDialogResult
    {
        public string Result { get; set; }
    }

    public class PhoneInputDialogResult : InputDialogResult
    {
        public string PhoneNumber { get; set; }
    }

    public class NumberInputDialogResult : InputDialogResult
    {
        public decimal Number { get; set; }
    }

    public class BarcodeInputDialogResult : InputDialogResult
    {
        public string Barcode { get; set; }
    }

    public class CardInputDialogResult : InputDialogResult
    {
        public string Track2 { get; set; }
    }
}

namespace Resto.Front.Api.Editors
{
    public interface IEditSession
    {
        IPaymentItemStub AddPaymentItem(decimal sum, object paymentData, IPaymentType type, IOrderStub order);
        void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItemStub item, IOrderStub order);
        void DeletePaymentItem(IPaymentItemStub item, IOrderStub order);
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    public interface IOrderStub
    {
    }

    public interface IPaymentItemStub
    {
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext
    {
    }
}

namespace Resto.Front.Api.UI
{
    public class ExtendedInputDialogSettings
    {
        public bool EnableNumericString { get; set; }
        public bool EnablePhone { get; set; }
        public string TabTitlePhone { get; set; }
        public bool EnableCardSlider { get; set; }
        public bool EnableBarcode { get; set; }
        public string TabTitleBarcode { get; set; }
    }

    public interface IViewManager
    {
        void ShowOkPopup(string title, string message);
        bool ShowYesNoPopup(string title, string message);
        int ShowChooserPopup(string title, IReadOnlyList<string> items, int selectedIndex);
        string ShowKeyboard(string title, string initialText, bool enableLetters, int maxLength, bool isPassword, bool upperCase);
        InputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings);
        InputDialogResult ShowInputDialog(string title, InputDialogTypes type);
        DateTime? ShowDateNumpadPopup(DateTime initialDate, string title);
    }
}
