/*
 * Shows the text given at construction in its message element.
 */
namespace Resto.Front.Api.AlvaBex
{
    /// <summary>
    /// Сообщение кассиру
    /// </summary>
    public partial class ActionItem
    {
        public ActionItem(string msg)
        {
            InitializeComponent();
            message.Text = msg;
        }
    }
}
