using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.AlvaBex.Properties;

namespace Resto.Front.Api.AlvaBex
{
    /// <summary>
    /// Библиотека, обеспечивающая работу плагина бонусной программы "BralaNo" с сервером "iiko.face".
    /// </summary>
    public class BralaNo
    {
        /// <summary>
        /// Проверка соединения между плагином и iiko.face.
        /// </summary>
        /// <param name="api_key">Ключ, полученный на странице настройки плагина в мерчанте "iiko.face".</param>
        /// <param name="error">Сообщение об ошибке в случае неудачной проверки соединения.</param>
        /// <returns>Информация о соединении между плагином и iiko.face.</returns>
        public static Resto.Front.Api.AlvaBex.Response Activate(string api_key, out string error)
        {
            // Registers this terminal with the service. The store and cashbox ids sent here are
            // the ones later repeated in the BM-StoreId and BM-CashBoxId headers of every request.
            string json = BralaNo.Send(new
            {
                api_key = api_key,
                store = new
                {
                    id = PluginContext.Operations.GetHostRestaurant().DepartmentId.ToString() + "_" + PluginContext.Operations.GetHostTerminalsGroup().Id,
                    title = PluginContext.Operations.GetHostRestaurant().Name + " (" + PluginContext.Operations.GetHostTerminalsGroup().Name + ")"
                },
                cashbox = new
                {
                    id = PluginContext.Operations.GetHostTerminalPointsOfSale()[0].Id.ToString(),
                    title = PluginContext.Operations.GetHostTerminalPointsOfSale()[0].Name
                }
            }, "POST", "iiko/activateApiKey", out error);
            return JsonConvert.DeserializeObject<Resto.Front.Api.AlvaBex.Response>(json);

        }

        /// <summary>
        /// Поиск клиента по любому полю из списка всех полей, принадлежащего клиенту BralaNo.
        /// </summary>
        /// <param name="search">Выражение, по которому производится поиск клиента.</param>
        /// <param name="error">Сообщение об ошибке, возникшей во время поиска клиента.</param>
        /// <returns>Информация о всех найденных клиентах BralaNo, подходящих под выражение для поиска.</returns>
        public static Resto.Front.Api.AlvaBex.SearchResponse Search(string search, out string error)
        {
            // The search text is passed unchanged, and the server decides which customer fields it
            // matches.
            string json = BralaNo.Send(new
            {
                search = search
            }, "POST", "iiko/search", out error);
            return JsonConvert.DeserializeObject<Resto.Front.Api.AlvaBex.SearchResponse>(json);
        }

        /// <summary>
        /// Регистрация или редактирование клиента в BralaNo.
        /// </summary>
        /// <param name="data">Данные о регистрации.</param>
        /// <param name="error">Сообщение об ошибке, возникшей во время регистрации.</param>
        /// <returns>Результат регистрации.</returns>
        internal static Resto.Front.Api.AlvaBex.Response Register(BralaNoRegisterData data, out string error, string code = null)
        {
            // When code is null it is left out of the request entirely, rather than sent as null.
            string json = BralaNo.Send(new
            {
                data = data,
                code = code
            }, "POST", "iiko/registerCustomer", out error);
            return JsonConvert.DeserializeObject<Resto.Front.Api.AlvaBex.Response>(json);
        }

        /// <summary>
        /// Информация о возможности начисления и списания бонусов.
        /// </summary>
        /// <param name="client">ID клиента.</param>
        /// <param name="positions">Список позиций в документе продажи.</param>
        /// <param name="couponNumber">Номер купона.</param>
        /// <param name="amount">Сумма позиций в документе продажи.</param>
        /// <param name="error">Сообщение об ошибке в случае неуспешного получения информации о возможности начисления и списания бонусов.</param>
        /// <returns>Возможность начисления и списания бонусов.</returns>
        [Obsolete]
        public static Resto.Front.Api.AlvaBex.TransactionInfo TransactionInfo(Resto.Front.Api.AlvaBex.Customer client, List<Resto.Front.Api.AlvaBex.Position> positions, string couponNumber, Decimal amount, out string error)
        {
            // The coupon and goods are passed as they are. A null coupon is omitted from the
            // request.
            string json = BralaNo.Send(new
            {
                client = client.id,
                walletId = 1,
                goods = positions,
                coupon = couponNumber,
                sum = amount
            }, "POST", "iiko/getTransactionParameters", out error);
            return JsonConvert.DeserializeObject<Resto.Front.Api.AlvaBex.TransactionInfo>(json);
        }

