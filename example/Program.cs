// The POS's part, played by the in-memory POS stand-in: it creates the plug-in and lets a person press its
// buttons and raise its notifications by typed commands. Usage: Example.exe restaurant.json
using System;
using System.Globalization;
using System.Linq;
using Resto.Front.Api;

namespace Example
{
    /// <summary>
    /// Run takes one command line at a time until the loop in Main ends, and Main owns the only
    /// InMemoryPos, which serves as the operations, notifications and log of PluginContext at once.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// This text is printed at start, after every command that fails, and for any first word
        /// that Run does not know.
        /// </summary>
        const string Help = "Команды: plugins <кнопка> | button <заказ> <кнопка> | edit <заказ> | close | " +
                            "add <заказ> <товар> <количество> | unpay <заказ> <тип оплаты> | pay <заказ> | " +
                            "print <заказ> | delete <заказ> | show <заказ> | quit";

        static void Main(string[] args)
        {
            // The first argument, when given, names the restaurant file, otherwise restaurant.json
            // is read from the working directory; the POS's dialogs get the same console reader as
            // the command loop.
            var pos = new InMemoryPos(args.Length > 0 ? args[0] : "restaurant.json", Console.In, Console.Out);
            // All three services are set before the plug-in is constructed, so whatever the
            // plug-in reaches through PluginContext while it is being built is already in place.
            PluginContext.Operations = pos;
            PluginContext.Notifications = pos;
            PluginContext.Log = pos;

            // The POS's licence check on [PluginLicenseModuleId] lies before this point.
            IFrontPlugin plugin = null;
            try
            {
                plugin = new Resto.Front.Api.AlvaBex.AlvaBex();
            }
            catch (Exception e)
            {
                Console.WriteLine("Плагин запущен без WPF (экраны BralaNo недоступны): " + e.Message);
                // Subscribers yields each handler's Target, so the plug-in is found here only if
                // its constructor subscribed one of its own instance methods to ScreenChanged
                // before throwing; otherwise plugin stays null and the Dispose below is skipped.
                plugin = pos.ScreenChanged.Subscribers.OfType<IFrontPlugin>().FirstOrDefault();
            }

            Console.WriteLine(Help);
            string line;
            // The loop ends at end of input, when ReadLine gives null, or on a line that is "quit"
            // once surrounding spaces are trimmed.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // Repeated spaces give no empty words; a blank line gives an empty array, which
                // Run answers with the help text.
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    Run(pos, words);
                }
                catch (Exception e)
                {
                    // A failing command, such as an unknown order number or button caption, is
                    // reported and the loop goes on with the next line.
                    Console.WriteLine($"Ошибка: {e.Message}. {Help}");
                }
            }

            try
            {
                plugin?.Dispose();
            }
            catch (Exception e)
            {
                Console.WriteLine("Плагин остановлен без WPF: " + e.Message);
            }
        }

        static void Run(InMemoryPos pos, string[] words)
        {
            // Rest joins the words from index from onwards, leaving out the last less words; for
            // "add 5 Cold tea 2", Rest(2, 1) gives "Cold tea".
            string Rest(int from, int less = 0) => string.Join(" ", words.Skip(from).Take(words.Length - from - less));
            // The order number is 0 when the second word is missing or is not an integer.
            var number = words.Length > 1 && int.TryParse(words[1], out var n) ? n : 0;
            switch (words.FirstOrDefault())
            {
                case "plugins":
                    pos.PressPluginButton(Rest(1));
                    break;
                case "button":
                    pos.PressOrderButton(number, Rest(2));
                    break;
                case "edit":
                    pos.ShowScreen(number);
                    break;
                case "close":
                    pos.ShowScreen(null);
                    break;
                case "add":
                    // The quantity is the last word and is parsed with the invariant culture, so
                    // its decimal separator must be a dot, as in "1.5".
                    pos.AddProduct(number, Rest(2, 1), decimal.Parse(words.Last(), CultureInfo.InvariantCulture));
                    break;
                case "unpay":
                    pos.RemovePayment(number, Rest(2));
                    break;
                case "pay":
                    pos.OpenPaymentScreen(number);
                    break;
                case "print":
                    pos.PrintCheque(number);
                    break;
                case "delete":
                    pos.DeleteOrder(number);
                    break;
                case "show":
                    pos.ShowOrder(number);
                    break;
                default:
                    Console.WriteLine(Help);
                    break;
            }
        }
    }
}
