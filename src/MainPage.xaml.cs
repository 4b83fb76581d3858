/*
 * Counts clicks on the page's button, shows the tally in the button text and has the screen reader
 * announce that text.
 */
namespace PC.doc_Connect_Maui
{
    public partial class MainPage : ContentPage
    {
        int count = 0;

        public MainPage()
        {
            InitializeComponent();
        }

        private void OnCounterClicked(object sender, EventArgs e)
        {
            count++;

            // A count of 1 gives "Clicked 1 time", and any other count gives the plural form.
            if (count == 1)
                CounterBtn.Text = $"Clicked {count} time";
            else
                CounterBtn.Text = $"Clicked {count} times";

            SemanticScreenReader.Announce(CounterBtn.Text);
        }
    }

}