        /// <summary>
        /// Отправка продажи в BralaNo.
        /// </summary>
        /// <param name="positions">Список позиций в документе продажи.</param>
        /// <param name="client">ID клиента.</param>
        /// <param name="sum">Сумма документа продажи.</param>
        /// <param name="document_id">ID документа продажи в iiko.</param>
        /// <param name="number">Номер документа продажи в iiko.</param>
        /// <param name="openTime">Время открытия документа продажи.</param>
        /// <param name="error">Сообщение об ошибке в случае неудачной отправки продажи.</param>
        /// <returns>Результат отправки продажи.</returns>
        internal static BralaNo.Response Submit(List<Resto.Front.Api.AlvaBex.Position> positions, string client, Decimal? sum, string document_id, string number, DateTime openTime, out string error)
        {
            // A missing sum is sent as 0, because GetValueOrDefault is called here and the field
            // is therefore never dropped by the null-skipping serializer setting.
            string json = BralaNo.Send(new
            {
                client = client,
                goods = positions,
                sum = sum.GetValueOrDefault(),
                document_id = document_id,
                number = number,
                openTime = openTime.ToString("yyyy-MM-dd HH:mm:ss")
            }, "POST", "iiko/setSellDocument", out error);
            return JsonConvert.DeserializeObject<BralaNo.Response>(json);
        }

        /// <summary>
        /// Common transport for every call: posts the request as JSON and returns the raw response
        /// text. When the server answers with an error status and a JSON body, that body is still
        /// returned, so callers deserialize an error reply into their usual result type and can
        /// read success and message from it.
        /// </summary>
        private static string Send(object request, string method, string path, out string error)
        {
            try
            {
                // Null fields are left out of the JSON rather than sent as null, so an optional
                // value such as the registration code is simply absent when it is not given.
                string body = JsonConvert.SerializeObject(request, new JsonSerializerSettings()
                {
                    NullValueHandling = NullValueHandling.Ignore
                });
                string url = Settings.Default.server.TrimEnd('/') + "/" + path.TrimStart('/');
                System.Net.WebClient webClient = new System.Net.WebClient();
                webClient.Headers.Add("Content-Type", "application/json");
                // The key header is added only once a key is saved. Activation works without it
                // because it passes the key in the body.
                if (!string.IsNullOrEmpty(Settings.Default.api_key))
                    webClient.Headers.Add("BM-ApiKey", Settings.Default.api_key);
                // This store id must be built the same way as the id sent on activation:
                // department id, an underscore, then the terminal group id.
                webClient.Headers.Add("BM-StoreId", PluginContext.Operations.GetHostRestaurant().DepartmentId.ToString() + "_" + PluginContext.Operations.GetHostTerminalsGroup().Id);
                // Only the first point of sale of the terminal is used, the same one reported on
                // activation.
                webClient.Headers.Add("BM-CashBoxId", PluginContext.Operations.GetHostTerminalPointsOfSale()[0].Id.ToString());
                // UTF-8 is set so that Cyrillic names of goods and customers are sent and read
                // correctly.
                webClient.Encoding = System.Text.Encoding.UTF8;
                PluginContext.Log.Info(url);
                // The activation request carries the key in its body, so that body is written to
                // the log as a placeholder instead of the real content.
                PluginContext.Log.Info(path.TrimStart('/') == "iiko/activateApiKey" ? "<hidden>" : body);
                string reply = webClient.UploadString(url, method, body);
                // The full server reply is logged on success. Error replies are logged in the
                // catch branch instead.
                PluginContext.Log.Info(reply);
                // A null error means the HTTP exchange succeeded. The server may still report
                // success false in the body.
                error = null;
                return reply;
            }
            catch (System.Net.WebException ex)
            {
                // An error status from the server arrives as a WebException that carries the
                // reply. Only when there is no reply at all (for example, no connection) is the
                // response null and this falls through to the generic branch below.
                Stream responseStream = ex.Response?.GetResponseStream();
                if (responseStream != null)
                {
                    string reply = new StreamReader(responseStream).ReadToEnd();
                    PluginContext.Log.Info(reply);
                    BralaNo.Response response;
                    try
                    {
                        response = JsonConvert.DeserializeObject<BralaNo.Response>(reply);
                    }
                    catch (JsonException)
                    {
                        // A reply that is not JSON, such as an HTML page, becomes the error text,
                        // and the caller receives an empty reply, which it reads as null.
                        error = reply;
                        return String.Empty;
                    }
                    // A readable message from a JSON error reply is preferred. When the reply has
                    // no message, the whole raw body becomes the error text, or the exception text
                    // when the body is empty.
                    if (!string.IsNullOrEmpty(response?.message))
                    {
                        error = response.message;
                    }
                    else
                    {
                        error = String.IsNullOrEmpty(reply) ? ex.Message : reply;
                    }
                    // The error body is returned rather than null, so the caller's deserialization
                    // still yields an object, usually with success false.
                    return reply;
                }
                // With no server reply there is nothing to parse. The operator gets a message on
                // the terminal, and the caller receives an empty reply, which it reads as null,
                // with the exception text in error.
                error = ex.Message;
                PluginContext.Operations.AddErrorMessage("Ошибка сервера: " + ex.Message, AlvaBex.PluginName);
                PluginContext.Log.Error(ex.ToString());
                return String.Empty;

            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                error = ex.Message;
                return String.Empty;

            }
        }

