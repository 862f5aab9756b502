// Stand-in for Yahoo.Shared.LoginTokenGenerator of the outside library Yahoo.Shared: turns the session cookies
// into a URL-safe login token (here: their Base64 form, escaped), announced through PropertyChanged("Token").
using System;
using System.ComponentModel;
using System.Text;

namespace Yahoo.Shared
{
    public class LoginTokenGenerator : INotifyPropertyChanged, IDisposable
    {
        string _token = string.Empty;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The cookies as "Y=...\u0001T=..."; empty at logoff.</summary>
        public string Cookies
        {
            set
            {
                string token = string.IsNullOrEmpty(value) ? string.Empty : Uri.EscapeDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(value)));
                if (token == _token)
                    return;
                _token = token;
                PropertyChangedEventHandler h = PropertyChanged;
                if (h != null) h(this, new PropertyChangedEventArgs("Token"));
            }
        }

        public string Token { get { return _token; } }

        public void Dispose()
        {
            PropertyChanged = null;
            _token = string.Empty;
        }
    }
}
