using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.AlvaBex
{
    /// <summary>
    /// Обработчик типа оплаты BralaNo
    /// </summary>
    public class BralaNoPaymentProcessor : IPaymentProcessor
    {
        /// <summary>
        /// Ключ платежной системы, к которой привязан тип оплаты BralaNo
        /// </summary>
        public string PaymentSystemKey => AlvaBex.PluginName;
    }
}