        /// <summary>
        /// Загрузка данных в BralaNo.
        /// </summary>
        /// <param name="data">Категории и товары, загружаемые в BralaNo.</param>
        /// <param name="error">Сообщение об ошибке в случае, если загрузка в BralaNo завершилась неудачей.</param>
        /// <returns>Информация о ходе загрузки в BralaNo.</returns>
        internal static BralaNo.Response LoadData(Resto.Front.Api.AlvaBex.MenuGroup data, out string error)
        {
            // The menu tree is posted as it is, with nested groups and items, to a different path
            // prefix from the other calls.
            string json = BralaNo.Send(data, "POST", "position_load_iiko/loadPositions", out error);
            // The reply is read as SmsResponse so that the status field is filled. Callers must
            // cast the Response to SmsResponse to reach it.
            return JsonConvert.DeserializeObject<BralaNo.SmsResponse>(json);
        }

        /// <summary>
        /// Отправка возврата в BralaNo.
        /// </summary>
        /// <param name="positions">Список позиций в документе возврата.</param>
        /// <param name="client">ID клиента.</param>
        /// <param name="original_document_id">ID исходного документа продажи, после которого создается возврат, в iiko.</param>
        /// <param name="document_id">ID документа возврата в iiko.</param>
        /// <param name="number">Номер документа возврата в iiko.</param>
        /// <param name="openTime">Время открытия документа возврата.</param>
        /// <param name="error">Сообщение об ошибке в случае неудачной отправки документа возврата.</param>
        /// <returns>Результат отправки возврата.</returns>
        internal static BralaNo.Response Return(List<Resto.Front.Api.AlvaBex.Position> positions, string client, string original_document_id, string document_id, string number, DateTime openTime, out string error)
        {
            // The wallet is always sent as 1 here, as in GetTransactionInfo. Submit sends no
            // wallet at all.
            string json = BralaNo.Send(new
            {
                client = client,
                walletId = 1,
                goods = positions,
                original_document_id = original_document_id,
                document_id = document_id,
                number = number,
                openTime = openTime.ToString("yyyy-MM-dd HH:mm:ss")
            }, "POST", "iiko/setReturnSellDocument", out error);
            return JsonConvert.DeserializeObject<BralaNo.Response>(json);
        }

        /// <summary>
        /// Привязка карты к клиенту.
        /// </summary>
        /// <param name="client">ID клиента.</param>
        /// <param name="text">Техническая последовательность цифр, ассоциирующая карту с клиентом.</param>
        /// <param name="error">Сообщение об ошибке в случае, если привязка не была осуществлена.</param>
        /// <returns>Статус привязки карты к клиенту в iiko.</returns>
        internal static BralaNo.Response LinkCard(Resto.Front.Api.AlvaBex.Customer client, string text, out string error)
        {
            // Only the customer id and the text are sent. Other customer fields are ignored here.
            string json = BralaNo.Send(new
            {
                client = client.id,
                text = text
            }, "POST", "iiko/linkCard", out error);
            return JsonConvert.DeserializeObject<BralaNo.Response>(json);
        }

