// Stand-in of the BralaNo bonus service (the real one can't be had here): a small working replacement on
// HttpListener, written from the plug-in's calls. Its state is in memory. Its own rules:
//  - the goods' total is the sum of price times quantity;
//  - a coupon takes its discount (a sum) off the total, at most the total; an unknown coupon is an error;
//  - at most half of what remains after the coupon, and at most the balance, may be paid with points
//    (maxMarkCanSpend); notZeroSpend writes off the sum asked, at most that, or all of it when none is asked
//    (calculateToSpendMark);
//  - a tenth of what is paid in money, rounded down, is accrued;
//  - a sale's sum is what the BralaNo payment line paid: the coupon of the client's last calculation first,
//    the rest in points, at most the balance; a return reverses its sale.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BralaNoServer
{
    public class BralaNoService : IDisposable
    {
        public class Customer
        {
            public string id { get; set; }
            public string customerFIO { get; set; }
            public string phone { get; set; }
            public string cardNumber { get; set; }
            public decimal balance { get; set; }
            public bool usePassword { get; set; }
        }

        public class Data
        {
            public List<Customer> customers { get; set; } = new List<Customer>();
            public Dictionary<string, decimal> coupons { get; set; } = new Dictionary<string, decimal>();
            public bool smsVerification { get; set; }
        }

        class Error : Exception
        {
            public Error(int status, string message, string type = "BralaNoException") : base(message)
            {
                Status = status;
                Type = type;
            }

            public int Status { get; }
            public string Type { get; }
        }

        class Sale
        {
            public Customer customer;
            public decimal spent;
            public decimal accrued;
        }

        readonly HttpListener listener = new HttpListener();
        readonly string key;
        readonly TextWriter log;
        readonly Random random = new Random();
        readonly Dictionary<string, string> codes = new Dictionary<string, string>();
        readonly Dictionary<string, decimal> lastCoupon = new Dictionary<string, decimal>();
        readonly Dictionary<string, Sale> sales = new Dictionary<string, Sale>();
        string loadStatus = "Меню не загружалось";

        public BralaNoService(string key, Data data, int port, TextWriter log)
        {
            this.key = key;
            this.log = log;
            State = data ?? new Data();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public Data State { get; }
        public JObject Menu { get; private set; }

        public static Data Load(string file) => JsonConvert.DeserializeObject<Data>(File.ReadAllText(file));

        public void Dispose() => listener.Close();

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                var path = context.Request.Url.AbsolutePath.Trim('/');
                var status = 200;
                object reply;
                try
                {
                    var body = JObject.Parse(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd());
                    if (path != "iiko/activateApiKey" && context.Request.Headers["BM-ApiKey"] != key)
                        throw new Error(401, "Неверный ключ API", "AuthException");
                    lock (State)
                        reply = Handle(path, body);
                }
                catch (Error e)
                {
                    status = e.Status;
                    reply = new { status = "error", message = e.Message, type = e.Type };
                }
                catch (Exception e)
                {
                    status = 400;
                    reply = new { status = "error", message = e.Message, type = e.GetType().Name };
                }
                log.WriteLine($"{path}: {status} {JsonConvert.SerializeObject(reply)}");
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        object Handle(string path, JObject body)
        {
            switch (path)
            {
                case "iiko/activateApiKey":
                    if ((string)body["api_key"] != key)
                        throw new Error(403, "Ключ активации не найден", "ActivationException");
                    log.WriteLine($"Касса {body["cashbox"]?["title"]} магазина {body["store"]?["title"]} активирована");
                    return new { status = "ok" };
                case "iiko/search":
                    var text = (string)body["search"] ?? "";
                    return new
                    {
                        status = "ok",
                        searchers = State.customers.Where(a => new[] { a.customerFIO, a.phone, a.cardNumber }
                                .Any(f => f?.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0))
                            .Select(a => new { a.id, a.customerFIO, a.phone, a.cardNumber })
                    };
                case "iiko/sendSmsCode":
                    var code = random.Next(1000, 10000).ToString();
                    codes[(string)body["phone"]] = code;
                    log.WriteLine($"СМС на {body["phone"]}: код {code}");
                    return new { status = "ok", code };
                case "iiko/registerCustomer":
                    return Register((JObject)body["data"], (string)body["code"]);
                case "iiko/getTransactionParameters":
                    return Calculate(Find(body), Total(body), (string)body["coupon"], (decimal?)body["sum"] ?? 0);
                case "iiko/setSellDocument":
                    return Sell(Find(body), Total(body), (decimal?)body["sum"] ?? 0, (string)body["document_id"]);
                case "iiko/setReturnSellDocument":
                    var id = (string)body["original_document_id"];
                    if (id == null || !sales.TryGetValue(id, out var sale))
                        throw new Error(404, $"Документ продажи {id} не найден");
                    sale.customer.balance += sale.spent - sale.accrued;
                    sales.Remove(id);
                    log.WriteLine($"Возврат {id}: баланс клиента {sale.customer.id} {sale.customer.balance}");
                    return new { status = "ok" };
                case "iiko/linkCard":
                    var customer = Find(body);
                    var card = (string)body["text"];
                    if (State.customers.Any(a => a != customer && a.cardNumber == card))
                        throw new Error(400, $"Карта {card} привязана к другому клиенту");
                    customer.cardNumber = card;
                    return new { status = "ok" };
                case "iiko/sendSmsLinkToCard":
                    log.WriteLine($"СМС на {Find(body).phone}: ссылка на карту");
                    return new { status = "ok" };
                case "iiko/sendSmsPasswordRecovery":
                    log.WriteLine($"СМС на {Find(body).phone}: восстановление пароля");
                    return new { status = "ok" };
                case "position_load_iiko/loadPositions":
                    Menu = body;
                    var groups = body.Descendants().OfType<JProperty>().Count(a => a.Name == "groupId");
                    var items = body.Descendants().OfType<JProperty>().Count(a => a.Name == "externalUnitId");
                    loadStatus = $"Загружено групп: {groups}, товаров: {items}";
                    return new { status = loadStatus };
                case "position_load_iiko/getLoadStatus":
                    return new { status = loadStatus };
                default:
                    throw new Error(404, "Неизвестный метод " + path);
            }
        }

        Customer Find(JObject body) =>
            State.customers.FirstOrDefault(a => a.id == (string)body["client"])
            ?? throw new Error(404, $"Клиент {body["client"]} не найден");

        static decimal Total(JObject body) =>
            body["goods"]?.Sum(a => (decimal)a["price"] * (decimal)a["quantity"]) ?? 0;

        object Register(JObject data, string code)
        {
            var phone = (string)data["login"];
            if (code == null)
                throw new Error(400, "Нужно подтвердить телефон кодом из СМС. Отправить код?", "NeedSmsVerificationException");
            if (!codes.TryGetValue(phone, out var sent) || sent != code)
                throw new Error(400, "Неверный код из СМС");
            if (State.customers.Any(a => a.phone == phone))
                throw new Error(400, $"Клиент с телефоном {phone} уже зарегистрирован");
            State.customers.Add(new Customer
            {
                id = (State.customers.Count + 1).ToString(),
                customerFIO = string.Join(" ", new[] { data["surname"], data["name"], data["patronymic"] }
                    .Select(a => (string)a).Where(a => !string.IsNullOrEmpty(a))),
                phone = phone
            });
            return new { status = "ok" };
        }

        object Calculate(Customer customer, decimal total, string coupon, decimal sum)
        {
            var discount = 0m;
            if (coupon != null && !State.coupons.TryGetValue(coupon, out discount))
                throw new Error(400, $"Купон {coupon} не найден");
            discount = Math.Min(discount, total);
            lastCoupon[customer.id] = discount;
            var max = Math.Min(customer.balance, Math.Floor((total - discount) / 2));
            var spend = sum > 0 ? Math.Min(sum, max) : max;
            return new
            {
                status = "ok",
                maxMarkCanSpend = max,
                calculateToSpendMark = spend,
                smsVerificationMarkSpend = State.smsVerification,
                customerIsUsePassword = customer.usePassword,
                customerCard = customer.cardNumber,
                zeroSpend = Variant(customer, total, discount, 0),
                notZeroSpend = Variant(customer, total, discount, spend)
            };
        }

        static object Variant(Customer customer, decimal total, decimal discount, decimal spend)
        {
            var cash = total - discount - spend;
            var accrual = Math.Floor(cash / 10);
            var balance = customer.balance - spend + accrual;
            return new
            {
                totalDiscount = discount + spend,
                resultCash = new[] { $"К оплате деньгами: {cash}", $"Скидка по купону: {discount}" },
                resultMark = new[] { $"Списание баллов: {spend}", $"Начисление баллов: {accrual}" },
                cashierMassages = new[] { $"Баланс клиента: {customer.balance}" },
                print = new[]
                {
                    new
                    {
                        text = new[] { "Бонусная программа BralaNo", $"Списано баллов: {spend}", $"Начислено баллов: {accrual}", $"Баланс: {balance}" },
                        qrCode = "BRALANO:" + customer.id
                    }
                }
            };
        }

        object Sell(Customer customer, decimal total, decimal sum, string documentId)
        {
            lastCoupon.TryGetValue(customer.id, out var discount);
            var spent = Math.Min(Math.Max(sum - discount, 0), customer.balance);
            var accrued = Math.Floor((total - sum) / 10);
            customer.balance += accrued - spent;
            sales[documentId] = new Sale { customer = customer, spent = spent, accrued = accrued };
            log.WriteLine($"Продажа {documentId}: списано {spent}, начислено {accrued}, баланс клиента {customer.id} {customer.balance}");
            return new { status = "ok" };
        }
    }
}
