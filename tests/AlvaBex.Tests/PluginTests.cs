using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BralaNoServer;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.AlvaBex.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Resto.Front.Api.AlvaBex.Tests
{
    /// <summary>
    /// The plug-in on the in-memory POS, as the example joins them, against the stand-in service.
    /// </summary>
    public class PluginTests : IDisposable
    {
        const string Key = "KEY-TEST";
        static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        readonly StringWriter output = new StringWriter();
        readonly BralaNoService service;
        InMemoryPos pos;

        public PluginTests()
        {
            // Port 0 makes the OS pick a free port, which is read and released so the service can
            // listen on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Customers come from customers.json in the build output folder, and the service's own
            // log is discarded.
            service = new BralaNoService(Key, BralaNoService.Load(Path.Combine(Folder, "customers.json")), port, TextWriter.Null);
            Settings.Default["server"] = $"http://127.0.0.1:{port}/";
            Settings.Default.api_key = Key;
            // Removes the storage file left by an earlier test so no order state carries over.
            // File.Delete does not throw when the file is missing.
            File.Delete("data.json");
            // CurrentScreen is static, so a screen seen in one test would otherwise leak into the
            // next.
            AlvaBex.CurrentScreen = null;
        }

        public void Dispose() => service.Dispose();

        string Output => output.ToString();

        /// <summary>
        /// Customer "1" starts at 500 points, as the balance assertions below assume.
        /// </summary>
        decimal Balance => service.State.customers.Single(a => a.id == "1").balance;

        /// <summary>
        /// Null when the order has no payment line of the BralaNo type.
        /// </summary>
        decimal? BralaNoSum(int number) => pos.FindOrder(number).PaymentItems.SingleOrDefault(a => a.Type.Name == "BralaNo")?.Sum;

        /// <summary>Creates the plug-in as the POS does; without WPF its constructor stops at the UI dispatcher.</summary>
        IFrontPlugin Start(string answers = "")
        {
            // Each line of answers answers one dialog in turn. With the default empty string, any
            // dialog reads end of input and gets null, the same as a cancel.
            pos = new InMemoryPos(Path.Combine(Folder, "restaurant.json"), new StringReader(answers), output);
            // The context is set before the constructor runs, so the new plug-in talks to this
            // POS.
            PluginContext.Operations = pos;
            PluginContext.Notifications = pos;
            PluginContext.Log = pos;
            try
            {
                return new AlvaBex();
            }
            catch (FileNotFoundException)
            {
                // The constructor had already subscribed to ScreenChanged before it threw, so the
                // instance is recovered from there. Single requires exactly one subscriber.
                return pos.ScreenChanged.Subscribers.OfType<IFrontPlugin>().Single();
            }
        }

        /// <summary>The order's state as the bonus screens leave it.</summary>
        BralaNoData Store(int number, decimal amount)
        {
            var order = pos.FindOrder(number);
            // The client is found by phone number, and Single fails the setup if the service
            // returns anything other than one match.
            var client = BralaNo.Search("79001234567", out _).searchers.Single();
            var data = new BralaNoData
            {
                orderId = order.Id,
                client = client,
                amount = amount,
                withdraw = amount > 0,
                transaction = BralaNo.TransactionInfo(client, AlvaBex.GetPositions(order), null, amount, out _),
                positions = AlvaBex.GetPositions(order)
            };
            // Save writes the data to disk. Storage_IsReadBackByTheNextInstance depends on this,
            // because its second instance only sees what was saved.
            AlvaBex.Storage.AddData(data);
            AlvaBex.Storage.Save();
            return data;
        }

        [Fact]
        public void StartAndStop_RegisterAndReleaseEverything()
        {
            var plugin = Start();
            Assert.Equal("BralaNo", AlvaBex.PaymentType.Name);
            // Dispose can stop at the UI dispatcher just as construction does, so that exception
            // is swallowed before the checks below.
            try
            {
                plugin.Dispose();
            }
            catch (FileNotFoundException)
            {
            }
            Assert.Null(AlvaBex.PaymentType);
            Assert.Empty(pos.ScreenChanged.Subscribers);
            Assert.Empty(pos.OrderChanged.Subscribers);
            Assert.Empty(pos.NavigatingToPaymentScreen.Subscribers);
            // Raise returns what the handlers give back, so an empty result means no handler is
            // left on cheque printing.
            Assert.Empty(pos.CashChequePrinting.Raise(Guid.Empty));
            Assert.Throws<KeyNotFoundException>(() => pos.PressPluginButton("BralaNo: Загрузка меню"));
        }

        [Fact]
        public void Activation_SavesOnlyTheKeyThatTheServiceAccepts()
        {
            // The scripted answers are: WRONG, which the service rejects; an empty line, which
            // cancels the second press; and the real key on the third press.
            Settings.Default.api_key = "";
            Start("WRONG\n\nKEY-TEST\n");
            pos.PressPluginButton("BralaNo: Активация кассы");
            Assert.Contains("POPUP [Ошибка] Ключ активации не найден", Output);
            Assert.Contains("ERROR [BralaNo] BralaNo: Ключ активации не найден", Output);
            Assert.Equal("", Settings.Default.api_key);

            pos.PressPluginButton("BralaNo: Активация кассы");
            // The cancelled second press sends no request, so only the first press has logged an
            // activateApiKey call.
            Assert.Single(Output.Split('\n'), a => a.Contains("activateApiKey"));

            pos.PressPluginButton("BralaNo: Активация кассы");
            Assert.Equal(Key, Settings.Default.api_key);
            Assert.Contains("NOTIFY [BralaNo] BralaNo: Касса успешна активирована", Output);
        }

        [Fact]
        public void MenuLoad_SendsTheActiveProductsUnderTheirGroups()
        {
            // Flattens the uploaded menu: each category becomes its name followed by its contents
            // in brackets, then the group's items follow. For example, Кофе holding Капучино and
            // Сироп becomes "Кофе(Капучино,Сироп)".
            string Tree(JToken group) => string.Join(",", group["categories"].Select(a => $"{a["name"]}({Tree(a)})")
                .Concat(group["items"].Select(a => (string)a["name"])));

            Start();
            pos.PressPluginButton("BralaNo: Загрузка меню");
            Assert.Contains("POPUP [Успешно] Меню успешно загружено", Output);
            Assert.Equal("Напитки(Кофе(Капучино,Сироп),Морс),Пицца(Маргарита,Сыр,Пепперони),Пакет", Tree(service.Menu));
        }

        [Fact]
        public void PaymentScreen_SetsTheBralaNoLineToTheDiscount()
        {
            // The pin is set before start. The last assertion expects the change to be logged as
            // made by the user Менеджер.
            Settings.Default["pin"] = "5555";
            Start();
            var data = Store(1, 150);
            pos.OpenPaymentScreen(1);
            Assert.Equal(150m, BralaNoSum(1));

            // With no write-off, the SALE100 coupon alone sets the BralaNo line to 100.
            data.withdraw = false;
            data.amount = 0;
            data.coupon = "SALE100";
            pos.OpenPaymentScreen(1);
            Assert.Equal(100m, BralaNoSum(1));

            // With neither a write-off nor a coupon, the BralaNo line is removed from the order.
            data.coupon = null;
            pos.OpenPaymentScreen(1);
            Assert.Null(BralaNoSum(1));
            Assert.Contains("INFO [pos] Изменения внесены пользователем Менеджер", Output);
        }

        [Fact]
        public void ErrorReply_ShowsTheServiceMessageAndResetsTheWriteOff()
        {
            Start();
            var data = Store(1, 150);
            pos.OpenPaymentScreen(1);
            // The service rejects this coupon. Its message is shown as is, the write-off is
            // cleared, and the line is removed.
            data.coupon = "NOPE";
            pos.OpenPaymentScreen(1);
            Assert.Contains("POPUP [Ошибка] Купон NOPE не найден", Output);
            Assert.False(data.withdraw);
            Assert.Null(BralaNoSum(1));

            // A page that is not JSON (the service's host answers one for a host name that it does not
            // serve), and then no reply at all.
            data.coupon = null;
            // Only the host name changes, so the request reaches the same port but gets a non-JSON
            // page back.
            Settings.Default["server"] = Settings.Default.server.Replace("127.0.0.1", "localhost");
            pos.OpenPaymentScreen(1);
            Assert.Contains("POPUP [Ошибка] <h1>Bad Request (Invalid host)</h1>", Output);
            // After the service stops, nothing listens on the port and the plug-in logs a server
            // error.
            service.Dispose();
            pos.OpenPaymentScreen(1);
            Assert.Contains("ERROR [BralaNo] Ошибка сервера", Output);
        }

        [Fact]
        public void ChequePrinting_SendsTheSaleAndPrintsTheReceipt()
        {
            Start();
            Store(1, 150);
            pos.OpenPaymentScreen(1);
            pos.PrintCheque(1);
            // 870 of goods without the deleted item: 150 written off, a tenth of the 720 paid in money accrued.
            Assert.Equal(500m - 150 + 72, Balance);
            Assert.Contains("PRINT [report] Списано баллов: 150", Output);
            Assert.Contains("PRINT [report] QR: BRALANO:1", Output);
        }

        [Fact]
        public void ChequePrinting_WithoutTheBralaNoPayment_DropsTheState()
        {
            Start();
            var data = Store(1, 150);
            pos.OpenPaymentScreen(1);
            // The BralaNo payment is removed before printing, so printing drops the state instead
            // of sending the sale, and the balance stays at 500.
            pos.RemovePayment(1, "BralaNo");
            pos.PrintCheque(1);
            Assert.Null(AlvaBex.Storage.GetData(data.orderId));
            Assert.Contains("WARNING [BralaNo] Отменен тип опталы BralaNo", Output);
            Assert.Equal(500m, Balance);
        }

        [Fact]
        public void OrderChangedOnEditScreen_DropsTheStateWhenPositionsChange()
        {
            Start();
            var data = Store(1, 150);
            pos.ShowScreen(1);
            // Removing a payment does not change the positions, so the stored state survives.
            pos.RemovePayment(1, "Наличные");
            Assert.NotNull(AlvaBex.Storage.GetData(data.orderId));

            pos.AddProduct(1, "Морс", 1);
            Assert.Null(AlvaBex.Storage.GetData(data.orderId));
            Assert.Contains("WARNING [BralaNo] Все скидки сброшены", Output);
        }

        [Fact]
        public void DeletedOrder_SendsTheReturn()
        {
            Start();
            Store(1, 150);
            pos.OpenPaymentScreen(1);
            pos.PrintCheque(1);
            Assert.NotEqual(500m, Balance);
            // Deleting an order that was already printed returns the sale, which brings the
            // balance back to its starting 500.
            pos.DeleteOrder(1);
            Assert.Equal(500m, Balance);
        }

        [Fact]
        public void Storage_IsReadBackByTheNextInstance()
        {
            Start();
            Store(1, 150);
            // The second Start reuses data.json, because only the test constructor deletes it. The
            // new instance therefore reads back the stored 150.
            Start();
            pos.OpenPaymentScreen(1);
            Assert.Equal(150m, BralaNoSum(1));
        }
    }
}