        /// <summary>
        /// Отправка ссылки на привязку карты к клиенту.
        /// </summary>
        /// <param name="client">ID клиента.</param>
        /// <param name="error">Сообщение об ошибке в случае, если ссылка не была отправлена.</param>
        /// <returns>Статус отправки ссылки на привязку карты к клиенту.</returns>
        internal static BralaNo.Response SendLink(Resto.Front.Api.AlvaBex.Customer client, out string error)
        {
            string json = BralaNo.Send(new
            {
                client = client.id
            }, "POST", "iiko/sendSmsLinkToCard", out error);
            return JsonConvert.DeserializeObject<BralaNo.Response>(json);
        }

        /// <summary>
        /// Отправка кода верификации клиенту под переданному ему номеру.
        /// </summary>
        /// <param name="phone">Телефон клиента.</param>
        /// <param name="error">Сообщение об ошибке в случае, если код не был отправлен.</param>
        /// <returns>Результат отправки кода.</returns>
        internal static Resto.Front.Api.AlvaBex.SmsResponse SendVerification(string phone, out string error)
        {
            // The returned SmsResponse carries the code field, so the caller can compare it with
            // what the customer enters.
            string json = BralaNo.Send(new
            {
                phone = phone
            }, "POST", "iiko/sendSmsCode", out error);
            return JsonConvert.DeserializeObject<Resto.Front.Api.AlvaBex.SmsResponse>(json);
        }

        /// <summary>
        /// Отправка клиенту ссылки для восстановления пароля.
        /// </summary>
        /// <param name="client">ID клиента.</param>
        /// <param name="error">Сообщение об ошибке в случае неудачной отправки ссылки для восстановления пароля.</param>
        /// <returns>Статус отправки клиенту ссылки для восстановления пароля.</returns>
        internal static BralaNo.Response SendPassword(Resto.Front.Api.AlvaBex.Customer client, out string error)
        {
            string json = BralaNo.Send(new
            {
                client = client.id
            }, "POST", "iiko/sendSmsPasswordRecovery", out error);
            return JsonConvert.DeserializeObject<BralaNo.Response>(json);
        }

        /// <summary>
        /// Получение статуса загрузки в BralaNo.
        /// </summary>
        /// <param name="error">Сообщение об ошибке в случае неудачного получения статуса загрузки.</param>
        /// <returns>Статус загрузки в BralaNo.</returns>
        public static BralaNo.Response GetLoadStatus(out string error)
        {
            // The empty anonymous object is sent as "{}", because this call needs no parameters.
            string json = BralaNo.Send(new
            {
            }, "POST", "position_load_iiko/getLoadStatus", out error);
            // Read as SmsResponse for the same reason as in LoadData, so that status is available
            // after a cast.
            return JsonConvert.DeserializeObject<BralaNo.SmsResponse>(json);

        }

        /// <summary>
        /// Информация о соединении между плагином и iiko.face.
        /// </summary>
        public class Response
        {
            /// <summary>
            /// Результат успешного соединения между плагином и iiko.face.
            /// </summary>
            public bool success;

            /// <summary>
            /// Сообщение сервера.
            /// </summary>
            public string message;
        }

        /// <summary>
        /// Информация о соединении между плагином и iiko.face, получаемая в связи с отправкой СМС-сообщения.
        /// </summary>
        public class SmsResponse : BralaNo.Response
        {
            /// <summary>
            /// Код подтверждения, использующийся для успешной отправки СМС-сообщения.
            /// </summary>
            public string code;

            /// <summary>
            /// Статус загрузки.
            /// </summary>
            public string status;
        }

        /// <summary>
        /// Информация о клиентах системы BralaNo, полученная при поиске.
        /// </summary>
        public class SearchResponse
        {
            /// <summary>
            /// Список клиентов, полученный при поиске.
            /// </summary>
            public List<BralaNo.Customer> results;

