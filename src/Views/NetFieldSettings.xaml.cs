using NetFIELDRemoteProxy.Models;
using System.Windows;

namespace NetFIELDRemoteProxy.Views
{
    /// <summary>
    /// Edits the sign-in settings of a user. OK writes the fields into that same user; Cancel
    /// changes nothing.
    /// </summary>
    public partial class NetFieldSettings : Window
    {
        private NetFieldUser user;

        public NetFieldSettings(NetFieldUser user)
        {
            InitializeComponent();

            this.user = user;
            textBoxApiPrefix.Text = user.ApiPrefix;
            textBoxUserName.Text = user.UserName;
            passwordBoxUserPassword.Password = user.UserPassword;
            checkBoxRememberPassword.IsChecked = user.RememberPassword;
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            user.ApiPrefix = textBoxApiPrefix.Text;
            user.UserName = textBoxUserName.Text;
            user.UserPassword = passwordBoxUserPassword.Password;
            user.RememberPassword = checkBoxRememberPassword.IsChecked == true;
            DialogResult = true;
        }
    }
}
