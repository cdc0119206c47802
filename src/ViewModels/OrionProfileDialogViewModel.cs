/*
 * Holds the editable fields of a profile dialog and raises PropertyChanged on every set so bound
 * views refresh. The constructor fills the fields from an existing OrionProfile, or sets defaults
 * when none is given. ToOrionProfile writes the fields back, either into the profile passed in or
 * into a new one. It keeps the Base64 form of Account and Password only when that original was
 * already stored that way.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;

namespace RemedyGate.ViewModels
{
    public class OrionProfileDialogViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName lets each setter call this with no argument and still report its own
        /// property name, for example "Account".
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private string _characterName;
        public string CharacterName
        {
            get => _characterName;
            set { _characterName = value; OnPropertyChanged(); }
        }

        private string _address;
        public string Address
        {
            get => _address;
            set { _address = value; OnPropertyChanged(); }
        }

        private string _account;
        public string Account
        {
            get => _account;
            set { _account = value; OnPropertyChanged(); }
        }

        private string _password;
        public string Password
        {
            get => _password;
            set { _password = value; OnPropertyChanged(); }
        }

        private bool _optionAutoLogin;
        public bool OptionAutoLogin
        {
            get => _optionAutoLogin;
            set { _optionAutoLogin = value; OnPropertyChanged(); }
        }

        private bool _optionSavePassword;
        public bool OptionSavePassword
        {
            get => _optionSavePassword;
            set { _optionSavePassword = value; OnPropertyChanged(); }
        }

        private bool _isNewProfile;
        public bool IsNewProfile
        {
            get => _isNewProfile;
            set { _isNewProfile = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Starts true so that a dialog built before any profile is loaded allows editing the
        /// password.
        /// </summary>
        private bool _canEditPassword = true;
        public bool CanEditPassword
        {
            get => _canEditPassword;
            set { _canEditPassword = value; OnPropertyChanged(); }
        }

        private string _title;
        public string Title
        {
            get => _title;
            set { _title = value; OnPropertyChanged(); }
        }

        private string _serverPath;
        public string ServerPath
        {
            get => _serverPath;
            set { _serverPath = value; OnPropertyChanged(); }
        }

        private string _serverType;
        public string ServerType
        {
            get => _serverType;
            set { _serverType = value; OnPropertyChanged(); }
        }

        private bool _isEncrypted;
        public bool IsEncrypted
        {
            get => _isEncrypted;
            set { _isEncrypted = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Every argument is optional, so a call with none opens a blank dialog for a new profile
        /// with a null Title.
        /// </summary>
        public OrionProfileDialogViewModel(Models.OrionProfile profile = null, string title = null, string serverPath = null, string serverType = null)
        {
            Title = title;
            ServerPath = serverPath;
            ServerType = serverType;

            if (profile != null)
            {
                CharacterName = profile.CharacterName;
                Address = profile.Address;
                IsEncrypted = profile.Base64Encrypted;
                Account = profile.DisplayAccount;
                Password = profile.DisplayPassword;

                OptionAutoLogin = profile.OptionAutoLogin;
                OptionSavePassword = profile.OptionSavePassword;
                IsNewProfile = false; // Editing existing
                // An encoded profile is editable only if it can be decrypted. Base64Encrypted true
                // with CanDecrypt false gives false, while a plain profile is always editable.
                CanEditPassword = !profile.Base64Encrypted || profile.CanDecrypt;
            }
            else
            {
                // These assignments match the field defaults except for IsNewProfile. They still
                // run so that each change is reported through PropertyChanged.
                IsNewProfile = true;
                OptionAutoLogin = false;
                OptionSavePassword = false;
                IsEncrypted = false;
                CanEditPassword = true;
            }
        }

        public Models.OrionProfile ToOrionProfile(Models.OrionProfile original = null)
        {
            // When an original is given, it is changed in place and returned, so the caller's
            // object itself is updated. The null-coalescing defaults below therefore only take
            // effect for a new profile.
            var profile = original ?? new Models.OrionProfile();
            profile.CharacterName = CharacterName;
            profile.Address = Address;
            profile.OptionAutoLogin = OptionAutoLogin;
            profile.OptionSavePassword = OptionSavePassword;
            
            // Defaults for fields not in dialog
            profile.ServerType = original?.ServerType ?? "Default";
            // An edited original keeps its own values; a new profile gets the defaults.
            profile.UseProxy = original?.UseProxy ?? false;
            // For an original, these lines reassign each field its current value. For a new
            // profile, they set an empty proxy name and turn all options off.
            profile.ProxyName = original?.ProxyName ?? "";
            profile.OptionFastLogin = original?.OptionFastLogin ?? false;
            profile.OptionRunUoam = original?.OptionRunUoam ?? false;
            profile.OptionEnableLogger = original?.OptionEnableLogger ?? false;
            profile.OptionHighPerformance = original?.OptionHighPerformance ?? false;
            profile.IsSelected = original?.IsSelected ?? false;

            // Logic for Account and Password encryption
            if (original != null && original.Base64Encrypted)
            {
                // Keep encryption if original was encrypted
                profile.Base64Encrypted = true;
                // The text is turned into UTF-8 bytes and then into Base64, so "ab" is stored as
                // "YWI=". GetBytes throws ArgumentNullException if Account or Password is null.
                profile.Account = Convert.ToBase64String(Encoding.UTF8.GetBytes(Account));
                profile.Password = Convert.ToBase64String(Encoding.UTF8.GetBytes(Password));
            }
            else
            {
                // New profiles and originals that were stored plain stay plain, with Account and
                // Password copied as they were typed.
                profile.Base64Encrypted = false;
                profile.Account = Account;
                profile.Password = Password;
            }

            // The result is the same instance as the original when one was passed, and a new
            // instance otherwise.
            return profile;
        }
    }
}