            /// <summary>
            /// Результат выполнения операции поиска.
            /// </summary>
            public bool success;

            /// <summary>
            /// Сообщение сервера.
            /// </summary>
            public string message;
        }

        /// <summary>
        /// Единица товара в документе продажи. 
        /// </summary>
        public class Position
        {
            /// <summary>
            /// Идентификатор единицы товара в документе продажи в iiko.
            /// </summary>
            public string documentItemId;

            /// <summary>
            /// Идентификатор товара в iiko.
            /// </summary>
            public string id;

            /// <summary>
            /// Наименование товара в iiko.
            /// </summary>
            public string title;

            /// <summary>
            /// Розничная цена товара.
            /// </summary>
            public Decimal price;

            /// <summary>
            /// Количество данных товаров в документе продажи.
            /// </summary>
            public Decimal quantity;

            /// <summary>
            /// Сумма позиции.
            /// </summary>
            public Decimal sum;

            /// <summary>
            /// Группа товаров в iiko.
            /// </summary>
            public BralaNo.MenuGroup group;
        }

        /// <summary>
        /// Категория(группа) товаров.
        /// </summary>
        public class MenuGroup
        {
            /// <summary>
            /// Наименование товарной категории.
            /// </summary>
            public string title;

            /// <summary>
            /// ID категории в системе iiko.
            /// </summary>
            public string id;

            /// <summary>
            /// Категории товаров, находящиеся в данной категории.
            /// </summary>
            public List<BralaNo.MenuGroup> groups;

            /// <summary>
            /// Позиции, находящиеся в данной категории.
            /// </summary>
            public List<BralaNo.Position> items;
        }

        /// <summary>
        /// Данные клиента BralaNo.
        /// </summary>
        public class Customer
        {
            /// <summary>
            /// Имя клиента.
            /// </summary>
            public string name;

            /// <summary>
            /// Email клиента.
            /// </summary>
            public string email;

            /// <summary>
            /// Фамилия клиента.
            /// </summary>
            public string fam;

            /// <summary>
            /// Телефон клиента.
            /// </summary>
            public string phone;

            /// <summary>
            /// Отчество клиента.
            /// </summary>
            public string otch;

            /// <summary>
            /// Номер карты клиента BralaNo.
            /// </summary>
            public string pin;

            /// <summary>
            /// Уникальный ID клиента.
            /// </summary>
            public string id;
        }

        /// <summary>
        /// Информация о возможности начисления и списания бонусов.
        /// </summary>
        public class TransactionParameters
        {
            /// <summary>
            /// Возможность начисления и списания бонусов:
            /// true: начисление и списание доступно;
            /// false: начисление и списание недоступно.
            /// </summary>
            public bool success;

            /// <summary>
            /// Сообщение сервера.
            /// </summary>
            public string message;

            /// <summary>
            /// Максимальное количество бонусов, которое можно списать клиенту за одну покупку.
            /// </summary>
            public Decimal maxCharge;

            /// <summary>
            /// Максимальное количество бонусов, которое можно списать клиенту в зависимости от условий скидки в бонусной программе.
            /// </summary>
            public Decimal bonusMaxCharge;

            /// <summary>
            /// Информация о доступности начисления.
            /// </summary>
            public BralaNo.TransactionParameters.Deposit deposit;

            /// <summary>
            /// Информация о доступности списания.
            /// </summary>
            public BralaNo.TransactionParameters.Withdraw withdraw;

            /// <summary>
            /// Информация о доступности начисления.
            /// </summary>
            public class Deposit
            {
                /// <summary>
                /// Доступность начисления:
                /// true: начисление доступно;
                /// false: начисление недоступно.
                /// </summary>
                public bool success;

                /// <summary>
                /// Сообщение сервера.
                /// </summary>
                public string message;
            }

            /// <summary>
            /// Информация о доступности списания.
            /// </summary>
            public class Withdraw
            {
                /// <summary>
                /// Доступность списания:
                /// true: списание доступно;
                /// false: списание недоступно.
                /// </summary>
                public bool success;

                /// <summary>
                /// Сообщение сервера.
                /// </summary>
                public string message;
            }
        }
    }
}
