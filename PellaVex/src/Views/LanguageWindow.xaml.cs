using System.Windows;

namespace PellaVex.Views
{
    /// <summary>
    /// Language picker (three radio buttons).
    /// Pre-selects the current language (en/cn/ko) and returns the chosen one via SelectedLang
    /// after Confirm (DialogResult=true).
    /// </summary>
    public partial class LanguageWindow : Window
    {
        public LanguageWindow(string current)
        {
            InitializeComponent();
            // Any value other than en, cn or ko falls back to en, so exactly one radio button is
            // always checked.
            SelectedLang = (current == "en" || current == "cn" || current == "ko") ? current : "en";
            En.IsChecked = SelectedLang == "en";
            Cn.IsChecked = SelectedLang == "cn";
            Ko.IsChecked = SelectedLang == "ko";
        }

        /// <summary>Chosen language after the window closes with Confirm (en/cn/ko).</summary>
        public string SelectedLang { get; private set; }

        private void OnConfirm(object sender, RoutedEventArgs e)
        {
            // Cn is tested first, then Ko, and anything else returns en.
            SelectedLang = Cn.IsChecked == true ? "cn"
                : Ko.IsChecked == true ? "ko"
                : "en";
            DialogResult = true;
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
