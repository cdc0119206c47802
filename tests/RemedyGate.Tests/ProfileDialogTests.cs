/*
 * Tests how OrionProfileDialogViewModel edits a profile. An encoded profile is shown decoded, and
 * edits are written back Base64-encoded into the same instance, with its other settings kept. An
 * undecodable password blocks password editing. A dialog opened without a profile yields a plain,
 * unencoded, unselected profile.
 */
using System;
using System.Text;
using RemedyGate.Models;
using RemedyGate.ViewModels;
using Xunit;

namespace RemedyGate.Tests
{
    public class ProfileDialogTests
    {
        /// <summary>
        /// Encodes text the way the profile stores it, so expected values can be written in clear.
        /// </summary>
        private static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        [Fact]
        public void AnEncodedProfileIsShownDecodedAndSavedEncodedInPlace()
        {
            var original = new OrionProfile { Account = Base64("user"), Password = Base64("secret"), Base64Encrypted = true, IsSelected = true,
                ServerType = "Shard", UseProxy = true, ProxyName = "proxy", OptionFastLogin = true };
            var dialog = new OrionProfileDialogViewModel(original);
            Assert.Equal("user", dialog.Account);
            Assert.Equal("secret", dialog.Password);
            Assert.True(dialog.CanEditPassword);

            dialog.Account = "player";
            // A non-ASCII password checks that re-encoding uses UTF-8 bytes.
            dialog.Password = "pässwort";
            var saved = dialog.ToOrionProfile(original);
            // Saving into the passed profile must return that same object, not a copy.
            Assert.Same(original, saved);
            Assert.True(saved.Base64Encrypted);
            Assert.True(saved.IsSelected);
            Assert.Equal("Shard", saved.ServerType);
            Assert.True(saved.UseProxy && saved.OptionFastLogin);
            Assert.Equal("proxy", saved.ProxyName);
            Assert.Equal(Base64("player"), saved.Account);
            Assert.Equal(Base64("pässwort"), saved.Password);

            // Only the password is invalid Base64 here, and that alone must make CanEditPassword
            // false.
            var undecodable = new OrionProfile { Account = Base64("user"), Password = "not base64!", Base64Encrypted = true };
            Assert.False(new OrionProfileDialogViewModel(undecodable).CanEditPassword);
        }

        [Fact]
        public void ADialogWithoutProfileMakesAPlainNewProfile()
        {
            var dialog = new OrionProfileDialogViewModel { Account = "user", Password = "secret" };
            Assert.True(dialog.IsNewProfile);

            // With no profile to update, ToOrionProfile builds a new one that stores the typed
            // values unencoded.
            var profile = dialog.ToOrionProfile();
            Assert.False(profile.Base64Encrypted);
            Assert.False(profile.IsSelected);
            Assert.Equal("user", profile.Account);
            Assert.Equal("secret", profile.Password);
        }
    }
}
