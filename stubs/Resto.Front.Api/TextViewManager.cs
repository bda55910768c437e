// Stand-in of the POS's dialogs: each dialog writes its title and text, and reads its answer as one line.
// An empty line cancels the dialog.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>
    /// Answers every dialog from a text reader rather than a screen: each call writes a prompt line
    /// and takes one input line, where end of input also gives null. The OK popup never reads
    /// input, and a yes/no answer counts as yes only if it starts with "д".
    /// </summary>
    public class TextViewManager : IViewManager
    {
        readonly TextReader input;
        readonly TextWriter output;

        public TextViewManager(TextReader input, TextWriter output)
        {
            this.input = input;
            this.output = output;
        }

        string Ask(string title, string message)
        {
            output.WriteLine($"? [{title}] {message}");
            var answer = input.ReadLine();
            return string.IsNullOrEmpty(answer) ? null : answer;
        }

        public void ShowOkPopup(string title, string message) => output.WriteLine($"POPUP [{title}] {message}");

        public bool ShowYesNoPopup(string title, string message) =>
            Ask(title, message + " (да/нет)")?.StartsWith("д", StringComparison.OrdinalIgnoreCase) == true;

        public int ShowChooserPopup(string title, IReadOnlyList<string> items, int selectedIndex)
        {
            for (var i = 0; i < items.Count; i++)
                output.WriteLine($"  {i}: {items[i]}");
            var answer = Ask(title, "номер");
            return answer == null ? -1 : int.Parse(answer);
        }

        public string ShowKeyboard(string title, string initialText, bool enableLetters, int maxLength, bool isPassword, bool upperCase) =>
            Ask(title, initialText);

        public InputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings)
        {
            var answer = Ask(title, hint);
            if (answer == null)
                return null;
            if (settings.EnableBarcode)
                return new BarcodeInputDialogResult { Barcode = answer };
            if (settings.EnableCardSlider)
                return new CardInputDialogResult { Track2 = answer };
            if (settings.EnablePhone)
                return new PhoneInputDialogResult { PhoneNumber = answer };
            return new StringInputDialogResult { Result = answer };
        }

        public InputDialogResult ShowInputDialog(string title, InputDialogTypes type)
        {
            var answer = Ask(title, "число");
            return answer == null ? null : new NumberInputDialogResult { Number = decimal.Parse(answer, CultureInfo.InvariantCulture) };
        }

        public DateTime? ShowDateNumpadPopup(DateTime initialDate, string title)
        {
            var answer = Ask(title, initialDate.ToString("yyyy-MM-dd"));
            return answer == null ? (DateTime?)null : DateTime.Parse(answer, CultureInfo.InvariantCulture);
        }
    }
}
