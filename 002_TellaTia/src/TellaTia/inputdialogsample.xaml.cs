/*
 * Modal prompt that shows a question with a prefilled answer, selects and focuses that answer once
 * rendered, and exposes the text box content through Answer; OK sets DialogResult to true.
 */
using System.Windows;

namespace TellaTia
{
    public partial class InputDialogSample : Window
    {
        public InputDialogSample(string question, string defaultAnswer = "")
        {
            InitializeComponent();
            lblQuestion.Content = question;
            txtAnswer.Text = defaultAnswer;
        }

        private void btnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Window_ContentRendered(object sender, System.EventArgs e)
        {
            txtAnswer.SelectAll();
            txtAnswer.Focus();
        }

        public string Answer
        {
            get { return txtAnswer.Text; }
        }
    }
}
