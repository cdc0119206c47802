/*
 * Holds one login profile's settings. When Base64Encrypted is set, Account and Password hold
 * Base64 text, and the Display properties return it decoded as UTF-8. Decoding falls back to the
 * stored text when the flag is off, the value is empty or the text is not valid Base64, so reading
 * a Display property never throws.
 */
using System;
using System.Text;

namespace RemedyGate.Models
{
    /// <summary>
    /// A login profile; with Base64Encrypted, Account and Password are stored as Base64 of their UTF-8 bytes
    /// </summary>
    public class OrionProfile
    {
        public string CharacterName { get; set; }

        public string Address { get; set; }

        public string Account { get; set; }

        public string Password { get; set; }

        public string ServerType { get; set; }

        public string ProxyName { get; set; }

        public bool Base64Encrypted { get; set; }

        public bool OptionAutoLogin { get; set; }

        public bool OptionSavePassword { get; set; }

        public bool UseProxy { get; set; }

        public bool OptionFastLogin { get; set; }

        public bool OptionRunUoam { get; set; }

        public bool OptionEnableLogger { get; set; }

        public bool OptionHighPerformance { get; set; }

        public bool IsSelected { get; set; }

        public string DisplayAccount => Decode(Account);

        public string DisplayPassword => Decode(Password);

        /// <summary>
        /// Both stored values are valid Base64 (null or empty counts as valid)
        /// </summary>
        public bool CanDecrypt => TryFromBase64(Account, out _) && TryFromBase64(Password, out _);

        private string Decode(string value)
        {
            // Any value that fails to parse is shown exactly as stored, not as an error.
            if (!Base64Encrypted || string.IsNullOrEmpty(value) || !TryFromBase64(value, out byte[] bytes))
                return value;

            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Null or empty input returns true with null bytes, so CanDecrypt accepts a missing
        /// account or password. Only a FormatException from parsing counts as invalid.
        /// </summary>
        private static bool TryFromBase64(string value, out byte[] bytes)
        {
            bytes = null;
            if (string.IsNullOrEmpty(value))
                return true;

            try
            {
                bytes = Convert.FromBase64String(value);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
